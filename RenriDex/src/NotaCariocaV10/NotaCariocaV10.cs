/*
 * Sends NFS-e requests to a municipal web service and returns its raw XML replies. Text input
 * starting with "GN" is parsed into a generic Lote, and any other text into a LoteRpsAbrasf.
 * InicializarGenerico or InicializarAbrasf then maps either one into an EnviarLoteRpsEnvio, which
 * is serialized and passed to InternalRecepcionarLoteRps or, cut down to one RPS, to
 * InternalGerarNfseV2. Each method that calls the service overrides SSL validation, loads and
 * checks the certificate, builds and serializes the request, signs it when sending or cancelling,
 * attaches the certificate, calls the proxy and restores validation in finally. Most failures come
 * back as serialized RetNfseEasy messages rather than exceptions.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.wsNotaCariocaV10;
using SharedUtils;
using log4net;
using nsNotaCariocaV10;

namespace RenriDex.NotaCariocaV10
{
    // ReSharper disable once InconsistentNaming
    internal class NotaCariocaV10 : Implementacao
    {
        /// <summary>
        /// Holds the most recent error result for the current thread. Because of ThreadStatic each
        /// thread has its own copy, starting as null, so requests on different threads do not
        /// overwrite each other's value. The catch blocks and the TabelaDados parsers assign it
        /// before it is serialized. The certificate-status returns build a fresh RetNfseEasy
        /// without storing it here.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// Flag handed to EasySslValidator.OverrideValidation before every service call. It is a
        /// plain static, so all instances and threads share one value, and each constructor call
        /// overwrites it with the setting of the municipality it was built for.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <summary>
        /// Reads the Expect100 setting for the given municipality from configuration and stores it
        /// in the shared static flag. It also switches the constructing thread to en-US culture.
        /// </summary>
        public NotaCariocaV10(string codIbgeMunicipio)
        {
            // Pushes a log4net nested diagnostic context entry for the duration of the using
            // block. Disposing the returned scope pops it again, so log lines written inside
            // nested calls carry the whole chain of method names; every method below uses the same
            // pattern.
            using (ThreadContext.Stacks["NDC"].Push("NotaCariocaV10"))
            {
                // Culture belongs to the thread, not the instance. The number and date parsing
                // done later runs on whichever thread calls the Txt methods, which is why those
                // methods set the same culture again.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                Log.Debug(String.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // TryParse writes straight into the static field. Only "true" or "false" in any
                // letter case, with optional surrounding whitespace, parses. Anything else,
                // including a missing value, makes TryParse return false, and the branch below
                // forces false and logs an error.
                var parseTryOk = Boolean.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100), out SetExpect100Continue);
                if (!parseTryOk)
                {
                    SetExpect100Continue = false;
                    Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        /// <summary>
        /// Generic send entry point. It treats the content as a text batch and routes it through
        /// RecepcionarLoteRpsTxt, so parsing, object building, signing and sending all happen on
        /// that path.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                Log.Debug(String.Format("Entrando no método NotaCariocaV10.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Two-step lookup. It first asks the service for the batch situation, and fetches the full
        /// batch result only when the situation code is above 2.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                Log.Debug(String.Format("Entrando no método NotaCariocaV10.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                var resultadoConsultaLote = ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
                // The situation reply is reduced to a number, where -1 means no Situacao line was
                // found. Because -1 is also ≤ 2, an unreadable reply is returned to the caller
                // unchanged instead of triggering the second call. A code of 4, for example, leads
                // to ConsultarLoteRps with the same identifiers and certificate.
                var resultadoConsultaSituacao = ProcessarConsultaSituacao(resultadoConsultaLote);
                
                // Se lote Recebido/Processando, retornar como está
                if (resultadoConsultaSituacao <= 2)
                    return resultadoConsultaLote;
                else
                    return ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Extracts the numeric situation from a situation-query reply. It converts the XML to the
        /// pipe-separated text form through ConverterXml2Txt and reads the Situacao line. Returns
        /// -1 when no such line exists. A line with fewer than three fields, or a non-numeric third
        /// field, throws instead of returning -1, and ConsultarLoteGenerico does not catch it.
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            using (ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                // The municipality code is only used for logging inside ConverterXml2Txt, so an
                // empty string is passed.
                var txt = ConverterXml2Txt("", consulta);
                // Splitting on the characters of Environment.NewLine breaks on each of them
                // separately. When NewLine is CRLF, RemoveEmptyEntries drops the empty piece that
                // each pair would otherwise leave between '\r' and '\n'.
                var lines = txt.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                
                // Only the first line starting with "Situacao" is used, and later ones are
                // ignored. The prefix match is case-sensitive.
                var selectedLine = lines.FirstOrDefault(x => x.StartsWith("Situacao"));
                if (selectedLine == null)
                {
                    Log.Debug(String.Format("Erro no ConsultarSituacaoLoteRps {0}", consulta));
                    return -1;
                }
                var splittedLine = selectedLine.Split("|".ToCharArray());
                // Index 2 is the third pipe-separated field. For the line "Situacao|x|3" the split
                // gives ["Situacao", "x", "3"] and the method returns 3.
                int situacao = Int32.Parse(splittedLine[2]);

                return situacao;
            }
        }

        /// <summary>
        /// Generic cancellation entry point. It forwards every argument unchanged to CancelarNfse.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                Log.Debug(String.Format("Entrando no método NotaCariocaV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Connectivity check that never contacts the web service. It only logs and returns a
        /// formatted string echoing the municipality code and the given text.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                Log.Debug(String.Format("Entrando no método NotaCariocaV10.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                return String.Format("Método chamado NotaCariocaV10.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        /// <summary>
        /// Converts a service reply into the text protocol through
        /// ProtocoloNotaCariocaV10.GetProtocolo. Any exception from the conversion is logged
        /// together with the full XML and turned into a -1031 message in text form
        /// (MsgErrToStringTxt). The other methods here return their errors as serialized XML
        /// instead.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                Log.Debug(String.Format("Entrando no método NotaCariocaV10.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try
                {
                    return ProtocoloNotaCariocaV10.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    // The whole received XML goes into the log, so the document that failed to
                    // convert can be inspected afterwards.
                    Log.Error(string.Format("[NotaCariocaV10] Erro em ws.InternalRecepcionarLoteRps().{0}" + 
                            "--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}" +
                            "Codigo Municipio: [{1}], {0}" +
                            "XML Recebido: {2}",
                         Environment.NewLine, codIbgeMunicipio, xml), ex);
                    // Stored in the per-thread field, so the error stays readable on this thread
                    // after the method returns.
                    retNfseEasy =
                        new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", ex.Message);

                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// XML entry point. The caller supplies an already-built EnviarLoteRpsEnvio document, which
        /// goes straight to signing and sending without the text-to-object steps.
        /// </summary>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                Log.Debug(String.Format("Entrando no método NotaCariocaV10.RecepcionarLoteRps(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Builds a batch request from text input and sends it. The text is parsed into an
        /// intermediate batch, mapped into the service's request classes, serialized to XML, and
        /// then signed and posted by InternalRecepcionarLoteRps. A parser rejection returns the
        /// parser's own error. Any exception thrown later is reported as -1037, with the step
        /// recorded in posicaoCodigo.
        /// </summary>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                // Needed before the Inicializar methods run. They call DateTime.Parse and
                // Decimal.Parse without a format provider, so the thread culture decides the
                // separators, and en-US reads '.' as the decimal point.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                Log.Debug(String.Format("Entrando no método NotaCariocaV10.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                Log.Debug("Entrando no método Webiss.Echo. Município: " + codIbgeMunicipio);
                Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");

                // Progress marker used only in the catch message. Each step overwrites it, so a
                // failure reports where processing stopped.
                string posicaoCodigo = String.Empty;

                try
                {
                    // Placeholders for the out arguments. Only the parser chosen below replaces
                    // its own target, and the unused one stays an empty instance that is never
                    // read.
                    LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
                    Lote loteRps = new Lote();

                    // A batch starting with "GN" is read as the generic layout, and anything else
                    // as the ABRASF layout. The check is case-sensitive. A null input throws here
                    // and lands in the catch below with an empty marker.
                    var gerarNfseGenerico = conteudoLoteTxt.StartsWith("GN");

                    posicaoCodigo = "Iniciando validação de dados.";

                    if (gerarNfseGenerico)
                    {
                        // On rejection the parser supplies the error through the out argument.
                        // That error is written to the per-thread field and returned serialized,
                        // and no service call is made.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }

                    // posicaoCodigo is an out argument, so every assignment inside the Inicializar
                    // method reaches this local at once. If mapping throws, the catch message
                    // names the last step that method marked, for example "Aliquota" when the rate
                    // text cannot be parsed.
                    EnviarLoteRpsEnvio enviarLoteRpsEnvio = gerarNfseGenerico ? InicializarGenerico(out posicaoCodigo, loteRps) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    Log.Debug("Inicia serialização do lote.");
                    var enviarLoteRpsEnvioStream = XmlUtils.SerializeToXmlStream(enviarLoteRpsEnvio);
                    enviarLoteRpsEnvioStream.Flush();
                    // Position is reset to 0 so that ReadToEnd starts at the beginning of what was
                    // written. Left at the end, the reader would return an empty string.
                    enviarLoteRpsEnvioStream.Position = 0;
                    var reader = new StreamReader(enviarLoteRpsEnvioStream);
                    // The XML read here is still unsigned; the signature is added inside
                    // InternalRecepcionarLoteRps.
                    string xmlAssinadoString = reader.ReadToEnd();
                    reader.Close();
                    enviarLoteRpsEnvioStream.Close();
                    Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";

                    // Sends through the same path as the XML entry point, so certificate checks,
                    // signing and error codes are shared.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, xmlAssinadoString, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // Joins the last marker and the exception text, for example "...: Aliquota.
                    // Erro: ...", and returns them inside a -1037 message.
                    var msg = "(NotaCariocaV10) Erro em RecepcionarLoteRpsTxt: " + posicaoCodigo + ". Erro: " + ex.Message;
                    Log.Error(msg, ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// XML entry point for issuing a single NFS-e. The caller supplies a GerarNfseEnvio
        /// document, which is signed at the RPS level and sent to GerarNfse.
        /// </summary>
        internal override string GerarNfseV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseV2"))
            {
                Log.Debug(String.Format("Entrando no método NotaCariocaV10.GerarNfseV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return InternalGerarNfseV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Text counterpart of GerarNfseV2. It parses and maps the input exactly as
        /// RecepcionarLoteRpsTxt does. It then wraps one RPS in a GerarNfseEnvio request and sends
        /// it through InternalGerarNfseV2. Mapping failures are reported as -1053.
        /// </summary>
        internal override string GerarNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseTxtV2"))
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                Log.Debug(String.Format("Entrando no método NotaCariocaV10.GerarNfseTxtV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                string posicaoCodigo = String.Empty;

                try
                {
                    LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
                    Lote loteRps = new Lote();

                    var gerarNfseGenerico = conteudoRpsTxt.StartsWith("GN");

                    posicaoCodigo = "Iniciando validação de dados.";

                    if (gerarNfseGenerico)
                    {
                        if (!TabelaDados.GerarGenerico(conteudoRpsTxt, out loteRps, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoRpsTxt, out loteRpsAbrasf, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }

                    EnviarLoteRpsEnvio enviarLoteRpsEnvio = gerarNfseGenerico ? InicializarGenerico(out posicaoCodigo, loteRps) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    // Only the first RPS of the mapped batch is sent, and any further RPS in the
                    // text are built but dropped. An empty list makes First throw, which the catch
                    // turns into a -1053 message. The batch-level header built by the Inicializar
                    // method is not used here.
                    GerarNfseEnvio gerarNfseEnvio = new GerarNfseEnvio { Rps = enviarLoteRpsEnvio.LoteRps.ListaRps.First<tcRps>() };

                    Log.Debug("Inicia serialização do Rps.");
                    var gerarNfseEnvioStream = XmlUtils.SerializeToXmlStream(gerarNfseEnvio);
                    gerarNfseEnvioStream.Flush();
                    gerarNfseEnvioStream.Position = 0;
                    var reader = new StreamReader(gerarNfseEnvioStream);
                    string xmlAssinadoString = reader.ReadToEnd();
                    reader.Close();
                    gerarNfseEnvioStream.Close();
                    Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";

                    // Shares certificate checks, signing and the fallback error codes with
                    // GerarNfseV2.
                    return InternalGerarNfseV2(codIbgeMunicipio, xmlAssinadoString, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // Same marker-plus-message scheme as RecepcionarLoteRpsTxt, reported with code
                    // -1053.
                    var msg = "(NotaCariocaV10) Erro em GerarNfseTxtV2: " + posicaoCodigo + ". Erro: " + ex.Message;
                    Log.Error(msg, ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Asks the service for the processing situation of a batch, identified by provider CNPJ,
        /// municipal registration and protocol. The request is sent without an XML signature, and
        /// the certificate is used only for the TLS client connection. Returns the service reply
        /// verbatim, or a serialized RetNfseEasy error.
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                Log.Debug(String.Format("Entrando no método NotaCariocaV10.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    // Called inside the try, so the finally block always undoes it. That covers
                    // the early certificate-error returns and every exception.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The third argument is true when the X509KeyStorageFlags application setting
                    // is non-blank. The out status reports whether the certificate loaded and is
                    // usable.
                    X509Certificate2 X509CertificadoCliente = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint,
                        senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    // Three failure states map to fixed codes: -1058, -1059 and -1060. A non-Ok
                    // status not listed in the switch falls through, and the call continues with
                    // whatever certificate was returned.
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.SemCadeia:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    // Builds the request object. XmlUtils.Serialize then turns it into the XML
                    // string that the service method takes as its only argument.
                    ConsultarSituacaoLoteRpsEnvio consultarSituacaoLoteRpsEnvio = new ConsultarSituacaoLoteRpsEnvio();

                    consultarSituacaoLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarSituacaoLoteRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarSituacaoLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarSituacaoLoteRpsEnvio.Protocolo = protocolo;

                    Log.Debug("Serializando o objeto para consulta");

                    string xmlConsultarSituacaoLoteRpsEnvio = XmlUtils.Serialize(consultarSituacaoLoteRpsEnvio);

                    // Gets the web-service proxy for the municipality code. Every method here that
                    // calls the service obtains its proxy the same way.
                    wsNotaCariocaV10.Nfse nfse = WsHelper.GetWebService<wsNotaCariocaV10.Nfse>(codIbgeMunicipio);

                    // Attaches the loaded certificate to the proxy for client authentication on
                    // the HTTPS connection.
                    nfse.ClientCertificates.Add(X509CertificadoCliente);

                    Log.Debug("Iniciando chamada ao Web Service (NotaCariocaV10) ws.ConsultarSituacaoLoteRps().");
                    // The service takes and returns XML as strings. The reply is passed back
                    // without inspection, so rejections reported by the service reach the caller
                    // as ordinary results.
                    string nfseResultado = nfse.ConsultarSituacaoLoteRps(xmlConsultarSituacaoLoteRpsEnvio);
                    Log.Debug(String.Format("Retorno do ws.ConsultarSituacaoLoteRps(): {0}{1}", Environment.NewLine, nfseResultado));

                    return nfseResultado;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    // Catches run from most to least specific. Cryptographic failures map to
                    // -1028, network failures to -1026, and everything else to the method's own
                    // code (-1032 here). Each one logs the error, stores it in the per-thread
                    // field and returns it serialized.
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsNotaCariocaV10) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsNotaCariocaV10) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsNotaCariocaV10) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs after every return path above and restores the validation state changed
                    // at the start of the try.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Looks up the NFS-e generated for one RPS, identified by number, series and type together
        /// with the provider. Like the other queries it is sent without an XML signature, and the
        /// certificate is used only for the connection. The fallback error code is -1033.
        /// </summary>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                Log.Debug(String.Format("Entrando no método NotaCariocaV10.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 X509CertificadoCliente = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint,
                        senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.SemCadeia:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    ConsultarNfseRpsEnvio consultarNfseRpsEnvio = new ConsultarNfseRpsEnvio();

                    consultarNfseRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarNfseRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarNfseRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();
                    consultarNfseRpsEnvio.IdentificacaoRps.Numero = numRps;
                    consultarNfseRpsEnvio.IdentificacaoRps.Serie = serieRps;
                    try
                    {
                        // Convert.ToSByte accepts integers from -128 to 127. "1" gives 1, while
                        // "abc" or "200" throws and is handled below. A null string converts to 0
                        // instead of throwing.
                        consultarNfseRpsEnvio.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This case returns a plain message string, not a serialized RetNfseEasy,
                        // so callers get a different format here. The finally block still restores
                        // validation.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    Log.Debug("Serializando o objeto para consulta");

                    string xmlConsultarNfsePorRpsEnvio = XmlUtils.Serialize(consultarNfseRpsEnvio);

                    wsNotaCariocaV10.Nfse nfse = WsHelper.GetWebService<wsNotaCariocaV10.Nfse>(codIbgeMunicipio);

                    nfse.ClientCertificates.Add(X509CertificadoCliente);

                    Log.Debug("Iniciando chamada ao Web Service (NotaCariocaV10) ws.ConsultarNfsePorRps().");
                    string nfseResultado = nfse.ConsultarNfsePorRps(xmlConsultarNfsePorRpsEnvio);
                    Log.Debug(String.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, nfseResultado));

                    return nfseResultado;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Fetches the full result of a processed batch by protocol. ConsultarLoteGenerico calls it
        /// only after the situation query reports a code above 2. Its fallback error code is -1034.
        /// </summary>
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                Log.Debug(String.Format("Entrando no método NotaCariocaV10.ConsultarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 X509CertificadoCliente = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint,
                        senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.SemCadeia:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    ConsultarLoteRpsEnvio consultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();

                    consultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarLoteRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarLoteRpsEnvio.Protocolo = protocolo;

                    Log.Debug("Serializando o objeto para consulta");

                    string xmlConsultarLoteRpsEnvio = XmlUtils.Serialize(consultarLoteRpsEnvio);

                    wsNotaCariocaV10.Nfse nfse = WsHelper.GetWebService<wsNotaCariocaV10.Nfse>(codIbgeMunicipio);

                    nfse.ClientCertificates.Add(X509CertificadoCliente);

                    Log.Debug("Iniciando chamada ao Web Service (NotaCariocaV10) ws.ConsultarLoteRps().");
                    string nfseResultado = nfse.ConsultarLoteRps(xmlConsultarLoteRpsEnvio);
                    Log.Debug(String.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, nfseResultado));

                    return nfseResultado;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Generic query entry point. It forwards all filters unchanged to ConsultarNfse.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                Log.Debug(String.Format("Entrando no método NotaCariocaV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Searches issued NFS-e by provider plus optional filters: NFS-e number, issue period,
        /// service taker and intermediary. Empty filters are left out of the request, so the
        /// service applies only those supplied. The fallback error code is -1035.
        /// </summary>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfSe, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                Log.Debug(String.Format("Entrando no método NotaCariocaV10.ConsultarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 X509CertificadoCliente = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint,
                        senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.SemCadeia:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    ConsultarNfseEnvio consultarNfseEnvio = new ConsultarNfseEnvio();

                    consultarNfseEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarNfseEnvio.Prestador.Cnpj = cnpjEmissor;
                    consultarNfseEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    // IsNullOrEmpty treats both null and "" as not supplied. A whitespace-only
                    // value is still sent.
                    if (!String.IsNullOrEmpty(numNfSe))
                        consultarNfseEnvio.NumeroNfse = numNfSe;

                    // The period is added only when both ends are present, and a single date on
                    // its own is dropped. Both strings are converted by ConvertUtils.StringToDate.
                    if (!String.IsNullOrEmpty(dataInicial) && !String.IsNullOrEmpty(dataFinal))
                    {
                        consultarNfseEnvio.PeriodoEmissao = new ConsultarNfseEnvioPeriodoEmissao();
                        consultarNfseEnvio.PeriodoEmissao.DataInicial = ConvertUtils.StringToDate(dataInicial);
                        consultarNfseEnvio.PeriodoEmissao.DataFinal = ConvertUtils.StringToDate(dataFinal);
                    }

                    // The taker block exists only when its CNPJ/CPF is given. inscricaoTomador on
                    // its own is ignored.
                    if (!String.IsNullOrEmpty(cnpjTomador))
                    {
                        consultarNfseEnvio.Tomador = new tcIdentificacaoTomador();
						consultarNfseEnvio.Tomador.CpfCnpj = new tcCpfCnpj();
                        consultarNfseEnvio.Tomador.CpfCnpj.Item = cnpjTomador;
                        // Chooses the element from the length returned by RemoveFormat(".-/"):
                        // more than 12 characters tags it Cnpj, and 12 or fewer tags it Cpf. An
                        // unformatted 14-digit number becomes Cnpj and an 11-digit one Cpf. Item
                        // keeps the string exactly as given.
                        if (cnpjTomador.RemoveFormat(".-/").Length > 12)
                            consultarNfseEnvio.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            consultarNfseEnvio.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                        consultarNfseEnvio.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }

                    // The intermediary block is built only when its CNPJ/CPF is given, using the
                    // same 12-character rule. Once the block exists, registration and name are
                    // copied even when they are empty.
                    if (!String.IsNullOrEmpty(cnpjIntermediario))
                    {
                        consultarNfseEnvio.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                        consultarNfseEnvio.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        consultarNfseEnvio.IntermediarioServico.CpfCnpj.Item = cnpjIntermediario;
                        if (cnpjIntermediario.RemoveFormat(".-/").Length > 12)
                            consultarNfseEnvio.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            consultarNfseEnvio.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                        consultarNfseEnvio.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                        consultarNfseEnvio.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
                    }

                    Log.Debug("Serializando o objeto para consulta");

                    string xmlConsultarNfseEnvio = XmlUtils.Serialize(consultarNfseEnvio);

                    // Logs the request as it is sent. Queries carry no XML signature.
                    Log.Debug(String.Format("Documento XML do pedido de Consulta NFS-e sem Assinatura:{0}{1}", Environment.NewLine, xmlConsultarNfseEnvio.GetFormatXml()));

                    wsNotaCariocaV10.Nfse nfse = WsHelper.GetWebService<wsNotaCariocaV10.Nfse>(codIbgeMunicipio);

                    nfse.ClientCertificates.Add(X509CertificadoCliente);

                    Log.Debug("Iniciando chamada ao Web Service (NotaCariocaV10) ws.ConsultarNfse().");
                    string nfseResultado = nfse.ConsultarNfse(xmlConsultarNfseEnvio);
                    Log.Debug(String.Format("Retorno do ws.ConsultarNfse(): {0}{1}", Environment.NewLine, nfseResultado));

                    return nfseResultado;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.ConsultarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.ConsultarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.ConsultarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Cancels one NFS-e. Unlike the queries, this request is signed. It is serialized, passed
        /// through XmlUtils.RemoverNamespaceW3C for the CancelarNfseEnvio root, signed over the
        /// Pedido element with the certificate also used for the connection, and then posted.
        /// Returns the raw reply or a serialized error, with -1036 as the fallback code.
        /// </summary>
        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                Log.Debug(String.Format("Entrando no método NotaCariocaV10.CancelarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 X509CertificadoCliente = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint,
                    senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.SemCadeia:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    CancelarNfseEnvio cancelarNfseEnvio = new CancelarNfseEnvio();

                    cancelarNfseEnvio.Pedido = new tcPedidoCancelamento();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = cnpj;
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The municipality code is turned into an integer after trimming. A
                    // non-numeric code throws FormatException, which the general catch reports as
                    // -1036.
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;

                    // The identifier joins a fixed prefix, the CNPJ and the NFS-e number with no
                    // separator. CNPJ "123" and number "15" give "Canc12315".
                    string xmlCancelarNfseEnvioID = "Canc" + cnpj + numNFSe;

                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id = xmlCancelarNfseEnvioID;

                    Log.Debug("Serializando o objeto para consulta");

                    string xmlCancelarNfseEnvio = XmlUtils.Serialize(cancelarNfseEnvio);

                    // Done before signing, because the signature covers the document as it stands
                    // at signing time. Rewriting the XML afterwards would change the signed
                    // content.
                    xmlCancelarNfseEnvio = XmlUtils.RemoverNamespaceW3C(xmlCancelarNfseEnvio, "CancelarNfseEnvio");

                    Log.Debug("Convertendo string para array de bytes");
                    // The string becomes UTF-8 bytes in a MemoryStream because AssinaLote works on
                    // streams. The signed stream it returns replaces the original reference.
                    MemoryStream xmlCancelarNfseEnvioStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(xmlCancelarNfseEnvio));

                    Log.Debug("Assinando cancelamento de NFSe");
                    xmlCancelarNfseEnvioStream = AssinaDocs.AssinaLote(xmlCancelarNfseEnvioStream, "CancelarNfseEnvio/Pedido", X509CertificadoCliente);

                    String xmlAssinado = XmlUtils.MsToString(xmlCancelarNfseEnvioStream);

                    Log.Debug(String.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, xmlAssinado.GetFormatXml()));

                    wsNotaCariocaV10.Nfse nfse = WsHelper.GetWebService<wsNotaCariocaV10.Nfse>(codIbgeMunicipio);

                    nfse.ClientCertificates.Add(X509CertificadoCliente);

                    Log.Debug("Iniciando chamada ao Web Service (NotaCariocaV10) ws.CancelarNfse().");
                    string nfseResultado = nfse.CancelarNfse(xmlAssinado);
                    Log.Debug(String.Format("Retorno do ws.CancelarNfse(): {0}{1}", Environment.NewLine, nfseResultado));

                    return nfseResultado;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Shared sender for batch requests, used by both RecepcionarLoteRps and
        /// RecepcionarLoteRpsTxt. It loads and checks the certificate, signs the document at the
        /// EnviarLoteRpsEnvio element with AssinaLote, and sends it to RecepcionarLoteRps. Only
        /// that batch-level signature is applied here. Errors use -1028, -1026 and -1037.
        /// </summary>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                Log.Debug(String.Format("Entrando no método NotaCariocaV10.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    const string tagAssinatura = "EnviarLoteRpsEnvio";
                    Log.Debug("XML recebido foi validado corretamente.");

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 X509CertificadoCliente = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint,
                        senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.SemCadeia:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    Log.Debug("Certificado carregado.");

                    // Input XML is re-encoded as UTF-8 bytes because the signer reads from a
                    // stream.
                    var conteudoLoteXmlStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    Log.Debug("Assinatura dos Rps's terminados.");
                    // AssinaLote returns the signed stream, which MsToString turns back into the
                    // string the service call expects.
                    string xmlAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(conteudoLoteXmlStream, tagAssinatura, X509CertificadoCliente));

                    Log.Debug(String.Format("Assinatura do LOTE terminada. NFS-e NÃO assinada (assinatura opcional):{0}{1}", Environment.NewLine, xmlAssinado.GetFormatXml()));

                    wsNotaCariocaV10.Nfse nfse = WsHelper.GetWebService<wsNotaCariocaV10.Nfse>(codIbgeMunicipio);

                    nfse.ClientCertificates.Add(X509CertificadoCliente);

                    Log.Debug("Iniciando chamada ao Web Service (NotaCariocaV10) ws.RecepcionarLoteRps().");
                    string nfseResultado = nfse.RecepcionarLoteRps(xmlAssinado);
                    Log.Debug(String.Format("Retorno do ws.RecepcionarLoteRps(): {0}{1}", Environment.NewLine, nfseResultado));

                    return nfseResultado;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Shared sender for issuing a single RPS, used by GerarNfseV2 and GerarNfseTxtV2. It
        /// differs from InternalRecepcionarLoteRps in four points: the signer (AssinaRps), the
        /// signed path (GerarNfseEnvio/Rps), the service method (GerarNfse) and the fallback error
        /// code (-1053).
        /// </summary>
        private static string InternalGerarNfseV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalGerarNfseV2"))
            {
                Log.Debug(String.Format("Entrando no método NotaCariocaV10.InternalGerarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {

                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    Log.Debug("XML recebido foi validado corretamente.");

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 X509CertificadoCliente = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint,
                        senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.SemCadeia:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    Log.Debug("Certificado carregado.");

                    var conteudoLoteXmlStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    const string tagAssinatura = "GerarNfseEnvio/Rps";

                    // AssinaRps signs at the path in tagAssinatura and returns a new stream, which
                    // replaces the input reference.
                    conteudoLoteXmlStream = AssinaDocs.AssinaRps(conteudoLoteXmlStream, tagAssinatura, X509CertificadoCliente);

                    String xmlAssinado = XmlUtils.MsToString(conteudoLoteXmlStream);

                    Log.Debug(String.Format("Assinatura do RPS terminada. NFS-e NÃO assinada:{0}{1}", Environment.NewLine, xmlAssinado.GetFormatXml()));

                    wsNotaCariocaV10.Nfse nfse = WsHelper.GetWebService<wsNotaCariocaV10.Nfse>(codIbgeMunicipio);

                    nfse.ClientCertificates.Add(X509CertificadoCliente);

                    Log.Debug("Iniciando chamada ao Web Service (NotaCariocaV10) ws.GerarNfse().");
                    string nfseResultado = nfse.GerarNfse(xmlAssinado);
                    Log.Debug(String.Format("Retorno do ws.GerarNfseV2(): {0}{1}", Environment.NewLine, nfseResultado));

                    return nfseResultado;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.InternalGerarNfseV2().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.InternalGerarNfseV2().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (NotaCariocaV10) ws.InternalGerarNfseV2().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|", erroMsg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Maps the parsed ABRASF text batch into the service's request classes. Each RPS becomes
        /// one tcRps in an array sized to the list count, and then the batch header is filled from
        /// the batch-level fields. Values are converted with culture-dependent Parse calls, so the
        /// caller's thread culture matters. Any parse failure throws out of this method, with
        /// posicaoCodigo naming the last marked step.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";
            // The array is sized from Count and filled through the running index num, so the order
            // of the source list is kept.
            var loteRps = new tcRps[loteRpsAbrasf.ListaRps.Count];
            var num = 0;
            foreach (var rpsAbrasf in loteRpsAbrasf.ListaRps)
            {
                Log.Debug("Criando registro do RPS n. " + (num + 1) + ".");
                var item = new tcRps();
                var itemInfRps = new tcInfRps();
                item.InfRps = itemInfRps;
                // Tipo is parsed with sbyte.Parse before any marker inside the loop is set. A bad
                // Tipo is therefore reported under "Inicia loop" for the first RPS, and under
                // whichever marker was set last for later ones.
                itemInfRps.IdentificacaoRps = new tcIdentificacaoRps { Numero = rpsAbrasf.Num, Serie = rpsAbrasf.Serie, Tipo = sbyte.Parse(rpsAbrasf.Tipo) };

                // A missing IdRps is replaced by a generated one. Num "10", Serie "A" and Tipo "1"
                // give "Rps10A1".
                if (!String.IsNullOrEmpty(rpsAbrasf.IdRps))
                    itemInfRps.Id = rpsAbrasf.IdRps;
                else
                    itemInfRps.Id = "Rps" + rpsAbrasf.Num + rpsAbrasf.Serie + rpsAbrasf.Tipo;

                posicaoCodigo = "DataEmissao";
                // DateTime.Parse uses the thread culture, so under en-US a slash-separated date is
                // read month first.
                itemInfRps.DataEmissao = DateTime.Parse(rpsAbrasf.DataEmissao);
                posicaoCodigo = "NaturezaOperacao";
                // The value is parsed first as Int32 and then narrowed, so "1" becomes 1 and a
                // value outside -128..127 throws OverflowException. A null string converts to 0
                // through both Convert calls.
                itemInfRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rpsAbrasf.NaturezaOperacao));
                posicaoCodigo = "RegimeEspecialTributacao";
                // Optional values are written together with a matching ...Specified flag.
                // XmlSerializer emits a value-type member only when its Specified companion is
                // true, so setting the value alone would leave it out of the XML.
                if (!String.IsNullOrEmpty(rpsAbrasf.RegimeEspecialTributacao))
                {
                    itemInfRps.RegimeEspecialTributacao = Convert.ToSByte(rpsAbrasf.RegimeEspecialTributacao);
                    itemInfRps.RegimeEspecialTributacaoSpecified = true;
                }
                var optanteSimples = rpsAbrasf.OptanteSimplesNacional;
                // Only "S" or "1" map to 1. Every other input, including "N", empty or null, maps
                // to 2. IncentivadorCultural and IssRetido follow the same rule.
                itemInfRps.OptanteSimplesNacional = (sbyte)((optanteSimples == "S" || optanteSimples == "1") ? 1 : 2);
                var incentivador = rpsAbrasf.IncentivadorCultural;
                itemInfRps.IncentivadorCultural = (sbyte)((incentivador == "S" || incentivador == "1") ? 1 : 2);
                // Status goes through ConvertUtils.GetSbyte, unlike the RPS type, which uses
                // sbyte.Parse.
                itemInfRps.Status = ConvertUtils.GetSbyte(rpsAbrasf.Status);

                posicaoCodigo = "RpsSubstituida";
                // The substituted-RPS block is added only when its number is present. Series and
                // type are then copied through as given.
                if (!String.IsNullOrEmpty(rpsAbrasf.NumSubst))
                {
                    itemInfRps.RpsSubstituido = new tcIdentificacaoRps { Numero = rpsAbrasf.NumSubst, Serie = rpsAbrasf.SerieSubst, Tipo = ConvertUtils.GetSbyte(rpsAbrasf.TipoSubst) };

                }
                // Servico and Valores are created before the optional amounts, so every later
                // assignment has a target.
                itemInfRps.Servico = new tcDadosServico { Valores = new tcValores() };

                posicaoCodigo = "Valor Serviços";
                // ValorServicos is assigned without a Specified flag. When its text is empty,
                // nothing is assigned.
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorServicos))
                    itemInfRps.Servico.Valores.ValorServicos = Decimal.Parse(rpsAbrasf.ValorServicos);
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    // Decimal.Parse with the default Number style under en-US treats '.' as the
                    // decimal point and accepts ',' as a group separator. The same holds for every
                    // amount below.
                    itemInfRps.Servico.Valores.ValorDeducoes = Decimal.Parse(rpsAbrasf.ValorDeducoes);
                    itemInfRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    itemInfRps.Servico.Valores.ValorPis = Decimal.Parse(rpsAbrasf.ValorPis);
                    itemInfRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    itemInfRps.Servico.Valores.ValorCofins = Decimal.Parse(rpsAbrasf.ValorCofins);
                    itemInfRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    itemInfRps.Servico.Valores.ValorInss = Decimal.Parse(rpsAbrasf.ValorInss);
                    itemInfRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    itemInfRps.Servico.Valores.ValorIr = Decimal.Parse(rpsAbrasf.ValorIr);
                    itemInfRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    itemInfRps.Servico.Valores.ValorCsll = Decimal.Parse(rpsAbrasf.ValorCsll);
                    itemInfRps.Servico.Valores.ValorCsllSpecified = true;
                }
                var issRetido = rpsAbrasf.IssRetido;
                itemInfRps.Servico.Valores.IssRetido = (sbyte)((issRetido == "S" || issRetido == "1") ? 1 : 2);
                if (!String.IsNullOrEmpty(rpsAbrasf.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    itemInfRps.Servico.Valores.OutrasRetencoes = Decimal.Parse(rpsAbrasf.OutrasRetencoes);
                    itemInfRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    itemInfRps.Servico.Valores.BaseCalculo = Decimal.Parse(rpsAbrasf.BaseCalculo);
                    itemInfRps.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The rate arrives as a percentage and is stored as a fraction: "5" becomes
                    // 0.05 and "2.5" becomes 0.025.
                    itemInfRps.Servico.Valores.Aliquota = Decimal.Parse(rpsAbrasf.Aliquota) * 0.01m;
                    itemInfRps.Servico.Valores.AliquotaSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    itemInfRps.Servico.Valores.ValorLiquidoNfse = Decimal.Parse(rpsAbrasf.ValorLiquidoNfse);
                    itemInfRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    itemInfRps.Servico.Valores.ValorIssRetido = Decimal.Parse(rpsAbrasf.ValorIssRetido);
                    itemInfRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    itemInfRps.Servico.Valores.ValorIss = Decimal.Parse(rpsAbrasf.ValorIss);
                    itemInfRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    itemInfRps.Servico.Valores.DescontoCondicionado = Decimal.Parse(rpsAbrasf.DescontoCondicionado);
                    itemInfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    itemInfRps.Servico.Valores.DescontoIncondicionado = Decimal.Parse(rpsAbrasf.DescontoIncondicionado);
                    itemInfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // ItemListaServico and Discriminacao are copied as given, even when empty or null.
                // The other service fields are set only when present.
                itemInfRps.Servico.ItemListaServico = rpsAbrasf.ItemListaServico;
                if (!String.IsNullOrEmpty(rpsAbrasf.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // Convert.ToInt32 throws for non-numeric text. The marker set just before
                    // makes the error message name the CNAE code.
                    itemInfRps.Servico.CodigoCnae = Convert.ToInt32(rpsAbrasf.CodigoCnae);
                    itemInfRps.Servico.CodigoCnaeSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.CodigoTributacaoMunicipio))
                    itemInfRps.Servico.CodigoTributacaoMunicipio = rpsAbrasf.CodigoTributacaoMunicipio;
                itemInfRps.Servico.Discriminacao = rpsAbrasf.Discriminacao;
                if (!String.IsNullOrEmpty(rpsAbrasf.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // int.Parse accepts only an optionally signed integer with surrounding
                    // whitespace, so letters or inner spaces fail here under the "Código
                    // Município" marker.
                    itemInfRps.Servico.CodigoMunicipio = int.Parse(rpsAbrasf.CodigoMunicipio);
                }

                // Provider identity is copied from each RPS record itself, separately from the
                // batch-level provider used for the header.
                itemInfRps.Prestador = new tcIdentificacaoPrestador { Cnpj = rpsAbrasf.CpfCnpjPrestador, InscricaoMunicipal = rpsAbrasf.InscricaoPrestador };

                // Tomador is always created, even when every taker field is empty, so each RPS
                // carries the element.
                itemInfRps.Tomador = new tcDadosTomador();

                if (!String.IsNullOrEmpty(rpsAbrasf.RazaoSocialTomador))
                    itemInfRps.Tomador.RazaoSocial = rpsAbrasf.RazaoSocialTomador;

                // The identification block exists when either the document number or the municipal
                // registration is given. Each inner field is then set only if present.
                if (!String.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador) || !String.IsNullOrEmpty(rpsAbrasf.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    itemInfRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!String.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        // Uses the raw string length with no formatting removed. More than 11
                        // characters is tagged Cnpj and anything shorter Cpf, so a 14-digit number
                        // gives Cnpj and an 11-digit one gives Cpf. This threshold differs from
                        // the 12-character rule after RemoveFormat in ConsultarNfse.
                        itemInfRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj { Item = rpsAbrasf.CpfCnpjTomador, ItemElementName = (rpsAbrasf.CpfCnpjTomador.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf };
                    }

                    if (!String.IsNullOrEmpty(rpsAbrasf.InscricaoTomador))
                        itemInfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rpsAbrasf.InscricaoTomador;
                }

                // Address details are read only when the street is given; otherwise complement,
                // district, municipality, state and postal code are ignored. Uf is copied
                // unconditionally once the block exists.
                if (!String.IsNullOrEmpty(rpsAbrasf.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    itemInfRps.Tomador.Endereco = new tcEndereco { Endereco = rpsAbrasf.EnderecoTomador, Numero = rpsAbrasf.NumeroEnderecoTomador };
                    if (!String.IsNullOrEmpty(rpsAbrasf.ComplementoTomador))
                        itemInfRps.Tomador.Endereco.Complemento = rpsAbrasf.ComplementoTomador;
                    if (!String.IsNullOrEmpty(rpsAbrasf.BairroTomador))
                        itemInfRps.Tomador.Endereco.Bairro = rpsAbrasf.BairroTomador;

                    if (!String.IsNullOrEmpty(rpsAbrasf.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        itemInfRps.Tomador.Endereco.CodigoMunicipio = Int32.Parse(rpsAbrasf.CodigoMunicipioTomador);
                        itemInfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    itemInfRps.Tomador.Endereco.Uf = rpsAbrasf.UfTomador;
                    if (!String.IsNullOrEmpty(rpsAbrasf.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        // Int32.Parse accepts digits with an optional sign and surrounding
                        // whitespace. A postal code written with a hyphen throws and is reported
                        // under "Cep do Tomador".
                        itemInfRps.Tomador.Endereco.Cep = Int32.Parse(rpsAbrasf.CepTomador);
                        itemInfRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                // Contact is added when either e-mail or phone is present, and only the present
                // one is filled.
                if (!String.IsNullOrEmpty(rpsAbrasf.EmailTomador) || !string.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                {
                    itemInfRps.Tomador.Contato = new tcContato();

                    if (!String.IsNullOrEmpty(rpsAbrasf.EmailTomador))
                        itemInfRps.Tomador.Contato.Email = rpsAbrasf.EmailTomador;
                    if (!string.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                        itemInfRps.Tomador.Contato.Telefone = rpsAbrasf.TelefoneTomador;
                }

                // The intermediary block appears when any of the three intermediary fields is
                // present. Its CPF/CNPJ uses the same raw-length rule as the taker: more than 11
                // characters is Cnpj.
                if (!String.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario) || !String.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario) || !(String.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario)))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    itemInfRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();

                    if (!String.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario))
                        itemInfRps.IntermediarioServico.RazaoSocial = rpsAbrasf.RazaoSocialIntermediario;
                    if (!String.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario))
                        itemInfRps.IntermediarioServico.InscricaoMunicipal = rpsAbrasf.InscricaoIntermediario;
                    if (!String.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        itemInfRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj { Item = rpsAbrasf.CpfCnpjIntermediario, ItemElementName = (rpsAbrasf.CpfCnpjIntermediario.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf };
                    }
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    // Civil-construction data depends only on the work code. Art is copied along
                    // with it even when empty.
                    itemInfRps.ConstrucaoCivil = new tcDadosConstrucaoCivil { Art = rpsAbrasf.CCArt, CodigoObra = rpsAbrasf.CCCodigoObra };

                }
                // Stores the RPS at the current index. num also feeds the 1-based RPS number in
                // the debug log.
                loteRps[num] = item;
                num++;
            }
            Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            var enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();
            var itemLote = new tcLoteRps();
            enviarLoteRpsEnvio.LoteRps = itemLote;
            // The header comes from the batch-level provider fields, not from any RPS.
            itemLote.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            itemLote.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            itemLote.NumeroLote = loteRpsAbrasf.NumLote;

            // A missing batch Id is generated by plain concatenation. Provider "123", registration
            // "45" and number "7" give "Lote123457".
            if (!String.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                itemLote.Id = loteRpsAbrasf.IdLote;
            else
                itemLote.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;
            // QuantidadeRps always equals the array length, since both come from the same list
            // count.
            itemLote.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            itemLote.ListaRps = loteRps;
            return enviarLoteRpsEnvio;
        }

        /// <summary>
        /// Same mapping as InicializarAbrasf, for the generic layout, whose RPS records group
        /// amounts, provider, taker and intermediary into nested objects. Those nested objects are
        /// dereferenced without null checks, so the parser must fill them. A null one throws
        /// NullReferenceException, which surfaces through the caller's catch. The percentage, flag,
        /// CPF/CNPJ and Id rules are the same.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";
            var loteRpsAbrasf = new tcRps[loteRps.ListaRps.Count];
            var num = 0;
            foreach (var rpsAbrasf in loteRps.ListaRps)
            {
                Log.Debug("Criando registro do RPS n. " + (num + 1) + ".");
                var item = new tcRps();
                var itemInfRps = new tcInfRps();
                item.InfRps = itemInfRps;
                // Same Tipo parsing and Id fallback as the ABRASF path, built from Numero, Serie
                // and Tipo.
                itemInfRps.IdentificacaoRps = new tcIdentificacaoRps { Numero = rpsAbrasf.Numero, Serie = rpsAbrasf.Serie, Tipo = sbyte.Parse(rpsAbrasf.Tipo) };

                if (!String.IsNullOrEmpty(rpsAbrasf.Id))
                    itemInfRps.Id = rpsAbrasf.Id;
                else
                    itemInfRps.Id = "Rps" + rpsAbrasf.Numero + rpsAbrasf.Serie + rpsAbrasf.Tipo;

                posicaoCodigo = "DataEmissao";
                itemInfRps.DataEmissao = DateTime.Parse(rpsAbrasf.DataEmissao);
                posicaoCodigo = "NaturezaOperacao";
                // The generic layout's NaturezaOperacaoExigibilidadeIss fills NaturezaOperacao,
                // using the same Int32-then-SByte conversion.
                itemInfRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rpsAbrasf.NaturezaOperacaoExigibilidadeIss));
                posicaoCodigo = "RegimeEspecialTributacao";
                if (!String.IsNullOrEmpty(rpsAbrasf.RegimeEspecialTributacao))
                {
                    itemInfRps.RegimeEspecialTributacao = Convert.ToSByte(rpsAbrasf.RegimeEspecialTributacao);
                    itemInfRps.RegimeEspecialTributacaoSpecified = true;
                }
                var optanteSimples = rpsAbrasf.OptanteSimplesNacional;
                itemInfRps.OptanteSimplesNacional = (sbyte)((optanteSimples == "S" || optanteSimples == "1") ? 1 : 2);
                // IncentivadorCulturalFiscal feeds IncentivadorCultural with the same rule: "S" or
                // "1" gives 1, anything else 2.
                var incentivador = rpsAbrasf.IncentivadorCulturalFiscal;
                itemInfRps.IncentivadorCultural = (sbyte)((incentivador == "S" || incentivador == "1") ? 1 : 2);
                itemInfRps.Status = ConvertUtils.GetSbyte(rpsAbrasf.Status);

                posicaoCodigo = "RpsSubstituida";
                if (!String.IsNullOrEmpty(rpsAbrasf.NumSubstituido))
                {
                    itemInfRps.RpsSubstituido = new tcIdentificacaoRps { Numero = rpsAbrasf.NumSubstituido, Serie = rpsAbrasf.SerieSubstituido, Tipo = ConvertUtils.GetSbyte(rpsAbrasf.TipoSubstituido) };

                }
                itemInfRps.Servico = new tcDadosServico { Valores = new tcValores() };

                posicaoCodigo = "Valor Serviços";
                // Amounts come from the nested Valores object. Each optional one still sets its
                // Specified flag.
                if (!String.IsNullOrEmpty(rpsAbrasf.Valores.ValorServicos))
                    itemInfRps.Servico.Valores.ValorServicos = Decimal.Parse(rpsAbrasf.Valores.ValorServicos);
                if (!String.IsNullOrEmpty(rpsAbrasf.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    itemInfRps.Servico.Valores.ValorDeducoes = Decimal.Parse(rpsAbrasf.Valores.ValorDeducoes);
                    itemInfRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    itemInfRps.Servico.Valores.ValorPis = Decimal.Parse(rpsAbrasf.Valores.ValorPis);
                    itemInfRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    itemInfRps.Servico.Valores.ValorCofins = Decimal.Parse(rpsAbrasf.Valores.ValorCofins);
                    itemInfRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    itemInfRps.Servico.Valores.ValorInss = Decimal.Parse(rpsAbrasf.Valores.ValorInss);
                    itemInfRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    itemInfRps.Servico.Valores.ValorIr = Decimal.Parse(rpsAbrasf.Valores.ValorIr);
                    itemInfRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    itemInfRps.Servico.Valores.ValorCsll = Decimal.Parse(rpsAbrasf.Valores.ValorCsll);
                    itemInfRps.Servico.Valores.ValorCsllSpecified = true;
                }
                var issRetido = rpsAbrasf.IssRetido;
                itemInfRps.Servico.Valores.IssRetido = (sbyte)((issRetido == "S" || issRetido == "1") ? 1 : 2);
                if (!String.IsNullOrEmpty(rpsAbrasf.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    itemInfRps.Servico.Valores.OutrasRetencoes = Decimal.Parse(rpsAbrasf.Valores.OutrasRetencoes);
                    itemInfRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    itemInfRps.Servico.Valores.BaseCalculo = Decimal.Parse(rpsAbrasf.Valores.BaseCalculo);
                    itemInfRps.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // Same percentage-to-fraction conversion: "3" becomes 0.03.
                    itemInfRps.Servico.Valores.Aliquota = Decimal.Parse(rpsAbrasf.Valores.Aliquota) * 0.01m;
                    itemInfRps.Servico.Valores.AliquotaSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    itemInfRps.Servico.Valores.ValorLiquidoNfse = Decimal.Parse(rpsAbrasf.Valores.ValorLiquidoNfse);
                    itemInfRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    itemInfRps.Servico.Valores.ValorIssRetido = Decimal.Parse(rpsAbrasf.Valores.ValorIssRetido);
                    itemInfRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    itemInfRps.Servico.Valores.ValorIss = Decimal.Parse(rpsAbrasf.Valores.ValorIss);
                    itemInfRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    itemInfRps.Servico.Valores.DescontoCondicionado = Decimal.Parse(rpsAbrasf.Valores.DescontoCondicionado);
                    itemInfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    itemInfRps.Servico.Valores.DescontoIncondicionado = Decimal.Parse(rpsAbrasf.Valores.DescontoIncondicionado);
                    itemInfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                itemInfRps.Servico.ItemListaServico = rpsAbrasf.ItemListaServico;
                if (!String.IsNullOrEmpty(rpsAbrasf.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    itemInfRps.Servico.CodigoCnae = Convert.ToInt32(rpsAbrasf.CodigoCnae);
                    itemInfRps.Servico.CodigoCnaeSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.CodigoTributacaoMunicipio))
                    itemInfRps.Servico.CodigoTributacaoMunicipio = rpsAbrasf.CodigoTributacaoMunicipio;
                itemInfRps.Servico.Discriminacao = rpsAbrasf.Discriminacao;
                if (!String.IsNullOrEmpty(rpsAbrasf.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    itemInfRps.Servico.CodigoMunicipio = int.Parse(rpsAbrasf.CodigoMunicipio);
                }

                // The provider comes from the nested Prestador object of each RPS.
                itemInfRps.Prestador = new tcIdentificacaoPrestador { Cnpj = rpsAbrasf.Prestador.CpfCnpjPrestador, InscricaoMunicipal = rpsAbrasf.Prestador.InscricaoMunicipalPrestador };

                itemInfRps.Tomador = new tcDadosTomador();

                if (!String.IsNullOrEmpty(rpsAbrasf.Tomador.RazaoSocialTomador))
                    itemInfRps.Tomador.RazaoSocial = rpsAbrasf.Tomador.RazaoSocialTomador;

                if (!String.IsNullOrEmpty(rpsAbrasf.Tomador.CpfCnpjTomador) || !String.IsNullOrEmpty(rpsAbrasf.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    itemInfRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!String.IsNullOrEmpty(rpsAbrasf.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        // Same raw-length rule: more than 11 characters is Cnpj, otherwise Cpf.
                        itemInfRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj { Item = rpsAbrasf.Tomador.CpfCnpjTomador, ItemElementName = (rpsAbrasf.Tomador.CpfCnpjTomador.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf };
                    }

                    if (!String.IsNullOrEmpty(rpsAbrasf.Tomador.InscricaoMunicipalTomador))
                        itemInfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rpsAbrasf.Tomador.InscricaoMunicipalTomador;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    itemInfRps.Tomador.Endereco = new tcEndereco { Endereco = rpsAbrasf.Tomador.EnderecoTomador, Numero = rpsAbrasf.Tomador.NumeroEnderecoTomador };
                    if (!String.IsNullOrEmpty(rpsAbrasf.Tomador.ComplementoTomador))
                        itemInfRps.Tomador.Endereco.Complemento = rpsAbrasf.Tomador.ComplementoTomador;
                    if (!String.IsNullOrEmpty(rpsAbrasf.Tomador.BairroTomador))
                        itemInfRps.Tomador.Endereco.Bairro = rpsAbrasf.Tomador.BairroTomador;

                    if (!String.IsNullOrEmpty(rpsAbrasf.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        itemInfRps.Tomador.Endereco.CodigoMunicipio = Int32.Parse(rpsAbrasf.Tomador.CodigoMunicipioTomador);
                        itemInfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    itemInfRps.Tomador.Endereco.Uf = rpsAbrasf.Tomador.UfTomador;
                    if (!String.IsNullOrEmpty(rpsAbrasf.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        itemInfRps.Tomador.Endereco.Cep = Int32.Parse(rpsAbrasf.Tomador.CepTomador);
                        itemInfRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                // The generic layout supplies the phone as TelefoneCompletoTomador.
                if (!String.IsNullOrEmpty(rpsAbrasf.Tomador.EmailTomador) || !string.IsNullOrEmpty(rpsAbrasf.Tomador.TelefoneCompletoTomador))
                {
                    itemInfRps.Tomador.Contato = new tcContato();

                    if (!String.IsNullOrEmpty(rpsAbrasf.Tomador.EmailTomador))
                        itemInfRps.Tomador.Contato.Email = rpsAbrasf.Tomador.EmailTomador;
                    if (!string.IsNullOrEmpty(rpsAbrasf.Tomador.TelefoneCompletoTomador))
                        itemInfRps.Tomador.Contato.Telefone = rpsAbrasf.Tomador.TelefoneCompletoTomador;
                }

                // Intermediary fields use the nested names RazaoSocial, Inscricao and CpfCnpj,
                // with the same presence rules as the ABRASF path.
                if (!String.IsNullOrEmpty(rpsAbrasf.Intermediario.RazaoSocial) || !String.IsNullOrEmpty(rpsAbrasf.Intermediario.Inscricao) || !(String.IsNullOrEmpty(rpsAbrasf.Intermediario.CpfCnpj)))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    itemInfRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();

                    if (!String.IsNullOrEmpty(rpsAbrasf.Intermediario.RazaoSocial))
                        itemInfRps.IntermediarioServico.RazaoSocial = rpsAbrasf.Intermediario.RazaoSocial;
                    if (!String.IsNullOrEmpty(rpsAbrasf.Intermediario.Inscricao))
                        itemInfRps.IntermediarioServico.InscricaoMunicipal = rpsAbrasf.Intermediario.Inscricao;
                    if (!String.IsNullOrEmpty(rpsAbrasf.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        itemInfRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj { Item = rpsAbrasf.Intermediario.CpfCnpj, ItemElementName = (rpsAbrasf.Intermediario.CpfCnpj.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf };
                    }
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    itemInfRps.ConstrucaoCivil = new tcDadosConstrucaoCivil { Art = rpsAbrasf.CcArt, CodigoObra = rpsAbrasf.CcCodigoObra };

                }
                loteRpsAbrasf[num] = item;
                num++;
            }
            Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            var enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();
            var itemLote = new tcLoteRps();
            enviarLoteRpsEnvio.LoteRps = itemLote;
            // The header uses the sender fields of the generic batch (CpfCnpjRemetente,
            // InscriaoMunicipalRemetente, Numero).
            itemLote.Cnpj = loteRps.CpfCnpjRemetente;
            itemLote.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            itemLote.NumeroLote = loteRps.Numero;

            // The Id fallback is the same concatenation of "Lote", CNPJ, registration and number.
            if (!String.IsNullOrEmpty(loteRps.Id))
                itemLote.Id = loteRps.Id;
            else
                itemLote.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;
            itemLote.QuantidadeRps = loteRps.ListaRps.Count;
            // The array is filled in the same order as the source list, so the RPS order in the
            // request matches the input.
            itemLote.ListaRps = loteRpsAbrasf;
            return enviarLoteRpsEnvio;
        }
    }
}
