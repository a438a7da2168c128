/*
 * Fills a PDF form template with the data of the first RPS in a parsed lot and saves it as an RPS
 * or NFS-e printout. GerarPdf drives the whole run. It checks the text input, looks up the
 * municipality name and the output path, and parses the text into a Lote through
 * InicializarTabelaDadosImpressao. It then picks a template by whether an NFS-e number exists and
 * by the municipality's schema version, opens a stamper on it, and hands control to SetDadosRps or
 * SetDadosRpsDsf. Those fill-in methods read the stamper, lot, city, logo and NFS-e flag from
 * instance fields set earlier in GerarPdf. After they flatten and close the stamper, GerarPdf
 * writes the memory stream to disk and reports the outcome in a RetNfseEasy.
 */
using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Config;
using log4net.Appender;
using iTextSharp.text;
using iTextSharp.text.pdf;
using SharedUtils;
using RenriDex.Entidades.Generico;
using System.Globalization;

namespace RenriDex.FrameWork
{
    /// <summary>
    /// The instance fields below carry state from GerarPdf into the fill-in methods and are
    /// overwritten on every call. Two concurrent GerarPdf calls on the same instance would
    /// therefore share one stamper, stream and lot.
    /// </summary>
    public class ImpressaoRpsGenerico : ImpressaoRpsBase
    {
        /// <summary>
        /// Shared by all instances. GerarPdf logs progress and failures here, the DSF fill-in logs
        /// its exceptions, and the NDC pushes add a context label to entries written inside them.
        /// </summary>
        internal static readonly ILog Log = LogManager.GetLogger("ImpressaoRpsGenerico");       
        /// <summary>
        /// Set together with _fileNameToSave by ManipularArquivo.InicializarCaminhoImpressao from
        /// the caller's full path. This is the folder the finished PDF is written to.
        /// </summary>
        private string _pathToSave;
        /// <summary>
        /// Full path of the form template: the Forms folder under the library path plus the
        /// configured file name for the chosen layout.
        /// </summary>
        private string _pathToTemplate;
        /// <summary>
        /// May come back empty from the path helper; GerarPdf then replaces it with a generated
        /// name.
        /// </summary>
        private string _fileNameToSave;  
        /// <summary>
        /// Municipality name read from configuration for the IBGE code; it is printed after the
        /// "Prefeitura Municipal de " prefix.
        /// </summary>
        private string _cidade;
        /// <summary>
        /// True when the first RPS carries an NFS-e number. It selects the NFS-e template, the
        /// NFS-e emission date and the "nfse-" file name prefix.
        /// </summary>
        private bool _isNfse;
        /// <summary>
        /// Opened on the template by GetPdfStamper. Its form fields are filled, and it is then
        /// flattened and closed by whichever fill-in method runs.
        /// </summary>
        private PdfStamper _stamper;
        /// <summary>
        /// Receives the stamper's output. GravarArquivos writes it to disk, and the finally block
        /// in GerarPdf closes it.
        /// </summary>
        private MemoryStream _ms;
        private Document _doc = null;
        private PdfCopy _pdfCopy = null;
        /// <summary>
        /// Assigned only when parsing succeeds. Both fill-in methods read only its first RPS; the
        /// DSF path also reads the lot-level service and deduction totals.
        /// </summary>
        private Lote _lote = null;
        /// <summary>
        /// When not blank, this base64 image takes precedence over the logo file path stored in the
        /// RPS.
        /// </summary>
        private string _logoBase64 = null;

              
        /// <summary>
        /// Fills the non-DSF template from the first RPS and prints amounts as stored in the data
        /// rather than computing them. Numbers are parsed with the invariant culture (dot as
        /// decimal separator) and shown in pt-BR style. Nothing here catches exceptions, so a bad
        /// number, bad base64 or missing logo file propagates to GerarPdf's catch and becomes its
        /// conversion-error reply. The method ends by flattening and closing the stamper, so it can
        /// run only once per stamper.
        /// </summary>
        private void SetDadosRps()
        {
            // Pushes a label onto log4net's nested diagnostic context for log lines written inside
            // the block. Disposing the using pops it again, even when an exception leaves the
            // block.
            using (ThreadContext.Stacks["NDC"].Push("InicializarTabelaDadosImpressao"))
            {
                // CamposPdf wraps the stamper's AcroFields, and every SetField below addresses a
                // field by its name in the template.
                var dadosPdf = new CamposPdf(_stamper.AcroFields);
                // First() throws InvalidOperationException on an empty list. Only this first RPS
                // is printed; any further RPS in the lot are ignored.
                var rpsZero = _lote.ListaRps.First();

                #region Informações do RPS/NFS-e
                dadosPdf.SetField("numRPS", rpsZero.Numero);
                dadosPdf.SetField("serieRPS", rpsZero.Serie);
                dadosPdf.SetField("tipoRPS", rpsZero.Tipo);
                // An NFS-e printout shows the NFS-e issue date from InfoPdf; an RPS printout shows
                // the RPS emission date.
                dadosPdf.SetField("dtEmissao", _isNfse ? rpsZero.InfoPdf.DataEmissaoNfse : rpsZero.DataEmissao);                
                // Falls back to the first ten characters of the emission date, the date part of a
                // yyyy-MM-ddTHH:mm:ss timestamp. An emission date shorter than ten characters
                // makes Substring throw ArgumentOutOfRangeException.
                dadosPdf.SetField("dataCompetencia", (!string.IsNullOrWhiteSpace(rpsZero.DataCompetencia) ? rpsZero.DataCompetencia : rpsZero.DataEmissao.Substring(0, 10)));                
                                
                Image imagem = null;

                string texto;
                // The logo file path is resolved here even when a base64 logo is present; it is
                // only used as the fallback below.
                var strTemp = ManipularArquivo.GetImgLogoPath(rpsZero.InfoPdf.CaminhoLogoPdf);

                
                // Reused for each amount parsed in the tax section.
                var decTemp = 0.0m;
                // A base64 logo wins over the file path. Convert.FromBase64String throws
                // FormatException on invalid input, which reaches GerarPdf's catch.
                if (!string.IsNullOrWhiteSpace(_logoBase64))
                {
                    byte[] imagemByte = Convert.FromBase64String(_logoBase64);
                    imagem = Image.GetInstance(imagemByte);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(strTemp))
                    {
                        imagem = Image.GetInstance(strTemp);
                    }
                }

                // Shrinks the image width to 80% of its current scaled width, e.g. 200 points
                // becomes 160, leaving the height as is. The template's "logotipo" field is then
                // replaced by a pushbutton in the same place whose only appearance is the image,
                // scaled proportionally into the field area.
                if (imagem != null)
                {                    
                    imagem.ScaleAbsoluteWidth((imagem.ScaledWidth) * 0.8f);
                    PushbuttonField button = dadosPdf.GetNewPushbuttonFromField("logotipo");
                    button.Layout = PushbuttonField.LAYOUT_ICON_ONLY;
                    button.ProportionalIcon = true;
                    button.IconFitToBounds = false;
                    button.ScaleIcon = PushbuttonField.SCALE_ICON_ALWAYS;
                    button.Image = imagem;
                    dadosPdf.ReplacePushbuttonField("logotipo", button.Field);
                }

                #region Buscar Info Município
                
                #region Município

                // The literal prefix means texto is never blank, so this field is always set. A
                // null _cidade prints just the uppercased prefix.
                texto = "Prefeitura Municipal de " + _cidade;
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    dadosPdf.SetField("prestadorCidade", texto.ToUpper());
                }
                #endregion
                
                #endregion Buscar Info Município

                #endregion Informações do RPS/NFS-e

                #region Prestador
                // Optional provider values are written only when not blank, so a missing value
                // leaves its field unfilled. CPF/CNPJ, phone and CEP pass through FormatarUtils
                // before printing.
                texto = rpsZero.Prestador.CpfCnpjPrestador;
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    dadosPdf.SetField("prestadorNumDocReceita", FormatarUtils.FormatarCpfCnpj(texto));
                }
                // Written unconditionally, even when the municipal registration is null or empty.
                dadosPdf.SetField("prestadorInscricao", rpsZero.Prestador.InscricaoMunicipalPrestador);

                texto = rpsZero.Prestador.RazaoSocialPrestador;
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    dadosPdf.SetField("prestadorRazaoSocial", texto.ToUpper());
                }
                texto = rpsZero.Prestador.NomeMunicipioPrestador;
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    dadosPdf.SetField("prestadorMunicipio", texto.ToUpper());
                }
                texto = rpsZero.Prestador.UfPrestador;
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    dadosPdf.SetField("prestadorUf", texto.ToUpper());
                }
                // The " - " separator is always present, so this check always passes. An address
                // with neither street nor neighbourhood prints as " - ".
                texto = rpsZero.Prestador.EnderecoCompletoPrestador + " - " + rpsZero.Prestador.BairroPrestador;
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    dadosPdf.SetField("prestadorEndereco", texto);
                }
                texto = rpsZero.Prestador.TelefoneCompletoPrestador;
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    dadosPdf.SetField("prestadorTelefone", FormatarUtils.FormatarTelefone(texto));
                }
                texto = rpsZero.Prestador.EmailPrestador;
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    dadosPdf.SetField("prestadorEmail", texto);                    
                }

                texto = rpsZero.Prestador.CepPrestador;
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    dadosPdf.SetField("prestadorCep", FormatarUtils.FormatarCep(texto));          
                }
                #endregion Prestador

                #region Tomador
                texto = rpsZero.Tomador.NomeMunicipioTomador;
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    dadosPdf.SetField("tomadorMunicipio", texto.ToUpper());
                }
                
                // Set without a blank check, so an empty client address prints as " - ".
                dadosPdf.SetField("tomadorEndereco", rpsZero.Tomador.EnderecoCompletoTomador + " - " + rpsZero.Tomador.BairroTomador);

                texto = rpsZero.Tomador.CepTomador;
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    dadosPdf.SetField("tomadorCep", FormatarUtils.FormatarCep(texto));
                }
                // UF and e-mail are copied as given, without the uppercasing applied to the
                // municipality.
                dadosPdf.SetField("tomadorUf", rpsZero.Tomador.UfTomador);
                dadosPdf.SetField("tomadorEmail", rpsZero.Tomador.EmailTomador);

                texto = rpsZero.Tomador.TelefoneCompletoTomador;
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    dadosPdf.SetField("tomadorTelefone", FormatarUtils.FormatarTelefone(texto));
                }
                texto = rpsZero.Tomador.RazaoSocialTomador;
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    dadosPdf.SetField("tomadorRazaoSocial", texto.ToUpper());
                }

                texto = rpsZero.Tomador.CpfCnpjTomador;
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    dadosPdf.SetField("tomadorNumDocReceita", FormatarUtils.FormatarCpfCnpj(texto));
                }

                dadosPdf.SetField("tomadorInscricao", rpsZero.Tomador.InscricaoMunicipalTomador);
                #endregion Tomador

                #region Nomear Campos variaveis

                // Four caller-defined label/value pairs from InfoPdf, copied unchanged into the
                // template's free fields.
                dadosPdf.SetField("nomeCampo1", rpsZero.InfoPdf.NomeCampo1);
                dadosPdf.SetField("nomeCampo2", rpsZero.InfoPdf.NomeCampo2);
                dadosPdf.SetField("nomeCampo3", rpsZero.InfoPdf.NomeCampo3);
                dadosPdf.SetField("nomeCampo4", rpsZero.InfoPdf.NomeCampo4);

                dadosPdf.SetField("descricaoCampo1", rpsZero.InfoPdf.DescricaoCampo1);
                dadosPdf.SetField("descricaoCampo2", rpsZero.InfoPdf.DescricaoCampo2);
                dadosPdf.SetField("descricaoCampo3", rpsZero.InfoPdf.DescricaoCampo3);
                dadosPdf.SetField("descricaoCampo4", rpsZero.InfoPdf.DescricaoCampo4);

                texto = rpsZero.InfoPdf.RodapeTextoLivre;
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    dadosPdf.SetField("rodapeTextoLivre", texto);
                }
                #endregion Nomear Campos variaveis

                #region Serviço

                // The service list item, CNAE, description, tax code and place of service are
                // copied without blank checks.
                dadosPdf.SetField("tipoServico116", rpsZero.ItemListaServico);
                dadosPdf.SetField("descricaoItemListaServico", rpsZero.DescricaoItemListaServico);

                dadosPdf.SetField("codigoCnae", rpsZero.CodigoCnae);
                dadosPdf.SetField("descricaoCnae", rpsZero.DescricaoCnae);
                
                dadosPdf.SetField("discriminacao", rpsZero.Discriminacao);
                dadosPdf.SetField("codigoTributacao", rpsZero.CodigoTributacaoMunicipio);
                dadosPdf.SetField("municipioPrestacao", rpsZero.Prestacao.NomeMunicipioPrestacao);


                // Runs only when a description exists, and joins the trimmed code and description
                // with a comma. For example, "1" and " Tributação no município " print as "1,
                // Tributação no município".
                if (rpsZero.DescricaoNaturezaOperacaoExigibilidadeIss != null)
                {
                    var descricaoNO = string.Format("{0}, {1}", rpsZero.NaturezaOperacaoExigibilidadeIss.Trim(), rpsZero.DescricaoNaturezaOperacaoExigibilidadeIss.Trim());
                    dadosPdf.SetField("naturezaOperacao", descricaoNO);
                }
                #endregion

                #region Calculo Impostos

                #region Retenções 

                // Each amount follows the same pattern: blank becomes zero, otherwise it is parsed
                // with the invariant culture, then the "N" format in pt-BR adds a dot thousands
                // separator and two decimals. For example, "1234.5" prints as "R$ 1.234,50".
                decTemp        = string.IsNullOrWhiteSpace(rpsZero.Valores.ValorPis) ? decimal.Zero : decimal.Parse(rpsZero.Valores.ValorPis, CultureInfo.InvariantCulture);
                dadosPdf.SetField("retValorPIS", "R$ " + decTemp.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                decTemp        = string.IsNullOrWhiteSpace(rpsZero.Valores.ValorCofins) ? decimal.Zero : decimal.Parse(rpsZero.Valores.ValorCofins, CultureInfo.InvariantCulture);
                dadosPdf.SetField("retValorCofins", "R$ " + decTemp.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                decTemp        = string.IsNullOrWhiteSpace(rpsZero.Valores.ValorInss) ? decimal.Zero : decimal.Parse(rpsZero.Valores.ValorInss, CultureInfo.InvariantCulture);
                dadosPdf.SetField("retValorINSS", "R$ " + decTemp.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                decTemp        = string.IsNullOrWhiteSpace(rpsZero.Valores.ValorIr) ? decimal.Zero : decimal.Parse(rpsZero.Valores.ValorIr, CultureInfo.InvariantCulture);
                dadosPdf.SetField("retValorIR", "R$ " + decTemp.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                decTemp        = string.IsNullOrWhiteSpace(rpsZero.Valores.ValorCsll) ? decimal.Zero : decimal.Parse(rpsZero.Valores.ValorCsll, CultureInfo.InvariantCulture);
                dadosPdf.SetField("retValorCSLL", "R$ " + decTemp.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                decTemp        = string.IsNullOrWhiteSpace(rpsZero.Valores.OutrasRetencoes) ? decimal.Zero : decimal.Parse(rpsZero.Valores.OutrasRetencoes, CultureInfo.InvariantCulture);
                dadosPdf.SetField("retOutras", "R$ " + decTemp.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                #endregion

                // Unlike the DSF path, base, ISS, retained ISS and net value here are printed
                // exactly as supplied in Valores; none of them is recalculated.
                decTemp = string.IsNullOrWhiteSpace(rpsZero.Valores.ValorServicos) ? decimal.Zero : decimal.Parse(rpsZero.Valores.ValorServicos, CultureInfo.InvariantCulture);
                dadosPdf.SetField("valorServicos", "R$ " + decTemp.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                decTemp = string.IsNullOrWhiteSpace(rpsZero.Valores.ValorDeducoes) ? decimal.Zero : decimal.Parse(rpsZero.Valores.ValorDeducoes, CultureInfo.InvariantCulture);
                dadosPdf.SetField("valorDeducoes", "R$ " + decTemp.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                decTemp = string.IsNullOrWhiteSpace(rpsZero.Valores.DescontoIncondicionado) ? decimal.Zero : decimal.Parse(rpsZero.Valores.DescontoIncondicionado, CultureInfo.InvariantCulture);
                dadosPdf.SetField("valorDescontoInCondicionado", "R$ " + decTemp.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                decTemp = string.IsNullOrWhiteSpace(rpsZero.Valores.BaseCalculo) ? decimal.Zero : decimal.Parse(rpsZero.Valores.BaseCalculo, CultureInfo.InvariantCulture);
                dadosPdf.SetField("valorBaseCalculo", "R$ " + decTemp.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                // The rate is printed as a percentage without the currency prefix, so "5" becomes
                // "5,00%".
                decTemp = string.IsNullOrWhiteSpace(rpsZero.Valores.Aliquota) ? decimal.Zero : decimal.Parse(rpsZero.Valores.Aliquota, CultureInfo.InvariantCulture);
                dadosPdf.SetField("valorAliquota", decTemp.ToString("N", CultureInfo.GetCultureInfo("pt-BR")) + "%");

                decTemp = string.IsNullOrWhiteSpace(rpsZero.Valores.ValorIss) ? decimal.Zero : decimal.Parse(rpsZero.Valores.ValorIss, CultureInfo.InvariantCulture);
                dadosPdf.SetField("valorISS", "R$ " + decTemp.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                decTemp = string.IsNullOrWhiteSpace(rpsZero.Valores.ValorIssRetido) ? decimal.Zero : decimal.Parse(rpsZero.Valores.ValorIssRetido, CultureInfo.InvariantCulture);
                dadosPdf.SetField("valorISSRetido", "R$ " + decTemp.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                decTemp = string.IsNullOrWhiteSpace(rpsZero.Valores.DescontoCondicionado) ? decimal.Zero : decimal.Parse(rpsZero.Valores.DescontoCondicionado, CultureInfo.InvariantCulture);
                dadosPdf.SetField("valorDescontoCondicionado", "R$ " + decTemp.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                decTemp = string.IsNullOrWhiteSpace(rpsZero.Valores.ValorLiquidoNfse) ? decimal.Zero : decimal.Parse(rpsZero.Valores.ValorLiquidoNfse, CultureInfo.InvariantCulture);
                dadosPdf.SetField("retValorLiquido", "R$ " + decTemp.ToString("N", CultureInfo.GetCultureInfo("pt-BR")));

                #endregion                

                #region Descrição Serviços

                // The provider name is repeated in the services area under a second field name.
                texto = rpsZero.Prestador.RazaoSocialPrestador;
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    dadosPdf.SetField("razaoSocialPrestador", texto.ToUpper());
                }

                // Number and verification code are filled only when an NFS-e number exists, which
                // matches the _isNfse flag set in GerarPdf.
                if (!string.IsNullOrWhiteSpace(rpsZero.InfoPdf.NumNfse))
                {
                    dadosPdf.SetField("numNFSE", rpsZero.InfoPdf.NumNfse);
                    dadosPdf.SetField("codVerificacao", rpsZero.InfoPdf.CodVerificacao);
                }

                // A non-blank cancellation date adds a cancellation banner carrying that date.
                texto = rpsZero.InfoPdf.DataCancelamento;
                if (!string.IsNullOrWhiteSpace(texto))
                {
                    dadosPdf.SetField("nfseCancelada", "NFS-e Cancelada em " + rpsZero.InfoPdf.DataCancelamento);
                }
                #endregion Descrição Serviços

                // Flattening turns the filled fields into fixed page content, so the saved PDF no
                // longer has editable form fields. Closing the stamper completes its output, and
                // that must happen before GerarPdf saves the stream.
                _stamper.FormFlattening = true;
                _stamper.Close();
            }
        }
        
        /// <summary>
        /// Fills the DSF-style template from the first RPS. Unlike SetDadosRps, it computes the
        /// calculation base, ISS and net value from the lot totals, the rate and the federal
        /// retentions, and it lists each service item in indexed rows. It never throws: any
        /// exception is logged and returned through resultError, together with the stack trace and
        /// the last stage recorded in lastCommand, and the method returns false. On success
        /// resultError stays empty and the method returns true.
        /// </summary>
        private bool SetDadosRpsDsf(out string resultError)
        {

            // Updated before each stage so that the error text names the step that was running
            // when an exception occurred.
            string lastCommand = "--> Inciando processamento RPS DSF (Genérico)";
            resultError = string.Empty;

            try
            {
                var dadosPdf = new CamposPdf(_stamper.AcroFields);
                var rpsZero = _lote.ListaRps.First();

                #region Informações do RPS/NFS-e
                lastCommand = "--> carregando dados rps";
                dadosPdf.SetField("numRPS", rpsZero.Numero);
                dadosPdf.SetField("serieRPS", rpsZero.Serie);
                dadosPdf.SetField("tipoRPS", rpsZero.Tipo);

                lastCommand = "--> carregando data de emissao";
                dadosPdf.SetField("dtEmissao", _isNfse ? rpsZero.InfoPdf.DataEmissaoNfse : rpsZero.DataEmissao);

                lastCommand = "--> carregando caminho logo PDF";
                
                Image imagem = null;

                // A base64 logo wins; the file path is resolved only when no base64 image was
                // given.
                if (!string.IsNullOrWhiteSpace(_logoBase64))
                {
                    byte[] imagemByte = Convert.FromBase64String(_logoBase64);
                    imagem = Image.GetInstance(imagemByte);
                }
                else
                {
                    var strTemp = ManipularArquivo.GetImgLogoPath(rpsZero.InfoPdf.CaminhoLogoPdf);
                    if (!string.IsNullOrWhiteSpace(strTemp))
                    {
                        imagem = Image.GetInstance(strTemp);
                    }
                }
                
                if (imagem != null)
                {
                    imagem.ScaleAbsoluteWidth((imagem.ScaledWidth) * 0.8f);
                    PushbuttonField button = dadosPdf.GetNewPushbuttonFromField("logotipo");
                    button.Layout = PushbuttonField.LAYOUT_ICON_ONLY;
                    button.ProportionalIcon = true;
                    button.IconFitToBounds = false;
                    button.ScaleIcon = PushbuttonField.SCALE_ICON_ALWAYS;
                    button.Image = imagem;
                    dadosPdf.ReplacePushbuttonField("logotipo", button.Field);
                }

                lastCommand = "--> carregando dados do Municipio";
                // Always set, since the prefix is never blank.
                var nomeCidade = "Prefeitura Municipal de " + _cidade;
                dadosPdf.SetField("prestadorCidade", nomeCidade.ToUpper());

                var rodapeTextoLivre = rpsZero.InfoPdf.RodapeTextoLivre;
                if (!string.IsNullOrWhiteSpace(rodapeTextoLivre))
                {
                    dadosPdf.SetField("rodapeTextoLivre", rodapeTextoLivre);
                }

                #endregion Informações do RPS/NFS-e

                #region Prestador

                lastCommand = "--> carregando dados do Prestador";
                // The field names in this method follow the DSF template (numDocReceita,
                // pTelefone, pMunicipio and so on). They differ from those used in SetDadosRps,
                // and each must match a name in the DSF form.
                var numDocReceita = rpsZero.Prestador.CpfCnpjPrestador;
                if (!string.IsNullOrWhiteSpace(numDocReceita))
                {
                    dadosPdf.SetField("numDocReceita", FormatarUtils.FormatarCpfCnpj(numDocReceita));
                }
                dadosPdf.SetField("inscricao", rpsZero.Prestador.InscricaoMunicipalPrestador);

                string telefone = rpsZero.Prestador.TelefoneCompletoPrestador;
                if (!string.IsNullOrWhiteSpace(telefone))
                {
                    dadosPdf.SetField("pTelefone", FormatarUtils.FormatarTelefone(telefone));               
                }
                string cep = rpsZero.Prestador.CepPrestador;
                if (!string.IsNullOrWhiteSpace(cep))
                {
                    dadosPdf.SetField("prestadorCep", FormatarUtils.FormatarTelefone(cep));
                }
                
                var email = rpsZero.Prestador.EmailPrestador;
                if (!string.IsNullOrWhiteSpace(email)) dadosPdf.SetField("prestadorEmail", email);

                var razaoSocial = rpsZero.Prestador.RazaoSocialPrestador;
                if (!string.IsNullOrWhiteSpace(razaoSocial))
                {
                    dadosPdf.SetField("razaoSocial", razaoSocial.ToUpper());
                }

                var municipio = rpsZero.Prestador.NomeMunicipioPrestador;
                if (!string.IsNullOrWhiteSpace(municipio))
                {
                    dadosPdf.SetField("pMunicipio", municipio.ToUpper());
                }

                var UF = rpsZero.Prestador.UfPrestador;
                if (!string.IsNullOrWhiteSpace(UF))
                { 
                    dadosPdf.SetField("pUF", UF.ToUpper());
                }

                // Always passes because of the " - " separator, so the field is always filled.
                var endereco = rpsZero.Prestador.EnderecoCompletoPrestador+ " - "+ rpsZero.Prestador.BairroPrestador;

                if (!string.IsNullOrWhiteSpace(endereco))
                    dadosPdf.SetField("pEndereco", endereco);
                #endregion

                #region Tomador

                lastCommand = "--> carregando dados do Tomador";
                var tMunicipio = rpsZero.Tomador.NomeMunicipioTomador;
                if (!string.IsNullOrWhiteSpace(tMunicipio))
                {
                    dadosPdf.SetField("tMunicipio", tMunicipio.ToUpper());
                }

                var tCep = rpsZero.Tomador.CepTomador;
                if (!string.IsNullOrWhiteSpace(tCep))
                {
                    dadosPdf.SetField("tomadorCep", FormatarUtils.FormatarTelefone(tCep));
                }

                var tUF = rpsZero.Tomador.UfTomador;
                if (!string.IsNullOrWhiteSpace(tUF))
                {
                    dadosPdf.SetField("tUF", tUF.ToUpper());
                }

                // Builds the client address from its parts as "type street, number, neighbourhood
                // type - neighbourhood", e.g. "Rua Flores, 10, Jardim - Centro". Null parts leave
                // empty gaps between the separators.
                var tEndereco = rpsZero.Tomador.TipoLogradouroTomador + " " +
                rpsZero.Tomador.EnderecoTomador + ", " +
                rpsZero.Tomador.NumeroEnderecoTomador + ", " +
                rpsZero.Tomador.TipoBairroTomador + " - " +
                rpsZero.Tomador.BairroTomador;

                dadosPdf.SetField("tEndereco", tEndereco);

                var tTelefone = rpsZero.Tomador.TelefoneCompletoTomador;
                if (!string.IsNullOrWhiteSpace(tTelefone))
                {
                    dadosPdf.SetField("tTelefone", FormatarUtils.FormatarTelefone(tTelefone));
                }

                var tEmail = rpsZero.Tomador.EmailTomador;
                if (!string.IsNullOrWhiteSpace(tEmail))
                {
                    dadosPdf.SetField("tomadorEmail", tEmail);
                }

                var tRazaoSocial = rpsZero.Tomador.RazaoSocialTomador;
                if (!string.IsNullOrWhiteSpace(tRazaoSocial))
                {
                    dadosPdf.SetField("razaoSocialT", tRazaoSocial.ToUpper());
                }

                var tNumDocReceita = rpsZero.Tomador.CpfCnpjTomador;
                if (!string.IsNullOrWhiteSpace(tNumDocReceita))
                {
                    dadosPdf.SetField("numDocReceitaT", FormatarUtils.FormatarCpfCnpj(tNumDocReceita));
                }

                dadosPdf.SetField("inscricaoT", rpsZero.Tomador.InscricaoMunicipalTomador);

                #endregion

                #region Impostos

                lastCommand = "--> carregando dados do Valores Tributos Federais";
                // Federal retentions default to zero. Each one is replaced only when its text is
                // not blank.
                decimal pis = 0.00M;
                decimal cofins = 0.00M;
                decimal inss = 0.00M;
                decimal ir = 0.00M;
                decimal csll = 0.00M;

                var rpsPis    = rpsZero.Valores.ValorPis;
                var rpsCofins = rpsZero.Valores.ValorCofins;
                var rpsInss   = rpsZero.Valores.ValorInss;
                var rpsIr     = rpsZero.Valores.ValorIr;
                var rpsCsll   = rpsZero.Valores.ValorCsll;

                // lastCommand marks the conversion stage, so a FormatException from any of these
                // parses is reported with this step.
                lastCommand   = "--> convertendo para decimal os Valores Tributos Federais. Valor: " ;
                if (!string.IsNullOrWhiteSpace(rpsPis))
                {
                    lastCommand=string.Format("{0}{1}", lastCommand, pis);
                    // These parses use the invariant culture, like SetDadosRps, so "10.50" reads
                    // as 10.50 whatever culture the host thread runs in.
                    pis = decimal.Parse(rpsPis, CultureInfo.InvariantCulture);
                }
                if (!string.IsNullOrWhiteSpace(rpsCofins))
                {
                    lastCommand = string.Format("{0}{1}", lastCommand, cofins);
                    cofins = decimal.Parse(rpsCofins, CultureInfo.InvariantCulture);
                }
                if (!string.IsNullOrWhiteSpace(rpsInss))
                {
                    lastCommand = string.Format("{0}{1}", lastCommand, inss);
                    inss = decimal.Parse(rpsInss, CultureInfo.InvariantCulture);
                }
                if (!string.IsNullOrWhiteSpace(rpsIr))
                {
                    lastCommand = string.Format("{0}{1}", lastCommand, ir);
                    ir = decimal.Parse(rpsIr, CultureInfo.InvariantCulture);
                }
                if (!string.IsNullOrWhiteSpace(rpsCsll))
                {
                    lastCommand = string.Format("{0}{1}", lastCommand, csll);
                    csll = decimal.Parse(rpsCsll, CultureInfo.InvariantCulture);
                }

                // The whole service description goes into one field; the item rows further down
                // list the services separately.
                lastCommand = "--> carregando descricao RPS";
                dadosPdf.SetField("descricao", rpsZero.Discriminacao);

                lastCommand = "--> formatando valores tributos federais";
                // Invariant-parsed values are printed with pt-BR grouping and two decimals, e.g.
                // 6.5 becomes "R$ 6,50".
                dadosPdf.SetField("retValorPIS", "R$ " + pis.ToString("N", new CultureInfo("pt-BR")));
                dadosPdf.SetField("retValorCofins", "R$ " + cofins.ToString("N", new CultureInfo("pt-BR")));
                dadosPdf.SetField("retValorINSS", "R$ " + inss.ToString("N", new CultureInfo("pt-BR")));
                dadosPdf.SetField("retValorIR", "R$ " + ir.ToString("N", new CultureInfo("pt-BR")));
                dadosPdf.SetField("retValorCSLL", "R$ " + csll.ToString("N", new CultureInfo("pt-BR")));
                
                lastCommand = "--> calculando deducoes e formatando campos. Valor: ";
                decimal valorServicos = 0.00M;
                decimal valorDeducoes = 0.00M;
                decimal _valorBaseCalculo;
                // Services and deductions come from the lot-level totals, not from the first RPS.
                // With several RPS in a lot, these amounts cover the whole lot while the other
                // fields describe only the first RPS.
                var rpsValorServicos = _lote.ValorTotalServicos;
                var rpsValorDeducoes = _lote.ValorTotalDeducoes;
                if (!string.IsNullOrWhiteSpace(rpsValorServicos))
                {
                    lastCommand = string.Format("{0}{1}", lastCommand, rpsValorServicos);
                    valorServicos = decimal.Parse(rpsValorServicos, CultureInfo.InvariantCulture);
                }
                if (!string.IsNullOrWhiteSpace(rpsValorDeducoes))
                {
                    lastCommand = string.Format("{0}{1}", lastCommand, rpsValorDeducoes);
                    valorDeducoes = decimal.Parse(rpsValorDeducoes, CultureInfo.InvariantCulture);
                }
                
                lastCommand = "--> calculando base de calculo e formatando campos";
                // The base is services minus deductions, e.g. 1000.00 - 200.00 = 800.00. There is
                // no floor at zero, so deductions above the services value give a negative base.
                _valorBaseCalculo = valorServicos - valorDeducoes;
                dadosPdf.SetField("valorServicos", "R$ " + valorServicos.ToString("N", new CultureInfo("pt-BR")));
                dadosPdf.SetField("valorDeducoes", "R$ " + valorDeducoes.ToString("N", new CultureInfo("pt-BR")));
                dadosPdf.SetField("valorBaseCalculo", "R$ " + _valorBaseCalculo.ToString("N", new CultureInfo("pt-BR")));
                
                lastCommand = "--> calculando ALIQUOTAATIVIDADE. Valor: ";
                var rpsAliquotaAtividade = rpsZero.Valores.Aliquota;
                decimal valorIss = 0.00M;
                // With a blank rate, valorIss stays zero and the ISS fields below show R$ 0,00.
                if (!string.IsNullOrWhiteSpace(rpsAliquotaAtividade))
                {
                    lastCommand = string.Format("{0}{1}", lastCommand, rpsAliquotaAtividade);
                    // The ISS amount is base × rate / 100.
                    // Example: base 1000.00 with rate "5" gives 50.00. It stays zero when the
                    // rate is blank.
                    valorIss = _valorBaseCalculo * decimal.Parse(rpsAliquotaAtividade, CultureInfo.InvariantCulture) / 100;
                }

                lastCommand = "--> carrregando alíquota atividade";
                // The rate is printed as its raw text plus "%": "5" prints as "5%" and a blank
                // rate as "%".
                dadosPdf.SetField("valorAliquota", rpsAliquotaAtividade + "%");

                // Holds the ISS only when it is retained, so that it is subtracted from the net
                // value with the federal retentions.
                decimal rTotal = 0.00M;

                lastCommand = "--> carrregando tipo recolhimento";
                // A "R" value, in either case, prints the computed ISS as retained and the ISS due
                // as zero. Any other non-null value does the opposite. When the value is null,
                // neither ISS field is set and rTotal stays zero.
                if (rpsZero.TipoRecolhimento != null)
                {
                    if (rpsZero.TipoRecolhimento.ToUpper() == "R")
                    {
                        dadosPdf.SetField("valorISSRetido", "R$ " + valorIss.ToString("N", new CultureInfo("pt-BR")));
                        dadosPdf.SetField("valorISS", "R$ 0,00");
                        rTotal = valorIss;
                    }
                    else
                    {
                        dadosPdf.SetField("valorISS", "R$ " + valorIss.ToString("N", new CultureInfo("pt-BR")));
                        dadosPdf.SetField("valorISSRetido", "R$ 0,00");
                    }
                }

                #endregion

                #region Informacoes NFS-e

                // Unlike SetDadosRps, these two fields are set even for an RPS printout, where the
                // number is empty.
                dadosPdf.SetField("numNFSE", rpsZero.InfoPdf.NumNfse);
                dadosPdf.SetField("codVerificacao", rpsZero.InfoPdf.CodVerificacao);
                // This check uses IsNullOrEmpty, so a whitespace-only cancellation date still adds
                // the banner.
                if (!string.IsNullOrEmpty(rpsZero.InfoPdf.DataCancelamento))
                {
                    dadosPdf.SetField("nfseCancelada", "NFS-e Cancelada em " + rpsZero.InfoPdf.DataCancelamento);
                }

                #endregion Informacoes NFS-e

                #region Discriminação Serviços, Item Serviço              
                // i numbers the template rows, so items fill tributavel[0], item[0], qtde[0] and
                // so on, in list order.
                int i = 0;
                decimal valorTotalItem = 0.00M;
                decimal valorUnitario = 0.00M;

                lastCommand = "--> carrregando itens Discriminação Serviços";
                foreach (var v in rpsZero.ItensServico)
                {
                    var strValorUnitario = v.ValorUnitario;
                    // Both values are reset to zero after each row. Without that reset, a blank
                    // value in one item would print the previous item's amount.
                    if (!string.IsNullOrWhiteSpace(strValorUnitario)) valorUnitario = decimal.Parse(strValorUnitario, CultureInfo.InvariantCulture);
                    var strValorTotal = v.ValorTotal;
                    if (!string.IsNullOrWhiteSpace(strValorTotal)) valorTotalItem = decimal.Parse(strValorTotal, CultureInfo.InvariantCulture);
                    var itemServicoDescricao = v.DiscriminacaoServico;
                    // Only the Environment.NewLine sequence is replaced by ", ", which keeps a
                    // multi-line description on one row.
                    if (!string.IsNullOrWhiteSpace(itemServicoDescricao))
                        itemServicoDescricao = itemServicoDescricao.Replace(Environment.NewLine, ", ");

                    dadosPdf.SetField("tributavel[" + i + "]", v.Tributavel);
                    dadosPdf.SetField("item[" + i + "]", itemServicoDescricao);
                    dadosPdf.SetField("qtde[" + i + "]", v.Quantidade);
                    dadosPdf.SetField("unitario[" + i + "]", "R$ " + valorUnitario.ToString("N", new CultureInfo("pt-BR")));
                    dadosPdf.SetField("total[" + i + "]", "R$ " + valorTotalItem.ToString("N", new CultureInfo("pt-BR")));
                    i++;
                    valorTotalItem = 0.00M;
                    valorUnitario = 0.00M;
                }
                #endregion

                #region GN102

                // These service-classification fields are written only when present, except the
                // place of service, which is always copied.
                dadosPdf.SetField("municipioPrestacao", rpsZero.Prestacao.NomeMunicipioPrestacao);

                var codCnae = rpsZero.CodigoCnae;
                if (!string.IsNullOrWhiteSpace(codCnae))
                    dadosPdf.SetField("codCnae", codCnae);
                
                var descricaoCnae = rpsZero.DescricaoCnae;
                if (!string.IsNullOrWhiteSpace(descricaoCnae))
                    dadosPdf.SetField("descricaoCnae", descricaoCnae);
                
                var codigoItemListaServico = rpsZero.ItemListaServico;
                if (!string.IsNullOrWhiteSpace(codigoItemListaServico))
                    dadosPdf.SetField("codigoItemListaServico", codigoItemListaServico);
                
                var descricaoItemListaServico = rpsZero.DescricaoItemListaServico;
                if (!string.IsNullOrWhiteSpace(descricaoItemListaServico))
                    dadosPdf.SetField("descricaoItemListaServico", descricaoItemListaServico);               

                // The net value is the base minus the federal retentions and any retained ISS.
                // Example: base 800.00, with PIS 6.50, COFINS 30.00, IR 15.00, CSLL 10.00 and a
                // retained 5% ISS of 40.00, gives 800.00 - 101.50 = "R$ 698,50". If the ISS is not
                // retained, the same data gives "R$ 738,50".
                decimal valorLiquido = (valorServicos - valorDeducoes) - (pis + cofins + inss + ir + csll + rTotal);
                dadosPdf.SetField("retValorLiquido", "R$ " + valorLiquido.ToString("N", new CultureInfo("pt-BR")));

                #endregion GN102
                
                #region Nomear Campos variaveis

                lastCommand = "carrregando campos GN102 - adicionais...";
                dadosPdf.SetField("nomeCampo1", rpsZero.InfoPdf.NomeCampo1);
                dadosPdf.SetField("nomeCampo2", rpsZero.InfoPdf.NomeCampo2);
                dadosPdf.SetField("nomeCampo3", rpsZero.InfoPdf.NomeCampo3);
                dadosPdf.SetField("nomeCampo4", rpsZero.InfoPdf.NomeCampo4);

                dadosPdf.SetField("descricaoCampo1", rpsZero.InfoPdf.DescricaoCampo1);
                dadosPdf.SetField("descricaoCampo2", rpsZero.InfoPdf.DescricaoCampo2);
                dadosPdf.SetField("descricaoCampo3", rpsZero.InfoPdf.DescricaoCampo3);
                dadosPdf.SetField("descricaoCampo4", rpsZero.InfoPdf.DescricaoCampo4);
                #endregion Nomear Campos variaveis

                lastCommand = "finalizando dados do Stamper...";
                // Flattening and closing complete the PDF in the memory stream before GerarPdf
                // writes it. As in SetDadosRps, this must be the last step.
                _stamper.FormFlattening = true;
                _stamper.Close();
            }
            catch (FormatException fe)
            {
                string msg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(fe);
                msg = msg + Environment.NewLine + "Erro em SetDadosRps: " + lastCommand;
                Log.Error("SetDadosRps:", fe);
                resultError = msg;
                return false;
            }
            catch (Exception ex)
            {
                string msg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                msg = msg + Environment.NewLine + "Erro em SetDadosRps: " + lastCommand;
                Log.Error("SetDadosRps:", ex);
                resultError = msg;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses the lot text into a Lote with TabelaDados.GerarGenerico and keeps it in _lote for
        /// the later steps. It returns false with the parser's message when parsing fails, and
        /// false with a conversion-error message when an exception is thrown. _lote changes only on
        /// success.
        /// </summary>
        public bool InicializarTabelaDadosImpressao(string conteudoLoteTxt, out RetNfseEasy retNfseEasy)
        {
            using (ThreadContext.Stacks["NDC"].Push("InicializarTabelaDadosImpressao"))
            {
                try
                {
                    Lote lote;
                    if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out lote, out retNfseEasy))
                    {
                        // If the parser's reply serializes to blank, it is replaced with a generic
                        // "uncatalogued error" message so the caller always gets some text back.
                        if (string.IsNullOrWhiteSpace(retNfseEasy.SerializeToXml()))
                            retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", "Erro ao carregar dados do modelo Genérico.");
                        return false;
                    }
                    else
                    {
                        _lote = lote;
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged only at debug level, and its message goes into the
                    // reply as the detail text.
                    Log.Debug(ex.Message);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1039|Ocorreu um erro na conversão do TXT para PDF.|", ex.Message);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Generates the PDF for one lot and reports every outcome through retNfseEasy instead of
        /// throwing. On success, PdfNome holds the full saved path. The order of steps matters: the
        /// path and the lot must be set before the template is chosen, and the stamper and logo
        /// must be ready before a fill-in method runs. Each early exit leaves retNfseEasy with a
        /// message and writes no file.
        /// </summary>
        public void GerarPdf(string codIbgeMunicipio, string conteudoLoteTxt, string fullPath, string logoBase64, out RetNfseEasy retNfseEasy)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarPdf"))
            {
                Log.Debug("Início GerarPdf (Genérico)");
                // Blank input returns at once, before the municipality, path or template are
                // touched.
                if (string.IsNullOrWhiteSpace(conteudoLoteTxt))
                {
                    Log.Debug(string.Format("GerarPdf - Erro: Parâmetro txt em branco. \r\n{0}", conteudoLoteTxt));
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1047|Conteúdo texto de RPS ou NFSe vazio, não pode gerar PDF, verifique sua chamada.|");
                    return;
                }
                Log.Debug(string.Format("GerarPdf (Genérico) - Buscando município: {0}", codIbgeMunicipio));
                // The municipality name comes from configuration by IBGE code and is used only for
                // the "Prefeitura Municipal de" heading.
                _cidade = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.NOME);
                Log.Debug(string.Format("GerarPdf (Genérico) - Município: {0}", _cidade));
                // Splits fullPath into the output folder and file name. On failure it returns with
                // the helper's message, or a generic one when that message is blank.
                if (!ManipularArquivo.InicializarCaminhoImpressao(fullPath, out _pathToSave, out _fileNameToSave, out retNfseEasy))
                {
                    if (string.IsNullOrWhiteSpace(retNfseEasy.SerializeToXml()))
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", "Erro ao carregar dados do modelo ABRASF.");
                    return;
                }

                if (!InicializarTabelaDadosImpressao(conteudoLoteTxt, out retNfseEasy))
                {
                    if (string.IsNullOrWhiteSpace(retNfseEasy.SerializeToXml()))
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", "Erro ao carregar dados do modelo ABRASF.");
                    return;
                }

                // This call sits outside the try below, so an exception here reaches GerarPdf's
                // caller rather than becoming a RetNfseEasy message.
                var rpsZero = _lote.ListaRps.First();

                // Either of the two version values selects the DSF templates and SetDadosRpsDsf.
                // The version text is parsed with int.Parse outside the try, so a non-numeric
                // version throws to the caller.
                var isDsf = int.Parse(Main.GetVersao(codIbgeMunicipio)) == (int)Projeto.Servicos.Generico.Comum.VersaoSchema.V3_NFSE_DSF || int.Parse(Main.GetVersao(codIbgeMunicipio)) == (int)Projeto.Servicos.Generico.Comum.VersaoSchema.V3_NFSE_VITORIA;

                #region Selecionar Template

                // Two flags give four templates: whether an NFS-e number exists chooses NFS-e over
                // RPS, and isDsf chooses DSF over ABRASF.
                if (!string.IsNullOrWhiteSpace(rpsZero.InfoPdf.NumNfse))
                {
                    _isNfse = true;                    
                    var strTemplate = isDsf ? Main.DllAppSettings.AppSettings.ModeloNfseDsf : Main.DllAppSettings.AppSettings.ModeloNfseAbrasf;
                    // The template sits in the Forms folder next to the library, joined with a
                    // Windows-style backslash.
                    _pathToTemplate = Path.Combine(Main.DllPath, "Forms\\" + strTemplate);
                }
                else
                {
                    _isNfse = false;
                    var strTemplate = isDsf ? Main.DllAppSettings.AppSettings.ModeloRpsDsf : Main.DllAppSettings.AppSettings.ModeloRpsAbrasf;
                    _pathToTemplate = Path.Combine(Main.DllPath, "Forms\\" + strTemplate);
                }

                #endregion Selecionar Template

                #region Definir Nome Arquivo PDF
                if (string.IsNullOrWhiteSpace(_fileNameToSave))
                {
                    // The generated name uses the NFS-e or RPS number plus a 14-digit
                    // yyyyMMddHHmmss timestamp. For example, NFS-e 123 gives
                    // "nfse-123-<timestamp>.pdf" and RPS 45 gives "rps-45-<timestamp>.pdf".
                    _fileNameToSave = (_isNfse ? "nfse-" + rpsZero.InfoPdf.NumNfse : "rps-" + rpsZero.Numero) + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pdf";
                }
                #endregion

                #region Criação do PDF

                try
                {
                    Log.Debug("GerarPdf (Genérico) - Inicio criar pdf");
                    // The base class method opens the template and returns, through out
                    // parameters, the memory stream and the stamper writing into it. Both fields
                    // must be set before a fill-in method runs.
                    GetPdfStamper(_pathToTemplate, out _ms, out _stamper);

                    // Must be assigned before the fill-in methods run, because they read the logo
                    // from this field.
                    _logoBase64 = logoBase64;

                    
                    if (isDsf)
                    {
                        string error; 
                        // A DSF failure is turned into an exception, so the shared catch below
                        // builds the conversion-error reply with the DSF error text as its detail.
                        if (!SetDadosRpsDsf(out error))
                            throw new Exception(error);
                    }
                    else
                    {
                        SetDadosRps();
                    }

                    Log.Debug("GerarPdf (Genérico) - Gravando arquivo.");
                    //Grava os arquivos PDF na pasta destino
                    if (!GravarArquivos(_pathToSave, _fileNameToSave, _ms, out retNfseEasy))
                    {
                        if (string.IsNullOrWhiteSpace(retNfseEasy.SerializeToXml()))
                            retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", "Erro ao gravar o PDF do RPS ou NFS-e.");
                        return;
                    }
                    Log.Debug("GerarPdf (Genérico) - Arquivo salvo com sucesso.");
                    // Success is reported only after the file has been written, and the full saved
                    // path is placed in PdfNome.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|1|Processado com Sucesso.|");
                    retNfseEasy.PdfNome = Path.Combine(_pathToSave, _fileNameToSave);
                }
                catch (Exception ex)
                {
                    // Any failure in template loading, filling or saving ends here as a
                    // conversion-error reply carrying the exception message.
                    Log.Fatal(string.Format("GerarPdf (Genérico) - Erro ao gerar pdf. Mensagem: {0}.", ex.Message));
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1039|Ocorreu um erro na conversão do TXT para PDF.|", ex.Message);
                }
                finally
                {
                    // Runs on every path through the try, including the early return after a
                    // failed write, and closes the memory stream and any other open PDF objects.
                    if (_ms != null) _ms.Close();
                    if (_pdfCopy != null) _pdfCopy.Close();
                    if (_doc != null) _doc.Close();
                }

                #endregion

            }
        }
 
    }
}
