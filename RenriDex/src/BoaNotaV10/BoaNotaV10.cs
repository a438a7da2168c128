/*
 * Adapts the generic NFS-e operations of Implementacao to the BoaNotaV10 web service: it turns
 * text batches into typed request objects, signs them with an X509 certificate, and sends them; it
 * also queries batch status, queries whole batches and cancels notes. A text batch goes through
 * RecepcionarLoteRpsTxt, then GerarGenerico or GerarAbrasf, then InicializarGenerico or
 * InicializarAbrasf, then XML serialization, and finally InternalRecepcionarLoteRps, which signs
 * and posts the XML. Each web call loads and checks the certificate, overrides SSL validation for
 * the call and restores it in a finally block. Errors are stored in the per-thread retNfseEasy
 * field and returned serialized as a string instead of being thrown. The static
 * SetExpect100Continue flag is set by the constructor from municipality configuration and is
 * passed to every validation override.
 */
using System;
using System.Linq;
using RenriDex.Entidades;
using SharedUtils;
using RenriDex.FrameWork;
using RenriDex.wsBoaNotaV10;
using System.Net;
using System.Xml.XPath;
using System.IO;
using log4net;
using log4net.Config;
using log4net.Repository.Hierarchy;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RenriDex.Entidades.Generico;


namespace RenriDex.BoaNotaV10
{
    /// <summary>
    /// Each operation pushes its own name on the log4net NDC stack inside a using block, so log
    /// lines carry the current method and the name is popped on exit, even on an early return.
    /// Public operations return strings in every shown path: either the serialized web service
    /// response or a serialized RetNfseEasy error. Callers therefore never see exceptions, apart
    /// from the parsing that happens in ProcessarConsultaSituacao.
    /// </summary>
    class BoaNotaV10 : Implementacao
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy, so a call on one thread cannot overwrite
        /// the error object built by a call on another thread. The field is assigned by the parser
        /// out parameters and by the catch blocks. The certificate-status branches build their
        /// RetNfseEasy inline and leave this field untouched. On a thread that has not yet set it,
        /// the field reads as null.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;

        /// <summary>
        /// Static and not thread-local, so every instance and thread shares one value. Each
        /// constructor call overwrites it with the setting of the municipality it was built for,
        /// and the last one wins. It is read only when passed to
        /// EasySslValidator.OverrideValidation before each web call.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <summary>
        /// Reads the municipality setting once, at construction. Any later instance for another
        /// municipality replaces the shared flag, so the flag in effect when a call runs is the one
        /// set by the most recent constructor.
        /// </summary>
        public BoaNotaV10(string codIbgeMunicipio)
        {
            // Disposing the pushed context pops it again, so the constructor's log lines are
            // tagged without leaving the name on the stack afterwards.
            using (ThreadContext.Stacks["NDC"].Push("BoaNotaV10"))
            {
                // Changes only the thread that constructs the object. Later decimal.Parse and
                // DateTime.Parse calls on that same thread use en-US rules: a point as decimal
                // separator, so "1234.56" parses to 1234.56, and month-first order for ambiguous
                // numeric dates. Code running on a different thread keeps that thread's own
                // culture.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                ProjetoBase.Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].",
                                                    codIbgeMunicipio));

                // bool.TryParse accepts only "true" or "false", case-insensitively and with
                // surrounding white space. For a missing (null) attribute or any other text it
                // returns false and writes false to the out field.
                bool retorno = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio,
                                                          MunicipioKeyValues.SetExpect100Continue), out SetExpect100Continue);

                // TryParse has already written false on failure. The explicit assignment and the
                // error log make the fallback visible, and the value stays false for everything
                // the parse rejects.
                if (!retorno)
                {
                    SetExpect100Continue = false;

                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }

            }
        }

        /// <summary>
        /// The incoming content is the text (not XML) batch format, so it goes through the full
        /// text-to-XML conversion path and not straight to signing.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BoaNotaV10.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }
        /// <summary>
        /// Always runs the status query first. The full batch query is a second web call made only
        /// when the parsed status is above 2, so for low status values the caller gets the status
        /// response itself.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BoaNotaV10.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // The return value is either the serialized status response or a serialized
                // RetNfseEasy error. Both are strings that ProcessarConsultaSituacao can inspect.
                var retorno = ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
                // The XML response is converted to the pipe-delimited text form and the numeric
                // status is taken from its Situacao line.
                var loteSituacao = ProcessarConsultaSituacao(retorno);

                // Worked cases: a status of 1 or 2 returns the status response unchanged; 3 or 4
                // triggers ConsultarLoteRps with the same credentials and protocol; -1, returned
                // when no Situacao line exists (including error responses without one), also
                // returns the status response, so the caller sees that text.
                if (loteSituacao <= 2)
                    return retorno;
                else
                    return ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Returns the number in the third pipe-separated field of the first text line that starts
        /// with "Situacao", or -1 when there is no such line. Nothing here catches errors, so parse
        /// problems propagate to ConsultarLoteGenerico.
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            using (ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                int retorno;
                // An empty municipality code is passed because the conversion does not depend on
                // it here; the value only appears in log and error text.
                var consultaXml = ConverterXml2Txt("", consulta);
                // Splitting on each character of Environment.NewLine separately breaks on both
                // carriage return and line feed. RemoveEmptyEntries then drops the empty pieces
                // that a CRLF pair would otherwise leave between them.
                var linhasRetorno = consultaXml.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // Only the first matching line counts; later lines starting with "Situacao" are
                // ignored. The match is case-sensitive and must be at the very start of the line.
                var linhaSituacao = linhasRetorno.FirstOrDefault(x => x.StartsWith("Situacao"));

                // A missing status line is logged at debug level with the raw response, and -1 is
                // returned instead of throwing.
                if (linhaSituacao == null)
                {
                    ProjetoBase.Log.Debug(string.Format("Erro no ConsultarSituacaoLoteRps {0}", consulta));
                    retorno = -1;
                }
                else
                {
                    // Example: a line "Situacao|A|4" splits into three fields and int.Parse reads
                    // "4", giving 4. The line must therefore have at least three fields, with an
                    // integer in the third.
                    var partesLinha = linhaSituacao.Split("|".ToCharArray());
                    retorno = int.Parse(partesLinha[2]);
                }
                return retorno;
            }
        }

        /// <summary>
        /// Delegates directly to CancelarNfse. All certificate handling, signing and error mapping
        /// happen there.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BoaNotaV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Makes no network call. It returns a formatted string echoing the municipality code and
        /// the given text, which lets a caller check that this implementation was selected.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BoaNotaV10.Echo(). codIbgeMunicípio:[{0}].",
                                                         codIbgeMunicipio));

                return string.Format("Método chamado BoaNotaV10.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }
        /// <summary>
        /// Converts an XML response into the pipe-delimited text form used by the rest of this
        /// code. On success the text comes from ProtocoloBoaNotaV10.GetProtocolo; on any exception
        /// it returns an error in the same text form instead.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BoaNotaV10.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                try
                {
                    // Any exception from the conversion, such as malformed XML or invalid
                    // characters, leads to the catch below. Callers always get a string back.
                    return ProtocoloBoaNotaV10.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error(
                        string.Format("[BoaNotaV10] Erro em ws.InternalRecepcionarLoteRps()." + Environment.NewLine +
                                      "--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. "
                                      + Environment.NewLine + "Codigo Municipio: [{0}], " + Environment.NewLine +
                                      "XML Recebido: {1}", codIbgeMunicipio, xml), ex);

                    // The message and stack trace are captured before the error object is built,
                    // so the detail travels with the returned error and not only with the log.
                    string backupStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    // Error code -1031 marks a conversion failure. The trailing pipe closes the
                    // last field of the text record.
                    retNfseEasy =
                        new RetNfseEasy("MensagemNfseEasy|-1031| " +
                                        "Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). " +
                                        "Acione seu suporte caso persista a condição de erro." + "|", backupStackTrace);

                    // Returns the text form (MsgErrToStringTxt), not XML, so the output keeps the
                    // same shape as a successful conversion. ProcessarConsultaSituacao can then
                    // scan it line by line, and without a Situacao line it yields -1.
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// Entry point for content that is already XML: there is no conversion step, and the XML
        /// goes straight to signing and sending in InternalRecepcionarLoteRps.
        /// </summary>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml,
                                                    string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BoaNotaV10.RecepcionarLoteRps(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint,
                                                 senha);
            }
        }
        /// <summary>
        /// Turns a text batch into the service's XML request and sends it. posicaoCodigo records
        /// the current step, so the catch block can report where the failure happened.
        /// </summary>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BoaNotaV10.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                ProjetoBase.Log.Debug("Entrando no método Webiss.Echo. Município: " + codIbgeMunicipio);
                ProjetoBase.Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");
                // Holds a description of the current step. The out parameter of
                // InicializarGenerico or InicializarAbrasf writes straight into this variable, so
                // after an exception in those methods it names the last field being processed.
                string posicaoCodigo = String.Empty;

                try
                {
                    LoteRpsAbrasf loteRpsAbrasfLocal = new LoteRpsAbrasf();
                    Lote loteRpsGenerico = new Lote();

                    // The first two characters select the parser: content starting with "GN" uses
                    // the generic layout and anything else is treated as ABRASF. The check is
                    // case-sensitive, and it throws on null content, which the catch below turns
                    // into error -1037.
                    bool generico = conteudoLoteTxt.StartsWith("GN");

                    posicaoCodigo = "Iniciando validação de dados.";

                    if (generico)
                    {
                        // On a parsing or validation failure the parser fills retNfseEasy through
                        // its out parameter, and that error is returned as XML without any web
                        // call.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRpsGenerico, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        // Same contract as the generic branch: a false result means retNfseEasy
                        // holds the validation error to return.
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasfLocal, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }

                    // Builds the typed request from whichever lot object was filled. The unused
                    // lot is a default-constructed placeholder and is never read.
                    var enviarLoteRpsEnvio = generico ?
                        InicializarGenerico(out posicaoCodigo, loteRpsGenerico) :
                        InicializarAbrasf(out posicaoCodigo, loteRpsAbrasfLocal);

                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    // Serializes into a stream. The stream is read back as a string below because
                    // signing and sending work on XML text.
                    var xml = XmlUtils.SerializeToXmlStream(enviarLoteRpsEnvio);

                    // After serialization the stream position sits at the end. Without resetting
                    // it to 0, ReadToEnd would return an empty string and an empty document would
                    // be signed.
                    xml.Flush();
                    xml.Position = 0;
                    var sxml = new StreamReader(xml);
                    var sx = sxml.ReadToEnd();
                    sxml.Close();
                    xml.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";

                    // From here on, certificate checks, signing, the web call and their errors are
                    // handled inside InternalRecepcionarLoteRps, which returns its own serialized
                    // response or error.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, sx, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // The step description is appended after the stack trace. For example, a bad
                    // number in the ISS amount ends the message with "Erro em
                    // RecepcionarLoteRpsTxt: Valor ISS".
                    string message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    message += "Erro em RecepcionarLoteRpsTxt: " + posicaoCodigo;

                    ProjetoBase.Log.Error(message, ex);
                    // Code -1037 covers every failure in this method, whether from the parsers,
                    // the conversion or serialization. The detail that tells them apart is in the
                    // message.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|" +
                                                  "Ocorreu um erro de processamento em: Recepcionar Lotes." +
                                                  "|", message);

                    return retNfseEasy.SerializeToXml();
                }
            }
        }
        /// <summary>
        /// Queries the processing status of a sent batch by provider CNPJ, municipal registration
        /// and protocol. It returns the serialized response object, or a serialized RetNfseEasy
        /// error for certificate problems and exceptions.
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                          string protocolo, string certFileNameOrThumbPrint,
                                                          string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BoaNotaV10.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio,
                       certFileNameOrThumbPrint));

                try
                {
                    // Sobrepõe a validação do certificado.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Verifica Certificado
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The third argument is true whenever the X509KeyStorageFlags application
                    // setting holds any non-blank text. The certificate status comes back through
                    // the out parameter and is checked before anything is sent.
                    X509Certificate2 x509Cert2 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    // The three handled statuses each return their own code without calling the
                    // service: -1058 for an incomplete chain, -1059 for an expired certificate and
                    // -1060 for a null or unloadable one. These early returns still pass through
                    // the finally block, so validation is restored.
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.NaoAncorado:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Expirado:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    // Realiza a consulta...
                    ConsultarSituacaoLoteRpsEnvio consultarSituacaoLoteRpsEnvio = new ConsultarSituacaoLoteRpsEnvio();

                    // The request carries only the provider identification and the protocol. It is
                    // sent as an object and not signed.
                    consultarSituacaoLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarSituacaoLoteRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarSituacaoLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarSituacaoLoteRpsEnvio.Protocolo = protocolo;

                    // The service proxy is resolved per municipality code, so the endpoint comes
                    // from that municipality's configuration.
                    WSNFSeV1001 wsc = WsHelper.GetWebService<WSNFSeV1001>(codIbgeMunicipio);

                    // Adicionando o certificado
                    wsc.ClientCertificates.Add(x509Cert2);

                    // Realizando a consulta...
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (BoaNotaV10) ws.ConsultarSituacaoLoteRps().");
                    // Adding the client certificate to the proxy before the call is what lets the
                    // HTTPS request authenticate with it.
                    ConsultarSituacaoLoteRpsResposta consultaLoteResp = wsc.ConsultarSituacaoLoteRps(consultarSituacaoLoteRpsEnvio);

                    // The typed response is serialized back to XML, so callers receive the same
                    // string format as the other operations.
                    string retorno = XmlUtils.Serialize(consultaLoteResp);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarSituacaoLoteRps(): {0}{1}", Environment.NewLine, retorno));

                    return retorno;
                }
                catch (CryptographicException ex)
                {
                    // Catch order matters: the specific CryptographicException and WebException
                    // handlers must come before the general Exception one. The C# compiler rejects
                    // a base-type catch placed ahead of a derived type.
                    string backupStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsBoaNotaV10) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|" +
                                                  "Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes." +
                                                  "|", backupStackTrace);

                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    // Network and HTTP failures, including error status codes surfaced as
                    // WebException, map to code -1026.
                    string backupStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsBoaNotaV10) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|" +
                                                  "Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede." +
                                                  "|", backupStackTrace);

                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // Anything else maps to -1032, the code specific to the status query.
                    string backupStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsBoaNotaV10) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|" +
                                                    "Ocorreu um erro de processamento em: Consultar Situação do Lote RPS." +
                                                    "|", backupStackTrace);

                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restaura para a validação padrão.
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        /// <summary>
        /// Makes no web call. It logs and returns a fixed message containing the municipality code.
        /// </summary>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                     string numRps, string serieRps, string tipoRps,
                                                     string certFileNameOrThumbPrint, string senha)
        {
            ProjetoBase.Log.Debug("Entrando no método BoaNotaV10.Echo. Município: " + codIbgeMunicipio);
            return "Método BoaNotaV10.ConsultarNfsePorRps chamado, parâmetro fornecido: " + codIbgeMunicipio;
        }
        /// <summary>
        /// Same flow as ConsultarSituacaoLoteRps, but it calls the service's full batch query.
        /// ConsultarLoteGenerico calls it only once the status exceeds 2.
        /// </summary>
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                  string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BoaNotaV10.ConsultarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio,
                       certFileNameOrThumbPrint));

                try
                {
                    // Sobrepõe a validação do certificado.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Verifica Certificado
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The certificate rules match the status query: the three handled statuses
                    // return -1058, -1059 or -1060 before any request is built.
                    X509Certificate2 x509Cert2 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.NaoAncorado:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Expirado:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

					// Realiza a consulta...
                    ConsultarLoteRpsEnvio consultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();

                    // The request has the same shape as the status query: provider CNPJ, municipal
                    // registration and protocol, sent unsigned.
                    consultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarLoteRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarLoteRpsEnvio.Protocolo = protocolo;

                    WSNFSeV1001 wsc = WsHelper.GetWebService<WSNFSeV1001>(codIbgeMunicipio);

                    // Adicionando o certificado
                    wsc.ClientCertificates.Add(x509Cert2);

                    // Realizando a consulta...
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (BoaNotaV10) ws.ConsultarLoteRps().");
                    // The certificate must already be on the proxy when this call runs, otherwise
                    // the HTTPS request would go out without a client certificate.
                    ConsultarLoteRpsResposta consultaLoteResp = wsc.ConsultarLoteRps(consultarLoteRpsEnvio);

                    string retorno = XmlUtils.Serialize(consultaLoteResp);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarLoteRps(): {0}{1}", Environment.NewLine, retorno));

                    return retorno;
                }
                catch (CryptographicException ex)
                {
                    string backupStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (BoaNotaV10) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|" +
                                                  "Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes." +
                                                  "|", backupStackTrace);

                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    string backupStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (BoaNotaV10) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|" +
                                                  "Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede." +
                                                  "|", backupStackTrace);

                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // The general failure code here is -1034. The cryptographic and network codes
                    // are shared with the other operations.
                    string backupStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (BoaNotaV10) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|" +
                                                    "Ocorreu um erro de processamento em: Consultar Lote por RPS." +
                                                    "|", backupStackTrace);

                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restaura para a validação padrão.
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        /// <summary>
        /// Delegates to ConsultarNfse with every parameter unchanged.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor,
                                           string inscricaoEmissor, string numNfse,
                                           string dataInicial, string dataFinal,
                                           string cnpjTomador, string inscricaoTomador,
                                           string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario,
                                           string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BoaNotaV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Returns a serialized -1038 error every time, without touching any parameter or the
        /// network. The generic wrapper therefore yields this error too.
        /// </summary>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfSe, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1038|" + "Classe não implementada." + "|", "Caso necessite, acione o suporte da Mivilia.");
            return retNfseEasy.SerializeToXml();
        }
        /// <summary>
        /// Builds a cancellation request, signs its Pedido element, rebuilds the request object
        /// from the signed XML and sends it. Parsing errors in the note number or municipality code
        /// come out as error -1036, not as exceptions.
        /// </summary>
        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                          string numNFSe, string codCancelamento,
                                          string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BoaNotaV10.CancelarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio,
                                 certFileNameOrThumbPrint));

                try
                {
                    // Sobrepõe a validação do certificado.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Verifica Certificado
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // Certificate problems return early with -1058, -1059 or -1060 before the
                    // request is built or signed.
                    X509Certificate2 x509Cert2 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.NaoAncorado:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Expirado:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    // Realiza a revogacao...
                    CancelarNfseEnvio cancelarNfseEnvio = new CancelarNfseEnvio();

                    // Each nested level is created explicitly, because the inner assignments would
                    // throw on a null parent.
                    cancelarNfseEnvio.Pedido = new tcPedidoCancelamento();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = cnpj;
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    // ulong.Parse needs a plain non-negative integer string. An empty, signed or
                    // non-numeric value throws, and the general catch reports it as -1036.
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = ulong.Parse(numNFSe);
                    // Trimming first lets a code with surrounding spaces convert. A code that is
                    // not an integer throws and ends in the -1036 catch.
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio =
                        Convert.ToInt32(codIbgeMunicipio.Trim());
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // The object is serialized to text because the signing helper works on an XML
                    // stream and not on the typed object.
                    string xmlParaCancelamento = XmlUtils.Serialize(cancelarNfseEnvio);

                    ProjetoBase.Log.Debug("Convertendo string para array de bytes");
                    // The XML is encoded as UTF-8 bytes for the signing helper. The same encoding
                    // is used for the batch path in InternalRecepcionarLoteRps.
                    MemoryStream arqEnvio = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(xmlParaCancelamento));

                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                    // The path "CancelarNfseEnvio/Pedido" selects the element to sign, so the
                    // signature covers the cancellation order and not the outer envelope.
                    arqEnvio = SharedUtils.AssinaDocs.AssinaLote(arqEnvio, "CancelarNfseEnvio/Pedido", x509Cert2);

                    // The signed stream is turned back into text, both to log it formatted and to
                    // deserialize it into the request type.
                    string xmlPedidoAssinado = XmlUtils.MsToString(arqEnvio);

                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlPedidoAssinado)));

                    ProjetoBase.Log.Debug("Desserializando o xml de cancelamento assinado para o classe do WS");
                    // Deserializing the signed XML back into CancelarNfseEnvio puts the signature
                    // into the object the proxy sends. Sending the original object would drop it.
                    cancelarNfseEnvio =
                        (CancelarNfseEnvio)ProtocoloBoaNotaV10.LoadObject(xmlPedidoAssinado, typeof(CancelarNfseEnvio));

                    // The proxy is created only after signing succeeds, so a signing failure never
                    // reaches the network.
                    WSNFSeV1001 wsc = WsHelper.GetWebService<WSNFSeV1001>(codIbgeMunicipio);

                    // Adicionando o certificado
                    wsc.ClientCertificates.Add(x509Cert2);

                    // Realizando o cancelamento...
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (BoaNotaV10) ws.CancelarNfse().");
                    // The proxy serializes the signed object for transport. The response comes
                    // back typed and is serialized to XML for the caller.
                    CancelarNfseResposta cancelarNfseResposta = wsc.CancelarNfse(cancelarNfseEnvio);

                    string retorno = XmlUtils.Serialize(cancelarNfseResposta);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.CancelarNfse(): {0}{1}", Environment.NewLine, retorno));

                    return retorno;
                }
                catch (CryptographicException ex)
                {
                    string backupStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (BoaNotaV10) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|" +
                                                  "Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes." +
                                                  "|", backupStackTrace);

                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    string backupStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (BoaNotaV10) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|" +
                                                  "Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede." +
                                                  "|", backupStackTrace);

                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // Any failure not caught above, including the number parses and signing errors
                    // that are not cryptographic exceptions, maps to -1036.
                    string backupStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (BoaNotaV10) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|" +
                                                    "Ocorreu um erro de processamento em: Cancelamento da NFS-e." +
                                                    "|", backupStackTrace);

                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restaura para a validação padrão.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #region Métodos Auxiliares
        /// <summary>
        /// Signs and posts a batch given as XML text. It is static, so it reads only the shared
        /// SetExpect100Continue flag and the per-thread retNfseEasy field. It is called by
        /// RecepcionarLoteRps with the caller's XML and by RecepcionarLoteRpsTxt with XML it built.
        /// It returns the raw response string from the service.
        /// </summary>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BoaNotaV10.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio,
                       certFileNameOrThumbPrint));

                try
                {
                    // Sobrepõe a validação do certificado.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Names the element that receives the outer batch signature.
                    string tagAssinatura = "EnviarLoteRpsEnvio";

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    // Verifica Certificado
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The certificate is loaded and checked before any signing. The three handled
                    // failure statuses return -1058, -1059 or -1060 while the finally block still
                    // restores validation.
                    X509Certificate2 x509Cert2 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.NaoAncorado:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Expirado:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    ProjetoBase.Log.Debug("Certificado carregado.");

                            // The XML text becomes a UTF-8 byte stream, the form both signing
                            // helpers accept.
                            MemoryStream loteMs = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));
                            string listRpsTag = "ListaRps";
                            string rpsTag = "Rps";

                            // Each Rps element inside ListaRps is signed first. The batch is
                            // signed afterwards, so the batch signature covers the already signed
                            // Rps elements. Reversing the order would change the content under the
                            // batch signature after it was computed.
                            loteMs = SharedUtils.AssinaDocs.AssinaListaRps(loteMs, listRpsTag, rpsTag, x509Cert2);
                            ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                            // The second signature is applied to the stream returned by the Rps
                            // signing, not to the original, so both layers end up in loteAssinado.
                            string loteAssinado =
                                XmlUtils.MsToString(SharedUtils.AssinaDocs.AssinaLote(loteMs, tagAssinatura, x509Cert2));

                            ProjetoBase.Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine,
                                                 FormatarUtils.GetFormatXml(loteAssinado)));

                            // The proxy is built per municipality, after both signatures succeed.
                            WSNFSeV1001 ws = WsHelper.GetWebService<WSNFSeV1001>(codIbgeMunicipio);

                            ws.ClientCertificates.Add(x509Cert2);

                            ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (wsBoaNotaV10) ws.RecepcionarXml(\"RecepcionarLoteRps\").");

                            // The signed batch is sent as raw XML text together with the operation
                            // name, so the signatures reach the service exactly as produced.
                            string retorno = ws.RecepcionarXml("RecepcionarLoteRps", loteAssinado);

                            ProjetoBase.Log.Debug(string.Format("Retorno do ws.RecepcionarLoteRps(): {0}{1}", Environment.NewLine, retorno));

                            // The response is returned as the service sent it. Unlike the query
                            // and cancellation paths, it is not deserialized and serialized again.
                            return retorno;
                }
                catch (CryptographicException ex)
                {
                    // The three handlers reuse the codes of the other operations: -1028 for
                    // cryptographic errors, -1026 for network errors, and -1037 for everything
                    // else, the same code RecepcionarLoteRpsTxt uses for its own failures.
                    string backupStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (BoaNotaV10) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|" +
                                                  "Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes." +
                                                  "|", backupStackTrace);

                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    string backupStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (BoaNotaV10) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|" +
                                                  "Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede." +
                                                  "|", backupStackTrace);

                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string backupStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (BoaNotaV10) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|" +
                                                    "Ocorreu um erro de processamento em: Recepcionar Lotes." +
                                                    "|", backupStackTrace);

                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restaura para a validação padrão.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion Métodos Auxiliares

        #region Métodos Auxiliares de Conversao

        /// <summary>
        /// Maps an ABRASF lot to the service's EnviarLoteRpsEnvio: one tcRps per RpsAbrasf, in list
        /// order, then the lot header. posicaoCodigo is written before each risky conversion, so an
        /// exception leaves the name of the failing field in the caller's variable.
        /// </summary>
        private nsBoaNotaV10.EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";
            // The array is sized from the list count and filled by index. If the list is empty,
            // the lot is sent with an empty array and a quantity of 0.
            nsBoaNotaV10.tcRps[] rpsArray = new nsBoaNotaV10.tcRps[loteRpsAbrasf.ListaRps.Count];
            int contaRps = 0;
            foreach (RpsAbrasf rps in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (contaRps + 1) + ".");

                nsBoaNotaV10.tcRps tcRpsAux = new nsBoaNotaV10.tcRps();
                nsBoaNotaV10.tcInfRps infrpsAux = new nsBoaNotaV10.tcInfRps();

                tcRpsAux.InfRps = infrpsAux;

                // Number and series are copied as strings. The type goes through
                // ConvertUtils.GetSbyte to fit the sbyte field.
                infrpsAux.IdentificacaoRps = new nsBoaNotaV10.tcIdentificacaoRps
                {
                    Numero = rps.Num,
                    Serie = rps.Serie,
                    Tipo = ConvertUtils.GetSbyte(rps.Tipo)
                };

                // Without an explicit id, one is built by concatenation. For example, number "10",
                // series "A" and type "1" give "Rps10A1", so the id is stable for the same RPS
                // identification.
                if (!string.IsNullOrEmpty(rps.IdRps))
                    infrpsAux.id = rps.IdRps;
                else
                    infrpsAux.id = "Rps" + rps.Num + rps.Serie + rps.Tipo;


                posicaoCodigo = "Data de Emissão";
                // DateTime.Parse uses the current thread culture (en-US on the constructing
                // thread) and throws on an empty or unparseable value. The exception carries "Data
                // de Emissão" to the caller's error message.
                infrpsAux.DataEmissao = DateTime.Parse(rps.DataEmissao);

                posicaoCodigo = "Natureza Operação";
                // The value is parsed as an int first and then narrowed. Convert.ToSByte throws
                // OverflowException for anything outside -128..127, and that error is reported
                // under "Natureza Operação".
                infrpsAux.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacao));

                posicaoCodigo = "RegimeEspecialTributacao";
                // The regime element is optional: it is set only when given, and its Specified
                // flag tells XmlSerializer to emit it. Otherwise the element is left out.
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    infrpsAux.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    infrpsAux.RegimeEspecialTributacaoSpecified = true;
                }

                var optanteSimplesNacional = rps.OptanteSimplesNacional;
                // "S" or "1" maps to 1, and every other value maps to 2, including null, empty,
                // "N" or a lowercase "s".
                infrpsAux.OptanteSimplesNacional = (sbyte)(optanteSimplesNacional == "S" || optanteSimplesNacional == "1" ? 1 : 2);

                var incentivadorCultural = rps.IncentivadorCultural;
                infrpsAux.IncentivadorCultural = (sbyte)(incentivadorCultural == "S" || incentivadorCultural == "1" ? 1 : 2);

                // The status is converted without a posicaoCodigo update, so a failure here is
                // reported under the previous step, "RegimeEspecialTributacao".
                infrpsAux.Status = ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RpsSubstituida";
                // A substituted RPS block is produced only when its number is present. Series and
                // type are copied even if empty.
                if (!string.IsNullOrEmpty(rps.NumSubst))
                {
                    infrpsAux.RpsSubstituido = new nsBoaNotaV10.tcIdentificacaoRps
                    {
                        Numero = rps.NumSubst,
                        Serie = rps.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubst)
                    };
                }

                // Service and Valores are always created, so the field assignments below never hit
                // a null parent.
                infrpsAux.Servico = new nsBoaNotaV10.tcDadosServico();
                infrpsAux.Servico.Valores = new nsBoaNotaV10.tcValores();

                posicaoCodigo = "Valor Serviços";
                // The service value has no Specified flag here. It is set only when present and
                // keeps its default otherwise.
                if (!String.IsNullOrEmpty(rps.ValorServicos))
                    infrpsAux.Servico.Valores.ValorServicos = decimal.Parse(rps.ValorServicos);

                // For each optional amount, the value is parsed with decimal.Parse under the
                // thread culture and its Specified flag is set. With XmlSerializer, an element
                // whose Specified flag stays false is not written, so an empty amount is omitted
                // rather than sent as zero.
                if (!String.IsNullOrEmpty(rps.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infrpsAux.Servico.Valores.ValorDeducoes = decimal.Parse(rps.ValorDeducoes);
                    infrpsAux.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infrpsAux.Servico.Valores.ValorPis = decimal.Parse(rps.ValorPis);
                    infrpsAux.Servico.Valores.ValorPisSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infrpsAux.Servico.Valores.ValorCofins = decimal.Parse(rps.ValorCofins);
                    infrpsAux.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infrpsAux.Servico.Valores.ValorInss = decimal.Parse(rps.ValorInss);
                    infrpsAux.Servico.Valores.ValorInssSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infrpsAux.Servico.Valores.ValorIr = decimal.Parse(rps.ValorIr);
                    infrpsAux.Servico.Valores.ValorIrSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infrpsAux.Servico.Valores.ValorCsll = decimal.Parse(rps.ValorCsll);
                    infrpsAux.Servico.Valores.ValorCsllSpecified = true;
                }

                var issRetido = rps.IssRetido;
                // The ISS withholding flag follows the same rule as the other yes/no fields: "S"
                // or "1" becomes 1, anything else becomes 2.
                infrpsAux.Servico.Valores.IssRetido = (sbyte)(issRetido == "S" || issRetido == "1" ? 1 : 2);

                if (!String.IsNullOrEmpty(rps.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infrpsAux.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.OutrasRetencoes);
                    infrpsAux.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infrpsAux.Servico.Valores.BaseCalculo = decimal.Parse(rps.BaseCalculo);
                    infrpsAux.Servico.Valores.BaseCalculoSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The rate is given as a percentage and stored as a fraction. For example, "5"
                    // becomes 5 × 0.01 = 0.05 and "2.5" becomes 0.025.
                    infrpsAux.Servico.Valores.Aliquota = decimal.Parse(rps.Aliquota) * (decimal)0.01;
                    infrpsAux.Servico.Valores.AliquotaSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infrpsAux.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rps.ValorLiquidoNfse);
                    infrpsAux.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infrpsAux.Servico.Valores.ValorIssRetido = decimal.Parse(rps.ValorIssRetido);
                    infrpsAux.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infrpsAux.Servico.Valores.ValorIss = decimal.Parse(rps.ValorIss);
                    infrpsAux.Servico.Valores.ValorIssSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infrpsAux.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.DescontoCondicionado);
                    infrpsAux.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infrpsAux.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.DescontoIncondicionado);
                    infrpsAux.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // The service item and the description are copied as given, with no presence
                // check.
                infrpsAux.Servico.ItemListaServico = rps.ItemListaServico;

                if (!String.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // Convert.ToInt32 throws on non-numeric text, and the error is then reported
                    // as "Código CNAE".
                    infrpsAux.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    infrpsAux.Servico.CodigoCnaeSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    infrpsAux.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;

                infrpsAux.Servico.Discriminacao = rps.Discriminacao;


                if (!String.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // The service municipality code has no Specified flag here. It is assigned
                    // only when present.
                    infrpsAux.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }

                infrpsAux.Prestador = new nsBoaNotaV10.tcIdentificacaoPrestador();
                infrpsAux.Prestador.Cnpj = rps.CpfCnpjPrestador;
                infrpsAux.Prestador.InscricaoMunicipal = rps.InscricaoPrestador;

                infrpsAux.Tomador = new nsBoaNotaV10.tcDadosTomador();

                if (!String.IsNullOrEmpty(rps.RazaoSocialTomador))
                    infrpsAux.Tomador.RazaoSocial = rps.RazaoSocialTomador;

                // The identification block is created when either CPF/CNPJ or municipal
                // registration exists, so a registration alone still produces the block.
                if (!String.IsNullOrEmpty(rps.CpfCnpjTomador) || !String.IsNullOrEmpty(rps.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infrpsAux.Tomador.IdentificacaoTomador = new nsBoaNotaV10.tcIdentificacaoTomador();

                    if (!String.IsNullOrEmpty(rps.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infrpsAux.Tomador.IdentificacaoTomador.CpfCnpj = new nsBoaNotaV10.tcCpfCnpj();
                        infrpsAux.Tomador.IdentificacaoTomador.CpfCnpj.Item = rps.CpfCnpjTomador;
                        // The document type is chosen by length: more than 11 characters is
                        // treated as a CNPJ, otherwise as a CPF. For example, a 14-digit value
                        // becomes Cnpj and an 11-digit value becomes Cpf. Formatting characters
                        // count toward the length.
                        infrpsAux.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                            infrpsAux.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11
                                ? nsBoaNotaV10.ItemChoiceType.Cnpj
                                : nsBoaNotaV10.ItemChoiceType.Cpf;
                    }

                    if (!String.IsNullOrEmpty(rps.InscricaoTomador))
                        infrpsAux.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.InscricaoTomador;
                }

                // The address block exists only when the street is given. Number and UF are copied
                // unconditionally inside it.
                if (!String.IsNullOrEmpty(rps.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infrpsAux.Tomador.Endereco = new nsBoaNotaV10.tcEndereco();
                    infrpsAux.Tomador.Endereco.Endereco = rps.EnderecoTomador;
                    infrpsAux.Tomador.Endereco.Numero = rps.NumeroEnderecoTomador;
                    if (!String.IsNullOrEmpty(rps.ComplementoTomador))
                        infrpsAux.Tomador.Endereco.Complemento = rps.ComplementoTomador;
                    if (!String.IsNullOrEmpty(rps.BairroTomador))
                        infrpsAux.Tomador.Endereco.Bairro = rps.BairroTomador;

                    if (!String.IsNullOrEmpty(rps.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infrpsAux.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.CodigoMunicipioTomador);
                        infrpsAux.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infrpsAux.Tomador.Endereco.Uf = rps.UfTomador;

                    if (!String.IsNullOrEmpty(rps.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        // int.Parse requires a digits-only postal code, so a code with a hyphen
                        // throws and is reported as "Cep do Tomador".
                        infrpsAux.Tomador.Endereco.Cep = int.Parse(rps.CepTomador);
                        infrpsAux.Tomador.Endereco.CepSpecified = true;
                    }
                }

                // The contact block is created when either e-mail or phone is present, and only
                // the present ones are set.
                if (!String.IsNullOrEmpty(rps.EmailTomador) || !String.IsNullOrEmpty(rps.TelefoneTomador))
                {
                    infrpsAux.Tomador.Contato = new nsBoaNotaV10.tcContato();
                    if (!String.IsNullOrEmpty(rps.EmailTomador))
                        infrpsAux.Tomador.Contato.Email = rps.EmailTomador;

                    if (!String.IsNullOrEmpty(rps.TelefoneTomador))
                        infrpsAux.Tomador.Contato.Telefone = rps.TelefoneTomador;
                }

                // The intermediary block is created when any of name, registration or document is
                // present. Each of the three is then filled only when present.
                if (!String.IsNullOrEmpty(rps.RazaoSocialIntermediario) ||
                    !String.IsNullOrEmpty(rps.InscricaoIntermediario) ||
                    !String.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infrpsAux.IntermediarioServico = new nsBoaNotaV10.tcIdentificacaoIntermediarioServico();

                    if (!String.IsNullOrEmpty(rps.RazaoSocialIntermediario))
                        infrpsAux.IntermediarioServico.RazaoSocial = rps.RazaoSocialIntermediario;

                    if (!String.IsNullOrEmpty(rps.InscricaoIntermediario))
                        infrpsAux.IntermediarioServico.InscricaoMunicipal = rps.InscricaoIntermediario;

                    if (!String.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infrpsAux.IntermediarioServico.CpfCnpj = new nsBoaNotaV10.tcCpfCnpj();
                        infrpsAux.IntermediarioServico.CpfCnpj.Item = rps.CpfCnpjIntermediario;
                        // Same length rule as the service taker: more than 11 characters gives
                        // Cnpj, otherwise Cpf.
                        infrpsAux.IntermediarioServico.CpfCnpj.ItemElementName =
                            infrpsAux.IntermediarioServico.CpfCnpj.Item.Length > 11
                                ? nsBoaNotaV10.ItemChoiceType.Cnpj
                                : nsBoaNotaV10.ItemChoiceType.Cpf;
                    }
                }

                // The construction block depends only on the work code. The ART value is copied
                // alongside it even when empty.
                if (!string.IsNullOrEmpty(rps.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infrpsAux.ContrucaoCivil = new nsBoaNotaV10.tcDadosConstrucaoCivil
                    {
                        Art = rps.CCArt,
                        CodigoObra = rps.CCCodigoObra
                    };
                }

                // preenche o array
                rpsArray[contaRps] = tcRpsAux;
                // The counter advances after each store, so after the loop it equals the list
                // count and every array slot is filled.
                contaRps = contaRps + 1;
            }
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            posicaoCodigo = "Informações Prestador";

            // The lot header is built after every RPS converts. A failure in any RPS aborts the
            // whole lot and nothing is sent.
            nsBoaNotaV10.EnviarLoteRpsEnvio enviarLoteRpsEnvioAux = new nsBoaNotaV10.EnviarLoteRpsEnvio();
            nsBoaNotaV10.tcLoteRps tcLoteAux = new nsBoaNotaV10.tcLoteRps();
            enviarLoteRpsEnvioAux.LoteRps = tcLoteAux;

            // The lot-level provider data comes from the lot object, not from the individual RPS.
            tcLoteAux.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            tcLoteAux.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            tcLoteAux.NumeroLote = loteRpsAbrasf.NumLote;
            // Without an explicit lot id, one is concatenated. For example, document "123",
            // registration "45" and lot "7" give "Lote123457".
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                tcLoteAux.id = loteRpsAbrasf.IdLote;
            else
                tcLoteAux.id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;

            // The quantity is taken from the same list that sized the array, so it always matches
            // the number of RPS sent.
            tcLoteAux.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            tcLoteAux.ListaRps = rpsArray;

            return enviarLoteRpsEnvioAux;
        }

        /// <summary>
        /// Performs the same mapping as InicializarAbrasf, but reads from the generic Lote and Rps
        /// layout, where values, provider, service taker and intermediary are nested objects. The
        /// presence rules, the Specified handling and the posicaoCodigo tracking are the same.
        /// </summary>
        private nsBoaNotaV10.EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo,
            Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";
            // As in the ABRASF mapping, the array length equals the list count and the array is
            // filled in list order.
            nsBoaNotaV10.tcRps[] rpsArray = new nsBoaNotaV10.tcRps[loteRps.ListaRps.Count];
            int rpsCont = 0;

            foreach (Rps rps in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (rpsCont + 1) + ".");

                nsBoaNotaV10.tcRps tcRpsAux = new nsBoaNotaV10.tcRps();
                nsBoaNotaV10.tcInfRps infrpsAux = new nsBoaNotaV10.tcInfRps();

                tcRpsAux.InfRps = infrpsAux;

                // Same id rule as the ABRASF mapping: an explicit Id wins, and otherwise "Rps" is
                // followed by number, series and type.
                infrpsAux.IdentificacaoRps = new nsBoaNotaV10.tcIdentificacaoRps
                {
                    Numero = rps.Numero,
                    Serie = rps.Serie,
                    Tipo = ConvertUtils.GetSbyte(rps.Tipo)
                };

                if (!string.IsNullOrEmpty(rps.Id))
                    infrpsAux.id = rps.Id;
                else
                    infrpsAux.id = "Rps" + rps.Numero + rps.Serie + rps.Tipo;

                posicaoCodigo = "Data de Emissão";
                infrpsAux.DataEmissao = DateTime.Parse(rps.DataEmissao);

                posicaoCodigo = "Natureza Operação";
                // In this layout, the nature of operation comes from the
                // NaturezaOperacaoExigibilidadeIss field, with the same int-then-sbyte conversion
                // and the same overflow behaviour.
                infrpsAux.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacaoExigibilidadeIss));

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    infrpsAux.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    infrpsAux.RegimeEspecialTributacaoSpecified = true;
                }

                var optanteSimplesNacional = rps.OptanteSimplesNacional;
                infrpsAux.OptanteSimplesNacional = (sbyte)(optanteSimplesNacional == "S" || optanteSimplesNacional == "1" ? 1 : 2);

                var incentivadorCultural = rps.IncentivadorCulturalFiscal;
                infrpsAux.IncentivadorCultural = (sbyte)(incentivadorCultural == "S" || incentivadorCultural == "1" ? 1 : 2);

                infrpsAux.Status = ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    infrpsAux.RpsSubstituido = new nsBoaNotaV10.tcIdentificacaoRps
                    {
                        Numero = rps.NumSubstituido,
                        Serie = rps.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubstituido)
                    };
                }

                infrpsAux.Servico = new nsBoaNotaV10.tcDadosServico();
                infrpsAux.Servico.Valores = new nsBoaNotaV10.tcValores();

                posicaoCodigo = "Valor Serviços";
                // From here on, all amounts are read from rps.Valores, so that object must be
                // non-null. Otherwise the null access is reported with posicaoCodigo "Valor
                // Serviços".
                if (!String.IsNullOrEmpty(rps.Valores.ValorServicos))
                    infrpsAux.Servico.Valores.ValorServicos = decimal.Parse(rps.Valores.ValorServicos);

                if (!String.IsNullOrEmpty(rps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infrpsAux.Servico.Valores.ValorDeducoes = decimal.Parse(rps.Valores.ValorDeducoes);
                    infrpsAux.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infrpsAux.Servico.Valores.ValorPis = decimal.Parse(rps.Valores.ValorPis);
                    infrpsAux.Servico.Valores.ValorPisSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infrpsAux.Servico.Valores.ValorCofins = decimal.Parse(rps.Valores.ValorCofins);
                    infrpsAux.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infrpsAux.Servico.Valores.ValorInss = decimal.Parse(rps.Valores.ValorInss);
                    infrpsAux.Servico.Valores.ValorInssSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infrpsAux.Servico.Valores.ValorIr = decimal.Parse(rps.Valores.ValorIr);
                    infrpsAux.Servico.Valores.ValorIrSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infrpsAux.Servico.Valores.ValorCsll = decimal.Parse(rps.Valores.ValorCsll);
                    infrpsAux.Servico.Valores.ValorCsllSpecified = true;
                }

                var issRetido = rps.IssRetido;
                infrpsAux.Servico.Valores.IssRetido = (sbyte)(issRetido == "S" || issRetido == "1" ? 1 : 2);

                if (!String.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infrpsAux.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.Valores.OutrasRetencoes);
                    infrpsAux.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infrpsAux.Servico.Valores.BaseCalculo = decimal.Parse(rps.Valores.BaseCalculo);
                    infrpsAux.Servico.Valores.BaseCalculoSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The percentage-to-fraction rule is the same as in the ABRASF mapping: "5"
                    // becomes 0.05.
                    infrpsAux.Servico.Valores.Aliquota = decimal.Parse(rps.Valores.Aliquota) * (decimal)0.01;
                    infrpsAux.Servico.Valores.AliquotaSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infrpsAux.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rps.Valores.ValorLiquidoNfse);
                    infrpsAux.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infrpsAux.Servico.Valores.ValorIssRetido = decimal.Parse(rps.Valores.ValorIssRetido);
                    infrpsAux.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infrpsAux.Servico.Valores.ValorIss = decimal.Parse(rps.Valores.ValorIss);
                    infrpsAux.Servico.Valores.ValorIssSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infrpsAux.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.Valores.DescontoCondicionado);
                    infrpsAux.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infrpsAux.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.Valores.DescontoIncondicionado);
                    infrpsAux.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                infrpsAux.Servico.ItemListaServico = rps.ItemListaServico;

                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infrpsAux.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    infrpsAux.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    infrpsAux.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;

                infrpsAux.Servico.Discriminacao = rps.Discriminacao;

                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infrpsAux.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }

                // rps.Prestador is dereferenced without a check, so each RPS must carry a provider
                // object.
                infrpsAux.Prestador = new nsBoaNotaV10.tcIdentificacaoPrestador();
                infrpsAux.Prestador.Cnpj = rps.Prestador.CpfCnpjPrestador;
                infrpsAux.Prestador.InscricaoMunicipal = rps.Prestador.InscricaoMunicipalPrestador;

                infrpsAux.Tomador = new nsBoaNotaV10.tcDadosTomador();

                // rps.Tomador is likewise dereferenced directly, including for the address and
                // contact checks below.
                if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
                    infrpsAux.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;

                if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) ||
                    !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infrpsAux.Tomador.IdentificacaoTomador = new nsBoaNotaV10.tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infrpsAux.Tomador.IdentificacaoTomador.CpfCnpj = new nsBoaNotaV10.tcCpfCnpj();
                        infrpsAux.Tomador.IdentificacaoTomador.CpfCnpj.Item = rps.Tomador.CpfCnpjTomador;
                        // The CPF/CNPJ choice uses the same length rule: more than 11 characters
                        // is treated as a CNPJ.
                        infrpsAux.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                            infrpsAux.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11
                                ? nsBoaNotaV10.ItemChoiceType.Cnpj
                                : nsBoaNotaV10.ItemChoiceType.Cpf;
                    }

                    if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                        infrpsAux.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
                }

                // As in the ABRASF mapping, the address block exists only when a street is given,
                // and the postal code and municipality code must be digits.
                if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infrpsAux.Tomador.Endereco = new nsBoaNotaV10.tcEndereco();
                    infrpsAux.Tomador.Endereco.Endereco = rps.Tomador.EnderecoTomador;
                    infrpsAux.Tomador.Endereco.Numero = rps.Tomador.NumeroEnderecoTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
                        infrpsAux.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador))
                        infrpsAux.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infrpsAux.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.Tomador.CodigoMunicipioTomador);
                        infrpsAux.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infrpsAux.Tomador.Endereco.Uf = rps.Tomador.UfTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infrpsAux.Tomador.Endereco.Cep = int.Parse(rps.Tomador.CepTomador);
                        infrpsAux.Tomador.Endereco.CepSpecified = true;
                    }
                }

                if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) ||
                    !string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                {
                    infrpsAux.Tomador.Contato = new nsBoaNotaV10.tcContato();
                    if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador))
                        infrpsAux.Tomador.Contato.Email = rps.Tomador.EmailTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                        infrpsAux.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                }

                // rps.Intermediario must be non-null even when there is no intermediary, because
                // all three fields are read to decide whether to create the block.
                if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial) ||
                    !string.IsNullOrEmpty(rps.Intermediario.Inscricao) ||
                    !string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infrpsAux.IntermediarioServico = new nsBoaNotaV10.tcIdentificacaoIntermediarioServico();

                    if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
                        infrpsAux.IntermediarioServico.RazaoSocial = rps.Intermediario.RazaoSocial;

                    if (!string.IsNullOrEmpty(rps.Intermediario.Inscricao))
                        infrpsAux.IntermediarioServico.InscricaoMunicipal = rps.Intermediario.Inscricao;

                    if (!string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infrpsAux.IntermediarioServico.CpfCnpj = new nsBoaNotaV10.tcCpfCnpj();
                        infrpsAux.IntermediarioServico.CpfCnpj.Item = rps.Intermediario.CpfCnpj;
                        infrpsAux.IntermediarioServico.CpfCnpj.ItemElementName =
                            infrpsAux.IntermediarioServico.CpfCnpj.Item.Length > 11
                                ? nsBoaNotaV10.ItemChoiceType.Cnpj
                                : nsBoaNotaV10.ItemChoiceType.Cpf;
                    }
                }

                // The construction block again depends only on the work code.
                if (!string.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infrpsAux.ContrucaoCivil = new nsBoaNotaV10.tcDadosConstrucaoCivil
                    {
                        Art = rps.CcArt,
                        CodigoObra = rps.CcCodigoObra
                    };
                }

                // preenche o array
                rpsArray[rpsCont] = tcRpsAux;
                // After the loop, the counter equals the list count, matching the array length.
                rpsCont = rpsCont + 1;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            posicaoCodigo = "Informações Prestador";

            nsBoaNotaV10.EnviarLoteRpsEnvio enviarLoteRpsEnvioAux = new nsBoaNotaV10.EnviarLoteRpsEnvio();
            nsBoaNotaV10.tcLoteRps tcLoteAux = new nsBoaNotaV10.tcLoteRps();
            enviarLoteRpsEnvioAux.LoteRps = tcLoteAux;

            // The lot header takes document and registration from the lot's sender fields, not
            // from the RPS providers.
            tcLoteAux.Cnpj = loteRps.CpfCnpjRemetente;
            tcLoteAux.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            tcLoteAux.NumeroLote = loteRps.Numero;
            // Without an explicit Id, the lot id is "Lote" followed by sender document, sender
            // registration and lot number.
            if (!string.IsNullOrEmpty(loteRps.Id))
                tcLoteAux.id = loteRps.Id;
            else
                tcLoteAux.id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;

            // The quantity and the array come from the same list, so they always agree.
            tcLoteAux.QuantidadeRps = loteRps.ListaRps.Count;
            tcLoteAux.ListaRps = rpsArray;

            return enviarLoteRpsEnvioAux;
        }
        #endregion Métodos Auxiliares de Conversao
    }
}
