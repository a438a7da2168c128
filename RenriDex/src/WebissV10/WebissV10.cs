/*
 * Adapts the program's NFS-e operations to the WebissV10 web service. Each override either
 * forwards to another override, or builds a request object, serializes it to XML and calls the
 * municipality's NfseServices endpoint with a client certificate and a fixed header. Text batches
 * are parsed into one of two intermediate lot models, mapped onto EnviarLoteRpsEnvio by
 * InicializarAbrasf or InicializarGenerico, and serialized; InternalRecepcionarLoteRps then signs
 * and sends them, the same path RecepcionarLoteRps uses for ready-made XML. Service calls sit
 * between EasySslValidator.OverrideValidation and RestoreValidation, and most failures come back
 * as serialized RetNfseEasy messages with negative codes rather than as exceptions.
 */
using System;
using System.Linq;
using System.Web;
using System.IO;
using System.Xml.Serialization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.wsWebissV10;
using SharedUtils;

namespace RenriDex.WebissV10
{
    /// <summary>
    /// Implementacao subclass for WebissV10. Instances hold no fields of their own. All state lives
    /// in the two static fields, so two instances behave the same except through whichever
    /// constructor last wrote SetExpect100Continue.
    /// </summary>
    class WebissV10 : Implementacao
    {
        /// <summary>
        /// Shared by every instance, with one copy per thread. Each error path overwrites it, and
        /// the text-batch parsers write into it through their out parameter, so it holds only the
        /// most recent error.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// Unlike retNfseEasy, this flag is not thread-static, so the whole process shares one
        /// value. Every constructor call overwrites it, so the most recently constructed instance
        /// decides what every operation passes to EasySslValidator.OverrideValidation, whatever
        /// municipality that operation serves.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <summary>
        /// Reads the municipality's Expect100Continue attribute into the shared static flag and
        /// fixes the thread culture. The constructor never throws on a bad attribute; it logs the
        /// problem and leaves the flag false.
        /// </summary>
        public WebissV10(string codIbgeMunicipio)
        {
            // Pushes a label onto log4net's nested diagnostic context for the length of the block.
            // Disposing the using pops it again, so log lines written inside carry the label and
            // later lines do not. Every method in this class follows the same pattern.
            using (log4net.ThreadContext.Stacks["NDC"].Push("WebissV10"))
            {
                // DateTime.Parse and decimal.Parse in the mapping methods use the current culture.
                // Forcing en-US makes "." the decimal separator and "," a group separator, so
                // "1,234.50" parses as 1234.50. Only the thread that runs the constructor gets
                // this culture; parsing done later on another thread uses that thread's culture.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                ProjetoBase.Log.Debug($"Entrando no contrutor da classe, codIbgeMunicípio:[{codIbgeMunicipio}].");
                // Lê o atributo expect100 do arquivo Municipio.config
                var strSetExpect100Continue = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100Continue);

                // bool.TryParse accepts "True" or "False" in any letter case and ignores
                // surrounding whitespace. Values such as "1", "sim" or a null attribute fail the
                // parse.
                bool result = bool.TryParse(strSetExpect100Continue, out SetExpect100Continue);
                if (!result)
                {
                    SetExpect100Continue = false;
                    // A bad attribute is logged as an error, but construction completes normally
                    // with the flag off.
                    ProjetoBase.Log.Error($" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [{nameof(SetExpect100Continue)}] definido como falso");
                }
            }
        }


        #region Override

        #region Metodos Genericos

        /// <summary>
        /// Treats the generic lot as a text batch. RecepcionarLoteRpsTxt then chooses the generic
        /// or ABRASF parser from the text's own prefix, so the same entry point serves both
        /// layouts.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebissV10.EnviarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Queries the lot in up to two steps. It first asks for the lot's situation; if the status
        /// number is 2 or less, or cannot be read (-1), that situation response is returned as is.
        /// Only a higher status triggers the full ConsultarLoteRps call. For example, status 4
        /// returns the lot contents, while status 1 returns only the situation.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebissV10.ConsultarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                var listaConsultaSituacao = ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
                // ProcessarConsultaSituacao can throw if the Situacao line has fewer than three
                // fields or a non-numeric third field. Nothing here catches that, so the exception
                // reaches the caller of ConsultarLoteGenerico.
                var situacao = ProcessarConsultaSituacao(listaConsultaSituacao);
                if(situacao <= 2)
                {
                    return listaConsultaSituacao;
                }
                else
                {
                    return ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
                }
            }
        }

        /// <summary>
        /// Pulls the numeric status out of a situation response by converting it to the
        /// pipe-delimited text form. Returns -1 when no line starts with "Situacao". Otherwise it
        /// returns the integer in the third pipe-separated field of the first such line.
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                // An empty municipality code is passed because ConverterXml2Txt uses the code only
                // in its log and error text.
                var retorno = ConverterXml2Txt("", consulta);
                // Splitting on the characters of Environment.NewLine treats "\r" and "\n" each as
                // separators. RemoveEmptyEntries drops the empty piece that a "\r\n" pair would
                // otherwise leave between them.
                var linhas = retorno.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // The match is case-sensitive and takes the first line whose text begins with
                // "Situacao".
                var situacao = linhas?.FirstOrDefault(x => x.StartsWith("Situacao"));
                if (situacao == null)
                {
                    ProjetoBase.Log.Debug($"Erro no ConsultarSituacaoLoteRps {consulta}");
                    return -1;
                }

                var campos = situacao.Split("|".ToCharArray());
                // Example: the line "Situacao|x|4" splits into ["Situacao", "x", "4"], and
                // campos[2] parses to 4. A line with fewer than three fields throws
                // IndexOutOfRangeException; a non-numeric field throws FormatException.
                return Int32.Parse(campos[2]);
            }
        }

        #endregion

        /// <summary>
        /// Forwards unchanged to CancelarNfse, which builds, signs and sends the cancellation
        /// request.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebissV10.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Returns a formatted string echoing the code and text without contacting the web service.
        /// Callers can use it to check that dispatch reaches this class.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebissV10.Echo(). codIbgeMunicípio:[{codIbgeMunicipio}].");

                return $"Método chamado WebissV10.Echo(). Código IBGE:[{codIbgeMunicipio}]. Texto ECHO[{texto}].";
            }
        }

        /// <summary>
        /// Converts a service XML response into the pipe-delimited text form through
        /// ProtocoloWebissV10.GetProtocolo. Any exception during parsing is logged with the full
        /// XML and replaced by the -1031 message in text form, not XML.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebissV10.ConverterXml2Txt(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                try
                {
                    return ProtocoloWebissV10.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error($"[WebissV10] Erro em ConverterXml2Txt(). (1.) Erro na analise do documento XML recebido. Verifique se o documento informado está correto. Codigo Municipio: [{codIbgeMunicipio}], XML Recebido: {xml}", ex);
                    // The error is stored in the thread-static field before it is rendered. A
                    // later read of retNfseEasy on the same thread sees this conversion failure
                    // until another error path overwrites it.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", ex.Message);
                    return (retNfseEasy.MsgErrToStringTxt());
                }
            }
        }

        /// <summary>
        /// Entry point for a batch that is already XML. It skips text parsing and mapping and goes
        /// straight to signing and sending.
        /// </summary>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebissV10.RecepcionarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Converts a pipe-delimited text batch into an EnviarLoteRpsEnvio and sends it. The first
        /// two characters select the parser and mapper pair. Parser failures return the parser's
        /// own error. Any exception while mapping or serializing becomes a -1020 message naming the
        /// last stage reached.
        /// </summary>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebissV10.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                ProjetoBase.Log.Debug("Entrando no método Webiss.Echo. Município: " + codIbgeMunicipio);

                ProjetoBase.Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");
                // Holds a label for the current stage of work. The catch block below puts it into
                // the error text so the failing field can be identified.
                string posicaoCodigo = "";
                try
                {
                    LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
                    Lote loteRps = new Lote();
                    // The prefix test is case-sensitive, so "gn" goes to the ABRASF parser. A null
                    // batch throws here, and the catch below turns that into the -1020 message.
                    bool envioGenerico = conteudoLoteTxt.StartsWith("GN");
                    posicaoCodigo = "Iniciando validação de dados.";
                    if (envioGenerico)
                    {
                        // The out argument writes the thread-static retNfseEasy directly. After a
                        // failed parse it holds the parser's error, and that error is what gets
                        // returned.
                        bool sucesso = TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out retNfseEasy);
                        if (!sucesso)
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        bool sucesso = TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy);
                        if (!sucesso)
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }

                    // posicaoCodigo is passed by reference as an out argument, so each stage label
                    // the mapper assigns is visible here at once. If a parse inside the mapper
                    // throws, the catch still sees the last label, for example "Valor PIS".
                    EnviarLoteRpsEnvio enviarLoteRpsEnvio = envioGenerico ?
                        InicializarGenerico(out posicaoCodigo, loteRps) :
                        InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    //Serializar objeto em um stream
                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    // The serializer returns a stream whose position is past the written data.
                    // Flushing and rewinding to 0 is needed before reading, or ReadToEnd would
                    // return an empty string.
                    Stream streamLoteXml = XmlUtils.SerializeToXmlStream(enviarLoteRpsEnvio);
                    streamLoteXml.Flush();
                    streamLoteXml.Position = 0;
                    // Reads the serialized XML back into a string because
                    // InternalRecepcionarLoteRps takes text and re-encodes it as UTF-8 bytes
                    // before signing.
                    StreamReader sr = new StreamReader(streamLoteXml);
                    string conteudoLote = sr.ReadToEnd();
                    sr.Close();
                    streamLoteXml.Close();
                    //Invocar recepcao passando como parametro o objeto lote criado
                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";

                    // Errors from the send step are already turned into XML messages inside
                    // InternalRecepcionarLoteRps, so this catch mostly sees failures from parsing,
                    // mapping and serialization.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLote, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // Example: if decimal.Parse fails on the PIS value, the stored detail reads
                    // "Erro em ReceptionarLoteRpsTxt: Valor PIS. Erro: " followed by the exception
                    // message.
                    var strErroMsg = "Erro em ReceptionarLoteRpsTxt: " + posicaoCodigo + ". Erro: " + ex.Message;
                    ProjetoBase.Log.Error($"(wsWebISSV10) Erro em RecepcionarLoteRpsTxt:[{posicaoCodigo}]", ex);
                    // This local variable hides the thread-static field of the same name, so this
                    // error is returned without being stored for later reads on the thread.
                    RetNfseEasy retNfseEasy = new RetNfseEasy($"MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", strErroMsg);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Asks the service for a lot's processing situation by protocol. The request carries only
        /// the provider's CNPJ, municipal registration and the protocol, and it is sent unsigned.
        /// The raw XML response is returned; ConsultarLoteGenerico reads its status.
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebissV10.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    // OverrideValidation runs first, inside the try, so the finally block's
                    // RestoreValidation pairs with it on every exit. That includes the early
                    // certificate-error returns and every catch.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // The third argument is true whenever the X509KeyStorageFlags app setting is
                    // non-blank. The out status tells apart a missing, expired or chain-incomplete
                    // certificate.
                    var certificate = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out CertificadoUtils.SituacaoCertificado situacaoControleCert);
                    if (situacaoControleCert != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        // Missing, expired and incomplete-chain certificates each map to a fixed
                        // message: -1060, -1059 and -1058 respectively. Any other non-Ok status
                        // matches no case, and execution continues with the certificate as
                        // returned.
                        switch (situacaoControleCert)
                        {
                            case CertificadoUtils.SituacaoCertificado.CertificadoNaoEncontrado:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CertificadoIncompleto:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        }
                    }

                    // Optional fields are left unset, so the serialized request holds only the
                    // provider identification and the protocol string as given.
                    var consultaSitLoteRpsEnvio = new ConsultarSituacaoLoteRpsEnvio
                    {
                        Prestador = new tcIdentificacaoPrestador {Cnpj = cnpj, InscricaoMunicipal = inscricaoEmissor},
                        Protocolo = protocolo
                    };

                    ProjetoBase.Log.Debug($"Serializando o objeto para consulta");
                    // The request is passed to the service as an XML string, not as a typed
                    // object, so it is serialized here first.
                    var consultaSitLoteRps = XmlUtils.Serialize(consultaSitLoteRpsEnvio);
                    ProjetoBase.Log.Debug($"Documento XML do pedido de ws.ConsultarSituacaoLoteRps():{Environment.NewLine}{FormatarUtils.GetFormatXml(consultaSitLoteRps)}");

                    // Chooses the endpoint for this municipality code. The certificate added next
                    // is presented as the client certificate on that connection.
                    var webServiceWebissV10 = WsHelper.GetWebService<NfseServices>(codIbgeMunicipio);

                    webServiceWebissV10.ClientCertificates.Add(certificate);

                    // Every call in this class builds its header with the same "0100" argument.
                    var cabecalho = FrameWork.nsHeaderWebissV10.Cabecalho.GetCabec("0100");

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (WebissV10) ws.ConsultarSituacaoLoteRps().");
                    var retorno = webServiceWebissV10.ConsultarSituacaoLoteRps(cabecalho, consultaSitLoteRps);
                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarSituacaoLoteRps(): {Environment.NewLine}{FormatarUtils.GetFormatXml(retorno)}");

                    // The service's XML answer is returned without inspection. Status codes and
                    // error lists inside it are left for the caller to read.
                    return retorno;
                }
                catch (CryptographicException cEx)
                {
                    // Catch order matters. CryptographicException and WebException are tested
                    // before the general Exception, so they get the specific codes -1028 and
                    // -1026; anything else gets the operation-specific -1032.
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(cEx);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.ConsultarSituacaoLoteRps().", cEx);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException webEx)
                {
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(webEx);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.ConsultarSituacaoLoteRps().", webEx);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs after every return and catch above, so validation is put back even when
                    // the certificate check returns early.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Looks up the NFS-e issued for one RPS, identified by number, series and type. It follows
        /// the same certificate, serialization and call sequence as the other queries. The one
        /// exception is a bad type, which returns a plain-text message instead of serialized XML.
        /// </summary>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebissV10.ConsultarNfsePorRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var certificate = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out CertificadoUtils.SituacaoCertificado situacaoControleCert);
                    if (situacaoControleCert != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoControleCert)
                        {
                            case CertificadoUtils.SituacaoCertificado.CertificadoNaoEncontrado:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CertificadoIncompleto:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        }
                    }

                    var consultaNfseRpsEnvio = new ConsultarNfseRpsEnvio
                    {
                        Prestador = new tcIdentificacaoPrestador {Cnpj = cnpj, InscricaoMunicipal = inscricaoEmissor},
                        IdentificacaoRps = new tcIdentificacaoRps {Numero = numRps, Serie = serieRps}
                    };
                    // Convert.ToSByte accepts only whole numbers from -128 to 127. "1" becomes 1,
                    // while "A" or "200" throws and is reported through the inner catch. A null
                    // string converts to 0 without throwing.
                    try
                    {
                        consultaNfseRpsEnvio.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This return is plain text, not a serialized RetNfseEasy, and it does not
                        // set retNfseEasy. The finally block still restores validation.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug($"Serializando o objeto para consulta");
                    var consultaNfseRps = XmlUtils.Serialize(consultaNfseRpsEnvio);
                    ProjetoBase.Log.Debug($"Documento XML do pedido de ws.ConsultarNfsePorRps():{Environment.NewLine}{FormatarUtils.GetFormatXml(consultaNfseRps)}");

                    var webServiceWebissV10 = WsHelper.GetWebService<NfseServices>(codIbgeMunicipio);

                    webServiceWebissV10.ClientCertificates.Add(certificate);

                    var cabecalho = FrameWork.nsHeaderWebissV10.Cabecalho.GetCabec("0100");

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (WebissV10) ws.ConsultarNfsePorRps().");
                    // The query goes out unsigned; only the TLS client certificate identifies the
                    // caller.
                    var retorno = webServiceWebissV10.ConsultarNfsePorRps(cabecalho, consultaNfseRps);
                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarNfsePorRps(): {Environment.NewLine}{FormatarUtils.GetFormatXml(retorno)}");

                    return retorno;
                }
                catch (CryptographicException cEx)
                {
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(cEx);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.ConsultarNfsePorRps().", cEx);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException webEx)
                {
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(webEx);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.ConsultarNfsePorRps().", webEx);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.ConsultarNfsePorRps().", ex);
                    // -1033 marks failures in this RPS lookup that are neither cryptographic nor
                    // network errors.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Fetches a processed lot's contents by protocol. The request has the same shape as the
        /// situation query but calls ConsultarLoteRps on the service. ConsultarLoteGenerico uses it
        /// only once the situation status is above 2.
        /// </summary>
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebissV10.ConsultarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var certificate = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out CertificadoUtils.SituacaoCertificado situacaoControleCert);
                    if (situacaoControleCert != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoControleCert)
                        {
                            case CertificadoUtils.SituacaoCertificado.CertificadoNaoEncontrado:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CertificadoIncompleto:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        }
                    }

                    var consultaLoteRpsEnvio = new ConsultarLoteRpsEnvio
                    {
                        Prestador = new tcIdentificacaoPrestador {Cnpj = cnpj, InscricaoMunicipal = inscricaoEmissor},
                        Protocolo = protocolo
                    };

                    ProjetoBase.Log.Debug($"Serializando o objeto para consulta");
                    var consultaLoteRps = XmlUtils.Serialize(consultaLoteRpsEnvio);
                    ProjetoBase.Log.Debug($"Documento XML do pedido de ws.ConsultarLoteRps():{Environment.NewLine}{FormatarUtils.GetFormatXml(consultaLoteRps)}");

                    var webServiceWebissV10 = WsHelper.GetWebService<NfseServices>(codIbgeMunicipio);

                    webServiceWebissV10.ClientCertificates.Add(certificate);

                    var cabecalho = FrameWork.nsHeaderWebissV10.Cabecalho.GetCabec("0100");

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (WebissV10) ws.ConsultarLoteRps().");
                    var retorno = webServiceWebissV10.ConsultarLoteRps(cabecalho, consultaLoteRps);
                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarLoteRps(): {Environment.NewLine}{FormatarUtils.GetFormatXml(retorno)}");

                    return retorno;
                }
                catch (CryptographicException cEx)
                {
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(cEx);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.ConsultarLoteRps().", cEx);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException webEx)
                {
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(webEx);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.ConsultarLoteRps().", webEx);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.ConsultarLoteRps().", ex);
                    // -1034 marks failures in this lot query that are neither cryptographic nor
                    // network errors.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #region Métodos Genericos
       
        /// <summary>
        /// Forwards every filter unchanged to ConsultarNfse; the log line is the only extra work.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebissV10.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Searches issued NFS-e by provider plus optional filters: NFS-e number, emission period,
        /// taker and intermediary. Each filter is added only when its key argument is non-empty, so
        /// a call with only CNPJ and registration asks for the provider's notes without further
        /// narrowing.
        /// </summary>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador,
            string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebissV10.ConsultarNfse(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var certificate = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out CertificadoUtils.SituacaoCertificado situacaoControleCert);
                    if (situacaoControleCert != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoControleCert)
                        {
                            case CertificadoUtils.SituacaoCertificado.CertificadoNaoEncontrado:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CertificadoIncompleto:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        }
                    }

                    #region Transforma em XML

                    // The provider identification is always sent, even when its values are empty.
                    var consultaNfseEnvio = new ConsultarNfseEnvio
                    {
                        Prestador = new tcIdentificacaoPrestador() {Cnpj = cnpjEmissor, InscricaoMunicipal = inscricaoEmissor}
                    };

                    if (!string.IsNullOrEmpty(numNfse))
                        consultaNfseEnvio.NumeroNfse = numNfse;

                    // The period is added only when both dates are given; a single date is
                    // ignored. ConvertUtils.StringToDate does the conversion, and a failure there
                    // reaches the general catch as -1035.
                    if (!string.IsNullOrEmpty(dataInicial) && !string.IsNullOrEmpty(dataFinal))
                    {
                        consultaNfseEnvio.PeriodoEmissao = new ConsultarNfseEnvioPeriodoEmissao
                        {
                            DataInicial = ConvertUtils.StringToDate(dataInicial),
                            DataFinal = ConvertUtils.StringToDate(dataFinal)
                        };
                    }

                    if (!string.IsNullOrEmpty(cnpjTomador))
                    {
                        // The CPF or CNPJ element is chosen after stripping ".", "-" and "/". More
                        // than 12 remaining characters selects Cnpj. For example,
                        // "12.345.678/0001-90" leaves 14 and is Cnpj, while "123.456.789-01"
                        // leaves 11 and is Cpf. The Item keeps the original, still formatted text.
                        consultaNfseEnvio.Tomador = new tcIdentificacaoTomador
                        {
                            CpfCnpj = new tcCpfCnpj {Item = cnpjTomador}
                        };

                        // Verifica se é CNPJ

                        if (FormatarUtils.RemoveFormat(cnpjTomador, ".-/").Length > 12)
                            consultaNfseEnvio.Tomador.CpfCnpj.ItemElementName = ItemChoiceTypeCpfCnpj.Cnpj;
                        else
                            consultaNfseEnvio.Tomador.CpfCnpj.ItemElementName = ItemChoiceTypeCpfCnpj.Cpf;

                        // The taker's municipal registration is copied even when it is empty, as
                        // long as a taker document was given.
                        consultaNfseEnvio.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }

                    if (!string.IsNullOrEmpty(cnpjIntermediario))
                    {
                        // The intermediary block needs a CPF or CNPJ to appear at all.
                        // Registration and corporate name are copied unchecked once it does.
                        consultaNfseEnvio.IntermediarioServico = new tcIdentificacaoIntermediarioServico()
                        {
                            CpfCnpj = new tcCpfCnpj()
                        };
                        consultaNfseEnvio.IntermediarioServico.CpfCnpj.Item = cnpjIntermediario;

                        // Verifica se é CNPJ
                        if (FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/").Length > 12)
                            consultaNfseEnvio.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceTypeCpfCnpj.Cnpj;
                        else
                            consultaNfseEnvio.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceTypeCpfCnpj.Cpf;

                        consultaNfseEnvio.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                        consultaNfseEnvio.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
                    }
                    #endregion

                    #region Serializa
                    ProjetoBase.Log.Debug($"Serializando o objeto para consulta");
                    // Serialization here covers every optional element set above. Elements never
                    // assigned stay null and do not appear in the XML.
                    var consultaNfse = XmlUtils.Serialize(consultaNfseEnvio);
                    ProjetoBase.Log.Debug($"Documento XML do pedido de ws.ConsultarNfse():{Environment.NewLine}{FormatarUtils.GetFormatXml(consultaNfse)}");
                    #endregion

                    var webServiceWebissV10 = WsHelper.GetWebService<NfseServices>(codIbgeMunicipio);

                    webServiceWebissV10.ClientCertificates.Add(certificate);

                    var cabecalho = FrameWork.nsHeaderWebissV10.Cabecalho.GetCabec("0100");

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (WebissV10) ws.ConsultarNfse().");
                    // The service receives the request unsigned, like the other queries.
                    var retorno = webServiceWebissV10.ConsultarNfse(cabecalho, consultaNfse);
                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarNfse(): {Environment.NewLine}{FormatarUtils.GetFormatXml(retorno)}");

                    return retorno;
                }
                catch (CryptographicException cEx)
                {
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(cEx);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.ConsultarNfse().", cEx);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException webEx)
                {
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(webEx);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.ConsultarNfse().", webEx);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.ConsultarNfse().", ex);
                    // -1035 marks failures in this NFS-e search that are neither cryptographic nor
                    // network errors.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Cancels one NFS-e. It builds the cancellation request, gives its info element an Id,
        /// signs the Pedido element with the same certificate used for TLS, and sends the signed
        /// XML. Cancellation is the only operation here besides lot reception that signs its
        /// payload.
        /// </summary>
        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebissV10.CancelarNfse(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var certificate = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out CertificadoUtils.SituacaoCertificado situacaoControleCert);
                    if (situacaoControleCert != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoControleCert)
                        {
                            case CertificadoUtils.SituacaoCertificado.CertificadoNaoEncontrado:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CertificadoIncompleto:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        }
                    }

                    #region Transforma em XML

                    // CodigoMunicipio comes from the municipality code after trimming. A
                    // non-numeric code throws FormatException and a null code throws on Trim; both
                    // are reported as -1036 by the general catch.
                    var cancelarNfseEnvio = new CancelarNfseEnvio
                    {
                        Pedido = new tcPedidoCancelamento
                        {
                            InfPedidoCancelamento = new tcInfPedidoCancelamento
                            {
                                IdentificacaoNfse = new tcIdentificacaoNfse
                                {
                                    Cnpj = cnpj,
                                    InscricaoMunicipal = inscricaoEmissor,
                                    Numero = numNFSe,
                                    CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim())
                                },
                                CodigoCancelamento = codCancelamento
                            }
                        }
                    };

                    // The Id joins "Canc", the CNPJ and the NFS-e number with no separator. For
                    // example, CNPJ "111" and number "7" give "Canc1117".
                    var strIdCancelamento = $"Canc{cnpj}{numNFSe}";
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id = strIdCancelamento;
                    #endregion

                    #region Assina
                    ProjetoBase.Log.Debug($"Serializando o objeto para consulta");
                    string cancelarNfseXml = XmlUtils.Serialize(cancelarNfseEnvio);
                    ProjetoBase.Log.Debug($"Convertendo string para array de bytes");
                    // The XML text is turned into UTF-8 bytes because AssinaDocs works on a
                    // stream.
                    MemoryStream stCancelarNfse = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(cancelarNfseXml));
                    ProjetoBase.Log.Debug($"Assinando cancelamento de NFSe");
                    // The path "CancelarNfseEnvio/Pedido" picks the element to sign. The stream
                    // returned replaces the unsigned one and is read back to text on the next
                    // line.
                    stCancelarNfse = AssinaDocs.AssinaLote(stCancelarNfse, "CancelarNfseEnvio/Pedido", certificate);
                    string xmlAssinado = XmlUtils.MsToString(stCancelarNfse);
                    ProjetoBase.Log.Debug($"Documento XML do pedido de Cancelamento Assinado:{Environment.NewLine}{FormatarUtils.GetFormatXml(xmlAssinado)}");
                    #endregion

                    var webServiceWebissV10 = WsHelper.GetWebService<NfseServices>(codIbgeMunicipio);

                    // The same certificate object serves both purposes: it signed the Pedido above
                    // and is now added as the TLS client certificate.
                    webServiceWebissV10.ClientCertificates.Add(certificate);

                    var cabecalho = FrameWork.nsHeaderWebissV10.Cabecalho.GetCabec("0100");

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (WebissV10) ws.CancelarNfse().");
                    // Only the signed text is sent; the unsigned cancelarNfseXml string is used
                    // for nothing after signing.
                    var retorno = webServiceWebissV10.CancelarNfse(cabecalho, xmlAssinado);
                    ProjetoBase.Log.Debug($"Retorno do ws.CancelarNfse(): {Environment.NewLine}{FormatarUtils.GetFormatXml(retorno)}");

                    return retorno;
                }
                catch (CryptographicException cEx)
                {
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(cEx);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.CancelarNfse().", cEx);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException webEx)
                {
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(webEx);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.CancelarNfse().", webEx);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.CancelarNfse().", ex);
                    // -1036 marks cancellation failures that are neither cryptographic nor network
                    // errors, including a bad municipality code.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #endregion

        #region Metodos Privados

        /// <summary>
        /// Signs and sends a lot given as XML text; both the text path and the XML path end here.
        /// Each Rps inside ListaRps is signed first. The whole EnviarLoteRpsEnvio is then signed on
        /// the stream that the RPS signing returned, and the result goes to RecepcionarLoteRps on
        /// the service. The certificate is loaded before any signing, so a bad certificate returns
        /// before the XML is parsed.
        /// </summary>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebissV10.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // The root element name that AssinaLote signs. It matches the root produced by
                    // serializing EnviarLoteRpsEnvio in RecepcionarLoteRpsTxt.
                    var mensagemEntrada = "EnviarLoteRpsEnvio";

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    var certificate = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out CertificadoUtils.SituacaoCertificado situacaoControleCert);
                    if (situacaoControleCert != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoControleCert)
                        {
                            case CertificadoUtils.SituacaoCertificado.CertificadoNaoEncontrado:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CertificadoIncompleto:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        }
                    }

                    ProjetoBase.Log.Debug("Certificado carregado.");

                    // Malformed XML is not checked here; it fails inside the signing calls and
                    // comes back as -1037, or as -1028 if the signer raises a
                    // CryptographicException.
                    var stLoteRps = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    var tagNomeListaRps = "ListaRps";
                    var tagNomeRps = "Rps";

                    // Signs each element named "Rps" found under "ListaRps" and returns a new
                    // stream, which replaces the original.
                    stLoteRps = AssinaDocs.AssinaListaRps(stLoteRps, tagNomeListaRps, tagNomeRps, certificate);

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    // The lot is signed last, on the stream that already holds the RPS signatures,
                    // and then converted back to a string for the service call.
                    var xmlAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(stLoteRps, mensagemEntrada, certificate));

                    ProjetoBase.Log.Debug($"Assinatura do lote terminada. NFS-e assinada:{Environment.NewLine}{FormatarUtils.GetFormatXml(xmlAssinado)}");

                    #region Invoca WS

                    var webServiceWebissV10 = WsHelper.GetWebService<NfseServices>(codIbgeMunicipio);

                    webServiceWebissV10.ClientCertificates.Add(certificate);

                    var cabecalho = FrameWork.nsHeaderWebissV10.Cabecalho.GetCabec("0100");

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (WebissV10) ws.RecepcionarLoteRps().");
                    // The signed XML goes out with the same "0100" header and municipality
                    // endpoint used by the queries.
                    var retorno = webServiceWebissV10.RecepcionarLoteRps(cabecalho, xmlAssinado);
                    ProjetoBase.Log.Debug($"Retorno do ws.RecepcionarLoteRps(): {Environment.NewLine}{FormatarUtils.GetFormatXml(retorno)}");

                    #endregion

                    return retorno;
                }
                catch (CryptographicException cEx)
                {
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(cEx);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.InternalRecepcionarLoteRps().", cEx);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException webEx)
                {
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(webEx);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.InternalRecepcionarLoteRps().", webEx);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var messageAndStackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error($"Erro em (WebissV10) ws.InternalRecepcionarLoteRps().", ex);
                    // -1037 marks reception failures that are neither cryptographic nor network
                    // errors.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", messageAndStackTrace);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        /// <summary>
        /// Maps a parsed ABRASF text lot onto the service's EnviarLoteRpsEnvio, one tcRps per entry
        /// in the same order. Optional numeric fields are parsed only when non-empty, and their
        /// Specified flag is set so XmlSerializer writes them. posicaoCodigo is updated before
        /// risky parses, so a failure reports which field was being read.
        /// </summary>
        private static EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            // Set before any RPS is read, so a failure in the first fields of an RPS reports
            // "Inicia loop" until the label advances.
            posicaoCodigo = "Inicia loop";

            //Cria lista de rps...
            tcRps[] rpss = new tcRps[loteRpsAbrasf.ListaRps.Count];

            // Index into rpss, which was sized to the list count. Each iteration fills exactly one
            // slot, so the array has no gaps once the loop ends.
            int contador = 0;
            foreach (RpsAbrasf rpsAbrasf in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (contador + 1) + ".");

                tcRps rps = new tcRps();

                tcInfRps infRps = new tcInfRps();
                rps.InfRps = infRps;

                // ConvertUtils.GetSbyte turns the text type into the sbyte the schema type
                // expects.
                infRps.IdentificacaoRps = new tcIdentificacaoRps()
                {
                    Numero = rpsAbrasf.Num,
                    Serie = rpsAbrasf.Serie,
                    Tipo = ConvertUtils.GetSbyte(rpsAbrasf.Tipo)
                };

                // A blank IdRps gets a generated Id that joins "Rps", number, series and type with
                // no separator. For example, number "10", series "A" and type "1" give "Rps10A1".
                if (!String.IsNullOrEmpty(rpsAbrasf.IdRps))
                    infRps.Id = rpsAbrasf.IdRps;
                else
                    infRps.Id = "Rps" + rpsAbrasf.Num + rpsAbrasf.Serie + rpsAbrasf.Tipo;

                ProjetoBase.Log.Debug($"Formata Data de Emissão. Entrada: [{rpsAbrasf.DataEmissao}]");
                // Parsed with the thread's current culture; under the en-US culture set by the
                // constructor, slashed numeric dates are read month first. Unparseable text throws
                // FormatException.
                infRps.DataEmissao = DateTime.Parse(rpsAbrasf.DataEmissao);
                // Converted in two steps, first to int and then to sbyte. "3" becomes 3, and
                // values outside -128..127 throw OverflowException. Only the "Inicia loop" label
                // or a previous RPS's last label is current when this fails.
                infRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rpsAbrasf.NaturezaOperacao));
                posicaoCodigo = "RegimeEspecialTributacao";
                if (!String.IsNullOrEmpty(rpsAbrasf.RegimeEspecialTributacao))
                {
                    // The Specified flag is set only here, so an empty regime field leaves the
                    // element out of the serialized XML entirely.
                    infRps.RegimeEspecialTributacao = Convert.ToSByte(rpsAbrasf.RegimeEspecialTributacao);
                    infRps.RegimeEspecialTributacaoSpecified = true;
                }
                var optanteSimplesNacional1 = rpsAbrasf.OptanteSimplesNacional;
                // "S" and "1" both map to 1. Any other value, including "N", "0", empty or null,
                // maps to 2. The same rule is applied to IncentivadorCultural and IssRetido below.
                infRps.OptanteSimplesNacional = optanteSimplesNacional1 == "S"
                    ? (sbyte) 1
                    : (optanteSimplesNacional1 == "1" ? (sbyte) 1 : (sbyte) 2);
                var incentivadorCultural1 = rpsAbrasf.IncentivadorCultural;
                infRps.IncentivadorCultural = incentivadorCultural1 == "S"
                    ? (sbyte) 1
                    : (incentivadorCultural1 == "1" ? (sbyte) 1 : (sbyte) 2);
                // Status is always converted, whether or not the text is empty; what an empty
                // string yields is decided inside GetSbyte.
                infRps.Status = ConvertUtils.GetSbyte(rpsAbrasf.Status);

                posicaoCodigo = "RpsSubstituida";
                // The substituted-RPS block exists only when a substitute number is given. Series
                // and type are then copied or converted regardless of whether they are empty.
                if (!String.IsNullOrEmpty(rpsAbrasf.NumSubst))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps();
                    infRps.RpsSubstituido.Numero = rpsAbrasf.NumSubst;
                    infRps.RpsSubstituido.Serie = rpsAbrasf.SerieSubst;
                    infRps.RpsSubstituido.Tipo = ConvertUtils.GetSbyte(rpsAbrasf.TipoSubst);
                }

                // Servico and Valores are always created, because ItemListaServico and
                // Discriminacao below are set without condition.
                infRps.Servico = new tcDadosServico();
                infRps.Servico.Valores = new tcValores();

                posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified flag here; an empty value leaves the decimal at
                // its default of 0.
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorServicos))
                    infRps.Servico.Valores.ValorServicos = decimal.Parse(rpsAbrasf.ValorServicos);

                // Each optional amount follows the same rule: parse only when non-empty, then set
                // its Specified flag so XmlSerializer emits the element. An amount left empty
                // keeps its flag false and is omitted rather than written as 0.
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infRps.Servico.Valores.ValorDeducoes = decimal.Parse(rpsAbrasf.ValorDeducoes);
                    infRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infRps.Servico.Valores.ValorPis = decimal.Parse(rpsAbrasf.ValorPis);
                    infRps.Servico.Valores.ValorPisSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infRps.Servico.Valores.ValorCofins = decimal.Parse(rpsAbrasf.ValorCofins);
                    infRps.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infRps.Servico.Valores.ValorInss = decimal.Parse(rpsAbrasf.ValorInss);
                    infRps.Servico.Valores.ValorInssSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infRps.Servico.Valores.ValorIr = decimal.Parse(rpsAbrasf.ValorIr);
                    infRps.Servico.Valores.ValorIrSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infRps.Servico.Valores.ValorCsll = decimal.Parse(rpsAbrasf.ValorCsll);
                    infRps.Servico.Valores.ValorCsllSpecified = true;
                }
                // IssRetido is always written with 1 or 2 using the "S"/"1" rule; there is no
                // Specified flag and no empty case.
                var issRetido1 = rpsAbrasf.IssRetido;
                infRps.Servico.Valores.IssRetido = issRetido1 == "S"
                    ? (sbyte) 1
                    : (issRetido1 == "1" ? (sbyte) 1 : (sbyte) 2);
                if (!String.IsNullOrEmpty(rpsAbrasf.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infRps.Servico.Valores.OutrasRetencoes = decimal.Parse(rpsAbrasf.OutrasRetencoes);
                    infRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infRps.Servico.Valores.BaseCalculo = decimal.Parse(rpsAbrasf.BaseCalculo);
                    infRps.Servico.Valores.BaseCalculoSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The text holds a percentage and the service value is a fraction, so it is
                    // multiplied by 0.01: "5" becomes 0.05 and "2.5" becomes 0.025. Under en-US
                    // parsing, "2,5" is read with "," as a group separator and gives 25 before
                    // scaling.
                    infRps.Servico.Valores.Aliquota = decimal.Parse(rpsAbrasf.Aliquota)*(decimal) 0.01;
                    infRps.Servico.Valores.AliquotaSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rpsAbrasf.ValorLiquidoNfse);
                    infRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infRps.Servico.Valores.ValorIssRetido = decimal.Parse(rpsAbrasf.ValorIssRetido);
                    infRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infRps.Servico.Valores.ValorIss = decimal.Parse(rpsAbrasf.ValorIss);
                    infRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infRps.Servico.Valores.DescontoCondicionado = decimal.Parse(rpsAbrasf.DescontoCondicionado);
                    infRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(rpsAbrasf.DescontoIncondicionado);
                    infRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // Copied as text without checks, empty or not.
                infRps.Servico.ItemListaServico = rpsAbrasf.ItemListaServico;

                if (!String.IsNullOrEmpty(rpsAbrasf.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // Convert.ToInt32 accepts only digits in int range. A CNAE with dots or
                    // hyphens throws FormatException, reported under "Código CNAE".
                    infRps.Servico.CodigoCnae = Convert.ToInt32(rpsAbrasf.CodigoCnae);
                    infRps.Servico.CodigoCnaeSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.CodigoTributacaoMunicipio))
                    infRps.Servico.CodigoTributacaoMunicipio = rpsAbrasf.CodigoTributacaoMunicipio;

                infRps.Servico.Discriminacao = rpsAbrasf.Discriminacao;

                if (!String.IsNullOrEmpty(rpsAbrasf.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // Parsed only when present, with no Specified flag set here; int.Parse rejects
                    // formatting characters.
                    infRps.Servico.CodigoMunicipio = int.Parse(rpsAbrasf.CodigoMunicipio);
                }

                // The provider's document goes into Cnpj without any check of its length or form.
                infRps.Prestador = new tcIdentificacaoPrestador();
                infRps.Prestador.Cnpj = rpsAbrasf.CpfCnpjPrestador;
                infRps.Prestador.InscricaoMunicipal = rpsAbrasf.InscricaoPrestador;

                // The taker object is always created, even when every taker field is empty.
                infRps.Tomador = new tcDadosTomador();

                if (!String.IsNullOrEmpty(rpsAbrasf.RazaoSocialTomador))
                    infRps.Tomador.RazaoSocial = rpsAbrasf.RazaoSocialTomador;

                // The identification block is created when either the CPF/CNPJ or the municipal
                // registration is present, and each part is then filled only if it is itself
                // non-empty.
                if (!(String.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador) && String.IsNullOrEmpty(rpsAbrasf.InscricaoTomador)))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";
                    infRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!String.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CNPJ/CPF tomador";
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = rpsAbrasf.CpfCnpjTomador;
                        // The raw length is compared with no formatting removed. More than 11
                        // characters selects Cnpj; 11 or fewer selects Cpf. So the digits-only
                        // "12345678901" is Cpf.
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                            infRps.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11
                                ? ItemChoiceTypeCpfCnpj.Cnpj
                                : ItemChoiceTypeCpfCnpj.Cpf;
                    }

                    if (!String.IsNullOrEmpty(rpsAbrasf.InscricaoTomador))
                        infRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rpsAbrasf.InscricaoTomador;
                }

                // The address exists only when the street is given. Number and UF are copied
                // unchecked, while the complement, district, municipality code and CEP are each
                // added only when present.
                if (!String.IsNullOrEmpty(rpsAbrasf.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infRps.Tomador.Endereco = new tcEndereco();
                    infRps.Tomador.Endereco.Endereco = rpsAbrasf.EnderecoTomador;
                    infRps.Tomador.Endereco.Numero = rpsAbrasf.NumeroEnderecoTomador;

                    if (!String.IsNullOrEmpty(rpsAbrasf.ComplementoTomador))
                        infRps.Tomador.Endereco.Complemento = rpsAbrasf.ComplementoTomador;

                    if (!String.IsNullOrEmpty(rpsAbrasf.BairroTomador))
                        infRps.Tomador.Endereco.Bairro = rpsAbrasf.BairroTomador;

                    if (!String.IsNullOrEmpty(rpsAbrasf.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rpsAbrasf.CodigoMunicipioTomador);
                        infRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infRps.Tomador.Endereco.Uf = rpsAbrasf.UfTomador;

                    if (!String.IsNullOrEmpty(rpsAbrasf.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        // The CEP goes through int.Parse, so it must be digits only; "01310-100"
                        // throws. Leading zeros are lost: "01310100" becomes 1310100.
                        infRps.Tomador.Endereco.Cep = int.Parse(rpsAbrasf.CepTomador);
                        infRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.EmailTomador) || !String.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                {
                    // The contact block is created when either email or phone is present, and each
                    // one is copied only if non-empty.
                    infRps.Tomador.Contato = new tcContato();
                    //Contato...
                    if (!String.IsNullOrEmpty(rpsAbrasf.EmailTomador))
                        infRps.Tomador.Contato.Email = rpsAbrasf.EmailTomador;

                    if (!String.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                        infRps.Tomador.Contato.Telefone = rpsAbrasf.TelefoneTomador;
                }

                //Intermediario
                if (!(String.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario) &&
                      String.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario)) ||
                    !String.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                {
                    // Reached when the corporate name or registration is present, or when the
                    // CPF/CNPJ is. A CPF/CNPJ alone is enough to create the intermediary.
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();

                    if (!String.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario))
                        infRps.IntermediarioServico.RazaoSocial = rpsAbrasf.RazaoSocialIntermediario;

                    if (!String.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario))
                        infRps.IntermediarioServico.InscricaoMunicipal = rpsAbrasf.InscricaoIntermediario;

                    if (!String.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        infRps.IntermediarioServico.CpfCnpj.Item = rpsAbrasf.CpfCnpjIntermediario;
                        // Uses the same raw-length rule as the taker: more than 11 characters
                        // selects Cnpj.
                        infRps.IntermediarioServico.CpfCnpj.ItemElementName =
                            infRps.IntermediarioServico.CpfCnpj.Item.Length > 11
                                ? ItemChoiceTypeCpfCnpj.Cnpj
                                : ItemChoiceTypeCpfCnpj.Cpf;
                    }
                }

                // Construction data depends only on the obra code. Art is copied as given, even
                // when empty.
                if (!String.IsNullOrEmpty(rpsAbrasf.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infRps.ConstrucaoCivil = new tcDadosConstrucaoCivil();
                    infRps.ConstrucaoCivil.Art = rpsAbrasf.CCArt;
                    infRps.ConstrucaoCivil.CodigoObra = rpsAbrasf.CCCodigoObra;
                }
                rpss[contador] = rps;
                contador++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            // The lot header takes the provider identification and lot number from the lot record,
            // not from the individual RPS.
            EnviarLoteRpsEnvio enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();
            tcLoteRps loteRps = new tcLoteRps();
            enviarLoteRpsEnvio.LoteRps = loteRps;
            loteRps.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            loteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            loteRps.NumeroLote = loteRpsAbrasf.NumLote;

            // A blank IdLote becomes "Lote" followed by CNPJ, registration and lot number with no
            // separators. For example, "123", "45" and "6" give "Lote123456".
            if (!String.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                loteRps.Id = loteRpsAbrasf.IdLote;
            else
                loteRps.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador +
                             loteRpsAbrasf.NumLote;

            // QuantidadeRps equals the number of RPS read, which also equals the length of rpss.
            loteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            loteRps.ListaRps = rpss;
            return enviarLoteRpsEnvio;
        }

        /// <summary>
        /// Same mapping as InicializarAbrasf, applied to the generic lot model. Values come from
        /// nested objects such as Valores, Prestador, Tomador and Intermediario. Each field follows
        /// the same rule as in the ABRASF mapper: parse only when non-empty, set the Specified
        /// flag, and record the stage label.
        /// </summary>
        private static EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";

            //Cria lista de rps...
            tcRps[] rpss = new tcRps[loteRps.ListaRps.Count];

            int contador = 0;
            // Each generic Rps becomes one tcRps in list order, written into rpss at index
            // contador.
            foreach ( Rps rpsGenerico in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (contador + 1) + ".");

                tcRps rps = new tcRps();

                tcInfRps infRps = new tcInfRps();
                rps.InfRps = infRps;

                infRps.IdentificacaoRps = new tcIdentificacaoRps()
                {
                    Numero = rpsGenerico.Numero,
                    Serie = rpsGenerico.Serie,
                    Tipo = ConvertUtils.GetSbyte(rpsGenerico.Tipo)
                };

                if (!String.IsNullOrEmpty(rpsGenerico.Id))
                    infRps.Id = rpsGenerico.Id;
                else
                    infRps.Id = "Rps" + rpsGenerico.Numero + rpsGenerico.Serie + rpsGenerico.Tipo;

                infRps.DataEmissao = DateTime.Parse(rpsGenerico.DataEmissao);
                // The generic model's NaturezaOperacaoExigibilidadeIss fills NaturezaOperacao. It
                // is converted to int and then to sbyte, so it must be a whole number from -128 to
                // 127.
                infRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rpsGenerico.NaturezaOperacaoExigibilidadeIss));
                posicaoCodigo = "RegimeEspecialTributacao";
                if (!String.IsNullOrEmpty(rpsGenerico.RegimeEspecialTributacao))
                {
                    infRps.RegimeEspecialTributacao = Convert.ToSByte(rpsGenerico.RegimeEspecialTributacao);
                    infRps.RegimeEspecialTributacaoSpecified = true;
                }

                var optanteSimplesNacional1 = rpsGenerico.OptanteSimplesNacional;
                infRps.OptanteSimplesNacional =  optanteSimplesNacional1 == "S"
                    ? (sbyte) 1
                    : (optanteSimplesNacional1 == "1" ? (sbyte) 1 : (sbyte) 2);
                // IncentivadorCulturalFiscal uses the same rule: "S" or "1" gives 1, anything else
                // gives 2.
                var incentivadorCulturalFiscal1 = rpsGenerico.IncentivadorCulturalFiscal;
                infRps.IncentivadorCultural = incentivadorCulturalFiscal1 == "S"
                    ? (sbyte) 1
                    : (incentivadorCulturalFiscal1 == "1" ? (sbyte) 1 : (sbyte) 2);
                infRps.Status = ConvertUtils.GetSbyte(rpsGenerico.Status);

                posicaoCodigo = "RpsSubstituida";
                if (!String.IsNullOrEmpty(rpsGenerico.NumSubstituido))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps();
                    infRps.RpsSubstituido.Numero = rpsGenerico.NumSubstituido;
                    infRps.RpsSubstituido.Serie = rpsGenerico.SerieSubstituido;
                    infRps.RpsSubstituido.Tipo = ConvertUtils.GetSbyte(rpsGenerico.TipoSubstituido);
                }

                infRps.Servico = new tcDadosServico();
                infRps.Servico.Valores = new tcValores();

                posicaoCodigo = "Valor Serviços";
                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorServicos))
                    infRps.Servico.Valores.ValorServicos = decimal.Parse(rpsGenerico.Valores.ValorServicos);

                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infRps.Servico.Valores.ValorDeducoes = decimal.Parse(rpsGenerico.Valores.ValorDeducoes);
                    infRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infRps.Servico.Valores.ValorPis = decimal.Parse(rpsGenerico.Valores.ValorPis);
                    infRps.Servico.Valores.ValorPisSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infRps.Servico.Valores.ValorCofins = decimal.Parse(rpsGenerico.Valores.ValorCofins);
                    infRps.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infRps.Servico.Valores.ValorInss = decimal.Parse(rpsGenerico.Valores.ValorInss);
                    infRps.Servico.Valores.ValorInssSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infRps.Servico.Valores.ValorIr = decimal.Parse(rpsGenerico.Valores.ValorIr);
                    infRps.Servico.Valores.ValorIrSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infRps.Servico.Valores.ValorCsll = decimal.Parse(rpsGenerico.Valores.ValorCsll);
                    infRps.Servico.Valores.ValorCsllSpecified = true;
                }
                // IssRetido is read from the Rps itself, not from Valores, and then mapped with
                // the same "S"/"1" rule.
                var issRetido1 = rpsGenerico.IssRetido;
                infRps.Servico.Valores.IssRetido = issRetido1 == "S"
                    ? (sbyte) 1
                    : (issRetido1 == "1" ? (sbyte) 1 : (sbyte) 2);
                if (!String.IsNullOrEmpty(rpsGenerico.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infRps.Servico.Valores.OutrasRetencoes = decimal.Parse(rpsGenerico.Valores.OutrasRetencoes);
                    infRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsGenerico.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infRps.Servico.Valores.BaseCalculo = decimal.Parse(rpsGenerico.Valores.BaseCalculo);
                    infRps.Servico.Valores.BaseCalculoSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsGenerico.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // Percentage text scaled to a fraction, as in the ABRASF mapper; "5" becomes
                    // 0.05.
                    infRps.Servico.Valores.Aliquota = decimal.Parse(rpsGenerico.Valores.Aliquota) * (decimal)0.01;
                    infRps.Servico.Valores.AliquotaSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rpsGenerico.Valores.ValorLiquidoNfse);
                    infRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infRps.Servico.Valores.ValorIssRetido = decimal.Parse(rpsGenerico.Valores.ValorIssRetido);
                    infRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infRps.Servico.Valores.ValorIss = decimal.Parse(rpsGenerico.Valores.ValorIss);
                    infRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsGenerico.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infRps.Servico.Valores.DescontoCondicionado = decimal.Parse(rpsGenerico.Valores.DescontoCondicionado);
                    infRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsGenerico.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(rpsGenerico.Valores.DescontoIncondicionado);
                    infRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                infRps.Servico.ItemListaServico = rpsGenerico.ItemListaServico;

                if (!String.IsNullOrEmpty(rpsGenerico.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infRps.Servico.CodigoCnae = Convert.ToInt32(rpsGenerico.CodigoCnae);
                    infRps.Servico.CodigoCnaeSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsGenerico.CodigoTributacaoMunicipio))
                    infRps.Servico.CodigoTributacaoMunicipio = rpsGenerico.CodigoTributacaoMunicipio;

                infRps.Servico.Discriminacao = rpsGenerico.Discriminacao;

                if (!String.IsNullOrEmpty(rpsGenerico.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infRps.Servico.CodigoMunicipio = int.Parse(rpsGenerico.CodigoMunicipio);
                }

                infRps.Prestador = new tcIdentificacaoPrestador();
                // Prestador is read without a null check; an Rps with no Prestador throws
                // NullReferenceException, reported under the current stage label.
                infRps.Prestador.Cnpj = rpsGenerico.Prestador.CpfCnpjPrestador;
                infRps.Prestador.InscricaoMunicipal = rpsGenerico.Prestador.InscricaoMunicipalPrestador;

                infRps.Tomador = new tcDadosTomador();

                if (!String.IsNullOrEmpty(rpsGenerico.Tomador.RazaoSocialTomador))
                    infRps.Tomador.RazaoSocial = rpsGenerico.Tomador.RazaoSocialTomador;

                // Same rule as in the ABRASF mapper: identification when either the document or
                // the registration is present, and a document longer than 11 characters is treated
                // as a CNPJ.
                if (!(String.IsNullOrEmpty(rpsGenerico.Tomador.CpfCnpjTomador) && String.IsNullOrEmpty(rpsGenerico.Tomador.InscricaoMunicipalTomador)))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";
                    infRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!String.IsNullOrEmpty(rpsGenerico.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CNPJ/CPF tomador";
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = rpsGenerico.Tomador.CpfCnpjTomador;
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = infRps.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11 ? ItemChoiceTypeCpfCnpj.Cnpj : ItemChoiceTypeCpfCnpj.Cpf;
                    }

                    if (!String.IsNullOrEmpty(rpsGenerico.Tomador.InscricaoMunicipalTomador))
                        infRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rpsGenerico.Tomador.InscricaoMunicipalTomador;
                }

                if (!String.IsNullOrEmpty(rpsGenerico.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infRps.Tomador.Endereco = new tcEndereco();
                    infRps.Tomador.Endereco.Endereco = rpsGenerico.Tomador.EnderecoTomador;
                    infRps.Tomador.Endereco.Numero = rpsGenerico.Tomador.NumeroEnderecoTomador;

                    if (!String.IsNullOrEmpty(rpsGenerico.Tomador.ComplementoTomador))
                        infRps.Tomador.Endereco.Complemento = rpsGenerico.Tomador.ComplementoTomador;

                    if (!String.IsNullOrEmpty(rpsGenerico.Tomador.BairroTomador))
                        infRps.Tomador.Endereco.Bairro = rpsGenerico.Tomador.BairroTomador;

                    if (!String.IsNullOrEmpty(rpsGenerico.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rpsGenerico.Tomador.CodigoMunicipioTomador);
                        infRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infRps.Tomador.Endereco.Uf = rpsGenerico.Tomador.UfTomador;

                    if (!String.IsNullOrEmpty(rpsGenerico.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infRps.Tomador.Endereco.Cep = int.Parse(rpsGenerico.Tomador.CepTomador);
                        infRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                // The phone comes from TelefoneCompletoTomador; the contact block appears only if
                // it or the email is present.
                if (!String.IsNullOrEmpty(rpsGenerico.Tomador.EmailTomador) || !String.IsNullOrEmpty(rpsGenerico.Tomador.TelefoneCompletoTomador))
                {
                    infRps.Tomador.Contato = new tcContato();
                    //Contato...
                    if (!String.IsNullOrEmpty(rpsGenerico.Tomador.EmailTomador))
                        infRps.Tomador.Contato.Email = rpsGenerico.Tomador.EmailTomador;

                    if (!String.IsNullOrEmpty(rpsGenerico.Tomador.TelefoneCompletoTomador))
                        infRps.Tomador.Contato.Telefone = rpsGenerico.Tomador.TelefoneCompletoTomador;
                }

                //Intermediario
                if (rpsGenerico.Intermediario != null && (!(String.IsNullOrEmpty(rpsGenerico.Intermediario.RazaoSocial) &&
                      String.IsNullOrEmpty(rpsGenerico.Intermediario.Inscricao)) ||
                    !String.IsNullOrEmpty(rpsGenerico.Intermediario.CpfCnpj)))
                {
                    // Reached only when Intermediario is not null and has a name, registration or
                    // CPF/CNPJ; a missing Intermediario object simply skips the block.
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();

                    if (!String.IsNullOrEmpty(rpsGenerico.Intermediario.RazaoSocial))
                        infRps.IntermediarioServico.RazaoSocial = rpsGenerico.Intermediario.RazaoSocial;

                    if (!String.IsNullOrEmpty(rpsGenerico.Intermediario.Inscricao))
                        infRps.IntermediarioServico.InscricaoMunicipal = rpsGenerico.Intermediario.Inscricao;

                    if (!String.IsNullOrEmpty(rpsGenerico.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        infRps.IntermediarioServico.CpfCnpj.Item = rpsGenerico.Intermediario.CpfCnpj;
                        infRps.IntermediarioServico.CpfCnpj.ItemElementName = infRps.IntermediarioServico.CpfCnpj.Item.Length > 11 ? ItemChoiceTypeCpfCnpj.Cnpj : ItemChoiceTypeCpfCnpj.Cpf;
                    }
                }

                if (!String.IsNullOrEmpty(rpsGenerico.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infRps.ConstrucaoCivil = new tcDadosConstrucaoCivil();
                    infRps.ConstrucaoCivil.Art = rpsGenerico.CcArt;
                    infRps.ConstrucaoCivil.CodigoObra = rpsGenerico.CcCodigoObra;
                }
                rpss[contador] = rps;
                contador++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            EnviarLoteRpsEnvio enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();
            tcLoteRps loteRpsEnvio = new tcLoteRps();
            enviarLoteRpsEnvio.LoteRps = loteRpsEnvio;
            // Lot header fields come from the sender fields of the generic lot. A blank Id is
            // built the same way as in the ABRASF mapper.
            loteRpsEnvio.Cnpj = loteRps.CpfCnpjRemetente;
            loteRpsEnvio.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            loteRpsEnvio.NumeroLote = loteRps.Numero;

            if (!String.IsNullOrEmpty(loteRps.Id))
                loteRpsEnvio.Id = loteRps.Id;
            else
                loteRpsEnvio.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente +
                                  loteRps.Numero;

            // Count() here is the LINQ extension on the list; it gives the same number of RPS as
            // the array holds.
            loteRpsEnvio.QuantidadeRps = loteRps.ListaRps.Count();
            loteRpsEnvio.ListaRps = rpss;
            return enviarLoteRpsEnvio;
        }
        #endregion

    }
}
