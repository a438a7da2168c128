/*
 * Turns NFS-e batch requests into calls to a municipal LoteRpsService web service and returns
 * either the service's reply or an error document as a string. Text batches are parsed by
 * TabelaDados into DSF-layout hashtables or a generic Lote. InicializarDsf or InicializarGenerico
 * then maps them into a ReqEnvioLoteRPS with a per-RPS signature, and the result is serialized and
 * passed to InternalRecepcionarLoteRps, which signs the whole XML with the client certificate and
 * posts it. The lot query, sequence query and cancel paths share one pattern: load and check the
 * certificate, build and serialize a request object, attach the certificate and call one web
 * method. Each web call runs between EasySslValidator.OverrideValidation, fed by the static
 * SetExpect100Continue that the constructor loads, and RestoreValidation in a finally block.
 * Failures are caught and returned as serialized RetNfseEasy messages instead of being thrown.
 */
#region using...
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using log4net;
using log4net.Config;
using SharedUtils;
using nsDsfV10;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.wsDsfV10;
using RetNfseEasy = RenriDex.FrameWork.RetNfseEasy;
using Lote = RenriDex.Entidades.Generico.Lote;
using Rps = RenriDex.Entidades.Generico.Rps;
#endregion

namespace RenriDex.DsfV10
{
    /// <summary>
    /// The web-service methods here return either the raw reply text or a serialized RetNfseEasy
    /// message rather than throwing, so callers must inspect the returned text to tell success from
    /// failure. The generic entry points only log and forward to the specific overrides.
    /// </summary>
    internal class DsfV10 : Implementacao
    {
        /// <summary>
        /// A shared static across all instances, with one value per thread, so concurrent calls
        /// cannot overwrite each other's error object between assignment and serialization.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// Static, so one value serves every instance and every thread; each constructor call that
        /// takes a municipality code overwrites it. It is handed to
        /// EasySslValidator.OverrideValidation before every web call made by this class.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <param name="codIbgeMunicipio">Código do IBGE do município</param>
        public DsfV10(string codIbgeMunicipio)
        {
            // Pushes a log4net nested diagnostic context entry for the length of the block, so log
            // lines written inside carry the method name; disposing the returned scope pops it
            // again. Most methods here open with the same pattern.
            using (ThreadContext.Stacks["NDC"].Push("DsfV10"))
            {
                // Sets the culture of the calling thread, not just of this call, so it stays in
                // force afterwards for later number and date parsing on the same thread.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                ProjetoBase.Log.Debug($@"Entrando no contrutor da classe, codIbgeMunicípio:[{
                    codIbgeMunicipio
                }].");
                // Reads the expect100 attribute for this municipality from the municipality
                // settings and parses it straight into the static field. bool.TryParse accepts
                // "true" or "false" in any letter case; a missing, empty or other value makes it
                // return false.
                var converted = bool.TryParse(
                        SharedUtils.MunicipioSettings
                        .GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.expect100),
                        out SetExpect100Continue);
                if(!converted)
                {
                    // On a failed parse the flag is forced to false and the problem is logged as
                    // an error, but construction carries on normally.
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }
        
        /// <summary>
        /// Leaves SetExpect100Continue as it is, since the field is static: false if no instance
        /// has yet been built with a municipality code, otherwise the last value loaded.
        /// </summary>
        public DsfV10() { }

        /// <summary>
        /// Método generico de envio de lote
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do IBGE do município</param>
        /// <param name="conteudoLoteTxt">conteudo do lote no formato txt</param>
        /// <param name="certFileNameOrThumbPrint">Endereço físico do arquivo do certificado, ou ThumbPrint do certificado</param>
        /// <param name="senha">Senha do certificado</param>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {

            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(@"Entrando no método DsfV10.EnviarLoteGenerico(). codIbgeMunicípio:[" + codIbgeMunicipio + "] ");

                // The text batch goes through the full text pipeline in RecepcionarLoteRpsTxt
                // (parse, map, serialize, sign, send), and its string result is returned
                // unchanged.
                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Método genérico para realizar o cancelamento da NFS-e de todos os municípios
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(@"Entrando no método DsfV10.CancelarNfseGenerico(). codIbgeMunicípio:[" + codIbgeMunicipio + "] ");

                // Forwards every argument unchanged to CancelarNfse, which produces the result.
                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Método geral, onde será disparada a chamada para o método Echo de cada cidade.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(@"Entrando no método DsfV10.Echo(). codIbgeMunicípio:[" + codIbgeMunicipio + "].");

                // Makes no network call; the reply only echoes the municipality code and the text,
                // so it shows that the call was routed to this class and nothing more.
                return "Método chamado DsfV10.Echo(). Código IBGE:[" + codIbgeMunicipio + "]. Texto ECHO[" + texto + "].";
            }
        }

        /// <summary>
        /// Converte o documento XML(string) em formato de protocolo compatível com a prefeitura (CSV)
        /// </summary>
        /// <param name="codIbgeMunicipio">Código IBGE para identificar prefeitura</param>
        /// <param name="xml">Documento NFSe em XML para converter</param>
        /// <returns>Documento convertido para CSV</returns>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(@"Entrando no método DsfV10.ConverterXml2Txt(). codIbgeMunicípio:[" + codIbgeMunicipio + "] ");

                try
                {
                    // ProtocoloDsfV10.GetProtocolo does the whole conversion; any exception it
                    // raises, such as from malformed XML, lands in the catch below.
                    return ProtocoloDsfV10.GetProtocolo(xml);
                }

                catch (Exception ex)
                {
                    ProjetoBase.Log.Error(@"[DsfV10] Erro em ws.InternalRecepcionarLoteRps()." + Environment.NewLine + "--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. " + Environment.NewLine + "Codigo Municipio: [" + codIbgeMunicipio + "], " + Environment.NewLine + "XML Recebido: " + xml, ex);
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);

                    // The first argument is pipe-delimited: the fixed tag "MensagemNfseEasy", the
                    // code -1031 and a text, each followed by "|"; the extracted exception message
                    // and stack trace go in as the second argument. The instance is kept in the
                    // thread-static retNfseEasy.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1031" + "|" + " Falha na conversão do XML. O documento pode " +
                                 "conter erros na sua formatação ou caracteres inválidos " +
                                "(parsing EntityName Error). Acione seu suporte caso " +
                                "persista a condição de erro." + "|", message);

                    // This path returns the error in text form through MsgErrToStringTxt, while
                    // every other error path in the class returns SerializeToXml output.
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// Realiza a chamada do Web Service para realizar o envio do lote de RPS em XML.
        /// </summary>
        /// <param name="codIbgeMunicipio">Código IBGE da cidade</param>
        /// <param name="conteudoLoteXml">Conteúdo do lote de RPS</param>
        /// <param name="certFileNameOrThumbPrint">Caminho do arquivo do certificado digital ou thumb print</param>
        /// <param name="senha">Senha do certificado digital</param>
        /// <returns>string - XML de retorno da chamada do Método</returns>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(@"Entrando no método DsfV10.RecepcionarLoteRps(). codIbgeMunicípio:[" + codIbgeMunicipio + "] ");

                // The XML is passed on as given: no layout parsing or RPS mapping happens on this
                // path, so the caller must supply a complete lot document, which
                // InternalRecepcionarLoteRps then signs and sends.
                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Realiza a chamada do Web Service para realizar o envio do lote de RPS em XML.
        /// </summary>
        /// <param name="codIbgeMunicipio">Código IBGE da cidade</param>
        /// <param name="conteudoLoteTxt">Conteúdo do lote de RPS</param>
        /// <param name="certFileNameOrThumbPrint">Caminho do arquivo do certificado digital ou thumb print</param>
        /// <param name="senha">Senha do certificado digital</param>
        /// <returns>string - XML de retorno da chamada do Método</returns>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                ProjetoBase.Log.Debug(@"Entrando no método DsfV10.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[" + codIbgeMunicipio + "], certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");
                ProjetoBase.Log.Debug("Entrando no método Webiss.Echo. Município: " + codIbgeMunicipio);
                ProjetoBase.Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");

                // Holds a short label for the last step started. InicializarDsf and
                // InicializarGenerico update it through their out parameter, which writes straight
                // into this variable, so when a parse throws midway the catch below can still name
                // the step, for example "ValorPis".
                string posicaoCodigo = "";
                try
                {
                    // The builders parse numbers and dates with the thread culture, so en-US is
                    // fixed here: a value like "1234.56" is read with a dot as the decimal
                    // separator, and ambiguous numeric dates are read month first.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                    //Hashtables
                    var htLote = new Hashtable();
                    // These initial objects are placeholders; the out arguments of GerarDsf or
                    // GerarGenerico replace the ones the chosen layout uses.
                    var arRpss = new ArrayList();

                    // ReSharper disable once NotAccessedVariable
                    var htRps = new Hashtable();

                    var lote = new Lote();

                    // Any content not starting with the exact, case-sensitive prefix "GN" is
                    // treated as the DSF layout, including an empty string; null content throws
                    // here and is reported by the catch below with code -1020.
                    bool isLayoutDsf = !conteudoLoteTxt.StartsWith("GN");

                    if (isLayoutDsf)
                    {
                        // GerarDsf fills the lot header hashtable and the list of RPS hashtables;
                        // when it returns false its error object, written to retNfseEasy, is
                        // serialized and returned without contacting the web service.
                        if (!TabelaDados.GerarDsf(conteudoLoteTxt, out arRpss, out htLote, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        // Same contract for the generic layout, which produces a typed Lote
                        // instead of hashtables.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out lote, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }

                    // Both builders return the same ReqEnvioLoteRPS type, so everything after this
                    // point is shared by the two layouts.
                    var envioLote = isLayoutDsf ? InicializarDsf(out posicaoCodigo, htLote, arRpss) : InicializarGenerico(out posicaoCodigo, lote);

                    ProjetoBase.Log.Debug("Inicia serialização do lote.");

                    //Serializando o objeto para .XML
                    MemoryStream stream = XmlUtils.SerializeToStreamDsf(envioLote);

                    // The stream is rewound before reading so that ReadToEnd starts at the first
                    // byte of the serialized document, wherever the serializer left the position.
                    stream.Flush();
                    stream.Position = 0;
                    var objStreamReader = new StreamReader(stream);
                    string xmlLote = objStreamReader.ReadToEnd();
                    objStreamReader.Close();
                    stream.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    // From here the label names the send step, but InternalRecepcionarLoteRps
                    // catches its own errors inside its try and returns them as XML, so this catch
                    // mostly sees failures from the parsing, mapping and serialization above.
                    posicaoCodigo = "Executando chamada do método para envio do lote.";

                    return InternalRecepcionarLoteRps(codIbgeMunicipio, xmlLote, certFileNameOrThumbPrint, senha);
                }

                catch (Exception ex)
                {
                    // The message joins the last step label and the exception text, for example
                    // "Erro em ReceptionarLoteRpsTxt: AliquotaPis. Erro: " followed by the parse
                    // error message.
                    string erro = "Erro em ReceptionarLoteRpsTxt: " + posicaoCodigo + ". Erro: " + ex.Message;
                    ProjetoBase.Log.Error(@"(DsfV10) Erro em RecepcionarLoteRpsTxt:[" + posicaoCodigo + "]", ex);
                    var retornoErro = new RetNfseEasy("MensagemNfseEasy" + "|"
                                                        + "-1020" + "|" + "Erro na analise do documento TXT recebido. Verifique se o documento informado está correto." + "|",
                                                          erro);
                    // A local RetNfseEasy is used here instead of the thread-static field, and it
                    // is returned as XML with code -1020.
                    return retornoErro.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Realiza a chamada do web method que realiza a consulta da NFSe por RPS
        /// </summary>
        /// <param name="codIbgeMunicipio">Código IBGE do Município</param>
        /// <param name="cnpj">CNPJ de quem esta solicitando a consulta da NFSe.</param>
        /// <param name="inscricaoEmissor">Inscrição Municipal do Prestador - quem emitiu o RPS</param>
        /// <param name="numRps">Numero do RPS que gerou a NFSe para consulta</param>
        /// <param name="serieRps">Numero d Série do RPS</param>
        /// <param name="tipoRps">Numero do tipo do RPS. Padrão 1 - RS</param>
        /// <param name="certFileNameOrThumbPrint">Caminho do Arquivo do Certificado Digital, ou ThumbPrint Hash</param>
        /// <param name="senha">Senha do certificado.</param>
        /// <returns>string - XML com o retorno do web method</returns>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                ProjetoBase.Log.Debug(@"Entrando no método DsfV10.ConsultarNfsePorRps(). codIbgeMunicípio:[" + codIbgeMunicipio + "], certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");

                try
                {
                    throw new Exception("Método Não Implementado. Acione o Suporte Mivilia.");
                }

                catch (CryptographicException ex)
                {
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1028" + "|" +
                                "Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes." +
                                 "|", message);
                    return retNfseEasy.SerializeToXml();
                }

                catch (WebException ex)
                {
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1026" + "|" +
                                "Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede." +
                                 "|", message);
                    return retNfseEasy.SerializeToXml();
                }

                catch (Exception ex)
                {
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1033" + "|" +
                                "Ocorreu um erro de processamento em: Consultar NFS-e por RPS." +
                                 "|", message);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Realiza a chamada do Web Method que realiza a consulta do Lote RPS (Situação do Lote de RPS)
        /// </summary>
        /// <param name="codIbgeMunicipio">Código IBGE do Município</param>
        /// <param name="codCidade">Código da Cidade Verifique no manual da Prefeitura</param>
        /// <param name="cnpjRemetente">CNPJ da empresa que esta emitindo a NFSe</param>
        /// <param name="numLote">Número do Lote enviado.</param>
        /// <param name="certFileNameOrThumbPrint">Caminho do Arquivo do Certificado Digital, ou ThumbPrint Hash.</param>
        /// <param name="senha">Senha do certificado do arquivo for do tipo (*.PFX).</param>
        /// <returns>string - xml com o retorno do método</returns>
        internal override string ConsultarLoteRpsDsf(string codIbgeMunicipio, string codCidade, string cnpjRemetente, string numLote, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsDsf"))
            {
                ProjetoBase.Log.Debug(@"Entrando no método DsfV10.ConsultarLoteRpsDsf(). codIbgeMunicípio:[" + codIbgeMunicipio + "], certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");

                try
                {
                    // Hands SetExpect100Continue to EasySslValidator.OverrideValidation before any
                    // request is built; RestoreValidation in the finally block undoes it, and it
                    // still runs when the certificate checks below return early.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The third argument is true exactly when the X509KeyStorageFlags app setting
                    // is not blank; the outcome of loading the certificate comes back in
                    // situacaoCertificado.
                    X509Certificate2 objCert2 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    // Only the three listed states stop the call, each with its own code (-1058
                    // chain missing, -1059 expired, -1060 null or not found); any other state
                    // falls through and the request goes ahead.
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoSemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy" + "|" + "-1058" + "|" + "Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente." + "|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy" + "|" + "-1059" + "|" + "Certificado Vencido, atualize seu certificado antes de emitir NFS-e." + "|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNulo:
                            return new RetNfseEasy("MensagemNfseEasy" + "|" + "-1060" + "|" + "Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64." + "|").SerializeToXml();
                    }

                    var consultaLote = new ReqConsultaLote();
                    var cabecalho = new ReqConsultaLoteCabecalho();

                    // A non-numeric or negative codCidade, or a non-numeric numLote, makes these
                    // parses throw FormatException or OverflowException, which the general catch
                    // turns into code -1032.
                    cabecalho.CodCidade = uint.Parse(codCidade);
                    cabecalho.CPFCNPJRemetente = cnpjRemetente;
                    cabecalho.NumeroLote = long.Parse(numLote);
                    // The query header always carries version 1.
                    cabecalho.Versao = 1;

                    consultaLote.Cabecalho = cabecalho;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // This request is serialized and sent without an XML signature; only the
                    // client certificate added below goes with it, whereas the send and cancel
                    // paths sign their XML with AssinaDocs.AssinaLote.
                    MemoryStream stream = XmlUtils.SerializeToStreamDsf(consultaLote);

                    stream.Flush();
                    stream.Position = 0;
                    var objStreamReader = new StreamReader(stream);
                    string xmlConsulta = objStreamReader.ReadToEnd();
                    objStreamReader.Close();
                    stream.Close();

                    // The request XML is logged pretty-printed at debug level before the call.
                    ProjetoBase.Log.Debug($@"XML ConsultaLote:{Environment.NewLine}{FormatarUtils.GetFormatXml(xmlConsulta)}");

                    // The service proxy is resolved per municipality code, so the endpoint follows
                    // codIbgeMunicipio and nothing in this class.
                    var webserv = WsHelper.GetWebService<LoteRpsService>(codIbgeMunicipio);

                    // Adding the certificate to ClientCertificates makes it available for TLS
                    // client authentication on the SOAP request.
                    webserv.ClientCertificates.Add(objCert2);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (DsfV10) ws.ConsultarLoteRpsDsf().");

                    // The reply string is returned exactly as the service sent it; this method
                    // neither parses nor checks it.
                    string retorno = webserv.consultarLote(xmlConsulta);

                    ProjetoBase.Log.Debug($@"Retorno do ws.ConsultarLoteRpsDsf(): {Environment.NewLine}{retorno}");
                    return retorno;
                }

                catch (CryptographicException ex)
                {
                    // The catches run from most specific to most general, as C# requires:
                    // CryptographicException gets -1028, WebException gets -1026, and anything
                    // else, including parse errors, gets the method's own code. Each one stores
                    // its message in retNfseEasy before serializing it.
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.ConsultarLoteRpsDsf().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1028" + "|" +
                                "Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes." +
                                 "|", message);
                    return retNfseEasy.SerializeToXml();
                }

                catch (WebException ex)
                {
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.ConsultarLoteRpsDsf().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1026" + "|" +
                                "Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede." +
                                 "|", message);
                    return retNfseEasy.SerializeToXml();
                }

                catch (Exception ex)
                {
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.ConsultarLoteRpsDsf().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1032" + "|" +
                                "Ocorreu um erro de processamento em: Consultar Situação do Lote RPS." +
                                 "|", message);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs on every exit path, including the early certificate returns and the
                    // catches, so each OverrideValidation call is always followed by
                    // RestoreValidation.
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        /// <summary>
        /// Realiza a chamada do Web Method que realiza a consulta do sequencial do Rps
        /// </summary>
        /// <param name="codIbgeMunicipio">Código IBGE do Município</param>
        /// <param name="codCidade">Código da Cidade Verifique no manual da Prefeitura</param>
        /// <param name="cnpjRemetente">CNPJ da empresa que esta emitindo a NFSe</param>
        /// <param name="certFileNameOrThumbPrint">Caminho do Arquivo do Certificado Digital, ou ThumbPrint Hash.</param>
        /// <param name="senha">Senha do certificado do arquivo for do tipo (*.PFX).</param>
        /// <returns>string - xml com o retorno do método</returns>
        internal override string ConsultarSequencialRpsDsf(string codIbgeMunicipio, string codCidade, string cnpjRemetente, string inscricao, string seriePrestacao, string certFileNameOrThumbPrint, string senha)
        {
            // Uses the NDC.Push helper instead of ThreadContext.Stacks, with the same
            // pop-on-dispose scope.
            using (NDC.Push("ConsultarSequencialRpsDsf"))
            {
                ProjetoBase.Log.Debug(@"Entrando no método DsfV10.ConsultarSequencialRpsDsf(). codIbgeMunicípio:[" + codIbgeMunicipio + "], certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var objCert2 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoSemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy" + "|" + "-1058" + "|" + "Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente." + "|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy" + "|" + "-1059" + "|" + "Certificado Vencido, atualize seu certificado antes de emitir NFS-e." + "|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNulo:
                            return new RetNfseEasy("MensagemNfseEasy" + "|" + "-1060" + "|" + "Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de " +
                                "um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64." + "|").SerializeToXml();
                    }


                    var consulta = new ConsultaSeqRps();
                    var cabecalho = new ConsultaSeqRpsCabecalho();

                    // Same parsing rule as the lot query: codCidade must be a non-negative number
                    // that fits a uint.
                    cabecalho.CodCid = uint.Parse(codCidade);
                    cabecalho.CPFCNPJRemetente = cnpjRemetente;
                    // The inscription is left-padded with zeros to 11 characters, for example
                    // "12345" becomes "00000012345"; a longer value is kept as it is, since
                    // PadLeft never truncates.
                    cabecalho.IMPrestador = inscricao.PadLeft(11, '0');
                    // sbyte.Parse accepts only -128 to 127, so a series such as "200" throws
                    // OverflowException and ends in the general catch. Setting
                    // SeriePrestacaoSpecified makes XmlSerializer write the element; without it
                    // the value would be left out.
                    cabecalho.SeriePrestacao = sbyte.Parse(seriePrestacao);
                    cabecalho.SeriePrestacaoSpecified = true;
                    consulta.Cabecalho = cabecalho;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    MemoryStream stream = XmlUtils.SerializeToStreamDsf(consulta);

                    stream.Flush();
                    stream.Position = 0;
                    var objStreamReader = new StreamReader(stream);
                    string xmlConsulta = objStreamReader.ReadToEnd();
                    objStreamReader.Close();
                    stream.Close();

                    ProjetoBase.Log.Debug($@"XML ConsultaLote:{Environment.NewLine}{FormatarUtils.GetFormatXml(xmlConsulta)}");

                    var webserv = WsHelper.GetWebService<LoteRpsService>(codIbgeMunicipio);

                    webserv.ClientCertificates.Add(objCert2);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (DsfV10) ws.ConsultarSequencialRpsDsf().");

                    // The sequence query uses the consultarSequencialRps web method of the same
                    // proxy; the reply is returned unparsed.
                    string retorno = webserv.consultarSequencialRps(xmlConsulta);

                    ProjetoBase.Log.Debug($@"Retorno do ws.ConsultarSequencialRpsDsf(): {Environment.NewLine}{retorno}");
                    return retorno;
                }

                catch (CryptographicException ex)
                {
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.ConsultarSequencialRpsDsf().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1028" + "|" +
                                "Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes." +
                                 "|", message);
                    return retNfseEasy.SerializeToXml();
                }

                catch (WebException ex)
                {
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.ConsultarSequencialRpsDsf().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1026" + "|" +
                                "Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede." +
                                 "|", message);
                    return retNfseEasy.SerializeToXml();
                }

                catch (Exception ex)
                {
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.ConsultarSequencialRpsDsf().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1032" + "|" +
                                "Ocorreu um erro de processamento em: Consultar Situação do Lote RPS." +
                                 "|", message);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }


        /// <summary>
        /// Método genérico para realizar a consulta da NFS-e de todos os municípios
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(@"Entrando no método DsfV10.CancelarNfseGenerico(). codIbgeMunicípio:[" + codIbgeMunicipio + "] ");

                // Forwards every argument unchanged to ConsultarNfse.
                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Realiza a chamada do método de consulta da NFSe, onde será utilizado para consultar por número da NFSe e protocolo no retorno do envio da NFSe (RPS)
        /// </summary>
        /// <param name="codIbgeMunicipio">Código IBGE do Município</param>
        /// <param name="cnpjEmissor">CNPJ do emitente da NFSe</param>
        /// <param name="inscricaoEmissor">Inscrição Municipal do Emitente da NFSe</param>
        /// <param name="dataInicial">Data Inicial do período da emissão da NFSe</param>
        /// <param name="dataFinal">Data Final do período da emissão da NFSe</param>
        /// <param name="cnpjTomador">CNPJ do Tomador da NFSe</param>
        /// <param name="inscricaoTomador">Inscrição Municipal do tomador da NFSe</param>
        /// <param name="cnpjIntermediario">CNPJ do intermediário do serviço da NFSe</param>
        /// <param name="inscricaoIntermediario">Inscrição Municipal do intermediário do serviço da NFSe</param>
        /// <param name="razaoSocialIntermediario">Razão Social do intermediário do serviço da NFSe</param>
        /// <param name="senha">Senha do certificado do arquivo for do tipo (*.PFX)</param>
        /// <param name="certFileNameOrThumbPrint">Caminho do Arquivo do Certificado Digital, ou ThumbPrint Hash</param>
        /// <returns>string - xml com o retorno do método</returns>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfSe, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                ProjetoBase.Log.Debug(@"Entrando no método DsfV10.ConsultarNfse(). codIbgeMunicípio:[" + codIbgeMunicipio + "], certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");

                try
                {
                    throw new Exception("Método Não Implementado. Acione o Suporte Mivilia.");
                }

                catch (CryptographicException ex)
                {
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.ConsultarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1028" + "|" +
                                "Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes." +
                                 "|", message);
                    return retNfseEasy.SerializeToXml();
                }

                catch (WebException ex)
                {
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.ConsultarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1026" + "|" +
                                "Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede." +
                                 "|", message);
                    return retNfseEasy.SerializeToXml();
                }

                catch (Exception ex)
                {
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.ConsultarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1032" + "|" +
                                "Ocorreu um erro de processamento em: Consultar Situação do Lote RPS." +
                                 "|", message);
                    return retNfseEasy.SerializeToXml();
                }

                finally
                {
                }
            }
        }

        /// <summary>
        /// Método que realiza a chamada do webmethod de CancelarNfse da prefeitura
        /// </summary>
        /// <param name="codIbgeMunicipio">Código IBGE do Município</param>
        /// <param name="codCidade">Código da Cidade Verifique no manual da Prefeitura</param>
        /// <param name="cnpjRemetente">CNPJ da empresa que esta emitindo a NFSe</param>
        /// <param name="numNFSe">Número da NFSe que dseja cancelar</param>
        /// <param name="codVerificacao">Código de Verificação da Nfse</param>
        /// <param name="motCancelamento">Motivo do Cancelamento da NFSe</param>
        /// <param name="certFileNameOrThumbPrint">Caminho do Arquivo do Certificado Digital, ou ThumbPrint Hash</param>
        /// <param name="senha">Senha do certificado do arquivo for do tipo (*.PFX)</param>
        /// <returns>string - xml com o retorno do método</returns>
        internal override string CancelarNfseDsf(string codIbgeMunicipio, string codCidade, string cnpjRemetente, string inscricao, string numNFSe, string codVerificacao, string motCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (NDC.Push("CancelarNfseDsf"))
            {
                ProjetoBase.Log.Debug(@"Entrando no método DsfV10.CancelarNfseDsf(). codIbgeMunicípio:[" + codIbgeMunicipio + "], certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    // Signing reference handed to AssinaLote along with the certificate; it
                    // matches the name of the request type built below, with an ns1 prefix.
                    string reference = "ns1:ReqCancelamentoNFSe";
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // Same certificate loading and status checks as the query methods, done before
                    // any XML is built, so a bad certificate ends the call without touching the
                    // service.
                    X509Certificate2 objCert2 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoSemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy" + "|" + "-1058" + "|" + "Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente." + "|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy" + "|" + "-1059" + "|" + "Certificado Vencido, atualize seu certificado antes de emitir NFS-e." + "|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNulo:
                            return new RetNfseEasy("MensagemNfseEasy" + "|" + "-1060" + "|" + "Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64." + "|").SerializeToXml();
                    }

                    // The cancel request carries one lot that holds exactly one note.
                    var cancelarNfse = new ReqCancelamentoNFSe();
                    var cabecalho = new ReqCancelamentoNFSeCabecalho();

                    cabecalho.CodCidade = uint.Parse(codCidade);
                    cabecalho.CPFCNPJRemetente = cnpjRemetente;
                    // transacao is set to true and the version to 1, as in the send header.
                    cabecalho.transacao = true;
                    cabecalho.Versao = 1;

                    cancelarNfse.Cabecalho = cabecalho;

                    var lote = new tpLoteCancelamentoNFSe();

                    // The lot and the note get ids built from the NFS-e number as text, for
                    // example "lote:123" and "nota:123" for number 123.
                    lote.Id = "lote:" + numNFSe;

                    lote.Nota = new tpNotaCancelamentoNFSe[1];
                    var nota = new tpNotaCancelamentoNFSe();

                    nota.CodigoVerificacao = codVerificacao;
                    nota.Id = "nota:" + numNFSe;
                    nota.InscricaoMunicipalPrestador = inscricao.PadLeft(11, '0');
                    nota.MotivoCancelamento = motCancelamento;
                    // numNFSe must parse as a long. It is used both as text in the ids and as a
                    // number here, so "00123" gives ids "lote:00123" and "nota:00123" but
                    // NumeroNota 123.
                    nota.NumeroNota = long.Parse(numNFSe);

                    lote.Nota[0] = nota;

                    cancelarNfse.Lote = lote;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // The serialized stream is not read directly here; it goes to AssinaLote with
                    // the reference and certificate, and MsToString turns the returned stream into
                    // the XML text that is sent.
                    MemoryStream stream = XmlUtils.SerializeToStreamDsf(cancelarNfse);

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");
                    string conteudoXml = XmlUtils.MsToString(AssinaDocs.AssinaLote(stream, reference, objCert2));
                    ProjetoBase.Log.Debug("Assinatura do lote terminada.");

                    ProjetoBase.Log.Debug($@"Assinatura do lote terminada. NFS-e assinada:{Environment.NewLine}{FormatarUtils.GetFormatXml(conteudoXml)}");

                    var webserv = WsHelper.GetWebService<LoteRpsService>(codIbgeMunicipio);

                    webserv.ClientCertificates.Add(objCert2);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (DsfV10) ws.CancelarNfseDsf().");

                    // The signed XML goes to the cancelar web method; its reply is returned
                    // unparsed.
                    string retorno = webserv.cancelar(conteudoXml);
                    ProjetoBase.Log.Debug($@"Retorno do ws.CancelarNfseDsf(): {Environment.NewLine}{retorno}");
                    return retorno;
                }

                catch (CryptographicException ex)
                {
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.CancelarNfseDsf().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1028" + "|" +
                                "Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes." +
                                 "|", message);
                    return retNfseEasy.SerializeToXml();
                }

                catch (WebException ex)
                {
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.CancelarNfseDsf().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1026" + "|" +
                                "Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede." +
                                 "|", message);
                    return retNfseEasy.SerializeToXml();
                }

                catch (Exception ex)
                {
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.CancelarNfseDsf().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1036" + "|" +
                                "Ocorreu um erro de processamento em: Cancelamento da NFS-e." +
                                 "|", message);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        
        #region Criando o lote em formato de objeto
        /// <summary>
        /// Static, and shared by RecepcionarLoteRps, which passes caller XML straight in, and
        /// RecepcionarLoteRpsTxt, which passes XML it built. It signs the whole document, attaches
        /// the certificate, picks the web method by environment and returns the reply; every
        /// failure comes back as a serialized RetNfseEasy message.
        /// </summary>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio,
            string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(@"Entrando no método DsfV10.InternalRecepcionarLoteRps(). codIbgeMunicípio:[" + codIbgeMunicipio + "], certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    // Signing reference for the send request, matching the ReqEnvioLoteRPS type
                    // that both builders produce.
                    string referenceXML = "ns1:ReqEnvioLoteRPS";

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    //Carrega o arquivo de certificado digital

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The certificate is checked before any signing, so an expired or chainless
                    // certificate ends the call without contacting the service.
                    X509Certificate2 objCert2 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoSemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy" + "|" + "-1058" + "|" + "Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente." + "|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy" + "|" + "-1059" + "|" + "Certificado Vencido, atualize seu certificado antes de emitir NFS-e." + "|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNulo:
                            return new RetNfseEasy("MensagemNfseEasy" + "|" + "-1060" + "|" + "Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64." + "|").SerializeToXml();
                    }
                    
                    ProjetoBase.Log.Debug("Certificado carregado.");

                    //Inscreve o conteudo no XML.
                    MemoryStream msXml = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    //Assina todo o lote (Finaliza o processo de assinatura do arquivo inteiro).
                    string conteudoXml = XmlUtils.MsToString(AssinaDocs.AssinaLote(msXml, referenceXML, objCert2));
                    // The lot text was turned into UTF-8 bytes for AssinaLote, and the signed
                    // stream is turned back into text here; that text is the exact payload sent.
                    ProjetoBase.Log.Debug("Assinatura do lote terminada.");
                    // Logged as it is, so the debug log holds the exact text that is sent; the
                    // cancel path logs a pretty-printed copy instead.
                    ProjetoBase.Log.Debug($@"Assinatura do lote terminada. NFS-e assinada SEM FORMATAÇÃO:{Environment.NewLine}{conteudoXml}");

                    var webserv = WsHelper.GetWebService<LoteRpsService>(codIbgeMunicipio);

                    webserv.ClientCertificates.Add(objCert2);

                    string retorno;
                    // The environment setting picks the web method: any value starting with "P" in
                    // either letter case calls enviar, and everything else, including an empty
                    // value, calls testeEnviar.
                    if (Main.Ambiente.ToUpper().StartsWith("P"))
                    {
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (DsfV10) ws.enviar().");
                        // Operação efetiva de envio do RPS.
                        retorno = webserv.enviar(conteudoXml);
                    }
                    else
                    {
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (DsfV10) ws.testeEnviar().");
                        // testeEnviar receives exactly the same signed payload that enviar would.
                        retorno = webserv.testeEnviar(conteudoXml);
                    }

                    ProjetoBase.Log.Debug($@"Retorno do ws.enviar() ou ws.testeEnviar(): {Environment.NewLine}{retorno}");
                    return retorno;
                }

                catch (CryptographicException ex)
                {
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1028" + "|" +
                                "Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes." +
                                 "|", message);
                    return retNfseEasy.SerializeToXml();
                }

                catch (WebException ex)
                {
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1026" + "|" +
                                "Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede." +
                                 "|", message);
                    return retNfseEasy.SerializeToXml();
                }

                catch (Exception ex)
                {
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (DsfV10) ws.InternalRecepcionarLoteRps().", ex);
                    // Any error other than a cryptographic or network one is reported here with
                    // code -1015.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy" + "|"
                            + "-1015" + "|" + "Erro: Servidor não pode executar requerimento: " + "|", message);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restores the validation state on every exit, including the early certificate
                    // returns.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Maps the DSF-layout data, a lot header hashtable plus one hashtable per RPS keyed by
        /// upper-case field names, into a ReqEnvioLoteRPS. Every field is read with a (string)
        /// cast, so a value stored as another type throws InvalidCastException. posicaoCodigo is
        /// rewritten before each risky parse so the caller can name the failing field.
        /// </summary>
        public ReqEnvioLoteRPS InicializarDsf(out string posicaoCodigo, Hashtable htLote, ArrayList arRpss)
        {
            //Inicializando as variáveis
            #region Preenche o objeto de origem

            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Hashtable.");

            // Assigned first, so the caller's label is meaningful from the very first step.
            posicaoCodigo = "Inicia loop";
            ProjetoBase.Log.Debug("Criando registro do lote");

            var receberLoteRps = new ReqEnvioLoteRPS();
            var cabecalho = new ReqEnvioLoteRPSCabecalho();

            posicaoCodigo = "CodCidade";
            // A missing key makes the Hashtable return null, and uint.Parse(null) then throws
            // ArgumentNullException, reported under the label "CodCidade".
            cabecalho.CodCidade = uint.Parse((string)htLote["CODCIDADE"]);
            cabecalho.CPFCNPJRemetente = (string)htLote["CPFCNPJREMETENTE"];
            posicaoCodigo = "DtFim";
            cabecalho.dtFim = DateTime.Parse((string)htLote["DTFIM"]);
            posicaoCodigo = "DtInicio";
            cabecalho.dtInicio = DateTime.Parse((string)htLote["DTINICIO"]);
            // Every lot built here is sent with method WS and transacao set to true.
            cabecalho.MetodoEnvio = tpMetodoEnvio.WS;
            // QtdRPS is copied as text; it is not compared with the number of RPS entries in
            // arRpss.
            cabecalho.QtdRPS = (string)htLote["QTDRPS"];
            cabecalho.RazaoSocialRemetente = (string)htLote["RAZAOSOCIALREMETENTE"];
            cabecalho.transacao = true;
            posicaoCodigo = "ValorTotalDeducoes";
            // The lot totals come straight from the header and are not recomputed from the RPS
            // items.
            cabecalho.ValorTotalDeducoes = decimal.Parse((string)htLote["VALORTOTALDEDUCOES"]);
            posicaoCodigo = "ValorTotalServicos";
            cabecalho.ValorTotalServicos = decimal.Parse((string)htLote["VALORTOTALSERVICOS"]);
            cabecalho.Versao = 1;
            cabecalho.VersaoComponente = null;
            receberLoteRps.Cabecalho = cabecalho;

            var lote = new tpLote();

            lote.Id = (string)htLote["IDLOTE"];

            // The RPS array is sized to the list count up front and filled by position through
            // nrRps, so its order follows arRpss.
            lote.RPS = new tpRPS[arRpss.Count];

            receberLoteRps.Lote = lote;

            int nrRps = 0;
            // Each element of arRpss must be a Hashtable; the foreach cast throws otherwise.
            foreach (Hashtable htRps in arRpss)
            {
                ProjetoBase.Log.Debug($@"Criando registro do RPS n. {nrRps + 1}.");
                posicaoCodigo = "Criando Registro RPS: Num, Serie e Tipo";

                var rps = new tpRPS
                {
                    Id = (string)htRps["IDRPS"]
                };

                posicaoCodigo = "NumRps";
                rps.NumeroRPS = long.Parse((string)htRps["NUMRPS"]);
                // Every RPS built here gets series NF and type RPS, whatever the input holds.
                rps.SerieRPS = tpSerieRPS.NF;
                rps.TipoRPS = tpTipoRPS.RPS;
                posicaoCodigo = "DataEmissaoRps";
                rps.DataEmissaoRPS = DateTime.Parse((string)htRps["DATAEMISSAORPS"]);
                // A SITUACAORPS of "C" in any letter case marks the RPS as cancelled, and any
                // other value means normal; a missing key makes ToString throw
                // NullReferenceException.
                rps.SituacaoRPS = htRps["SITUACAORPS"].ToString().ToUpper() == "C" ? tpSituacaoRPS.Cancelado : tpSituacaoRPS.Normal;

                // Convert.ToSByte accepts only -128 to 127; the 99 default below applies only when
                // the key is missing or empty.
                if (!string.IsNullOrEmpty((string)htRps["SERIEPRESTACAO"]))
                {
                    posicaoCodigo = "SeriePrestacao";
                    rps.SeriePrestacao = Convert.ToSByte((string)htRps["SERIEPRESTACAO"]);
                }
                else
                {
                    rps.SeriePrestacao = 99; // Tipo de serie obsoleta, Obrigatorio ser 99 segundo Especificação
                }

                posicaoCodigo = "CodigoAtividade";
                // The CNAE code is parsed as an int, so leading zeros are dropped here; the
                // signature pads it back to 10 digits, for example "0123" gives 123 and then
                // "0000000123".
                rps.CodigoAtividade = int.Parse((string)htRps["CODIGOATIVIDADECNAE"]);
                posicaoCodigo = "AliquotaAtividade";
                rps.AliquotaAtividade = decimal.Parse((string)htRps["ALIQUOTAATIVIDADE"]);
                // "R" in any letter case gives recolhimento R; anything else, including an empty
                // value, gives A.
                rps.TipoRecolhimento = htRps["TIPORECOLHIMENTO"].ToString().ToUpper() == "R" ? tpTipoRecolhimento.R : tpTipoRecolhimento.A;
                rps.MotCancelamento = (string)htRps["MOTCANCELAMENTO"];

                // The Specified flags tell XmlSerializer whether to write the optional numeric
                // elements; when the input is empty the flag is false and the element is left out
                // of the XML.
                if (!string.IsNullOrEmpty((string)htRps["NUMERORPSSUBSTITUIDO"]))
                {
                    posicaoCodigo = "NumRpsSubstituto";
                    rps.NumeroRPSSubstituido = long.Parse((string)htRps["NUMERORPSSUBSTITUIDO"]);
                    rps.NumeroRPSSubstituidoSpecified = true;
                }
                else
                {
                    rps.NumeroRPSSubstituidoSpecified = false;
                }
                if (!string.IsNullOrEmpty((string)htRps["SERIERPSSUBSTITUIDO"]))
                    rps.SerieRPSSubstituido = (string)htRps["SERIERPSSUBSTITUIDO"];
                else
                    rps.SerieRPSSubstituido = null;
                if (!string.IsNullOrEmpty((string)htRps["NUMERONFSESUBSTITUIDA"]))
                {
                    posicaoCodigo = "NumeroNfseSubstituida";
                    rps.NumeroNFSeSubstituida = long.Parse((string)htRps["NUMERONFSESUBSTITUIDA"]);
                    rps.NumeroNFSeSubstituidaSpecified = true;
                }
                else
                {
                    rps.NumeroNFSeSubstituidaSpecified = false;
                }

                // Empty optional text fields are set to null instead of empty strings.
                rps.DataEmissaoNFSeSubstituida = !string.IsNullOrEmpty((string)htRps["DATAEMISSAONFSESUBSTITUIDA"]) ? (string)htRps["DATAEMISSAONFSESUBSTITUIDA"] : null;

                posicaoCodigo = "Operacao";
                // Enum.Parse with ignoreCase true matches the enum member names in any letter
                // case; an unknown name throws ArgumentException under the label "Operacao" or
                // "Tributacao".
                rps.Operacao = (tpOperacao)Enum.Parse(typeof(tpOperacao), (string)htRps["OPERACAO"], true);
                posicaoCodigo = "Tributacao";
                rps.Tributacao = (tpTributacao)Enum.Parse(typeof(tpTributacao), (string)htRps["TRIBUTACAO"], true);
                posicaoCodigo = "MunicipioPrestacao";
                rps.MunicipioPrestacao = uint.Parse((string)htRps["MUNICIPIOPRESTACAO"]);
                rps.MunicipioPrestacaoDescricao = (string)htRps["MUNICIPIOPRESTACAODESCRICAO"];
                rps.DescricaoRPS = (string)htRps["DESCRICAORPS"];
                rps.CPFCNPJIntermediario = (string)htRps["CPFCNPJINTERMEDIARIO"];
                rps.InscricaoMunicipalTomador = (string)htRps["INSCRICAOMUNICIPALTOMADOR"];

                // The tomador CPF/CNPJ and the foreign document are set only when they hold
                // non-blank text; otherwise they stay unset, which the signature below allows for
                // by replacing a null CPF/CNPJ with an empty string.
                if (!string.IsNullOrWhiteSpace((string)htRps["CPFCNPJTOMADOR"]))
                {
                    rps.CPFCNPJTomador = (string)htRps["CPFCNPJTOMADOR"];
                }

                rps.RazaoSocialTomador = (string)htRps["RAZAOSOCIALTOMADOR"];

                if (!string.IsNullOrWhiteSpace((string)htRps["DOCTOMADORESTRANGEIRO"]))
                {
                    rps.DocTomadorEstrangeiro = (string)htRps["DOCTOMADORESTRANGEIRO"];
                }

                rps.TipoLogradouroTomador = (string)htRps["TIPOLOGRADOUROTOMADOR"];
                rps.LogradouroTomador = (string)htRps["LOGRADOUROTOMADOR"];
                rps.NumeroEnderecoTomador = (string)htRps["NUMEROENDERECOTOMADOR"];
                rps.ComplementoEnderecoTomador = (string)htRps["COMPLEMENTOENDERECOTOMADOR"];
                rps.TipoBairroTomador = (string)htRps["TIPOBAIRROTOMADOR"];
                rps.BairroTomador = (string)htRps["BAIRROTOMADOR"];
                // CIDADETOMADOR is required: empty or non-numeric text throws, and no new label is
                // set first, so the error is reported under the previous label,
                // "MunicipioPrestacao".
                rps.CidadeTomador = uint.Parse((string)htRps["CIDADETOMADOR"]);
                rps.CidadeTomadorDescricao = (string)htRps["CIDADETOMADORDESCRICAO"];
                rps.CEPTomador = (string)htRps["CEPTOMADOR"];
                rps.EmailTomador = (string)htRps["EMAILTOMADOR"];
                rps.DDDTomador = (string)htRps["DDDTOMADOR"];
                rps.TelefoneTomador = (string)htRps["TELEFONETOMADOR"];
                // Padded to 11 digits because this value is also the first field of the signature
                // string; a missing key throws here under the same "MunicipioPrestacao" label.
                rps.InscricaoMunicipalPrestador = ((string)htRps["INSCRICAOMUNICIPALPRESTADOR"]).PadLeft(11, '0');
                rps.RazaoSocialPrestador = (string)htRps["RAZAOSOCIALPRESTADOR"];
                rps.DDDPrestador = (string)htRps["DDDPRESTADOR"];
                rps.TelefonePrestador = (string)htRps["TELEFONEPRESTADOR"];
                // The tax amounts and rates are all required and parsed as decimals, each under
                // its own label.
                posicaoCodigo = "ValorPis";
                rps.ValorPIS = decimal.Parse((string)htRps["VALORPIS"]);
                posicaoCodigo = "ValorCofins";
                rps.ValorCOFINS = decimal.Parse((string)htRps["VALORCOFINS"]);
                posicaoCodigo = "ValorInss";
                rps.ValorINSS = decimal.Parse((string)htRps["VALORINSS"]);
                posicaoCodigo = "ValorIr";
                rps.ValorIR = decimal.Parse((string)htRps["VALORIR"]);
                posicaoCodigo = "ValorCsll";
                rps.ValorCSLL = decimal.Parse((string)htRps["VALORCSLL"]);
                posicaoCodigo = "AliquotaPis";
                rps.AliquotaPIS = decimal.Parse((string)htRps["ALIQUOTAPIS"]);
                posicaoCodigo = "AliquotaCofins";
                rps.AliquotaCOFINS = decimal.Parse((string)htRps["ALIQUOTACOFINS"]);
                posicaoCodigo = "AliquotaInss";
                rps.AliquotaINSS = decimal.Parse((string)htRps["ALIQUOTAINSS"]);
                posicaoCodigo = "AliquotaIr";
                rps.AliquotaIR = decimal.Parse((string)htRps["ALIQUOTAIR"]);
                posicaoCodigo = "AliquotaCsll";
                rps.AliquotaCSLL = decimal.Parse((string)htRps["ALIQUOTACSLL"]);

                // nrDed is used first as the item index and then, after being reset, as the
                // deduction index.
                int nrDed = 0;
                var arDeducoes = (ArrayList)htRps["DEDUCOES"];
                rps.Deducoes = new tpDeducoes[arDeducoes.Count];

                // Per-RPS totals: ValorFiscal sums the items' ValorTotal and ValorDeducao sums the
                // deductions. Both feed only the signature string, not any XML field.
                decimal ValorFiscal = 0;
                decimal ValorDeducao = 0;

                var arServicos = (ArrayList)htRps["SERVICOS"];
                rps.Itens = new tpItens[arServicos.Count];
                // The item loop must run before the deduction loop, because percentage deductions
                // are taken from the finished ValorFiscal.
                foreach (Hashtable htServicos in arServicos)
                {
                    var servico = new tpItens();

                    servico.DiscriminacaoServico = (string)htServicos["DISCRIMINACAOSERVICO"];
                    posicaoCodigo = "Quantidade";
                    servico.Quantidade = decimal.Parse((string)htServicos["QUANTIDADE"]);
                    posicaoCodigo = "ValorUnitario";
                    servico.ValorUnitario = decimal.Parse((string)htServicos["VALORUNITARIO"]);
                    posicaoCodigo = "ValorTotal";
                    servico.ValorTotal = decimal.Parse((string)htServicos["VALORTOTAL"]);
                    // The fiscal value is the sum of the stated item totals; Quantidade times
                    // ValorUnitario is not checked against ValorTotal.
                    ValorFiscal += servico.ValorTotal;
                    // Tributavel is optional; when present it must name a tpItemTributavel member,
                    // in any letter case.
                    if (!string.IsNullOrEmpty((string)htServicos["TRIBUTAVEL"]))
                    {
                        posicaoCodigo = "Tributavel";
                        servico.Tributavel = (tpItemTributavel)Enum.Parse(typeof(tpItemTributavel), (string)htServicos["TRIBUTAVEL"], true);
                        servico.TributavelSpecified = true;
                    }
                    else
                    {
                        servico.TributavelSpecified = false;
                    }
                    rps.Itens[nrDed++] = servico;
                }

                #region Criar registro de deducoes

                // The counter restarts at zero so deductions fill their own array from the first
                // position.
                nrDed = 0;
                foreach (Hashtable htDeducao in arDeducoes)
                {
                    var deducao = new tpDeducoes();

                    // With DEDUCAOPOR empty, DeducaoPor keeps the enum's default value, and the
                    // Percentual test further down is made against that default.
                    if (!string.IsNullOrEmpty((string)htDeducao["DEDUCAOPOR"]))
                    {
                        posicaoCodigo = "DeducaoPor";
                        deducao.DeducaoPor = (tpDeducaoPor)Enum.Parse(typeof(tpDeducaoPor), (string)htDeducao["DEDUCAOPOR"], true);
                    }

                    if (!string.IsNullOrEmpty((string)htDeducao["TIPODEDUCAO"]))
                    {
                        posicaoCodigo = "TipoDeducao";
                        // The type is matched by substrings of the upper-cased text, first hit
                        // wins, in this order: MATER, SUBEMP, MERCA, VEICU, exact SERVICOS or
                        // SERVIÇOS, MAPA, ITEM. For example "Despesas com Materiais" maps to
                        // DespesascomMateriais; text that matches none leaves TipoDeducao at its
                        // default.
                        string tpded = htDeducao["TIPODEDUCAO"].ToString().ToUpper();
                        if (tpded.Contains("MATER"))
                        {
                            deducao.TipoDeducao = tpTipoDeducao.DespesascomMateriais;
                        }

                        else if (tpded.Contains("SUBEMP"))
                        {
                            deducao.TipoDeducao = tpTipoDeducao.DespesascomSubempreitada;
                        }

                        else if (tpded.Contains("MERCA"))
                        {
                            deducao.TipoDeducao = tpTipoDeducao.DespesascomMercadorias;
                        }

                        else if (tpded.Contains("VEICU"))
                        {
                            deducao.TipoDeducao = tpTipoDeducao.ServicosdeVeiculacaoeDivulgacao;
                        }

                        else if (tpded == "SERVICOS" || tpded == "SERVIÇOS")
                        {
                            // Unlike the other branches this one needs the whole text to equal
                            // SERVICOS or SERVIÇOS, so "Servicos de Veiculacao" is taken earlier
                            // by VEICU and "Outros Servicos" matches nothing.
                            deducao.TipoDeducao = tpTipoDeducao.Servicos;
                        }

                        else if (tpded.Contains("MAPA"))
                        {
                            deducao.TipoDeducao = tpTipoDeducao.MapadeConstCivil;
                        }

                        else if (tpded.Contains("ITEM"))
                        {
                            deducao.TipoDeducao = tpTipoDeducao.Item;
                        }
                    }

                    // The reference CPF/CNPJ is copied as given, empty or not.
                    deducao.CPFCNPJReferencia = (string)htDeducao["CPFCNPJREFERENCIA"];

                    // The reference note number and total are optional, and each gets a Specified
                    // flag that follows whether the text was present.
                    if (!string.IsNullOrEmpty((string)htDeducao["NUMERONFREFERENCIA"]))
                    {
                        posicaoCodigo = "NumeroNfReferencia";
                        deducao.NumeroNFReferencia = long.Parse((string)htDeducao["NUMERONFREFERENCIA"]);
                        deducao.NumeroNFReferenciaSpecified = true;
                    }
                    else
                    {
                        deducao.NumeroNFReferenciaSpecified = false;
                    }

                    if (!string.IsNullOrEmpty((string)htDeducao["VALORTOTALREFERENCIA"]))
                    {
                        posicaoCodigo = "ValorTotalReferencia";
                        deducao.ValorTotalReferencia = decimal.Parse((string)htDeducao["VALORTOTALREFERENCIA"]);
                        deducao.ValorTotalReferenciaSpecified = true;
                    }
                    else
                    {
                        deducao.ValorTotalReferenciaSpecified = false;
                    }

                    // A percentage deduction adds ValorFiscal × PercentualDeduzir / 100 to
                    // ValorDeducao; any other kind adds ValorDeduzir directly. Only the field that
                    // matches the kind is read, and an empty one adds nothing.
                    if (deducao.DeducaoPor == tpDeducaoPor.Percentual)
                    {
                        if (!string.IsNullOrEmpty((string)htDeducao["PERCENTUALDEDUZIR"]))
                        {
                            posicaoCodigo = "PercentualDeduzir";
                            deducao.PercentualDeduzir = decimal.Parse((string)htDeducao["PERCENTUALDEDUZIR"]);
                            // Example: items totalling 1000.00 and PERCENTUALDEDUZIR "10" add
                            // 1000.00 × 10 × 0.01 = 100.00. Each percentage deduction is taken
                            // from the full item total, not from what is left after earlier
                            // deductions.
                            ValorDeducao += (ValorFiscal * deducao.PercentualDeduzir) * (decimal)0.01;
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty((string)htDeducao["VALORDEDUZIR"]))
                        {
                            posicaoCodigo = "ValorDeduzir";
                            deducao.ValorDeduzir = decimal.Parse((string)htDeducao["VALORDEDUZIR"]);
                            ValorDeducao += deducao.ValorDeduzir;
                        }
                    }


                    // Deductions are stored by position, in input order.
                    rps.Deducoes[nrDed++] = deducao;
                }
                #endregion

                #region Assinar cada RPS

                // Fixed-width signing string: inscription (11), series padded right to 5, RPS
                // number zero-padded to 12, issue date as yyyyMMdd, tributação name padded right
                // to 2, C or N for situation, S for recolhimento R and N for A, net and deduction
                // values as 15 digits with the separator removed, activity code padded to 10,
                // tomador document padded to 14. Example: net 900.00 gives "000000000090000", RPS
                // 123 gives "000000000123", and a null tomador document gives fourteen zeros.
                string conteudoAssinar = rps.InscricaoMunicipalPrestador +
                    rps.SerieRPS.ToString().PadRight(5, ' ') +
                    rps.NumeroRPS.ToString().PadLeft(12, '0') +
                    rps.DataEmissaoRPS.ToString("yyyyMMdd") +
                    rps.Tributacao.ToString().PadRight(2, ' ') +
                    (rps.SituacaoRPS == tpSituacaoRPS.Cancelado ? "C" : "N") +
                    (rps.TipoRecolhimento == tpTipoRecolhimento.A ? "N" : "S") +
                    (ValorFiscal - ValorDeducao).ToString("0.00", CultureInfo.InvariantCulture).Replace(",", "").Replace(".", "").PadLeft(15, '0') +
                    ValorDeducao.ToString("0.00", CultureInfo.InvariantCulture).Replace(",", "").Replace(".", "").PadLeft(15, '0') +
                    rps.CodigoAtividade.ToString().PadLeft(10, '0') +
                    (rps.CPFCNPJTomador ?? "").PadLeft(14, '0');

                // The string goes to AssinaDocs.AssinaTextoSHA1 and the result is stored as the
                // RPS Assinatura; any change to field order or widths above changes this value.
                string ass = AssinaDocs.AssinaTextoSHA1(conteudoAssinar);

                rps.Assinatura = ass;

                #endregion
                // Stored at the position given by nrRps, which matches the order of arRpss.
                lote.RPS[nrRps] = rps;
                nrRps++;
            }

            #endregion

            // The returned object is neither serialized nor signed as a whole;
            // RecepcionarLoteRpsTxt serializes it and InternalRecepcionarLoteRps signs it.
            return receberLoteRps;
        }

        /// <summary>
        /// Generic counterpart of InicializarDsf: same output and signature rules, but reads from
        /// the typed Lote and its Rps objects instead of hashtables, so nested objects such as
        /// Valores, Tomador, Prestador, Prestacao and Intermediario must be non-null.
        /// </summary>
        public ReqEnvioLoteRPS InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            //Inicializando as variáveis
            #region Preenche o objeto de origem

            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Hashtable.");

            posicaoCodigo = "Inicia loop";
            ProjetoBase.Log.Debug("Criando registro do lote");

            var receberLoteRps = new ReqEnvioLoteRPS();
            var cabecalho = new ReqEnvioLoteRPSCabecalho();

            posicaoCodigo = "CodCidade";
            // Same header parsing and labels as the DSF layout, with the values taken from Lote
            // properties.
            cabecalho.CodCidade = uint.Parse(loteRps.CodigoCidade);
            cabecalho.CPFCNPJRemetente = loteRps.CpfCnpjRemetente;
            posicaoCodigo = "DtFim";
            cabecalho.dtFim = DateTime.Parse(loteRps.DtFim);
            posicaoCodigo = "DtInicio";
            cabecalho.dtInicio = DateTime.Parse(loteRps.DtInicio);
            cabecalho.MetodoEnvio = tpMetodoEnvio.WS;
            // QuantidadeRps is copied as text and not compared with ListaRps.Count.
            cabecalho.QtdRPS = loteRps.QuantidadeRps;
            cabecalho.RazaoSocialRemetente = loteRps.RazaoSocialRemetente;
            cabecalho.transacao = true;
            posicaoCodigo = "ValorTotalDeducoes";
            cabecalho.ValorTotalDeducoes = decimal.Parse(loteRps.ValorTotalDeducoes);
            posicaoCodigo = "ValorTotalServicos";
            cabecalho.ValorTotalServicos = decimal.Parse(loteRps.ValorTotalServicos);
            cabecalho.Versao = 1;
            cabecalho.VersaoComponente = null;
            receberLoteRps.Cabecalho = cabecalho;

            // The RPS array is sized from ListaRps and filled by position, so its order follows
            // the list.
            var lote = new tpLote
            {
                Id = loteRps.Id,
                RPS = new tpRPS[loteRps.ListaRps.Count]
            };

            receberLoteRps.Lote = lote;

            int nrRps = 0;
            foreach (Rps rps in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug($@"Criando registro do RPS n. {nrRps + 1}.");
                posicaoCodigo = "Criando Registro RPS: Num, Serie e Tipo";

                // The RPS number is parsed inside the initializer, before any label of its own is
                // set, so a bad Numero is reported under "Criando Registro RPS: Num, Serie e
                // Tipo".
                var rpsDsf = new tpRPS
                {
                    Id = rps.Id,
                    NumeroRPS = long.Parse(rps.Numero),
                    SerieRPS = tpSerieRPS.NF,
                    TipoRPS = tpTipoRPS.RPS
                };

                posicaoCodigo = "DataEmissaoRps";
                rpsDsf.DataEmissaoRPS = DateTime.Parse(rps.DataEmissao);
                // Situacao and TipoRecolhimento follow the same letter rules as the DSF layout:
                // "C" means cancelled and "R" means recolhimento R, in any letter case.
                rpsDsf.SituacaoRPS = rps.Situacao.ToUpper() == "C" ? tpSituacaoRPS.Cancelado : tpSituacaoRPS.Normal;

                if (!string.IsNullOrEmpty(rps.SeriePrestacao))
                {
                    posicaoCodigo = "SeriePrestacao";
                    rpsDsf.SeriePrestacao = Convert.ToSByte(rps.SeriePrestacao);
                }
                else
                {
                    rpsDsf.SeriePrestacao = 99; // Tipo de serie obsoleta, Obrigatorio ser 99 segundo Especificação
                }

                posicaoCodigo = "CodigoAtividade";
                rpsDsf.CodigoAtividade = int.Parse(rps.CodigoCnae);
                posicaoCodigo = "AliquotaAtividade";
                // The activity rate comes from Valores.Aliquota, so Valores must already be set at
                // this point.
                rpsDsf.AliquotaAtividade = decimal.Parse(rps.Valores.Aliquota);
                rpsDsf.TipoRecolhimento = rps.TipoRecolhimento.ToUpper() == "R" ? tpTipoRecolhimento.R : tpTipoRecolhimento.A;
                rpsDsf.MotCancelamento = rps.MotCancelamento;

                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    posicaoCodigo = "NumRpsSubstituto";
                    rpsDsf.NumeroRPSSubstituido = long.Parse(rps.NumSubstituido);
                    rpsDsf.NumeroRPSSubstituidoSpecified = true;
                }
                else
                {
                    rpsDsf.NumeroRPSSubstituidoSpecified = false;
                }

                rpsDsf.SerieRPSSubstituido = !string.IsNullOrEmpty(rps.SerieSubstituido) ? rps.SerieSubstituido : null;

                if (!string.IsNullOrEmpty(rps.NumNfseSubstituido))
                {
                    posicaoCodigo = "NumeroNfseSubstituida";
                    rpsDsf.NumeroNFSeSubstituida = long.Parse(rps.NumNfseSubstituido);
                    rpsDsf.NumeroNFSeSubstituidaSpecified = true;
                }
                else
                {
                    rpsDsf.NumeroNFSeSubstituidaSpecified = false;
                }

                rpsDsf.DataEmissaoNFSeSubstituida = !string.IsNullOrEmpty(rps.DataEmissaoNfseSubstituida) ? rps.DataEmissaoNfseSubstituida : null;

                posicaoCodigo = "Operacao";
                rpsDsf.Operacao = (tpOperacao)Enum.Parse(typeof(tpOperacao), rps.Operacao, true);
                posicaoCodigo = "Tributacao";
                rpsDsf.Tributacao = (tpTributacao)Enum.Parse(typeof(tpTributacao), rps.Tributacao, true);
                posicaoCodigo = "MunicipioPrestacao";
                rpsDsf.MunicipioPrestacao = uint.Parse(rps.Prestacao.CodigoMunicipioPrestacao);
                rpsDsf.MunicipioPrestacaoDescricao = rps.Prestacao.NomeMunicipioPrestacao;
                rpsDsf.DescricaoRPS = rps.Discriminacao;
                rpsDsf.CPFCNPJIntermediario = rps.Intermediario.CpfCnpj;
                // A missing tomador inscription becomes a single space here, whereas the DSF path
                // copies whatever was given.
                rpsDsf.InscricaoMunicipalTomador = !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador) ? rps.Tomador.InscricaoMunicipalTomador : " ";

                // The tomador document is copied even when empty, and the signature below calls
                // PadLeft on it directly, so it must not be null.
                rpsDsf.CPFCNPJTomador = rps.Tomador.CpfCnpjTomador;

                rpsDsf.RazaoSocialTomador = rps.Tomador.RazaoSocialTomador;

                rpsDsf.DocTomadorEstrangeiro = rps.Tomador.DocTomadorEstrangeiro;

                rpsDsf.TipoLogradouroTomador = rps.Tomador.TipoLogradouroTomador;
                rpsDsf.LogradouroTomador = rps.Tomador.EnderecoTomador;
                rpsDsf.NumeroEnderecoTomador = rps.Tomador.NumeroEnderecoTomador;
                rpsDsf.ComplementoEnderecoTomador = rps.Tomador.ComplementoTomador;
                rpsDsf.TipoBairroTomador = rps.Tomador.TipoBairroTomador;
                rpsDsf.BairroTomador = rps.Tomador.BairroTomador;
                // The tomador municipality code is required and must fit a uint; an error is
                // reported under the "MunicipioPrestacao" label.
                rpsDsf.CidadeTomador = uint.Parse(rps.Tomador.CodigoMunicipioTomador);
                rpsDsf.CidadeTomadorDescricao = rps.Tomador.NomeMunicipioTomador;
                rpsDsf.CEPTomador = rps.Tomador.CepTomador;
                rpsDsf.EmailTomador = rps.Tomador.EmailTomador;
                rpsDsf.DDDTomador = rps.Tomador.DddTomador;
                rpsDsf.TelefoneTomador = rps.Tomador.TelefoneTomador;
                // Zero-padded to 11 digits because it is also the first field of the signature
                // string.
                rpsDsf.InscricaoMunicipalPrestador = rps.Prestador.InscricaoMunicipalPrestador.PadLeft(11, '0');
                rpsDsf.RazaoSocialPrestador = rps.Prestador.RazaoSocialPrestador;
                rpsDsf.DDDPrestador = rps.Prestador.DddPrestador;
                rpsDsf.TelefonePrestador = rps.Prestador.TelefonePrestador;
                posicaoCodigo = "ValorPis";
                rpsDsf.ValorPIS = decimal.Parse(rps.Valores.ValorPis);
                posicaoCodigo = "ValorCofins";
                rpsDsf.ValorCOFINS = decimal.Parse(rps.Valores.ValorCofins);
                posicaoCodigo = "ValorInss";
                rpsDsf.ValorINSS = decimal.Parse(rps.Valores.ValorInss);
                posicaoCodigo = "ValorIr";
                rpsDsf.ValorIR = decimal.Parse(rps.Valores.ValorIr);
                posicaoCodigo = "ValorCsll";
                rpsDsf.ValorCSLL = decimal.Parse(rps.Valores.ValorCsll);
                posicaoCodigo = "AliquotaPis";
                rpsDsf.AliquotaPIS = decimal.Parse(rps.Valores.AliquotaPis);
                posicaoCodigo = "AliquotaCofins";
                rpsDsf.AliquotaCOFINS = decimal.Parse(rps.Valores.AliquotaCofins);
                posicaoCodigo = "AliquotaInss";
                rpsDsf.AliquotaINSS = decimal.Parse(rps.Valores.AliquotaInss);
                posicaoCodigo = "AliquotaIr";
                rpsDsf.AliquotaIR = decimal.Parse(rps.Valores.AliquotaIr);
                posicaoCodigo = "AliquotaCsll";
                rpsDsf.AliquotaCSLL = decimal.Parse(rps.Valores.AliquotaCsll);

                int nrDed = 0;
                var arDeducoes = rps.Valores.Deducoes;
                // The Deducoes and ItensServico collections must be non-null; the arrays are sized
                // from their Count.
                rpsDsf.Deducoes = new tpDeducoes[arDeducoes.Count];

                decimal ValorFiscal = 0;
                decimal ValorDeducao = 0;

                var arServicos = rps.ItensServico;
                rpsDsf.Itens = new tpItens[arServicos.Count];
                // Items are processed before deductions, as in the DSF layout, so percentage
                // deductions see the full ValorFiscal.
                foreach (var itemServico in arServicos)
                {
                    var servico = new tpItens();

                    servico.DiscriminacaoServico = itemServico.DiscriminacaoServico;
                    posicaoCodigo = "Quantidade";
                    servico.Quantidade = decimal.Parse(itemServico.Quantidade);
                    posicaoCodigo = "ValorUnitario";
                    servico.ValorUnitario = decimal.Parse(itemServico.ValorUnitario);
                    posicaoCodigo = "ValorTotal";
                    servico.ValorTotal = decimal.Parse(itemServico.ValorTotal);
                    ValorFiscal += servico.ValorTotal;
                    if (!string.IsNullOrEmpty(itemServico.Tributavel))
                    {
                        posicaoCodigo = "Tributavel";
                        servico.Tributavel = (tpItemTributavel)Enum.Parse(typeof(tpItemTributavel), itemServico.Tributavel, true);
                        servico.TributavelSpecified = true;
                    }
                    else
                    {
                        servico.TributavelSpecified = false;
                    }
                    // nrDed serves as the item index here and is reset before the deductions.
                    rpsDsf.Itens[nrDed++] = servico;
                }

                #region Criar registro de deducoes

                nrDed = 0;
                foreach (var itemDeducao in arDeducoes)
                {
                    var deducao = new tpDeducoes();

                    if (!string.IsNullOrEmpty(itemDeducao.DeducaoPor))
                    {
                        posicaoCodigo = "DeducaoPor";
                        deducao.DeducaoPor = (tpDeducaoPor)Enum.Parse(typeof(tpDeducaoPor), itemDeducao.DeducaoPor, true);
                    }

                    if (!string.IsNullOrEmpty(itemDeducao.TipoDeducao))
                    {
                        posicaoCodigo = "TipoDeducao";
                        // ToUpper uses the current culture, which is en-US when called through
                        // RecepcionarLoteRpsTxt, so "serviços" becomes "SERVIÇOS" and still
                        // matches.
                        string tpded = itemDeducao.TipoDeducao.ToUpper();
                        if (tpded.Contains("MATER"))
                        {
                            deducao.TipoDeducao = tpTipoDeducao.DespesascomMateriais;
                        }

                        else if (tpded.Contains("SUBEMP"))
                        {
                            deducao.TipoDeducao = tpTipoDeducao.DespesascomSubempreitada;
                        }

                        else if (tpded.Contains("MERCA"))
                        {
                            deducao.TipoDeducao = tpTipoDeducao.DespesascomMercadorias;
                        }

                        else if (tpded.Contains("VEICU"))
                        {
                            deducao.TipoDeducao = tpTipoDeducao.ServicosdeVeiculacaoeDivulgacao;
                        }

                        else if (tpded == "SERVICOS" || tpded == "SERVIÇOS")
                        {
                            deducao.TipoDeducao = tpTipoDeducao.Servicos;
                        }

                        else if (tpded.Contains("MAPA"))
                        {
                            deducao.TipoDeducao = tpTipoDeducao.MapadeConstCivil;
                        }

                        else if (tpded.Contains("ITEM"))
                        {
                            deducao.TipoDeducao = tpTipoDeducao.Item;
                        }
                    }

                    deducao.CPFCNPJReferencia = itemDeducao.CpfCnpjReferencia;

                    if (!string.IsNullOrEmpty(itemDeducao.NumeroReferencia))
                    {
                        posicaoCodigo = "NumeroNfReferencia";
                        deducao.NumeroNFReferencia = long.Parse(itemDeducao.NumeroReferencia);
                        deducao.NumeroNFReferenciaSpecified = true;
                    }
                    else
                    {
                        deducao.NumeroNFReferenciaSpecified = false;
                    }

                    if (!string.IsNullOrEmpty(itemDeducao.ValorTotalReferencia))
                    {
                        posicaoCodigo = "ValorTotalReferencia";
                        deducao.ValorTotalReferencia = decimal.Parse(itemDeducao.ValorTotalReferencia);
                        deducao.ValorTotalReferenciaSpecified = true;
                    }
                    else
                    {
                        deducao.ValorTotalReferenciaSpecified = false;
                    }

                    // Same rule as the DSF layout: the percentage is applied to the full item
                    // total, and any other kind adds the fixed ValorDeduzir.
                    if (deducao.DeducaoPor == tpDeducaoPor.Percentual)
                    {
                        if (!string.IsNullOrEmpty(itemDeducao.PercentualDeduzir))
                        {
                            posicaoCodigo = "PercentualDeduzir";
                            deducao.PercentualDeduzir = decimal.Parse(itemDeducao.PercentualDeduzir);
                            ValorDeducao += (ValorFiscal * deducao.PercentualDeduzir) * (decimal)0.01;
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(itemDeducao.ValorDeduzir))
                        {
                            posicaoCodigo = "ValorDeduzir";
                            deducao.ValorDeduzir = decimal.Parse(itemDeducao.ValorDeduzir);
                            ValorDeducao += deducao.ValorDeduzir;
                        }
                    }


                    // Deductions are stored by position, in list order.
                    rpsDsf.Deducoes[nrDed++] = deducao;
                }
                #endregion

                #region Assinar cada RPS

                // Same layout and widths as the DSF signature string, except the tomador document
                // is used without a null fallback.
                string conteudoAssinar = rpsDsf.InscricaoMunicipalPrestador +
                    rpsDsf.SerieRPS.ToString().PadRight(5, ' ') +
                    rpsDsf.NumeroRPS.ToString().PadLeft(12, '0') +
                    rpsDsf.DataEmissaoRPS.ToString("yyyyMMdd") +
                    rpsDsf.Tributacao.ToString().PadRight(2, ' ') +
                    (rpsDsf.SituacaoRPS == tpSituacaoRPS.Cancelado ? "C" : "N") +
                    (rpsDsf.TipoRecolhimento == tpTipoRecolhimento.A ? "N" : "S") +
                    (ValorFiscal - ValorDeducao).ToString("0.00", CultureInfo.InvariantCulture).Replace(",", "").Replace(".", "").PadLeft(15, '0') +
                    ValorDeducao.ToString("0.00", CultureInfo.InvariantCulture).Replace(",", "").Replace(".", "").PadLeft(15, '0') +
                    rpsDsf.CodigoAtividade.ToString().PadLeft(10, '0') +
                    rpsDsf.CPFCNPJTomador.PadLeft(14, '0');

                // Same signing call as the DSF layout, so both layouts produce matching Assinatura
                // values for the same data.
                string ass = AssinaDocs.AssinaTextoSHA1(conteudoAssinar);

                rpsDsf.Assinatura = ass;

                #endregion
                lote.RPS[nrRps] = rpsDsf;
                nrRps++;
            }

            #endregion

            // The lot is returned unsigned as a whole; the caller serializes it and
            // InternalRecepcionarLoteRps signs the full XML.
            return receberLoteRps;
        }
        #endregion
    }
}
