/*
 * Fills a PDF form template with the data of the first RPS in an ABRASF lot parsed from text,
 * flattens the form and writes the result to disk. GerarPdf drives the whole flow. It checks the
 * input, resolves the city name and output path, and parses the lot through
 * InicializarTabelaDadosImpressao. It then picks the NFS-e or RPS template depending on whether
 * the first RPS carries an NFS-e number, opens a stamper over an in-memory stream, lets
 * SetDadosRps fill and close it, and hands the stream to GravarArquivos. Each step reads instance
 * fields set by the earlier ones, so the order matters and one instance should not run two
 * GerarPdf calls at once. Results and errors come back through a RetNfseEasy out parameter instead
 * of exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;

using iTextSharp.text;
using iTextSharp.text.pdf;
using log4net;
using SharedUtils;
using RenriDex.Entidades;

namespace RenriDex.FrameWork
{
    /// <summary>
    /// Default printer for RPS and NFS-e documents. It keeps per-call state in fields that GerarPdf
    /// fills before SetDadosRps reads them.
    /// </summary>
    public class ImpressaoRpsDefault : ImpressaoRpsBase
    {
        /// <summary>
        /// Shared by all instances; messages also carry the NDC context pushed by each method.
        /// </summary>
        internal static readonly ILog log = LogManager.GetLogger("ImpressaoRpsDefault");
        /// <summary>
        /// Closed in GerarPdf's finally block when not null.
        /// </summary>
        Document _doc = null;
        PdfCopy _pdfCopy = null;

        /// <summary>
        /// Output folder, filled by ManipularArquivo.InicializarCaminhoImpressao in GerarPdf.
        /// </summary>
        string _pathToSave;
        /// <summary>
        /// Full path of the form template, chosen in GerarPdf from the NFS-e or RPS model setting.
        /// </summary>
        string _pathToTemplate;
        /// <summary>
        /// May come back empty from the path initialization, in which case GerarPdf builds a
        /// default name.
        /// </summary>
        string _fileNameToSave;

        /// <summary>
        /// City name from the municipality settings, printed as the header that names the city
        /// hall.
        /// </summary>
        string _cidade;
        /// <summary>
        /// True when the first RPS has an NFS-e number. It selects both the template and which
        /// emission date is printed.
        /// </summary>
        private bool _isNfse;
        /// <summary>
        /// The stamper writes into _ms. SetDadosRps closes it, and only after that does the stream
        /// hold the finished PDF.
        /// </summary>
        PdfStamper _stamper;
        MemoryStream _ms;

        /// <summary>
        /// Set only by a successful InicializarTabelaDadosImpressao; only its first RPS is printed.
        /// </summary>
        LoteRpsAbrasf _loteRpsAbrasf;

        /// <summary>
        /// When not blank, this logo takes precedence over the logo file path carried by the RPS.
        /// </summary>
        string _logoBase64;

        /// <summary>
        /// Copies every printable value of the first RPS into the named form fields, then flattens
        /// and closes the stamper. It must run after GetPdfStamper and after _loteRpsAbrasf,
        /// _isNfse, _cidade and _logoBase64 are set. Any exception here propagates to GerarPdf's
        /// catch block.
        /// </summary>
        private void SetDadosRps()
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("InicializarTabelaDadosImpressao"))
            {
                // CamposPdf wraps the stamper's AcroFields; all field writes go through it.
                var acroFields = new CamposPdf(_stamper.AcroFields);
                string lStrTemp = string.Empty;

                // First() throws if the lot has no RPS, which GerarPdf reports as a conversion
                // error.
                RpsAbrasf item = _loteRpsAbrasf.ListaRps.First();

                acroFields.SetField("numRPS", item.Num);
                acroFields.SetField("serieRPS", item.Serie);
                acroFields.SetField("tipoRPS", item.Tipo);

                // An NFS-e prints the date the note was issued; a plain RPS prints its own
                // emission date.
                if (_isNfse)
                    acroFields.SetField("dtEmissao", item.DataEmissaoNfse);
                else
                    acroFields.SetField("dtEmissao", item.DataEmissao);

                // Without an explicit competence, the first ten characters of the emission date
                // are used. Substring throws if that date is shorter than ten characters.
                if (!string.IsNullOrWhiteSpace(item.CompetenciaV2))
                    acroFields.SetField("dataCompetencia", item.CompetenciaV2);
                else
                    acroFields.SetField("dataCompetencia", item.DataEmissao.Substring(0, 10));

                // ImgLogo
                Image logo = null;
                // Convert.FromBase64String throws FormatException on an invalid string, which
                // aborts the whole PDF.
                if (!string.IsNullOrWhiteSpace(_logoBase64))
                {
                    Byte[] bytes = Convert.FromBase64String(_logoBase64);
                    logo = Image.GetInstance(bytes);
                }
                else
                {
                    // Falls back to the logo path resolved from the RPS; if that resolves to
                    // blank, no logo is drawn.
                    lStrTemp = ManipularArquivo.GetImgLogoPath(item.CaminhoLogoPdf);
                    if (!string.IsNullOrWhiteSpace(lStrTemp))
                    {
                        logo = Image.GetInstance(lStrTemp);
                    }
                }

                // ScaleAbsoluteWidth changes only the width, so a logo 200 points wide becomes 160
                // while its height stays the same. The button is then set to show the icon alone,
                // proportionally and always scaled, and it replaces the template's "logotipo"
                // field.
                if (logo != null)
                {
                    // ImgLogo

                    // Diminuindo o tamanho da logo
                    logo.ScaleAbsoluteWidth(logo.ScaledWidth * 0.8f);

                    PushbuttonField brf = acroFields.GetNewPushbuttonFromField("logotipo");
                    brf.Layout = PushbuttonField.LAYOUT_ICON_ONLY;
                    brf.ProportionalIcon = true;
                    brf.IconFitToBounds = false;
                    brf.ScaleIcon = PushbuttonField.SCALE_ICON_ALWAYS;
                    brf.Image = logo;
                    acroFields.ReplacePushbuttonField("logotipo", brf.Field);
                }

                // Municipio - cidade responsável pela impressão - tag prestadorCidade
                lStrTemp = "Prefeitura Municipal de " + _cidade;
                // Upper-cased for the header, e.g. "Prefeitura Municipal de Sao Paulo" becomes
                // "PREFEITURA MUNICIPAL DE SAO PAULO".
                if (!string.IsNullOrWhiteSpace(lStrTemp))
                {
                    acroFields.SetField("prestadorCidade", lStrTemp.ToUpper());
                }

                // Prestador
                lStrTemp = item.CpfCnpjPrestador;
                // Optional provider values are written only when not blank, so the template's own
                // field content stays otherwise. Document, phone and CEP values go through
                // FormatarUtils first.
                if (!string.IsNullOrWhiteSpace(lStrTemp))
                {
                    acroFields.SetField("prestadorNumDocReceita", FormatarUtils.FormatarCpfCnpj(lStrTemp));
                }

                // Written as is, even when empty.
                acroFields.SetField("prestadorInscricao", item.InscricaoPrestador);

                lStrTemp = item.RazaoSocialPrestador;
                if (!string.IsNullOrWhiteSpace(lStrTemp))
                {
                    acroFields.SetField("prestadorRazaoSocial", lStrTemp.ToUpper());
                }

                lStrTemp = item.MunicipioPrestador;
                if (!string.IsNullOrWhiteSpace(lStrTemp))
                {
                    acroFields.SetField("prestadorMunicipio", lStrTemp.ToUpper());
                }

                lStrTemp = item.UfPrestador;
                if (!string.IsNullOrWhiteSpace(lStrTemp))
                {
                    acroFields.SetField("prestadorUf", lStrTemp.ToUpper());
                }

                lStrTemp = item.EnderecoPrestador;
                if (!string.IsNullOrWhiteSpace(lStrTemp))
                {
                    acroFields.SetField("prestadorEndereco", lStrTemp);
                }

                lStrTemp = item.TelefonePrestador;
                if (!string.IsNullOrWhiteSpace(lStrTemp))
                {
                    acroFields.SetField("prestadorTelefone", FormatarUtils.FormatarTelefone(lStrTemp));
                }

                lStrTemp = item.EmailPrestador;
                if (!string.IsNullOrWhiteSpace(lStrTemp))
                {
                    acroFields.SetField("prestadorEmail", lStrTemp);
                }

                lStrTemp = item.CepPrestador;
                if (!string.IsNullOrWhiteSpace(lStrTemp))
                {
                    acroFields.SetField("prestadorCep", FormatarUtils.FormatarCep(lStrTemp));
                }

                // ** TOMADOR **
                lStrTemp = item.MunicipioTomador;
                if (!string.IsNullOrWhiteSpace(lStrTemp))
                {
                    acroFields.SetField("tomadorMunicipio", lStrTemp.ToUpper());
                }

                // Built without checks: street "Rua A", number "10" and district "Centro" give
                // "Rua A, 10 - Centro". Missing parts leave the separators in place.
                acroFields.SetField("tomadorEndereco", item.EnderecoTomador + ", " + item.NumeroEnderecoTomador + " - " + item.BairroTomador);

                lStrTemp = item.CepTomador;
                if (!string.IsNullOrWhiteSpace(lStrTemp))
                {
                    acroFields.SetField("tomadorCep", FormatarUtils.FormatarCep(lStrTemp));
                }

                acroFields.SetField("tomadorUf", item.UfTomador);
                acroFields.SetField("tomadorEmail", item.EmailTomador);

                lStrTemp = item.TelefoneTomador;
                if (!string.IsNullOrWhiteSpace(lStrTemp))
                {
                    acroFields.SetField("tomadorTelefone", FormatarUtils.FormatarTelefone(lStrTemp));
                }

                lStrTemp = item.RazaoSocialTomador;
                if (!string.IsNullOrWhiteSpace(lStrTemp))
                {
                    acroFields.SetField("tomadorRazaoSocial", lStrTemp.ToUpper());
                }

                lStrTemp = item.CpfCnpjTomador;
                if (!string.IsNullOrWhiteSpace(lStrTemp))
                {
                    acroFields.SetField("tomadorNumDocReceita", FormatarUtils.FormatarCpfCnpj(lStrTemp));
                }

                acroFields.SetField("tomadorInscricao", item.InscricaoTomador);

                // Four free name/description pairs copied as they come from the RPS.
                acroFields.SetField("nomeCampo1", item.NomeCampo1);
                acroFields.SetField("nomeCampo2", item.NomeCampo2);
                acroFields.SetField("nomeCampo3", item.NomeCampo3);
                acroFields.SetField("nomeCampo4", item.NomeCampo4);

                acroFields.SetField("descricaoCampo1", item.DescricaoCampo1);
                acroFields.SetField("descricaoCampo2", item.DescricaoCampo2);
                acroFields.SetField("descricaoCampo3", item.DescricaoCampo3);
                acroFields.SetField("descricaoCampo4", item.DescricaoCampo4);

                lStrTemp = item.RodapeTextoLivre;
                if (!string.IsNullOrWhiteSpace(lStrTemp))
                {
                    acroFields.SetField("rodapeTextoLivre", lStrTemp);
                }

                acroFields.SetField("tipoServico116", item.ItemListaServico);
                acroFields.SetField("descricaoItemListaServico", item.DescricaoItemListaServico);
                acroFields.SetField("codigoCnae", item.CodigoCnae);
                acroFields.SetField("descricaoCnae", item.DescricaoCnae);

                acroFields.SetField("discriminacao", item.Discriminacao);

                acroFields.SetField("codigoTributacao", item.CodigoTributacaoMunicipio);
                acroFields.SetField("municipioPrestacao", item.MunicipioPrestacao);

                // NaturezaOperacao is trimmed without a null check, while a null description
                // becomes empty. For nature "1" with no description, "1, " is trimmed to "1,".
                string lStrDescricaoNatureza = string.Format("{0}, {1}", item.NaturezaOperacao.Trim(), (item.DescricaoNaturezaOperacao != null ? item.DescricaoNaturezaOperacao.Trim() : string.Empty));
                acroFields.SetField("naturezaOperacao", lStrDescricaoNatureza.Trim());

                decimal ldecValor;

                // Each amount is parsed with the invariant culture (dot as decimal point) and
                // printed with pt-BR grouping. For example, "1234.5" becomes "R$ 1.234,50", and a
                // blank value prints "R$ 0,00". A non-numeric value throws FormatException.
                ldecValor = string.IsNullOrWhiteSpace(item.ValorPis) ? 0 : Decimal.Parse(item.ValorPis, System.Globalization.CultureInfo.InvariantCulture);
                acroFields.SetField("retValorPIS", "R$ " + ldecValor.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                ldecValor = string.IsNullOrWhiteSpace(item.ValorCofins) ? 0 : Decimal.Parse(item.ValorCofins, System.Globalization.CultureInfo.InvariantCulture);
                acroFields.SetField("retValorCofins", "R$ " + ldecValor.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                ldecValor = string.IsNullOrWhiteSpace(item.ValorInss) ? 0 : Decimal.Parse(item.ValorInss, System.Globalization.CultureInfo.InvariantCulture);
                acroFields.SetField("retValorINSS", "R$ " + ldecValor.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                ldecValor = string.IsNullOrWhiteSpace(item.ValorIr) ? 0 : Decimal.Parse(item.ValorIr, System.Globalization.CultureInfo.InvariantCulture);
                acroFields.SetField("retValorIR", "R$ " + ldecValor.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                ldecValor = string.IsNullOrWhiteSpace(item.ValorCsll) ? 0 : Decimal.Parse(item.ValorCsll, System.Globalization.CultureInfo.InvariantCulture);
                acroFields.SetField("retValorCSLL", "R$ " + ldecValor.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                ldecValor = string.IsNullOrWhiteSpace(item.OutrasRetencoes) ? 0 : Decimal.Parse(item.OutrasRetencoes, System.Globalization.CultureInfo.InvariantCulture);
                acroFields.SetField("retOutras", "R$ " + ldecValor.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                // Valor dos serviços R$
                ldecValor = string.IsNullOrWhiteSpace(item.ValorServicos) ? 0 : Decimal.Parse(item.ValorServicos, System.Globalization.CultureInfo.InvariantCulture);
                acroFields.SetField("valorServicos", "R$ " + ldecValor.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                ldecValor = string.IsNullOrWhiteSpace(item.ValorDeducoes) ? 0 : Decimal.Parse(item.ValorDeducoes, System.Globalization.CultureInfo.InvariantCulture);
                acroFields.SetField("valorDeducoes", "R$ " + ldecValor.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                // Desconto inCondicionado
                ldecValor = string.IsNullOrWhiteSpace(item.DescontoIncondicionado) ? 0 : Decimal.Parse(item.DescontoIncondicionado, System.Globalization.CultureInfo.InvariantCulture);
                acroFields.SetField("valorDescontoInCondicionado", "R$ " + ldecValor.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                // Base de cálculo
                ldecValor = string.IsNullOrWhiteSpace(item.BaseCalculo) ? 0 : Decimal.Parse(item.BaseCalculo, System.Globalization.CultureInfo.InvariantCulture);
                acroFields.SetField("valorBaseCalculo", "R$ " + ldecValor.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                // Aliquota
                ldecValor = string.IsNullOrWhiteSpace(item.Aliquota) ? 0 : Decimal.Parse(item.Aliquota, System.Globalization.CultureInfo.InvariantCulture);
                // The rate gets a percent sign instead of the currency prefix, so "2.5" prints as
                // "2,50%".
                acroFields.SetField("valorAliquota", ldecValor.ToString("N", CultureInfo.GetCultureInfo("pt-BR")) + "%");

                // Iss
                ldecValor = string.IsNullOrWhiteSpace(item.ValorIss) ? 0 : Decimal.Parse(item.ValorIss, System.Globalization.CultureInfo.InvariantCulture);
                acroFields.SetField("valorISS", "R$ " + ldecValor.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                // Iss Retido
                ldecValor = string.IsNullOrWhiteSpace(item.ValorIssRetido) ? 0 : Decimal.Parse(item.ValorIssRetido, System.Globalization.CultureInfo.InvariantCulture);
                acroFields.SetField("valorISSRetido", "R$ " + ldecValor.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                // Desconto Condicionado
                ldecValor = string.IsNullOrWhiteSpace(item.DescontoCondicionado) ? 0 : Decimal.Parse(item.DescontoCondicionado, System.Globalization.CultureInfo.InvariantCulture);
                acroFields.SetField("valorDescontoCondicionado", "R$ " + ldecValor.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                // Valor Liquido
                ldecValor = string.IsNullOrWhiteSpace(item.ValorLiquidoNfse) ? 0 : Decimal.Parse(item.ValorLiquidoNfse, System.Globalization.CultureInfo.InvariantCulture);
                acroFields.SetField("retValorLiquido", "R$ " + ldecValor.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                // Razão Social Prestador Serviço
                lStrTemp = item.RazaoSocialPrestador;
                if (!string.IsNullOrWhiteSpace(lStrTemp))
                {
                    acroFields.SetField("razaoSocialPrestador", lStrTemp.ToUpper());
                }

                // Número NFS-e
                if (!string.IsNullOrWhiteSpace(item.NumNFSe))
                {
                    acroFields.SetField("numNFSE", item.NumNFSe);
                    acroFields.SetField("codVerificacao", item.CodVerificacao);
                }

                // Nota Cancelada
                lStrTemp = item.DataCancelamento;
                // A cancellation date adds the cancelled-note notice with that date appended.
                if (!string.IsNullOrWhiteSpace(lStrTemp))
                {
                    acroFields.SetField("nfseCancelada", "NFS-e Cancelada em " + item.DataCancelamento);
                }

                // Flattening turns the fields into fixed page content. Closing the stamper
                // completes the PDF in _ms, which must happen before GravarArquivos reads the
                // stream.
                _stamper.FormFlattening = true;
                _stamper.Close();
            }
        }

        /// <summary>
        /// All state is set later by GerarPdf; the constructor only calls the base.
        /// </summary>
        public ImpressaoRpsDefault()
            : base()
        {
        }

        // Inicializando tabela
        public bool InicializarTabelaDadosImpressao(string conteudoLoteTxt, out RetNfseEasy retNfseEasy)
        {
            // Parses the lot text through TabelaDados.GerarAbrasf. It stores the result in
            // _loteRpsAbrasf only on success and returns false with a filled retNfseEasy
            // otherwise.
            using (log4net.ThreadContext.Stacks["NDC"].Push("InicializarTabelaDadosImpressao"))
            {
                /*---------------------------------------------------------------------------------------------------*/
                // Obter lista RPS ABRASF
                /*---------------------------------------------------------------------------------------------------*/
                LoteRpsAbrasf lLoteRpsAbrasf;

                try
                {
                    if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out lLoteRpsAbrasf, out retNfseEasy))
                    {
                        // If the parser's failure result serializes to blank text, it is replaced
                        // by the generic -1999 message so the caller always gets an explanation.
                        if (String.IsNullOrWhiteSpace(retNfseEasy.SerializeToXml())) retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", "Erro ao carregar dados do modelo ABRASF.");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the parser are logged and turned into the -1039 conversion
                    // error carrying the exception message.
                    ProjetoBase.Log.Debug(ex.Message);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1039|Ocorreu um erro na conversão do TXT para PDF.|", ex.Message);
                    return false;
                }

                // Reached only on success, so a failed call leaves any previously loaded lot in
                // place.
                _loteRpsAbrasf = lLoteRpsAbrasf;

                return true;
            }
        }

        /// <summary>
        /// Produces the PDF file for the first RPS of conteudoLoteTxt. On success retNfseEasy holds
        /// code 1 and PdfNome holds the full output path; on failure it holds a negative code.
        /// Nothing is returned or thrown to the caller.
        /// </summary>
        public void GerarPdf(string codIbgeMunicipio, string conteudoLoteTxt, string fullPath, string logoBase64, out RetNfseEasy retNfseEasy)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("GerarPdf"))
            {
                log.Debug("Verificando conteudo lote.");
                // Blank content stops here with code -1047, before any field is changed.
                if (String.IsNullOrWhiteSpace(conteudoLoteTxt))
                {
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1047|Conteúdo texto de RPS ou NFSe vazio, não pode gerar PDF, verifique sua chamada.|");
                    return;
                }

                // Looked up by IBGE municipality code; the value is used only by SetDadosRps for
                // the header.
                _cidade = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Cidade);

                // Inicializando tabela
                log.Debug("Inicializando caminho impressão. FullPath: [" + fullPath + "]");
                // Splits fullPath into folder and file name. A failure without a readable message
                // falls back to the generic -1999 error.
                if (!ManipularArquivo.InicializarCaminhoImpressao(fullPath, out _pathToSave, out _fileNameToSave, out retNfseEasy))
                {
                    if (String.IsNullOrWhiteSpace(retNfseEasy.SerializeToXml())) retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", "Erro ao carregar dados do modelo ABRASF.");
                    return;
                }

                log.Debug("PathToSave: [" + _pathToSave + "] FileName: [" + _fileNameToSave + "]");

                // Loads _loteRpsAbrasf; every later step reads from it.
                if (!InicializarTabelaDadosImpressao(conteudoLoteTxt, out retNfseEasy))
                {
                    if (String.IsNullOrWhiteSpace(retNfseEasy.SerializeToXml())) retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", "Erro ao carregar dados do modelo ABRASF.");
                    return;
                }

                // Obter primeiro para pegar informações sobre gravação do arquivo
                RpsAbrasf lRpsAbrasf = _loteRpsAbrasf.ListaRps.First();

                // The presence of an NFS-e number decides the document type. The template is then
                // resolved as DllPath plus "Forms\" plus the model name from the app settings.
                if (!string.IsNullOrWhiteSpace(lRpsAbrasf.NumNFSe))
                {
                    _isNfse = true;
                    _pathToTemplate = Path.Combine(Main.DllPath, @"Forms\" + Main.DllAppSettings.AppSettings.ModeloNfseAbrasf);
                }
                else
                {
                    _isNfse = false;
                    _pathToTemplate = Path.Combine(Main.DllPath, @"Forms\" + Main.DllAppSettings.AppSettings.ModeloRpsAbrasf);
                }

                // FileName, caso lote (TXT) não informe
                if (string.IsNullOrWhiteSpace(_fileNameToSave))
                {
                    // Default names combine type, number and a 14-digit local timestamp, e.g.
                    // "nfse-123-" followed by the timestamp and ".pdf". Two calls for the same
                    // number within one second would produce the same name.
                    if (_isNfse)
                        _fileNameToSave = "nfse-" + lRpsAbrasf.NumNFSe + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pdf";
                    else
                        _fileNameToSave = "rps-" + lRpsAbrasf.Num + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pdf";
                }

                log.Debug("FileName Padrão: [" + _fileNameToSave + "]");

                try
                {
                    log.Debug("PathToSave: [" + _pathToSave + "] FileName: [" + _fileNameToSave + "]");
                    log.Debug("Buscando template. TemplatePath: [" + _pathToTemplate + "]");
                    // Opens the template and returns, through out parameters, the memory stream
                    // and the stamper that writes into it.
                    GetPdfStamper(_pathToTemplate, out _ms, out _stamper);

                    // Usado para adicionar logo diretamente no PDF
                    _logoBase64 = logoBase64;

                    log.Debug("Setando dados do RPS");

                    // Fills and closes the stamper; exceptions from missing or malformed RPS data
                    // land in the catch below.
                    SetDadosRps();


                    log.Debug("Gerando arquivo PDF.");
                    // Inicializando diretório e escrita
                    if (!GravarArquivos(_pathToSave, _fileNameToSave, _ms, out retNfseEasy))
                    {
                        if (String.IsNullOrWhiteSpace(retNfseEasy.SerializeToXml())) retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", "Erro ao gravar o PDF do RPS ou NFS-e.");
                        return;
                    }

                    // Retorno do método
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|1|Processado com Sucesso.|");
                    // Callers find the written file through PdfNome.
                    retNfseEasy.PdfNome = Path.Combine(_pathToSave, _fileNameToSave);

                    log.Debug("Processado com susseco.");
                }
                catch (Exception ex)
                {
                    // Any exception during stamping or writing is reported as -1039 with its
                    // message, not rethrown.
                    log.Debug("Erro de processamento. Mensagem: [" + ex.Message + "].");
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1039|Ocorreu um erro na conversão do TXT para PDF.|", ex.Message);
                }
                finally
                {
                    // Runs on every exit, including the early return after a failed write, and
                    // releases the memory stream held in the field.
                    if (_ms != null) _ms.Close();
                    if (_pdfCopy != null) _pdfCopy.Close();
                    if (_doc != null) _doc.Close();
                }
            }
        }
    }
}
