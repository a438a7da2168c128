/*
 * Fills a PDF form template with the data of one RPS or NFS-e taken from the DSF lot text and
 * writes the result to disk. GerarPdf drives the work: it checks the input, resolves the output
 * folder and file name through ManipularArquivo, and parses the text into the RPS and provider
 * hashtables. It then picks the NFS-e or RPS template depending on whether an NFS-e number is
 * present, opens the stamper, and calls SetDadosRps and GravarArquivos in that order. The instance
 * fields carry state between these steps, so SetDadosRps works only after GerarPdf has set the
 * tables, stamper and logo. Failures reach the caller as a RetNfseEasy message with a numeric
 * code.
 */
namespace RenriDex.FrameWork
{
    #region

    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;

    using iTextSharp.text.pdf;

    using log4net;

    using SharedUtils;

    using ImageDrawing = System.Drawing.Image;

    #endregion

    /// <summary>
    /// One instance holds the state of one generation, because GerarPdf stores tables, paths and
    /// the stamper in fields that SetDadosRps and the finally block later read.
    /// </summary>
    public class ImpressaoRpsDsf : ImpressaoRpsBase
    {
        internal static readonly ILog log = LogManager.GetLogger("ImpressaoRpsDsf");

        public ImpressaoRpsDsf()
        {
        }

        #region Fields

        private iTextSharp.text.Document _doc = null;

        private PdfCopy _pdfCopy = null;

        /// <summary>
        /// Folder returned by InicializarCaminhoImpressao, used by GravarArquivos and in PdfNome.
        /// </summary>
        private string _pathToSave;

        private string _pathToTemplate;

        /// <summary>
        /// File name returned by InicializarCaminhoImpressao; it is empty when the caller gave only
        /// a folder, and GerarPdf then builds one.
        /// </summary>
        private string _fileNameToSave;

        private string _cidade;

        /// <summary>
        /// Set in GerarPdf when the RPS table has a NUMNFSE key; it chooses the template and which
        /// emission date SetDadosRps prints.
        /// </summary>
        private bool _isNfse;

        /// <summary>
        /// Produced by GetPdfStamper over the template; SetDadosRps fills, flattens and closes it.
        /// </summary>
        private PdfStamper _stamper;

        /// <summary>
        /// Produced together with the stamper, passed to GravarArquivos and closed in GerarPdf's
        /// finally block.
        /// </summary>
        private MemoryStream _ms;

        /// <summary>
        /// Provider-level table from TabelaDados.GerarDsf; SetDadosRps reads the service and
        /// deduction totals from it, not from _htRps.
        /// </summary>
        private Hashtable _htPrestador;

        /// <summary>
        /// First RPS of the lot; the source of almost every printed field.
        /// </summary>
        private Hashtable _htRps;

        /// <summary>
        /// Logo as Base64 text; when it is set it takes precedence over the CAMINHOLOGOPDF path.
        /// </summary>
        private string _logoBase64;

        #endregion

        #region Methods

        /// <summary>
        /// Writes the template's form fields from _htRps and _htPrestador, computes the tax base,
        /// ISS and net value, then flattens and closes the stamper. situacao is updated before each
        /// stage, so on any exception the returned message names the stage that failed; the method
        /// returns false with that message instead of throwing.
        /// </summary>
        private bool SetDadosRps(out string resultError)
        {
            string situacao = "--> Inciando processamento RPS DSF";
            resultError = string.Empty;

            try
            {
                // All field writes go through CamposPdf over the stamper's AcroFields.
                var pdf = new CamposPdf(this._stamper.AcroFields);

                situacao = "--> carregando dados rps";
                pdf.SetField("numRPS", (string)this._htRps["NUMRPS"]);
                pdf.SetField("serieRPS", (string)this._htRps["SERIERPS"]);
                pdf.SetField("tipoRPS", (string)this._htRps["TIPORPS"]);

                situacao = "--> carregando data de emissao";
                // An NFS-e prints its own emission date; an RPS prints the RPS date.
                if (this._isNfse)
                    pdf.SetField("dtEmissao", (string)this._htRps["DATAEMISSAONFSE"]);
                else
                    pdf.SetField("dtEmissao", (string)this._htRps["DATAEMISSAORPS"]);


                iTextSharp.text.Image img = null;
                situacao = "--> carregando caminho logo PDF";
                if (!string.IsNullOrWhiteSpace(this._logoBase64))
                {
                    byte[] imageBytes = Convert.FromBase64String(_logoBase64);
                    img = iTextSharp.text.Image.GetInstance(imageBytes);
                }
                else
                {
                    // GetImgLogoPath falls back to the Forms folder and then a default logo, and
                    // returns empty when none exists, so img stays null and the logotipo field is
                    // left as the template has it.
                    var logoPdfStr = ManipularArquivo.GetImgLogoPath((string)this._htRps["CAMINHOLOGOPDF"]);
                    if (!string.IsNullOrWhiteSpace(logoPdfStr))
                    {
                        img = iTextSharp.text.Image.GetInstance(logoPdfStr);
                    }
                }
                if (img != null)
                {
                    // Only the width is scaled to 80%; for example, a 200-point-wide image becomes
                    // 160 points.
                    img.ScaleAbsoluteWidth(img.ScaledWidth * 0.8f);
                    // The logo is shown by replacing the logotipo field with an icon-only push
                    // button that keeps the image's proportions and always scales it to the
                    // button.
                    PushbuttonField bt = pdf.GetNewPushbuttonFromField("logotipo");

                    bt.Layout = PushbuttonField.LAYOUT_ICON_ONLY;
                    bt.ProportionalIcon = true;
                    bt.IconFitToBounds = false;
                    bt.ScaleIcon = PushbuttonField.SCALE_ICON_ALWAYS;
                    bt.Image = img;
                    pdf.ReplacePushbuttonField("logotipo", bt.Field);
                }

                situacao = "--> carregando dados do Municipio";
                // The city name comes from the municipality configuration read in GerarPdf and is
                // printed in upper case after the "PREFEITURA MUNICIPAL DE " prefix.
                string cidade = "Prefeitura Municipal de " + this._cidade;
                pdf.SetField("prestadorCidade", cidade.ToUpper());

                // esdar no rodapé
                string rodape = (string)this._htRps["RODAPETEXTOLIVRE"];
                if (!string.IsNullOrWhiteSpace(rodape))
                {
                    pdf.SetField("rodapeTextoLivre", rodape);
                }

                situacao = "--> carregando dados do Prestador";
                string cnpj = (string)this._htRps["CPFCNPJPRESTADOR"];
                if (!string.IsNullOrWhiteSpace(cnpj))
                {
                    pdf.SetField("numDocReceita", FormatarUtils.FormatarCpfCnpj(cnpj));
                }

                pdf.SetField("inscricao", (string)this._htRps["INSCRICAOMUNICIPALPRESTADOR"]);

                // DDD and number are joined before formatting; a missing key concatenates as empty
                // text, so when both are absent the field is skipped.
                string telefone = (string)this._htRps["DDDPRESTADOR"]
                                  + (string)this._htRps["TELEFONEPRESTADOR"];
                if (!string.IsNullOrWhiteSpace(telefone))
                {
                    pdf.SetField(
                        "pTelefone",
                        FormatarUtils.FormatarTelefone(telefone));
                }

                string prestadorCep = (string)this._htRps["CEPPRESTADOR"];
                if (!string.IsNullOrWhiteSpace(prestadorCep))
                {
                    pdf.SetField("prestadorCep",FormatarUtils.FormatarTelefone(prestadorCep));                    
                }

                string prestadorEmail = (string)this._htRps["EMAILPRESTADOR"];
                if (!string.IsNullOrWhiteSpace(prestadorEmail))
                    pdf.SetField("prestadorEmail", prestadorEmail);

                string prestadorNome = (string)this._htRps["RAZAOSOCIALPRESTADOR"];
                if (!string.IsNullOrWhiteSpace(prestadorNome))
                {
                    pdf.SetField("razaoSocial", prestadorNome.ToUpper());
                }

                string pMunicipio = (string)this._htRps["MUNICIPIOPRESTADOR"];
                if (!string.IsNullOrWhiteSpace(pMunicipio))
                {
                    pdf.SetField("pMunicipio", pMunicipio.ToUpper());
                }

                string pUF = (string)this._htRps["UFPRESTADOR"];
                if (!string.IsNullOrWhiteSpace(pUF))
                {
                    pdf.SetField("pUF", pUF.ToUpper());
                }

                string pEndereco = (string)this._htRps["ENDERECOPRESTADOR"];
                if (!string.IsNullOrWhiteSpace(pEndereco))
                {
                    pdf.SetField("pEndereco", pEndereco);
                }

                situacao = "--> carregando dados do Tomador";
                string tMunicipio = (string)this._htRps["CIDADETOMADORDESCRICAO"];
                if (!string.IsNullOrWhiteSpace(tMunicipio))
                {
                    pdf.SetField("tMunicipio", tMunicipio.ToUpper());
                }

                string tomadorCep = (string)this._htRps["CEPTOMADOR"];
                if (!string.IsNullOrWhiteSpace(tomadorCep))
                {
                    pdf.SetField(
                        "tomadorCep",
                        FormatarUtils.FormatarTelefone(tomadorCep));
                }

                string tUF = (string)this._htRps["UFTOMADOR"];
                if (!string.IsNullOrWhiteSpace(tUF))
                {
                    pdf.SetField("tUF", tUF.ToUpper());
                }

                // The address is always written, even when parts are missing; absent keys
                // concatenate as empty text and leave only the separators.
                string tEndereco = (string)this._htRps["TIPOLOGRADOUROTOMADOR"]
                                    + " "
                                    + (string)this._htRps["LOGRADOUROTOMADOR"]
                                    + ", "
                                    + (string)this._htRps["NUMEROENDERECOTOMADOR"]
                                    + ", "
                                    + (string)this._htRps["TIPOBAIRROTOMADOR"]
                                    + " - "
                                    + (string)this._htRps["BAIRROTOMADOR"];

                
                pdf.SetField("tEndereco", tEndereco);

                string tTelefone = (string)this._htRps["DDDTOMADOR"]
                                  + (string)this._htRps["TELEFONETOMADOR"];
                if (!string.IsNullOrWhiteSpace(tTelefone))
                {
                    pdf.SetField(
                        "tTelefone",
                        FormatarUtils.FormatarTelefone(tTelefone));
                    
                }

                string tomadorEmail = (string)this._htRps["EMAILTOMADOR"];
                if (!string.IsNullOrWhiteSpace(tomadorEmail))
                    pdf.SetField("tomadorEmail", tomadorEmail);

                string tomadorNome = (string)this._htRps["RAZAOSOCIALTOMADOR"];
                if (!string.IsNullOrWhiteSpace(tomadorNome))
                {
                    pdf.SetField("razaoSocialT", tomadorNome.ToUpper());
                }

                string tomadorCnpj = (string)this._htRps["CPFCNPJTOMADOR"];
                if (!string.IsNullOrWhiteSpace(tomadorCnpj))
                {
                    pdf.SetField("numDocReceitaT",FormatarUtils.FormatarCpfCnpj(tomadorCnpj));
                }

                pdf.SetField(
                    "inscricaoT",
                    (string)this._htRps["INSCRICAOMUNICIPALTOMADOR"]);

                situacao = "--> carregando dados do Valores Tributos Federais";
                // Each federal tax defaults to 0 when its text is blank, so it prints as R$ 0,00
                // and subtracts nothing from the net value.
                decimal valorPis = 0;
                decimal valorCofins = 0;
                decimal valorInss = 0;
                decimal valorIr = 0;
                decimal valorCsll = 0;

                string strValorPis = (string)this._htRps["VALORPIS"];
                string strValorCofins = (string)this._htRps[@"VALORCOFINS"];
                string strValorInss = (string)this._htRps["VALORINSS"];
                string strValorIr = (string)this._htRps["VALORIR"];
                string strValorCsll = (string)this._htRps["VALORCSLL"];


                // Parsing uses the invariant culture, so the decimal separator is a dot, and the
                // amounts parsed so far are added to this text for the error message.
                situacao = "--> convertendo para decimal os Valores Tributos Federais. Valor: ";
                if (!string.IsNullOrWhiteSpace(strValorPis))
                {
                    situacao = string.Format("{0}{1}", situacao, strValorPis);
                    valorPis = decimal.Parse(strValorPis, CultureInfo.InvariantCulture);
                }

                if (!string.IsNullOrWhiteSpace(strValorCofins))
                {
                    situacao = string.Format("{0}{1}", situacao, strValorCofins);
                    valorCofins = decimal.Parse(strValorCofins, CultureInfo.InvariantCulture);
                }

                if (!string.IsNullOrWhiteSpace(strValorInss))
                {
                    situacao = string.Format("{0}{1}", situacao, strValorInss);
                    valorInss = decimal.Parse(strValorInss, CultureInfo.InvariantCulture);
                }

                if (!string.IsNullOrWhiteSpace(strValorIr))
                {
                    situacao = string.Format("{0}{1}", situacao, strValorIr);
                    valorIr = decimal.Parse(strValorIr, CultureInfo.InvariantCulture);
                }

                if (!string.IsNullOrWhiteSpace(strValorCsll))
                {
                    situacao = string.Format("{0}{1}", situacao, strValorCsll);
                    valorCsll = decimal.Parse(strValorCsll, CultureInfo.InvariantCulture);
                }


                situacao = "--> carregando descricao RPS";
                pdf.SetField("descricao", (string)this._htRps["DESCRICAORPS"]);

                situacao = "--> formatando valores tributos federais";
                // The "N" format with pt-BR culture uses a dot for thousands and a comma with two
                // decimals, so 1234.5 prints as "R$ 1.234,50".
                pdf.SetField(
                    "retValorPIS",
                    "R$ " + valorPis.ToString("N", new CultureInfo("pt-BR")));
                pdf.SetField(
                    "retValorCofins",
                    "R$ " + valorCofins.ToString("N", new CultureInfo("pt-BR")));
                pdf.SetField(
                    "retValorINSS",
                    "R$ " + valorInss.ToString("N", new CultureInfo("pt-BR")));

                pdf.SetField("retValorIR", "R$ " + valorIr.ToString("N", new CultureInfo("pt-BR")));
                pdf.SetField(
                    "retValorCSLL",
                    "R$ " + valorCsll.ToString("N", new CultureInfo("pt-BR")));

                situacao = "--> calculando deducoes e formatando campos. Valor: ";
                decimal valorTotalDeducoes = 0;
                decimal valorTotalServicos = 0;

                // These totals come from the provider table, not the RPS table, and default to 0
                // when blank.
                string strvalorTotalServicos = (string)this._htPrestador["VALORTOTALSERVICOS"];
                string strvalorTotalDeducoes = (string)this._htPrestador["VALORTOTALDEDUCOES"];

                if (!string.IsNullOrWhiteSpace(strvalorTotalServicos))
                {
                    situacao = string.Format("{0}{1}", situacao, strvalorTotalServicos);
                    valorTotalServicos = decimal.Parse(strvalorTotalServicos, CultureInfo.InvariantCulture);
                }

                if (!string.IsNullOrWhiteSpace(strvalorTotalDeducoes))
                {
                    situacao = string.Format("{0}{1}", situacao, strvalorTotalDeducoes);
                    valorTotalDeducoes = decimal.Parse(strvalorTotalDeducoes, CultureInfo.InvariantCulture);
                }


                situacao = "--> calculando base de calculo e formatando campos";
                // Example: services of 1000.00 and deductions of 200.00 give a base of 800.00.
                decimal valorBaseCalculo = valorTotalServicos - valorTotalDeducoes;

                pdf.SetField(
                    "valorServicos",
                    "R$ " + valorTotalServicos.ToString("N", new CultureInfo("pt-BR")));
                pdf.SetField(
                    "valorDeducoes",
                    "R$ " + valorTotalDeducoes.ToString("N", new CultureInfo("pt-BR")));
                pdf.SetField(
                    "valorBaseCalculo",
                    "R$ " + valorBaseCalculo.ToString("N", new CultureInfo("pt-BR")));

                situacao = "--> calculando ALIQUOTAATIVIDADE. Valor: ";
                string strVlrAliq = (string)this._htRps["ALIQUOTAATIVIDADE"];
                decimal valorIss = 0;

                if (!string.IsNullOrWhiteSpace(strVlrAliq))
                {
                    situacao = string.Format("{0}{1}", situacao, strVlrAliq);
                    // The rate is a percentage: with a base of 800.00 and a rate of "5", ISS is
                    // 800.00 * 5 / 100 = 40.00. A blank rate leaves ISS at 0.
                    valorIss = valorBaseCalculo * decimal.Parse(strVlrAliq, CultureInfo.InvariantCulture) / 100;
                }

                situacao = "--> carrregando alíquota atividade";
                // The rate is printed as its raw text plus "%", so "5" becomes "5%", independent
                // of the parsing above.
                pdf.SetField(
                    "valorAliquota",
                    (string)this._htRps["ALIQUOTAATIVIDADE"] + "%");

                decimal valorIssRetido = 0;

                situacao = "--> carrregando tipo recolhimento";
                // Type "R" in any case means ISS is withheld: the amount goes to valorISSRetido,
                // valorISS shows zero, and the amount is later subtracted from the net value. Any
                // other type prints it as ISS due and leaves valorIssRetido at 0.
                if (this._htRps["TIPORECOLHIMENTO"].ToString().ToUpper() == "R")
                {
                    pdf.SetField(
                        "valorISSRetido",
                        "R$ " + valorIss.ToString("N", new CultureInfo("pt-BR")));
                    pdf.SetField("valorISS", "R$ 0,00");

                    valorIssRetido = valorIss;
                }
                else
                {
                    pdf.SetField(
                        "valorISS",
                        "R$ " + valorIss.ToString("N", new CultureInfo("pt-BR")));
                    pdf.SetField("valorISSRetido", "R$ 0,00");
                }

                pdf.SetField("numNFSE", (string)this._htRps["NUMNFSE"]);
                pdf.SetField("codVerificacao", (string)this._htRps["CODVERIFICACAO"]);

                // A cancellation date, when present, is printed as a cancellation notice.
                if (!string.IsNullOrEmpty((string)this._htRps["DATACANCELAMENTO"]))
                {
                    pdf.SetField(
                        "nfseCancelada",
                        "NFS-e Cancelada em " + (string)this._htRps["DATACANCELAMENTO"]);
                }

                // Popula os itens de serviço
                ArrayList servicos = (ArrayList)this._htRps["SERVICOS"];

                // x numbers the template's repeated rows, giving field names such as item[0] and
                // item[1] in the order of the SERVICOS list.
                int x = 0;
                decimal valorTotalServicoItem = 0;
                decimal valorUnitarioServicoItem = 0;

                situacao = "--> carrregando itens Discriminação Serviços";
                foreach (Hashtable servico in servicos)
                {
                    string valorUnitario = (string)servico["VALORUNITARIO"];
                    if (!string.IsNullOrWhiteSpace(valorUnitario))
                        valorUnitarioServicoItem = decimal.Parse(valorUnitario, CultureInfo.InvariantCulture);

                    string strValorTotal = (string)servico["VALORTOTAL"];
                    if (!string.IsNullOrWhiteSpace(strValorTotal))
                        valorTotalServicoItem = decimal.Parse(strValorTotal, CultureInfo.InvariantCulture);

                    string item = (string)servico["DISCRIMINACAOSERVICO"];
                    // Line breaks in the description become commas so the item fits one field
                    // line; a blank description is written unchanged.
                    if (!string.IsNullOrWhiteSpace(item))

                        item = item.Replace(Environment.NewLine, ", ");

                    pdf.SetField("tributavel[" + x + "]", (string)servico["TRIBUTAVEL"]);
                    pdf.SetField("item[" + x + "]", item);
                    pdf.SetField("qtde[" + x + "]", (string)servico["QUANTIDADE"]);
                    pdf.SetField(
                        "unitario[" + x + "]",
                        "R$ " + valorUnitarioServicoItem.ToString("N", new CultureInfo("pt-BR")));
                    pdf.SetField(
                        "total[" + x + "]",
                        "R$ " + valorTotalServicoItem.ToString("N", new CultureInfo("pt-BR")));

                    x++;
                    // Resetting after each item makes a missing value print as R$ 0,00 instead of
                    // repeating the previous item's value.
                    valorTotalServicoItem = 0;
                    valorUnitarioServicoItem = 0;
                }

                pdf.SetField("municipioPrestacao", (string)this._htRps["MUNICIPIOPRESTACAODESCRICAO"]);

                string codCnae = (string)this._htRps["CODIGOATIVIDADECNAE"];
                if (!string.IsNullOrWhiteSpace(codCnae))
                    pdf.SetField("codCnae", codCnae);

                string cnaeDesc = (string)this._htRps["DESCRICAOCNAE"];
                if (!string.IsNullOrWhiteSpace(cnaeDesc))
                    pdf.SetField("descricaoCnae", cnaeDesc);

                string codLista = (string)this._htRps["CODITEMLISTASERVICO"];
                if (!string.IsNullOrWhiteSpace(codLista))
                    pdf.SetField("codigoItemListaServico", codLista);

                string codListaDesc = (string)this._htRps["DESCRICAOITEMLISTASERVICO"];
                if (!string.IsNullOrWhiteSpace(codListaDesc))
                    pdf.SetField("descricaoItemListaServico", codListaDesc);

                // Net value is services minus deductions, federal taxes and withheld ISS. Example:
                // 1000.00 - 200.00 - 6.50 PIS - 30.00 COFINS - 0 INSS - 15.00 IR - 10.00 CSLL -
                // 40.00 withheld ISS = 698.50, printed as R$ 698,50.
                decimal valorLiquidoCalculado = valorTotalServicos
                                                - valorTotalDeducoes
                                                - valorPis
                                                - valorCofins
                                                - valorInss
                                                - valorIr
                                                - valorCsll
                                                - valorIssRetido;

                situacao = "carrregando campos W - adicionais...";
                pdf.SetField("retValorLiquido","R$ " + valorLiquidoCalculado.ToString("N", new CultureInfo("pt-BR")));

                // The four free name and description pairs are copied straight from the RPS table.
                pdf.SetField("nomeCampo1", (string)this._htRps["NOMECAMPO1"]);
                pdf.SetField("nomeCampo2", (string)this._htRps["NOMECAMPO2"]);
                pdf.SetField("nomeCampo3", (string)this._htRps["NOMECAMPO3"]);
                pdf.SetField("nomeCampo4", (string)this._htRps["NOMECAMPO4"]);

                pdf.SetField("descricaoCampo1", (string)this._htRps["DESCRICAOCAMPO1"]);
                pdf.SetField("descricaoCampo2", (string)this._htRps["DESCRICAOCAMPO2"]);
                pdf.SetField("descricaoCampo3", (string)this._htRps["DESCRICAOCAMPO3"]);
                pdf.SetField("descricaoCampo4", (string)this._htRps["DESCRICAOCAMPO4"]);

                situacao = "finalizando dados do Stamper...";
                // Flattening turns the field values into page content, so the output is no longer
                // an editable form; Close completes the stamped document, which has to happen
                // before GerarPdf hands the stream to GravarArquivos.
                this._stamper.FormFlattening = true;

                this._stamper.Close();
            }
            catch (FormatException frmtEx)
            {
                string msgDetalhada = MessageUtils.ExtractMessageAndStackTrace(frmtEx);
                msgDetalhada = msgDetalhada + Environment.NewLine + "Erro em SetDadosRps: " + situacao;
                ProjetoBase.Log.Error("SetDadosRps:", frmtEx);
                resultError = msgDetalhada;
                return false;
            }
            catch (Exception ex)
            {
                string msgDetalhada = MessageUtils.ExtractMessageAndStackTrace(ex);
                msgDetalhada = msgDetalhada + Environment.NewLine + "Erro em SetDadosRps: " + situacao;
                ProjetoBase.Log.Error("SetDadosRps:", ex);
                resultError = msgDetalhada;
                return false;
            }

            return true;
        }

        
        /// <summary>
        /// Parses the lot text with TabelaDados.GerarDsf into the provider table and the RPS list.
        /// A parser failure whose message serializes to blank is replaced by the generic code
        /// -1999; an exception becomes code -1039 with its message.
        /// </summary>
        public bool InicializarTabelaDadosImpressao(string conteudoLoteTxt, out RetNfseEasy retNfseEasy)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("InicializarTabelaDadosImpressao"))
            {
                retNfseEasy = null;
                this._htPrestador = new Hashtable();
                ArrayList arRps = new ArrayList();
                try
                {
                    if (!TabelaDados.GerarDsf(conteudoLoteTxt, out arRps, out _htPrestador, out retNfseEasy))
                    {
                        if (string.IsNullOrWhiteSpace(retNfseEasy.SerializeToXml()))
                            retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", "Erro ao carregar dados do modelo ABRASF.");
                            
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Debug(ex.Message);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1039|Ocorreu um erro na conversão do TXT para PDF.|", ex.Message);
                    return false;
                }

                // Only the first RPS of the lot is printed.
                this._htRps = (Hashtable)arRps[0];

                return true;
            }
        }

        /// <summary>
        /// Entry point: produces one PDF at fullPath, which may be a .pdf file or a folder, and
        /// reports through retNfseEasy; on success the code is 1 and PdfNome holds the written
        /// path.
        /// </summary>
        public void GerarPdf(
            string codIbgeMunicipio,
            string conteudoLoteTxt,
            string fullPath,
            string logoBase64,
            out RetNfseEasy retNfseEasy)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("GerarPdf"))
            {
                retNfseEasy = null;

                // Empty input is rejected with -1047 before any folder or file work.
                if (string.IsNullOrWhiteSpace(conteudoLoteTxt))
                {
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1047|Conteúdo texto de RPS ou NFSe vazio, não pode gerar PDF, verifique sua chamada.|");
                    return;
                }

                this._cidade = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio,MunicipioKeyValues.Municipio);

                // Splits fullPath into folder and file name and creates the folder if it is
                // missing.
                if (!ManipularArquivo.InicializarCaminhoImpressao(fullPath, out _pathToSave, out _fileNameToSave, out retNfseEasy))
                {
                    if (string.IsNullOrWhiteSpace(retNfseEasy.SerializeToXml()))
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", "Erro ao carregar dados do modelo ABRASF.");

                    return;
                }

                if (!this.InicializarTabelaDadosImpressao(conteudoLoteTxt,out retNfseEasy))
                {
                    if (string.IsNullOrWhiteSpace(retNfseEasy.SerializeToXml()))
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", "Erro ao carregar dados do modelo ABRASF.");

                    return;
                }

                #region [ Informar caminho PDF do modelo a ser utilizado ]

                // The presence of NUMNFSE decides between the NFS-e and RPS templates, both in the
                // Forms folder next to the DLL.
                if (this._htRps.ContainsKey("NUMNFSE"))
                {
                    this._isNfse = true;
                    this._pathToTemplate = Path.Combine(Main.DllPath, "Forms\\" + Main.DllAppSettings.AppSettings.ModeloNfseDsf);
                }
                else
                {
                    this._isNfse = false;
                    this._pathToTemplate = Path.Combine(Main.DllPath, "Forms\\" + Main.DllAppSettings.AppSettings.ModeloRpsDsf);
                }

                #endregion

                // When only a folder was given, the name is built from the document type and its
                // number plus a yyyyMMddHHmmss timestamp, as "rps-" + number + "-" + timestamp +
                // ".pdf".
                if (string.IsNullOrWhiteSpace(_fileNameToSave))
                {
                    if (this._isNfse)
                        _fileNameToSave = "nfse-" + _htRps["NUMNFSE"] + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pdf";
                    else
                        _fileNameToSave = "rps-" + _htRps["NUMRPS"] + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pdf";
                }

                try
                {
                    this.GetPdfStamper(this._pathToTemplate, out this._ms, out this._stamper);
                    // Stored before SetDadosRps, which reads it when placing the logo.
                    this._logoBase64 = logoBase64;
                    
                    string result;
                    // A failed fill is turned into an exception so the catch below reports it as
                    // -1039 with the detailed stage message.
                    if (!this.SetDadosRps(out result)) throw new Exception(result);

                    if (!this.GravarArquivos(this._pathToSave, this._fileNameToSave, this._ms, out retNfseEasy))
                    {
                        if (string.IsNullOrWhiteSpace(retNfseEasy.SerializeToXml()))
                            retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", "Erro ao gravar o PDF do RPS ou NFS-e.");

                        return;
                    }

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|1|Processado com Sucesso.|");
                    retNfseEasy.PdfNome = Path.Combine(this._pathToSave, this._fileNameToSave);
                }
                catch (Exception ex)
                {
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1039|Ocorreu um erro na conversão do TXT para PDF.|", ex.Message);
                }
                finally
                {
                    // Cleanup runs on every path out of the try, including the early return after
                    // a failed write.
                    if (this._ms != null)
                        this._ms.Close();

                    if (this._pdfCopy != null)
                        this._pdfCopy.Close();

                    if (this._doc != null)
                        this._doc.Close();
                }
            }
        }

        #endregion
    }
}
