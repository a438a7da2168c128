/*
 * Connects the program's NFS-e operations to a municipal SOAP service under urn:NFSE. A batch text
 * is parsed into RPS objects and mapped into an EnviarLoteRpsEnvio, then serialized. Each RPS is
 * signed, then the whole lot is signed, and the lot is posted; queries and cancellations build
 * their request objects the same way. Every request is XML-serialized, HTML-encoded into an
 * inputXML string inside a fixed SOAP envelope, and sent through HelperWs.CallWebService; the
 * reply is cut out of its item element and decoded. Networked calls load a certificate and wrap
 * their work in EasySslValidator override and restore. They map failures to pipe-delimited
 * RetNfseEasy codes.
 */
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.wsGeNfeV10;
using log4net;
using SharedUtils;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web;
namespace RenriDex.GeNfeV10
{
    /// <summary>
    /// Classe que faz a intermediação entre o e-gestor e GeNfeV10.
    /// </summary>
    internal class GeNfeV10 : Implementacao
    {
        /// <summary>
        /// Opening of every request envelope: XML declaration, a SOAP 1.1 envelope with RPC
        /// encoding style, the tns prefix bound to urn:NFSE, and the xsi/xsd prefixes that the
        /// inputXML element's xsi:type="xsd:string" attribute relies on. It leaves soap:Body open
        /// so the operation element can follow, and _soapHeaderTail closes it.
        /// </summary>
        private static readonly string _soapHeader =
            @"<?xml version=""1.0"" encoding=""utf-8""?><soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:soapenc=""http://schemas.xmlsoap.org/soap/encoding/"" xmlns:tns=""urn:NFSE"" xmlns:types=""urn:NFSE/encodedTypes"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""><soap:Body soap:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/"">";

        /// <summary>
        /// Closes the Body and Envelope opened by _soapHeader; the two are passed together to
        /// HelperWs.CallWebService around one operation element.
        /// </summary>
        private static readonly string _soapHeaderTail = @"</soap:Body></soap:Envelope>";

        /// <summary>
        /// Shared static holder for the last error reply, with one value per thread, so concurrent
        /// calls on different threads do not overwrite each other's value.
        /// </summary>
        [ThreadStatic]
        internal static FrameWork.RetNfseEasy RetNfseEasy;

        /// <summary>
        /// Static but not per thread, and written by every constructor call, so each service method
        /// reads the value from the most recently constructed instance, whatever its municipality.
        /// Besides the constructor, the field is only read as the argument to
        /// EasySslValidator.OverrideValidation.
        /// </summary>
        internal static Boolean SetExpect100Continue;

        /// <summary>
        /// Inicia as Configurações na primeira passagem da chamada.
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        public GeNfeV10(string codIbgeMunicipio)
        {
            // log4net NDC push; disposing the returned scope pops it, so every log line written
            // inside the block carries this name and the tag is removed when the block exits, even
            // by exception. Every method in the class repeats this pattern with its own name, so
            // nested calls show as a path of tags.
            using (ThreadContext.Stacks["NDC"].Push("GeNfeV10"))
            {
                // Switches the calling thread's culture to en-US and leaves it that way after the
                // constructor returns. The later DateTime.Parse and decimal.Parse calls in
                // InicializarAbrasf and InicializarGenerico use it when they run on this same
                // thread, so a value such as "1234.56" reads with '.' as the decimal separator.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                ProjetoBase.Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].",
                                                    codIbgeMunicipio));

                // Reads the municipality's Expect100Continue attribute and parses it as a boolean
                // ("true" or "false", any letter case). The out target is the shared static field
                // itself, so the parse writes it directly.
                var setBool = Boolean.TryParse(SharedUtils.MunicipioSettings.
                    GetAtributoXmConfig(codIbgeMunicipio,SharedUtils.MunicipioKeyValues.Expect100Continue), out SetExpect100Continue);

                // Any text TryParse rejects, such as an empty value or "sim", leaves the field
                // false and logs an error instead of throwing, so construction still completes.
                if (!setBool)
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro " +
                        "[SetExpect100Continue] definido como falso");
                }
            }
        }

        #region implementação Herança da Classe GenericoServidor

        /// <summary>
        /// Retorno a função interna da implementação da ABRASF V_10.
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="conteudoLoteTxt"></param>
        /// <param name="certFileNameOrThumbPrint"></param>
        /// <param name="senha"></param>
        /// <returns></returns>
        internal override string
            EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint,
                               string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GeNfeV10.EnviarLoteGenerico(). " +
                    "codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                // Plain delegation: the whole send path, including parsing, mapping, signing and
                // error mapping, lives in RecepcionarLoteRpsTxt, and this method adds only its own
                // log tag.
                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Método interno para verificar a situação do Lote na implementação da ABRASF V0.10.
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="cnpj"></param>
        /// <param name="inscricaoEmissor"></param>
        /// <param name="protocolo"></param>
        /// <param name="certFileNameOrThumbPrint"></param>
        /// <param name="senha"></param>
        /// <returns></returns>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                       string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GeNfeV10.ConsultarLoteGenerico(). " +
                    "codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                // First asks only for the lot status. The result is XML either way: the service's
                // extracted reply or a serialized RetNfseEasy error.
                var xmlConsulta = ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo,
                                                           certFileNameOrThumbPrint, senha);
                // ProcessarConsultaSituacao converts that XML to pipe text and pulls out the
                // status number, or -1 when the text has no Situacao line.
                var situacao = ProcessarConsultaSituacao(xmlConsulta);

                // Values up to 2, including the -1 for a missing status line, return the status
                // reply itself. Anything above 2 triggers a second service call, ConsultarLoteRps,
                // with the same provider and protocol, and only that reply is returned. For
                // example, status 4 makes two calls and discards the first reply.
                return situacao <= 2
                           ? xmlConsulta
                           : ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo,
                                              certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Método interno para retornar o XML derivado da consulta TXT de verificar a situação do Lote RPS
        /// na implementação da ABRASF V0.10.
        /// </summary>
        /// <param name="consulta"></param>
        /// <returns></returns>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            using (ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                // ConverterXml2Txt is called with an empty municipality code, which it only writes
                // into its log lines. It rewrites DataRecebimento and converts through
                // AbrasfV201.ProtocoloAbrasfV201.GetProtocolo, and on a conversion failure it
                // returns error text instead of throwing.
                var txt = ConverterXml2Txt("", consulta);
                ProjetoBase.Log.Debug(string.Format("<GeNFeV10::ProcessarConsultaSituacao> Consulta xml: {0} {1} Conversao: {2}", consulta, Environment.NewLine, txt));

                // Splitting on each character of Environment.NewLine with RemoveEmptyEntries
                // breaks the text on both '\r' and '\n'. It drops the empty entries that a "\r\n"
                // pair would otherwise leave between lines.
                var linhas = txt.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                // Only the first line that begins with "Situacao", compared case-sensitively, is
                // used; any later status lines are ignored.
                var linhaSituacao = linhas.FirstOrDefault(x => x.StartsWith("Situacao"));

                if (linhaSituacao == null)
                {
                    ProjetoBase.Log.Debug(
                        "Erro no ConsultarSituacaoLoteRps " + consulta);
                    // -1 is below 2, so ConsultarLoteGenerico treats a reply without a status line
                    // like a low status and returns the raw status reply.
                    return -1;
                }

                // Splitting on '|' with RemoveEmptyEntries drops empty fields, so a leading or
                // doubled separator does not shift the field indexes.
                var campos = linhaSituacao.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                // With fewer than four fields the number is the second field, otherwise the third.
                // "Situacao|3" gives [Situacao, 3] and returns 3, while "Situacao|x|4|y" has four
                // fields and returns 4. A line with a single field makes campos[1] throw
                // IndexOutOfRangeException, and non-numeric text makes int.Parse throw
                // FormatException; neither is caught in this method.
                return campos.Length < 4 ? int.Parse(campos[1]) : int.Parse(campos[2]);
            }
        }

        #endregion implementação Herança da Classe GenericoServidor

        #region WebServi

        #region Métodos Internos - Orientação ABRASF

        #region Cancelar NFSe

        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                      string numNfse, string codCancelamento,
                                                      string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GeNfeV10.CancelarNfseGenerico(). " +
                    "codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                // Delegates unchanged to CancelarNfse, which loads the certificate, builds, signs
                // and posts the request, and maps its failures to error codes.
                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento,
                                           certFileNameOrThumbPrint, senha);
            }
        }

        #endregion Cancelar NFSe

        #region Consultar NFSe

        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor,
                                                       string inscricaoEmissor, string numNfse, string dataInicial,
                                                       string dataFinal, string cnpjTomador, string inscricaoTomador,
                                                       string cnpjIntermediario, string inscricaoIntermediario,
                                                       string razaoSocialIntermediario, string certFileNameOrThumbPrint,
                                                       string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GeNfeV10.CancelarNfseGenerico(). " +
                    "codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                // Passes every filter through to ConsultarNfse, which decides which of them enter
                // the request based on whether they are empty.
                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial,
                                            dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario,
                                            inscricaoIntermediario, razaoSocialIntermediario,
                                            certFileNameOrThumbPrint, senha);
            }
        }

        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GeNfeV10.Echo(). " +
                    "codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // Answers locally by formatting the received code and text into one message. No
                // certificate, SSL override or service call is involved, so the answer comes back
                // even when the service cannot be reached.
                return string.Format("Método chamado GeNfeV10.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].",
                                     codIbgeMunicipio,
                                     texto);
            }
        }

        #endregion Consultar NFSe

        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GeNfeV10.ConverterXml2Txt(). " +
                    "codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                try
                {
                    // DataRecebimento is rewritten first so the converter receives its time part
                    // with colons instead of hyphens.
                    xml = GetXmlRetorno(xml);
                    return AbrasfV201.ProtocoloAbrasfV201.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    // The log keeps both the received XML and the exception, and the reply below
                    // keeps the exception message, so the failing document can be found
                    // afterwards.
                    ProjetoBase.Log.Error("[GeNfeV10] Erro em ConverterXml2Txt(). (1.) Erro na analise do documento XML recebido." +
                                    @" Verifique se o documento informado está correto." +
                                    $" Codigo Municipio: [{codIbgeMunicipio}], XML Recebido: {xml}", ex);
                    // The error also goes into the per-thread RetNfseEasy field, replacing any
                    // earlier value on this thread.
                    RetNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1031| Falha na conversão do XML. O documento " +
                        "pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|",
                        ex.Message);
                    // Unlike the other failure paths in the class, which return SerializeToXml,
                    // this one returns MsgErrToStringTxt, so a caller expecting converted text
                    // gets text back, not XML.
                    return RetNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt,
                                              string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GeNfeV10.RecepcionarLoteRpsTxt(). " +
                    "codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio,
                                                    certFileNameOrThumbPrint));
                ProjetoBase.Log.Debug("Entrando no método GeNfeV10.RecepcionarLoteRpsTxt. Município: " +
                                          codIbgeMunicipio);

                ProjetoBase.Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");
                // Records the processing stage for the error message. InicializarAbrasf and
                // InicializarGenerico receive it as an out argument, which aliases this variable,
                // so every stage they record stays visible here even when they throw midway.
                var posicaoCampo = "";
                try
                {
                    LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
                    Lote loteRpsGenerico = new Lote();

                    // A batch text starting with "GN", case-sensitively, goes to the generic
                    // layout parser; any other start, including empty text, goes to the ABRASF
                    // layout. A null text throws here, inside the try, and ends as error -1020.
                    var isGenerico = conteudoLoteTxt.StartsWith("GN");

                    posicaoCampo = "Iniciando validação de dados.";
                    if (isGenerico)
                    {
                        // The parser fills loteRpsGenerico or, on failure, the per-thread
                        // RetNfseEasy field through its out parameters. A false result returns
                        // that error as XML, and nothing is mapped, signed or sent.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRpsGenerico,out RetNfseEasy))
                        {
                            return RetNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        // Same contract for the ABRASF layout: a false result returns the parser's
                        // RetNfseEasy error as XML before any mapping.
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out RetNfseEasy))
                        {
                            return RetNfseEasy.SerializeToXml();
                        }
                    }

                    // Only the object matching the parsed layout is mapped; the other was created
                    // only for the out parameter and stays unused. Both mappers return an
                    // EnviarLoteRpsEnvio, so the rest of the path is shared.
                    var lote = isGenerico
                                ? InicializarGenerico(out posicaoCampo,  loteRpsGenerico)
                                : InicializarAbrasf(out posicaoCampo, loteRpsAbrasf);

                    ProjetoBase.Log.Debug("Inicia serialização do lote.");

                    // The lot is serialized into a stream, then flushed and rewound to position 0.
                    // A reader starts at the current position, which after writing is the end of
                    // the stream, so skipping the rewind would yield an empty string.
                    var xmlStream = SharedUtils.XmlUtils.SerializeToXmlStream(lote);
                    xmlStream.Flush();
                    xmlStream.Position = 0;
                    // The reader and stream are closed only after the whole XML text is held in a
                    // string.
                    StreamReader xSR = new StreamReader(xmlStream);
                    var xml = xSR.ReadToEnd();
                    xSR.Close();
                    xmlStream.Close();

                    ProjetoBase.Log.Debug("(GeNfeV10) ws. RecepcionarLoteRpsTxt Executando chamada do método para envio do lote."); posicaoCampo = "Executando chamada do método para envio do lote.";

                    // The XML text, not the object, is handed on, because the signing steps work
                    // on the serialized document.
                    return
                        InternalRecepcionarLoteRps(codIbgeMunicipio, xml,
                                                   certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // The message joins the last stage in posicaoCampo with the exception text. A
                    // bad aliquot, for example, gives "...: Aliquota. Erro: ...", which points
                    // support to the failing field.
                    var error = "Erro em ReceptionarLoteRpsTxt: " + posicaoCampo + ". Erro: " + ex.Message;
                    ProjetoBase.Log.Error(string.Format("(GeNfeV10) Erro em RecepcionarLoteRpsTxt:[{0}]", posicaoCampo),
                                    ex);
                    // A local object is used here, so unlike the other failure paths this one
                    // leaves the per-thread RetNfseEasy field unchanged. Failures inside
                    // InternalRecepcionarLoteRps seldom reach this catch, because that method
                    // catches Exception and returns its own error XML.
                    RetNfseEasy retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento" +
                            " informado está correto.|", error);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        #region Consultar Situação do Lote

        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                          string protocolo, string certFileNameOrThumbPrint,
                                                          string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GeNfeV10.ConsultarSituacaoLoteRps(). " +
                    "codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio,
                                                    certFileNameOrThumbPrint));

                try
                {
                    // Applied before any certificate or network work and paired with
                    // RestoreValidation in the finally block. The restore therefore runs on every
                    // exit, including the early certificate returns inside the try.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);


                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The third argument is true when the X509KeyStorageFlags application setting
                    // is non-blank. The result of loading comes back in situacaoCertificado and is
                    // checked before the certificate is used.
                    var certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                                                                      !string.IsNullOrWhiteSpace(
                                                                          Main.DllAppSettings.AppSettings.
                                                                              X509KeyStorageFlags), out situacaoCertificado);
                    // Each recognised certificate problem returns its own serialized code, -1058,
                    // -1059 or -1060, before any request is built and without writing the
                    // per-thread RetNfseEasy field.
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CadeiaNaoValida:
                                return
                                    new RetNfseEasy(
                                        "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, " +
                                        "exporte com toda a cadeia para processar corretamente.|").
                                        SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, " +
                                                       "atualize seu certificado antes de emitir NFS-e.|").
                                    SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Nulo:
                                return
                                    new RetNfseEasy(
                                        "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado " +
                                        "de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    // Request identifying the provider and the protocol to look up; all three
                    // values are copied as received, with no formatting or checks.
                    ConsultarSituacaoLoteRpsEnvio xconsulta = new ConsultarSituacaoLoteRpsEnvio()
                    {
                        Prestador = new tcIdentificacaoPrestador()
                        {
                            Cnpj = cnpj,
                            InscricaoMunicipal = inscricaoEmissor
                        },
                        Protocolo = protocolo
                    };

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // Serialized to the string that becomes the inputXML text; the same string is
                    // logged with indentation by GetFormatXml.
                    string xmlenvio = XmlUtils.Serialize(xconsulta);

                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de ws.ConsultarSituacaoLoteRps():{0}{1}",
                                                  Environment.NewLine,
                                                  SharedUtils.FormatarUtils.GetFormatXml(xmlenvio)));

                    // Resolves the service proxy for the municipality. Only its Url and
                    // ClientCertificates are used, because the call itself goes through HelperWs.
                    var servico = WsHelper.GetWebService<NFSE>(codIbgeMunicipio);

                    // Adds the loaded certificate to the proxy's certificate collection; the call
                    // below receives only servico.Url.
                    servico.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GeNfeV10) ws.ConsultarSituacaoLoteRps().");
                    // The request XML is HTML-encoded so its angle brackets and ampersands travel
                    // as character data of the xsd:string inputXML element instead of being read
                    // as SOAP markup. The action string names the urn:NFSE operation that the
                    // operation element matches.
                    var retorno = HelperWs.CallWebService(servico.Url, "urn:NFSE#ConsultarSituacaoLoteRps", _soapHeader,
                                              $"<tns:ConsultarSituacaoLoteRps><inputXML xsi:type=\"xsd:string\">{HttpUtility.HtmlEncode(xmlenvio)}</inputXML></tns:ConsultarSituacaoLoteRps>", _soapHeaderTail);

                    ProjetoBase.Log.Debug($"(GeNfeV10) ws.ConsultarSituacaoLoteRps() - Retorno WS: {retorno}");

                    // Cuts the payload out of the SOAP reply, decodes it and rewrites its
                    // DataRecebimento time part before it is logged and returned.
                    var xmlConvertido = GetXmlRetornoSoap(retorno);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarSituacaoLoteRps(): {0}{1}", Environment.NewLine,
                                                  SharedUtils.FormatarUtils.GetFormatXml(xmlConvertido)));

                    return xmlConvertido;
                }
                catch (CryptographicException cex)
                {
                    // CryptographicException and WebException are caught before the general
                    // Exception, as C# requires for more specific types. They give -1028 and
                    // -1026, and every other exception gets this operation's own code, -1032; all
                    // three also store the error in the per-thread field.
                    var message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(cex);
                    ProjetoBase.Log.Error("Erro em (GeNfeV10) ws.ConsultarSituacaoLoteRps().", cex);
                    RetNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, " +
                            "consulte o log para maiores detalhes.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (WebException wex)
                {
                    // A WebException raised anywhere in the try maps to -1026, with the message
                    // and stack trace extracted for the reply.
                    var message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(wex);
                    ProjetoBase.Log.Error("Erro em (GeNfeV10) ws.ConsultarSituacaoLoteRps().", wex);
                    RetNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), " +
                            "verifique as conexões de Rede.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // Any other exception maps to -1032. This includes a Substring error from a
                    // reply without a closing </item> tag.
                    var message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GeNfeV10) ws.ConsultarSituacaoLoteRps().", ex);
                    RetNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|",
                            message);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs after returns and exceptions alike, undoing the OverrideValidation
                    // applied at the start of the try.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion Consultar Situação do Lote

        #region Métodos Opcionais da ABRASF

        #region Consultar NFSe por RPS

        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                     string numRps, string serieRps, string tipoRps,
                                                     string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GeNfeV10.ConsultarNfsePorRps(). " +
                    "codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio,
                                                    certFileNameOrThumbPrint));

                try
                {
                    // Same sequence as ConsultarSituacaoLoteRps: validation override, certificate
                    // check, request object, serialization, post, extraction, and restore in
                    // finally.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // Loaded only to check its status here; a non-Ok status listed below returns
                    // early.
                    var certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                                                            !string.IsNullOrWhiteSpace(
                                                                Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CadeiaNaoValida:
                                return
                                    new RetNfseEasy(
                                        "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, " +
                                        "exporte com toda a cadeia para processar corretamente.|").
                                        SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, " +
                                                       "atualize seu certificado antes de emitir NFS-e.|").
                                    SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Nulo:
                                return
                                    new RetNfseEasy(
                                        "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado " +
                                        "de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    // Identifies the RPS by provider, number and series. Tipo is set separately
                    // below because converting it can fail.
                    ConsultarNfseRpsEnvio consulta = new ConsultarNfseRpsEnvio()
                    {
                        Prestador = new tcIdentificacaoPrestador()
                        {
                            Cnpj = cnpj,
                            InscricaoMunicipal = inscricaoEmissor
                        },
                        IdentificacaoRps = new tcIdentificacaoRps()
                        {
                            Numero = numRps,
                            Serie = serieRps
                        }
                    };

                    try
                    {
                        // Convert.ToSByte accepts only integer text from -128 to 127. A null
                        // tipoRps converts to 0 instead of failing, while "x" or "300" throw and
                        // are handled below.
                        consulta.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        // This failure returns a plain sentence rather than a serialized
                        // RetNfseEasy, and does not write the per-thread field; the finally block
                        // still restores validation.
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    string xmlenvio = XmlUtils.Serialize(consulta);

                    var servico = WsHelper.GetWebService<NFSE>(codIbgeMunicipio);

                    // Logs the action, header, encoded body and tail joined into one string, the
                    // same pieces passed as separate arguments to the call below.
                    ProjetoBase.Log.Debug(
                        String.Format("Iniciando chamada ao Web Service (GeNfeV10) ws.ConsultarNfseRps(). Envelope SOAP {0}",
                                Environment.NewLine) + string.Format("{0}",
                                   "urn:NFSE#ConsultarNfseRps" + _soapHeader + $"<tns:ConsultarNfseRps><inputXML xsi:type=\"xsd:string\">{HttpUtility.HtmlEncode(xmlenvio)}</inputXML></tns:ConsultarNfseRps>" + _soapHeaderTail)
                        );
                    // Posts the encoded RPS request under the ConsultarNfseRps action and
                    // operation element.
                    var retorno = HelperWs.CallWebService(servico.Url, "urn:NFSE#ConsultarNfseRps", _soapHeader,
                                              $"<tns:ConsultarNfseRps><inputXML xsi:type=\"xsd:string\">{HttpUtility.HtmlEncode(xmlenvio)}</inputXML></tns:ConsultarNfseRps>", _soapHeaderTail);

                    ProjetoBase.Log.Debug($"(GeNfeV10) ws.ConsultarNfseRps() - Retorno WS: {retorno}");

                    // Extraction and DataRecebimento rewrite, as in the other queries, before
                    // logging and returning.
                    var xmlConvertido = GetXmlRetornoSoap(retorno);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfseRps(): {0}{1}", Environment.NewLine,
                                                  SharedUtils.FormatarUtils.GetFormatXml(xmlConvertido)));

                    return xmlConvertido;
                }
                catch (CryptographicException cex)
                {
                    var message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(cex);
                    ProjetoBase.Log.Error("Erro CryptographicException em (GeNfeV10) ws.ConsultarNfsePorRps().", cex);
                    RetNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, " +
                            "consulte o log para maiores detalhes.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (WebException wex)
                {
                    var message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(wex);
                    ProjetoBase.Log.Error("Erro WebException em (GeNfeV10) ws.ConsultarNfsePorRps().", wex);
                    RetNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), " +
                            "verifique as conexões de Rede.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // General failures in this method report -1033; crypto and network failures
                    // keep the shared codes -1028 and -1026.
                    var message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro Exception em (GeNfeV10) ws.ConsultarNfsePorRps().", ex);
                    RetNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|",
                            message);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion Consultar NFSe por RPS

        #region Consultar Lote

        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                  string protocolo, string certFileNameOrThumbPrint,
                                                  string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GeNfeV10.ConsultarLoteRps(). " +
                    "codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio,
                                                    certFileNameOrThumbPrint));

                try
                {
                    // Follows the same override, certificate check, serialization, post,
                    // extraction and restore sequence, with -1034 for general failures.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);


                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // Loaded only to check its status here; a non-Ok status listed below returns
                    // early.
                    var certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                                                                      !string.IsNullOrWhiteSpace(
                                                                          Main.DllAppSettings.AppSettings.
                                                                              X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CadeiaNaoValida:
                                return
                                    new RetNfseEasy(
                                        "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, " +
                                        "exporte com toda a cadeia para processar corretamente.|").
                                        SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, " +
                                                       "atualize seu certificado antes de emitir NFS-e.|").
                                    SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Nulo:
                                return
                                    new RetNfseEasy(
                                        "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado " +
                                        "de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    // Identifies the lot by provider and protocol. ConsultarLoteGenerico reaches
                    // this method with the same values it used for the status query when the
                    // status is above 2.
                    ConsultarLoteRpsEnvio xconsulta = new ConsultarLoteRpsEnvio()
                    {
                        Prestador = new tcIdentificacaoPrestador()
                        {
                            Cnpj = cnpj,
                            InscricaoMunicipal = inscricaoEmissor
                        },
                        Protocolo = protocolo
                    };

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    string xmlenvio = XmlUtils.Serialize(xconsulta);

                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de ws.ConsultarLoteRps():{0}{1}",
                                                  Environment.NewLine,
                                                  SharedUtils.FormatarUtils.GetFormatXml(xmlenvio)));

                    var servico = WsHelper.GetWebService<NFSE>(codIbgeMunicipio);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GeNfeV10) ws.ConsultarLoteRps().");
                    // Posted under the ConsultarLoteRps action and operation element; the protocol
                    // travels inside the encoded request XML.
                    var retorno = HelperWs.CallWebService(servico.Url, "urn:NFSE#ConsultarLoteRps", _soapHeader,
                                              $"<tns:ConsultarLoteRps><inputXML xsi:type=\"xsd:string\">{HttpUtility.HtmlEncode(xmlenvio)}</inputXML></tns:ConsultarLoteRps>", _soapHeaderTail);

                    ProjetoBase.Log.Debug($"(GeNfeV10) ws.ConsultarLoteRps() - Retorno WS: {retorno}");

                    var xmlConvertido = GetXmlRetornoSoap(retorno);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarLoteRps(): {0}{1}", Environment.NewLine,
                                                  SharedUtils.FormatarUtils.GetFormatXml(xmlConvertido)));

                    return xmlConvertido;
                }
                catch (CryptographicException cex)
                {
                    var message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(cex);
                    ProjetoBase.Log.Error("Erro em (GeNfeV10) ws.ConsultarLoteRps().", cex);
                    RetNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, " +
                            "consulte o log para maiores detalhes.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (WebException wex)
                {
                    var message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(wex);
                    ProjetoBase.Log.Error("Erro em (GeNfeV10) ws.ConsultarLoteRps().", wex);
                    RetNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), " +
                            "verifique as conexões de Rede.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // General failures in this method report -1034.
                    var message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GeNfeV10) ws.ConsultarLoteRps().", ex);
                    RetNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|",
                            message);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion Consultar Lote

        #region Consultar NFSe

        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor,
                                               string numNfse, string dataInicial, string dataFinal, string cnpjTomador,
                                               string inscricaoTomador, string cnpjIntermediario,
                                               string inscricaoIntermediario, string razaoSocialIntermediario,
                                               string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GeNfeV10.ConsultarNfse(). " +
                    "codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio,
                                                    certFileNameOrThumbPrint));

                try
                {
                    // Same override, certificate check, post and restore sequence as the other
                    // queries, with -1035 for general failures.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                                                            !string.IsNullOrWhiteSpace(
                                                                Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CadeiaNaoValida:
                                return
                                    new RetNfseEasy(
                                        "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, " +
                                        "exporte com toda a cadeia para processar corretamente.|").
                                        SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, " +
                                                       "atualize seu certificado antes de emitir NFS-e.|").
                                    SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Nulo:
                                return
                                    new RetNfseEasy(
                                        "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado " +
                                        "de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    // Starts with only the provider. Each filter below is added only when its
                    // input is non-empty, so both empty and null inputs leave the element out of
                    // the request.
                    ConsultarNfseEnvio consulta = new ConsultarNfseEnvio()
                    {
                        Prestador = new tcIdentificacaoPrestador()
                        {
                            Cnpj = cnpjEmissor,
                            InscricaoMunicipal = inscricaoEmissor
                        }
                    };

                    // The note number is copied as text, without conversion.
                    if (!string.IsNullOrEmpty(numNfse))
                        consulta.NumeroNfse = numNfse;

                    // The period is sent only when both dates are given; a single date alone is
                    // dropped. ConvertUtils.StringToDate does the parsing, so a failure there ends
                    // in the general catch as -1035.
                    if (!string.IsNullOrEmpty(dataInicial) && !string.IsNullOrEmpty(dataFinal))
                    {
                        consulta.PeriodoEmissao = new ConsultarNfseEnvioPeriodoEmissao()
                        {
                            DataInicial = ConvertUtils.StringToDate(dataInicial),
                            DataFinal = ConvertUtils.StringToDate(dataFinal)
                        };
                    }

                    // A buyer filter is built only from a non-empty document number; an
                    // inscription given without a number is not sent.
                    if (!string.IsNullOrEmpty(cnpjTomador))
                    {
                        consulta.Tomador = new tcIdentificacaoTomador()
                        {
                            CpfCnpj = new tcCpfCnpj()
                            {
                                Item = cnpjTomador
                            }
                        };

                        // After removing '.', '-' and '/', more than 12 characters marks a CNPJ
                        // and anything shorter a CPF. A formatted 14-digit number strips to 14 and
                        // becomes Cnpj; an 11-digit one becomes Cpf. Item keeps the value as
                        // received, punctuation included.
                        if (FormatarUtils.RemoveFormat(cnpjTomador, ".-/").Length > 12)
                            consulta.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            consulta.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                        consulta.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }

                    // The intermediary is added only when its document number is non-empty; its
                    // inscription and name are then copied even if empty.
                    if (!string.IsNullOrEmpty(cnpjIntermediario))
                    {
                        consulta.IntermediarioServico = new tcIdentificacaoIntermediarioServico()
                        {
                            CpfCnpj = new tcCpfCnpj()
                            {
                                Item = cnpjIntermediario
                            }
                        };

                        // Same punctuation-stripping rule as for the buyer: more than 12 remaining
                        // characters gives Cnpj, otherwise Cpf.
                        if (FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/").Length > 12)
                            consulta.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            consulta.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                        consulta.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                        consulta.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
                    }


                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // Serialized after all optional filters are set, so only the filled ones
                    // appear in the request XML.
                    string xmlenvio = XmlUtils.Serialize(consulta);

                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de ws.ConsultarNfse():{0}{1}",
                                                  Environment.NewLine,
                                                  SharedUtils.FormatarUtils.GetFormatXml(xmlenvio)));

                    var servico = WsHelper.GetWebService<NFSE>(codIbgeMunicipio);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GeNfeV10) ws.ConsultarNfse().");
                    var retorno = HelperWs.CallWebService(servico.Url, "urn:NFSE#ConsultarNfseRps", _soapHeader,
                                              $"<tns:ConsultarNfseRps><inputXML xsi:type=\"xsd:string\">{HttpUtility.HtmlEncode(xmlenvio)}</inputXML></tns:ConsultarNfseRps>", _soapHeaderTail);

                    ProjetoBase.Log.Debug($"(GeNfeV10) ws.ConsultarNfse() - Retorno WS: {retorno}");

                    var xmlConvertido = GetXmlRetornoSoap(retorno);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfse(): {0}{1}", Environment.NewLine,
                                                  SharedUtils.FormatarUtils.GetFormatXml(xmlConvertido)));

                    return xmlConvertido;
                }
                catch (CryptographicException cex)
                {
                    var message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(cex);
                    ProjetoBase.Log.Error("Erro em (GeNfeV10) ws.ConsultarNfse().", cex);
                    RetNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, " +
                            "consulte o log para maiores detalhes.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (WebException wex)
                {
                    var message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(wex);
                    ProjetoBase.Log.Error("Erro em (GeNfeV10) ws.ConsultarNfse().", wex);
                    RetNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), " +
                            "verifique as conexões de Rede.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // General failures in this method report -1035.
                    var message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GeNfeV10) ws.ConsultarNfse().", ex);
                    RetNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|",
                            message);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion Consultar NFSe

        #region Cancelar NFSe

        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                              string numNFSe, string codCancelamento, string certFileNameOrThumbPrint,
                                              string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GeNfeV10.CancelarNfse(). " +
                    "codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio,
                                                    certFileNameOrThumbPrint));

                try
                {
                    // Same override and certificate sequence as the queries; here the certificate
                    // is also used to sign the request.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                                                            !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CadeiaNaoValida:
                                return
                                    new RetNfseEasy(
                                        "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, " +
                                        "exporte com toda a cadeia para processar corretamente.|").
                                        SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, " +
                                                       "atualize seu certificado antes de emitir NFS-e.|").
                                    SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Nulo:
                                return
                                    new RetNfseEasy(
                                        "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado " +
                                        "de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    // CodigoMunicipio is the trimmed IBGE code converted to int. Non-numeric text
                    // throws FormatException, which ends in the general catch as -1036.
                    CancelarNfseEnvio xCancelamento = new CancelarNfseEnvio()
                    {
                        Pedido = new tcPedidoCancelamento()
                        {
                            InfPedidoCancelamento = new tcInfPedidoCancelamento
                            {
                                IdentificacaoNfse = new tcIdentificacaoNfse()
                                {
                                    Cnpj = cnpj,
                                    InscricaoMunicipal = inscricaoEmissor,
                                    Numero = numNFSe,
                                    CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim())
                                }
                            }
                        }
                    };

                    // The cancellation code is copied as received, without checks.
                    xCancelamento.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;

                    // Serializa objeto para string
                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    string xmlenvio = XmlUtils.Serialize(xCancelamento);

                    ProjetoBase.Log.Debug("Convertendo string para array de bytes");
                    // The request XML is encoded as UTF-8 bytes in a stream because
                    // AssinaDocs.AssinaLote signs streams. Its returned stream replaces this
                    // variable.
                    MemoryStream inputStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(xmlenvio));

                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                    // Signs the element named CancelarNfseEnvio with the loaded certificate. The
                    // signed text, not the unsigned xmlenvio, is what gets sent.
                    inputStream = AssinaDocs.AssinaLote(inputStream, "CancelarNfseEnvio", certificado);

                    // Reads the signed stream back to text for the log and for the inputXML body.
                    string cancelamentoAssinado = XmlUtils.MsToString(inputStream);

                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}",
                                                  Environment.NewLine,
                                                  SharedUtils.FormatarUtils.GetFormatXml(cancelamentoAssinado)));

                    var servico = WsHelper.GetWebService<NFSE>(codIbgeMunicipio);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GeNfeV10) ws.CancelarNfse().");
                    // The signed XML is HTML-encoded into inputXML like the other requests.
                    // Encoding is applied after signing, so decoding it on the other side gives
                    // back exactly the signed document.
                    var retorno = HelperWs.CallWebService(servico.Url, "urn:NFSE#CancelarNfse", _soapHeader,
                                              $"<tns:CancelarNfse><inputXML xsi:type=\"xsd:string\">{HttpUtility.HtmlEncode(cancelamentoAssinado)}</inputXML></tns:CancelarNfse>", _soapHeaderTail);

                    ProjetoBase.Log.Debug($"(GeNfeV10) ws.CancelarNfse() - Retorno WS: {retorno}");

                    var xmlConvertido = GetXmlRetornoSoap(retorno);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.CancelarNfse(): {0}{1}", Environment.NewLine,
                                                  SharedUtils.FormatarUtils.GetFormatXml(xmlConvertido)));

                    return xmlConvertido;
                }
                catch (CryptographicException cex)
                {
                    var message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(cex);
                    ProjetoBase.Log.Error("Erro em (GeNfeV10) ws.CancelarNfse().", cex);
                    RetNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, " +
                            "consulte o log para maiores detalhes.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (WebException wex)
                {
                    var message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(wex);
                    ProjetoBase.Log.Error("Erro em (GeNfeV10) ws.CancelarNfse().", wex);
                    RetNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), " +
                            "verifique as conexões de Rede.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // General failures in this method report -1036.
                    var message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GeNfeV10) ws.CancelarNfse().", ex);
                    RetNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|",
                            message);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }//cancelar

        #endregion Cancelar NFSe

        #endregion Métodos Opcionais da ABRASF

        #endregion Métodos Internos - Orientação ABRASF

        #region Métodos Internos

        /// <summary>
        /// Takes the lot XML built by RecepcionarLoteRpsTxt, signs each RPS and then the lot, posts
        /// it, and returns the extracted reply or a serialized RetNfseEasy error. Being static, it
        /// shares only the static fields with the instance methods.
        /// </summary>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml,
                                                         string certFileNameOrThumbPrint,
                                                         string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GeNfeV10.InternalRecepcionarLoteRps(). " +
                    "codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio,
                                                    certFileNameOrThumbPrint));

                try
                {
                    // Override applied before signing and network work; the finally block restores
                    // it on every exit, including the certificate returns.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Configura qual método é para assinar, no caso só tem o Lote então passo na mesma variavel.
                    string tagIdLote = "EnviarLoteRpsEnvio";

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    X509Certificate2 certificado;
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;

                    // The same certificate signs the RPS elements and the lot.
                    certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                                                            !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CadeiaNaoValida:
                                return
                                    new RetNfseEasy(
                                        "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, " +
                                        "exporte com toda a cadeia para processar corretamente.|").
                                        SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, " +
                                                       "atualize seu certificado antes de emitir NFS-e.|").
                                    SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Nulo:
                                return
                                    new RetNfseEasy(
                                        "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado " +
                                        "de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    ProjetoBase.Log.Debug("Certificado carregado.");

                    // The lot XML is encoded as UTF-8 bytes because both signing steps take and
                    // return streams.
                    MemoryStream inputStream =
                        new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    // Inicia a assinatura de todos os RPS.
                    const string tagIdListRps = "ListaRps";
                    const string tagIdRps = "Rps";
                    // Each Rps element inside ListaRps is signed first. The lot signature applied
                    // next covers those RPS signatures; signing the lot first would leave its
                    // digest computed over content that the later RPS signatures would change.
                    inputStream = AssinaDocs.AssinaListaRps(inputStream, tagIdListRps, tagIdRps, certificado);

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    // Inicia a assintatura do Lote.
                    // Retorna um MemoryStream assinado.
                    var xmlAssinado = AssinaDocs.AssinaLote(inputStream, tagIdLote, certificado);
                    // Reads the doubly signed stream back to text, used both for the log and as
                    // the inputXML payload.
                    var xmlTexto = XmlUtils.MsToString(xmlAssinado);
                    ProjetoBase.Log.Debug($"Assinatura do lote terminada. NFS-e assinada:{Environment.NewLine}{SharedUtils.FormatarUtils.GetFormatXml(xmlTexto)}");

                    // Chamar Método no Servidor da Prefeitura.
                    var servico = WsHelper.GetWebService<NFSE>(codIbgeMunicipio);

                    // This complete envelope string is built only for the debug log below. The
                    // call receives the action, header, body and tail as separate arguments.
                    string soapBody =
                        $"urn:NFSE#RecepcionarLoteRPS{_soapHeader}<tns:RecepcionarLoteRPS><inputXML xsi:type=\"xsd:string\">{HttpUtility.HtmlEncode(xmlTexto)}</inputXML></tns:RecepcionarLoteRPS>{_soapHeaderTail}";
                    // Agora sim envia o Lote.
                    ProjetoBase.Log.Debug($"Iniciando chamada ao Web Service (GeNfeV10) ws.RecepcionarLoteRps(). Envelope SOAP:{Environment.NewLine}{soapBody}");
                    // Posts under the RecepcionarLoteRPS action; the signed XML is HTML-encoded so
                    // the service receives it as string data.
                    var retorno = HelperWs.CallWebService(servico.Url, "urn:NFSE#RecepcionarLoteRPS", _soapHeader,
                        $"<tns:RecepcionarLoteRPS><inputXML xsi:type=\"xsd:string\">{HttpUtility.HtmlEncode(xmlTexto)}</inputXML></tns:RecepcionarLoteRPS>", _soapHeaderTail);

                    ProjetoBase.Log.Debug($"(GeNfeV10) ws.RecepcionarLoteRps() - retorno Envelope SOAP: {retorno}");

                    ProjetoBase.Log.Debug("Validando Formato DateTime do Envelope SOAP");
                    // Extracts the payload and rewrites the DataRecebimento time part, which the
                    // preceding log line calls format validation.
                    var xmlConvertido = GetXmlRetornoSoap(retorno);

                    ProjetoBase.Log.Debug($"Retorno do (GeNfeV10) ws.RecepcionarLoteRps() com validação do formato: {Environment.NewLine}{xmlConvertido}");
                    return xmlConvertido;
                }
                catch (CryptographicException cex)
                {
                    // Crypto failures, including signing errors, map to -1028.
                    string message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(cex);
                    ProjetoBase.Log.Error("Erro em (GeNfeV10) ws.InternalRecepcionarLoteRps().", cex);
                    RetNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, " +
                            "consulte o log para maiores detalhes.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (WebException wex)
                {
                    string message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(wex);
                    ProjetoBase.Log.Error("Erro em (GeNfeV10) ws.InternalRecepcionarLoteRps().", wex);
                    RetNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), " +
                            "verifique as conexões de Rede.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // General failures in this method report -1037.
                    string message = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GeNfeV10) ws.InternalRecepcionarLoteRps().", ex);
                    RetNfseEasy =
                        new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|",
                                        message);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        // Inicializa os objetos a serem validados pelo schema XSD da prefeitura.
        private static EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo,
                                                            LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            #region Copia RPS's para o Objeto

            // posicaoCodigo must be assigned before the method returns because it is an out
            // parameter. Each later assignment names the field about to be parsed, so a failure
            // reports that field.
            posicaoCodigo = "Inicia loop";

            // Guarda a coleção de Itens do Rps.
            tcRps[] listaRpss = new tcRps[loteRpsAbrasf.ListaRps.Count];
            // ir is the write index into listaRpss. It advances once per RPS, so after the loop
            // every slot is filled and the array length equals QuantidadeRps.
            int ir = 0;

            foreach (RpsAbrasf item in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (ir + 1) + ".");

                tcRps xmlRps = new tcRps();

                tcInfRps xmlInfRps = new tcInfRps();

                xmlRps.InfRps = xmlInfRps;

                // Number and series are copied as text; Tipo is converted to sbyte by
                // ConvertUtils.GetSbyte.
                xmlInfRps.IdentificacaoRps = new tcIdentificacaoRps()
                {
                    Numero = item.Num,
                    Serie = item.Serie,
                    Tipo = ConvertUtils.GetSbyte(item.Tipo)
                };

                ProjetoBase.Log.Debug(string.Format("Formata Data de Emissão. Entrada: [{0}]", item.DataEmissao));
                // DateTime.Parse uses the thread's current culture, en-US when the constructor ran
                // on this thread. Text it cannot read throws FormatException, reported with
                // whatever stage posicaoCodigo last held, because no stage is set for this field.
                xmlInfRps.DataEmissao = DateTime.Parse(item.DataEmissao);
                // The value is parsed as int first and then narrowed. "1" gives 1, a value above
                // 127 throws OverflowException, and non-numeric text throws FormatException.
                xmlInfRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(item.NaturezaOperacao));

                posicaoCodigo = "RegimeEspecialTributacao";
                // Optional value-type fields set a matching Specified flag, which XmlSerializer
                // checks to decide whether to write the element; without the flag the value would
                // be left out. Empty input leaves both value and flag unset.
                if (!string.IsNullOrEmpty(item.RegimeEspecialTributacao))
                {
                    xmlInfRps.RegimeEspecialTributacao = Convert.ToSByte(item.RegimeEspecialTributacao);
                    xmlInfRps.RegimeEspecialTributacaoSpecified = true;
                }

                // Only "S" or "1" map to 1; any other value, including "s", "N", empty or null,
                // maps to 2.
                var optanteSimplesNacional = item.OptanteSimplesNacional;
                // --
                xmlInfRps.OptanteSimplesNacional = (sbyte)(optanteSimplesNacional == "S" ||
                                                           optanteSimplesNacional == "1"
                                                               ? 1
                                                               : 2);

                // The cultural incentive flag uses the same rule: "S" or "1" give 1, anything else
                // 2.
                var incentivadorCultural = item.IncentivadorCultural;
                // --
                xmlInfRps.IncentivadorCultural = (sbyte)(incentivadorCultural == "S" || incentivadorCultural == "1"
                                                             ? 1
                                                             : 2);

                // Status is converted by ConvertUtils.GetSbyte without a stage name.
                xmlInfRps.Status = ConvertUtils.GetSbyte(item.Status);

                posicaoCodigo = "RpsSubstituida";
                // The replaced-RPS block is created only when its number is present; its series
                // and type are then copied and converted even if empty.
                if (!string.IsNullOrEmpty(item.NumSubst))
                {
                    xmlInfRps.RpsSubstituido = new tcIdentificacaoRps()
                    {
                        Numero = item.NumSubst,
                        Serie = item.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(item.TipoSubst)
                    };
                }

                // Servico and Valores are created for every RPS, so the service block is
                // serialized even when no value field is filled.
                xmlInfRps.Servico = new tcDadosServico()
                {
                    Valores = new tcValores()
                };

                posicaoCodigo = "Valor Serviços";
                // ValorServicos is parsed when present, but no Specified flag is set for it here;
                // empty input leaves its default value.
                if (!string.IsNullOrEmpty(item.ValorServicos))
                    xmlInfRps.Servico.Valores.ValorServicos = decimal.Parse(item.ValorServicos);

                // decimal.Parse uses the current culture. Under en-US, "1,234.50" reads as
                // 1234.50, while "1234,50" reads as 123450 because ',' is a group separator there.
                if (!string.IsNullOrEmpty(item.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    xmlInfRps.Servico.Valores.ValorDeducoes = decimal.Parse(item.ValorDeducoes);
                    xmlInfRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    xmlInfRps.Servico.Valores.ValorPis = decimal.Parse(item.ValorPis);
                    xmlInfRps.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    xmlInfRps.Servico.Valores.ValorCofins = decimal.Parse(item.ValorCofins);
                    xmlInfRps.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    xmlInfRps.Servico.Valores.ValorInss = decimal.Parse(item.ValorInss);
                    xmlInfRps.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    xmlInfRps.Servico.Valores.ValorIr = decimal.Parse(item.ValorIr);
                    xmlInfRps.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    xmlInfRps.Servico.Valores.ValorCsll = decimal.Parse(item.ValorCsll);
                    xmlInfRps.Servico.Valores.ValorCsllSpecified = true;
                }

                // IssRetido always gets a value, 1 for "S" or "1" and 2 otherwise, so it is
                // present even when the input is blank.
                var issRetido = item.IssRetido;
                // --
                xmlInfRps.Servico.Valores.IssRetido = (sbyte)(issRetido == "S" || issRetido == "1" ? 1 : 2);

                if (!string.IsNullOrEmpty(item.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    xmlInfRps.Servico.Valores.OutrasRetencoes = decimal.Parse(item.OutrasRetencoes);
                    xmlInfRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    xmlInfRps.Servico.Valores.BaseCalculo = decimal.Parse(item.BaseCalculo);
                    xmlInfRps.Servico.Valores.BaseCalculoSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The aliquot is read as a percentage and stored as a fraction: "5" becomes
                    // 0.05 and "2.5" becomes 0.025.
                    xmlInfRps.Servico.Valores.Aliquota = decimal.Parse(item.Aliquota) * 0.01m;
                    xmlInfRps.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    xmlInfRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(item.ValorLiquidoNfse);
                    xmlInfRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    xmlInfRps.Servico.Valores.ValorIssRetido = decimal.Parse(item.ValorIssRetido);
                    xmlInfRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    xmlInfRps.Servico.Valores.ValorIss = decimal.Parse(item.ValorIss);
                    xmlInfRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    xmlInfRps.Servico.Valores.DescontoCondicionado = decimal.Parse(item.DescontoCondicionado);
                    xmlInfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    xmlInfRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(item.DescontoIncondicionado);
                    xmlInfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // ItemListaServico is copied unconditionally, null included; Discriminacao below
                // works the same way.
                xmlInfRps.Servico.ItemListaServico = item.ItemListaServico;

                // CodigoCnae uses Convert.ToInt32 and sets its Specified flag; non-numeric text is
                // reported as "Código CNAE".
                if (!string.IsNullOrEmpty(item.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    xmlInfRps.Servico.CodigoCnae = Convert.ToInt32(item.CodigoCnae);
                    xmlInfRps.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.CodigoTributacaoMunicipio))
                    xmlInfRps.Servico.CodigoTributacaoMunicipio =
                        item.CodigoTributacaoMunicipio;

                xmlInfRps.Servico.Discriminacao = item.Discriminacao;

                // CodigoMunicipio is set without a Specified flag. int.Parse accepts only an
                // optional sign and digits with surrounding whitespace, so anything else is
                // reported as "Código Município".
                if (!string.IsNullOrEmpty(item.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    xmlInfRps.Servico.CodigoMunicipio = int.Parse(item.CodigoMunicipio);
                }

                // Prestador is filled from the RPS's own provider fields, independently of the
                // provider on the lot header.
                xmlInfRps.Prestador = new tcIdentificacaoPrestador();
                xmlInfRps.Prestador.Cnpj = item.CpfCnpjPrestador;
                xmlInfRps.Prestador.InscricaoMunicipal = item.InscricaoPrestador;

                // Tomador is created for every RPS, so it is serialized even when all its fields
                // are empty.
                xmlInfRps.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(item.RazaoSocialTomador))
                    xmlInfRps.Tomador.RazaoSocial = item.RazaoSocialTomador;

                // The identification block appears when either the document number or the
                // inscription is present; each is then set only if non-empty.
                if (!string.IsNullOrEmpty(item.CpfCnpjTomador) || !string.IsNullOrEmpty(item.InscricaoTomador))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";
                    xmlInfRps.Tomador.IdentificacaoTomador =
                        new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(item.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CNPJ/CPF tomador";
                        xmlInfRps.Tomador.IdentificacaoTomador.CpfCnpj =
                            new tcCpfCnpj();
                        xmlInfRps.Tomador.IdentificacaoTomador.CpfCnpj.
                            Item = item.CpfCnpjTomador;

                        // No punctuation is stripped here: a value longer than 11 characters is
                        // tagged Cnpj and one of 11 or fewer Cpf. So 14 digits give Cnpj, 11 give
                        // Cpf, and a formatted value is judged by its full length.
                        xmlInfRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                            xmlInfRps.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length >
                            11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf;
                    }

                    if (!string.IsNullOrEmpty(item.InscricaoTomador))
                        xmlInfRps.Tomador.IdentificacaoTomador.
                            InscricaoMunicipal = item.InscricaoTomador;
                }

                // The address block depends only on the street. Numero and Uf are copied even if
                // empty; the other parts are copied only when present.
                if (!string.IsNullOrEmpty(item.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    xmlInfRps.Tomador.Endereco = new tcEndereco();
                    xmlInfRps.Tomador.Endereco.Endereco = item.EnderecoTomador;
                    xmlInfRps.Tomador.Endereco.Numero = item.NumeroEnderecoTomador;

                    if (!string.IsNullOrEmpty(item.ComplementoTomador))
                        xmlInfRps.Tomador.Endereco.Complemento = item.ComplementoTomador;

                    if (!string.IsNullOrEmpty(item.BairroTomador))
                        xmlInfRps.Tomador.Endereco.Bairro = item.BairroTomador;

                    // The buyer's municipality code is parsed with int.Parse and flagged as
                    // Specified so XmlSerializer writes it.
                    if (!string.IsNullOrEmpty(item.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        xmlInfRps.Tomador.Endereco.CodigoMunicipio =
                            int.Parse(item.CodigoMunicipioTomador);

                        xmlInfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    xmlInfRps.Tomador.Endereco.Uf = item.UfTomador;

                    // The postal code must be plain digits: a hyphenated value makes int.Parse
                    // throw, reported as "Cep do Tomador".
                    if (!string.IsNullOrEmpty(item.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        xmlInfRps.Tomador.Endereco.Cep = int.Parse(item.CepTomador);
                        xmlInfRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                // A contact block is created only when e-mail or phone is present, and each is
                // then set only if non-empty.
                if (!string.IsNullOrEmpty(item.EmailTomador) || !string.IsNullOrEmpty(item.TelefoneTomador))
                {
                    xmlInfRps.Tomador.Contato = new tcContato();

                    if (!string.IsNullOrEmpty(item.EmailTomador))
                        xmlInfRps.Tomador.Contato.Email = item.EmailTomador;

                    if (!string.IsNullOrEmpty(item.TelefoneTomador))
                        xmlInfRps.Tomador.Contato.Telefone = item.TelefoneTomador;
                }

                // The intermediary block is added when any of name, inscription or document is
                // present; each field is then set only if non-empty.
                if (!string.IsNullOrEmpty(item.RazaoSocialIntermediario)
                    || !string.IsNullOrEmpty(item.InscricaoIntermediario) ||
                    !string.IsNullOrEmpty(item.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    xmlInfRps.IntermediarioServico =
                        new tcIdentificacaoIntermediarioServico();

                    if (!string.IsNullOrEmpty(item.RazaoSocialIntermediario))
                        xmlInfRps.IntermediarioServico.RazaoSocial =
                            item.RazaoSocialIntermediario;

                    if (!string.IsNullOrEmpty(item.InscricaoIntermediario))
                        xmlInfRps.IntermediarioServico.InscricaoMunicipal =
                            item.InscricaoIntermediario;

                    if (!string.IsNullOrEmpty(item.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        xmlInfRps.IntermediarioServico.CpfCnpj =
                            new tcCpfCnpj();
                        xmlInfRps.IntermediarioServico.CpfCnpj.Item =
                            item.CpfCnpjIntermediario;
                        // Same raw-length rule as for the buyer: more than 11 characters gives
                        // Cnpj, otherwise Cpf.
                        xmlInfRps.IntermediarioServico.CpfCnpj.
                            ItemElementName =
                                xmlInfRps.IntermediarioServico.CpfCnpj.Item.
                                    Length > 11
                                    ? ItemChoiceType.Cnpj
                                    : ItemChoiceType.Cpf;
                    }
                }

                // Construction data depends on the work code; the ART value is copied next to it
                // even when empty.
                if (!string.IsNullOrEmpty(item.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    xmlInfRps.ConstrucaoCivil = new tcDadosConstrucaoCivil();
                    xmlInfRps.ConstrucaoCivil.Art = item.CCArt;
                    xmlInfRps.ConstrucaoCivil.CodigoObra = item.CCCodigoObra;
                }

                // Stored at the current index before the index advances, keeping the array in
                // input order.
                listaRpss[ir] = xmlRps;

                ir = ir + 1;
            }
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            // Cria a estrutura de dados do Lote de ReceptionarLote.
            EnviarLoteRpsEnvio xmlLoteRpsEnvio = new EnviarLoteRpsEnvio();

            // Cria um Lote
            tcLoteRps xmlLoteRps = new tcLoteRps();

            xmlLoteRpsEnvio.LoteRps = xmlLoteRps;

            xmlLoteRps.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            xmlLoteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            // The lot header takes provider and lot number from the lot fields, and QuantidadeRps
            // from the list count. Three RPS, for example, give QuantidadeRps 3 and a
            // three-element ListaRps.
            xmlLoteRps.NumeroLote = loteRpsAbrasf.NumLote;
            xmlLoteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            xmlLoteRps.ListaRps = listaRpss;

            #endregion Copia RPS's para o Objeto

            return xmlLoteRpsEnvio;
        }

        /// <summary>
        /// Same mapping as InicializarAbrasf for the generic layout. Values, provider, buyer and
        /// intermediary come from nested objects on each Rps, and the lot header comes from the
        /// sender fields.
        /// </summary>
        private static EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo,
                                                              Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            #region Copia RPS's para o Objeto

            posicaoCodigo = "Inicia loop";

            // Guarda a coleção de Itens do Rps.
            var listaRpss = new tcRps[loteRps.ListaRps.Count];
            var ir = 0;

            foreach (Rps item in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (ir + 1) + ".");

                tcRps xmlRps = new tcRps();

                tcInfRps xmlInfRps = new tcInfRps();

                xmlRps.InfRps = xmlInfRps;

                xmlInfRps.IdentificacaoRps = new tcIdentificacaoRps()
                {
                    Numero = item.Numero,
                    Serie = item.Serie,
                    Tipo = ConvertUtils.GetSbyte(item.Tipo)
                };

                // Parsed before any stage is recorded for this RPS, so a bad date reports the
                // previous stage; for the first RPS that is "Inicia loop".
                xmlInfRps.DataEmissao = DateTime.Parse(item.DataEmissao);
                // The generic field NaturezaOperacaoExigibilidadeIss fills NaturezaOperacao, with
                // the same int-then-sbyte conversion and an OverflowException above 127.
                xmlInfRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(item.NaturezaOperacaoExigibilidadeIss));

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(item.RegimeEspecialTributacao))
                {
                    xmlInfRps.RegimeEspecialTributacao = Convert.ToSByte(item.RegimeEspecialTributacao);
                    xmlInfRps.RegimeEspecialTributacaoSpecified = true;
                }

                var optanteSimplesNacional = item.OptanteSimplesNacional;
                // --
                xmlInfRps.OptanteSimplesNacional = (sbyte)(optanteSimplesNacional == "S" ||
                                                           optanteSimplesNacional == "1"
                                                               ? 1
                                                               : 2);

                // The cultural incentive comes from IncentivadorCulturalFiscal, with the same
                // "S"-or-"1" rule.
                var incentivadorCultural = item.IncentivadorCulturalFiscal;
                // --
                xmlInfRps.IncentivadorCultural = (sbyte)(incentivadorCultural == "S" || incentivadorCultural == "1"
                                                             ? 1
                                                             : 2);

                xmlInfRps.Status = ConvertUtils.GetSbyte(item.Status);

                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(item.NumSubstituido))
                {
                    xmlInfRps.RpsSubstituido = new tcIdentificacaoRps()
                    {
                        Numero = item.NumSubstituido,
                        Serie = item.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(item.TipoSubstituido)
                    };
                }

                xmlInfRps.Servico = new tcDadosServico()
                {
                    Valores = new tcValores()
                };

                posicaoCodigo = "Valor Serviços";
                // Values are read from the nested item.Valores object; a null Valores throws
                // NullReferenceException, reported as "Valor Serviços".
                if (!string.IsNullOrEmpty(item.Valores.ValorServicos))
                    xmlInfRps.Servico.Valores.ValorServicos = decimal.Parse(item.Valores.ValorServicos);

                if (!string.IsNullOrEmpty(item.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    xmlInfRps.Servico.Valores.ValorDeducoes = decimal.Parse(item.Valores.ValorDeducoes);
                    xmlInfRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    xmlInfRps.Servico.Valores.ValorPis = decimal.Parse(item.Valores.ValorPis);
                    xmlInfRps.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    xmlInfRps.Servico.Valores.ValorCofins = decimal.Parse(item.Valores.ValorCofins);
                    xmlInfRps.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    xmlInfRps.Servico.Valores.ValorInss = decimal.Parse(item.Valores.ValorInss);
                    xmlInfRps.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    xmlInfRps.Servico.Valores.ValorIr = decimal.Parse(item.Valores.ValorIr);
                    xmlInfRps.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    xmlInfRps.Servico.Valores.ValorCsll = decimal.Parse(item.Valores.ValorCsll);
                    xmlInfRps.Servico.Valores.ValorCsllSpecified = true;
                }

                var issRetido = item.IssRetido;
                // --
                xmlInfRps.Servico.Valores.IssRetido = (sbyte)(issRetido == "S" || issRetido == "1" ? 1 : 2);

                if (!string.IsNullOrEmpty(item.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    xmlInfRps.Servico.Valores.OutrasRetencoes = decimal.Parse(item.Valores.OutrasRetencoes);
                    xmlInfRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    xmlInfRps.Servico.Valores.BaseCalculo = decimal.Parse(item.Valores.BaseCalculo);
                    xmlInfRps.Servico.Valores.BaseCalculoSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // Same percentage-to-fraction scaling as the ABRASF mapper: "3" becomes 0.03.
                    xmlInfRps.Servico.Valores.Aliquota = decimal.Parse(item.Valores.Aliquota) * 0.01m;
                    xmlInfRps.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    xmlInfRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(item.Valores.ValorLiquidoNfse);
                    xmlInfRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    xmlInfRps.Servico.Valores.ValorIssRetido = decimal.Parse(item.Valores.ValorIssRetido);
                    xmlInfRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    xmlInfRps.Servico.Valores.ValorIss = decimal.Parse(item.Valores.ValorIss);
                    xmlInfRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    xmlInfRps.Servico.Valores.DescontoCondicionado = decimal.Parse(item.Valores.DescontoCondicionado);
                    xmlInfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    xmlInfRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(item.Valores.DescontoIncondicionado);
                    xmlInfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                xmlInfRps.Servico.ItemListaServico = item.ItemListaServico;

                if (!string.IsNullOrEmpty(item.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    xmlInfRps.Servico.CodigoCnae = Convert.ToInt32(item.CodigoCnae);
                    xmlInfRps.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.CodigoTributacaoMunicipio))
                    xmlInfRps.Servico.CodigoTributacaoMunicipio =
                        item.CodigoTributacaoMunicipio;

                xmlInfRps.Servico.Discriminacao = item.Discriminacao;

                if (!string.IsNullOrEmpty(item.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    xmlInfRps.Servico.CodigoMunicipio = int.Parse(item.CodigoMunicipio);
                }

                // Provider data comes from the nested item.Prestador object, copied without
                // conversion.
                xmlInfRps.Prestador = new tcIdentificacaoPrestador
                {
                    Cnpj = item.Prestador.CpfCnpjPrestador,
                    InscricaoMunicipal = item.Prestador.InscricaoMunicipalPrestador
                };

                // As in the ABRASF mapper, the buyer object exists for every RPS; its fields come
                // from item.Tomador.
                xmlInfRps.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(item.Tomador.RazaoSocialTomador))
                    xmlInfRps.Tomador.RazaoSocial = item.Tomador.RazaoSocialTomador;

                if (!string.IsNullOrEmpty(item.Tomador.CpfCnpjTomador) ||
                    !string.IsNullOrEmpty(item.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";
                    xmlInfRps.Tomador.IdentificacaoTomador =
                        new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(item.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CNPJ/CPF tomador";
                        xmlInfRps.Tomador.IdentificacaoTomador.CpfCnpj =
                            new tcCpfCnpj();
                        xmlInfRps.Tomador.IdentificacaoTomador.CpfCnpj.
                            Item = item.Tomador.CpfCnpjTomador;

                        xmlInfRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                            xmlInfRps.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length >
                            11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf;
                    }

                    if (!string.IsNullOrEmpty(item.Tomador.InscricaoMunicipalTomador))
                        xmlInfRps.Tomador.IdentificacaoTomador.
                            InscricaoMunicipal = item.Tomador.InscricaoMunicipalTomador;
                }

                if (!string.IsNullOrEmpty(item.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    xmlInfRps.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = item.Tomador.EnderecoTomador,
                        Numero = item.Tomador.NumeroEnderecoTomador
                    };

                    if (!string.IsNullOrEmpty(item.Tomador.ComplementoTomador))
                        xmlInfRps.Tomador.Endereco.Complemento = item.Tomador.ComplementoTomador;

                    if (!string.IsNullOrEmpty(item.Tomador.BairroTomador))
                        xmlInfRps.Tomador.Endereco.Bairro = item.Tomador.BairroTomador;

                    if (!string.IsNullOrEmpty(item.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        xmlInfRps.Tomador.Endereco.CodigoMunicipio =
                            int.Parse(item.Tomador.CodigoMunicipioTomador);

                        xmlInfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    xmlInfRps.Tomador.Endereco.Uf = item.Tomador.UfTomador;

                    if (!string.IsNullOrEmpty(item.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        xmlInfRps.Tomador.Endereco.Cep = int.Parse(item.Tomador.CepTomador);
                        xmlInfRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                if (!string.IsNullOrEmpty(item.Tomador.EmailTomador) ||
                    !string.IsNullOrEmpty(item.Tomador.TelefoneCompletoTomador))
                {
                    xmlInfRps.Tomador.Contato = new tcContato();

                    if (!string.IsNullOrEmpty(item.Tomador.EmailTomador))
                        xmlInfRps.Tomador.Contato.Email = item.Tomador.EmailTomador;

                    if (!string.IsNullOrEmpty(item.Tomador.TelefoneCompletoTomador))
                        xmlInfRps.Tomador.Contato.Telefone = item.Tomador.TelefoneCompletoTomador;
                }

                // The intermediary object may be null in this layout. The null check comes first,
                // so its fields are only read from a non-null object.
                if (item.Intermediario != null && (!string.IsNullOrEmpty(item.Intermediario.RazaoSocial)
                    || !string.IsNullOrEmpty(item.Intermediario.Inscricao) ||
                    !string.IsNullOrEmpty(item.Intermediario.CpfCnpj)))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    xmlInfRps.IntermediarioServico =
                        new tcIdentificacaoIntermediarioServico();

                    if (!string.IsNullOrEmpty(item.Intermediario.RazaoSocial))
                        xmlInfRps.IntermediarioServico.RazaoSocial =
                            item.Intermediario.RazaoSocial;

                    if (!string.IsNullOrEmpty(item.Intermediario.Inscricao))
                        xmlInfRps.IntermediarioServico.InscricaoMunicipal =
                            item.Intermediario.Inscricao;

                    if (!string.IsNullOrEmpty(item.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        xmlInfRps.IntermediarioServico.CpfCnpj =
                            new tcCpfCnpj();
                        xmlInfRps.IntermediarioServico.CpfCnpj.Item =
                            item.Intermediario.CpfCnpj;
                        xmlInfRps.IntermediarioServico.CpfCnpj.
                            ItemElementName =
                                xmlInfRps.IntermediarioServico.CpfCnpj.Item.
                                    Length > 11
                                    ? ItemChoiceType.Cnpj
                                    : ItemChoiceType.Cpf;
                    }
                }

                if (!string.IsNullOrEmpty(item.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    xmlInfRps.ConstrucaoCivil = new tcDadosConstrucaoCivil();
                    xmlInfRps.ConstrucaoCivil.Art = item.CcArt;
                    xmlInfRps.ConstrucaoCivil.CodigoObra = item.CcCodigoObra;
                }

                listaRpss[ir] = xmlRps;

                ir = ir + 1;
            }
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            // Cria a estrutura de dados do Lote de ReceptionarLote.
            EnviarLoteRpsEnvio xmlLoteRpsEnvio = new EnviarLoteRpsEnvio();

            // Cria um Lote
            tcLoteRps xmlLoteRps = new tcLoteRps();

            xmlLoteRpsEnvio.LoteRps = xmlLoteRps;

            xmlLoteRps.Cnpj = loteRps.CpfCnpjRemetente;
            xmlLoteRps.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            xmlLoteRps.NumeroLote = loteRps.Numero;
            // LINQ Count() gives the number of RPS, the same as the array length filled by the
            // loop.
            xmlLoteRps.QuantidadeRps = loteRps.ListaRps.Count();
            xmlLoteRps.ListaRps = listaRpss;

            #endregion Copia RPS's para o Objeto

            return xmlLoteRpsEnvio;
        }

        #endregion Métodos Internos

        #region Funções Internas

        /// <summary>
        /// Captura o XML da string Soap e substituí a data gerada por hífen para dois pontos.
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        private static string GetXmlRetornoSoap(string xml)
        {
            // Skips past the 28-character opening tag <item xsi:type="xsd:string"> to the start of
            // the payload. If the tag is absent, IndexOf returns -1 and the cut starts at offset
            // 27 instead.
            xml = xml.Substring(xml.IndexOf("<item xsi:type=\"xsd:string\">", StringComparison.Ordinal) + 28);
            // Keeps text up to the first </item>. If there is none, Substring(0, -1) throws
            // ArgumentOutOfRangeException, which the calling method's general catch turns into its
            // own error code.
            xml = xml.Substring(0, xml.IndexOf("</item>", StringComparison.Ordinal));
            // The payload arrives entity-escaped inside the SOAP string element; HtmlDecode turns
            // &lt; and the other entities back into XML markup.
            xml = HttpUtility.HtmlDecode(xml);
            // The decoded XML then goes through the DataRecebimento rewrite.
            return GetXmlRetorno(xml);
        }

        /// <summary>
        /// Captura o XML e faz a substituição da data com hífen para data com dois pontos
        /// Crítica nessa tag por causa do carregamento com o tipo de dados do .Net "DateTime"
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        private static string GetXmlRetorno(string xml)
        {
            const string coldata = "<DataRecebimento>";

            // Replies without a DataRecebimento element pass through unchanged.
            if (xml.IndexOf(coldata, StringComparison.Ordinal) <= -1) return xml;

            // 17 is the length of "<DataRecebimento>", so temp starts at the element's content.
            // Only the first such element is processed.
            var temp = xml.Substring(xml.IndexOf(coldata, StringComparison.Ordinal) + 17);
            temp = temp.Substring(0, temp.IndexOf("</DataRecebimento>", StringComparison.Ordinal));
            // Splits the content at its first 'T'. The date part before it keeps its hyphens, and
            // every hyphen from the 'T' onward becomes a colon, so "AAAA-MM-DDThh-mm-ss" becomes
            // "AAAA-MM-DDThh:mm:ss". Content without a 'T' makes Substring(0, -1) throw.
            var ret = temp.Substring(0, temp.IndexOf("T", StringComparison.Ordinal));
            ret += temp.Substring(temp.IndexOf("T", StringComparison.Ordinal)).Replace("-", ":");
            // Replace acts on every occurrence of the original content text in the whole document,
            // not only inside the element.
            xml = xml.Replace(temp, ret);

            return xml;
        }

        #endregion Funções Internas

        #endregion WebServices
    }
}
