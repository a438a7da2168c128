/*
 * Sends NFS-e requests to a municipal web service and returns the service's reply. Text input is
 * parsed by TabelaDados and mapped by InicializarAbrasf or InicializarGenerico into request
 * objects. Those objects are serialized to XML, signed by InternalRecepcionarLoteRps or
 * InternalGerarNfseV2, and posted through an Nfse client looked up by municipality code. Each web
 * call sits between EasySslValidator.OverrideValidation and RestoreValidation. Failures come back
 * as serialized RetNfseEasy documents with negative codes, and every catch path also stores them
 * in the thread-static retNfseEasy field.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using log4net;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.nsAbrasfV104;
using RenriDex.wsNotaCariocaV10;
using SharedUtils;

namespace RenriDex.AbrasfV104
{
    /// <summary>
    /// Each public operation writes its own NDC log context and returns the web service's raw reply
    /// string. When something fails before or during the call, it returns a RetNfseEasy message
    /// instead, so callers always get a string and never an exception from the web-service methods.
    /// The two Inicializar methods are the only private instance members;
    /// InternalRecepcionarLoteRps and InternalGerarNfseV2 are static, and static state is shared
    /// with them.
    /// </summary>
    internal class AbrasfV104 : Implementacao
    {
        /// <summary>
        /// Reads this municipality's Expect100Continue setting from the configuration and stores it
        /// in the static flag. All later calls pass that flag to
        /// EasySslValidator.OverrideValidation, so the constructor must run before any web
        /// operation. Because the flag is static, building an instance for another municipality
        /// overwrites the value every existing instance uses.
        /// </summary>
        public AbrasfV104(string codIbgeMunicipio)
        {
            using (ThreadContext.Stacks["NDC"].Push("AbrasfV104"))
            {
                // Forces en-US on the constructing thread so later decimal.Parse and
                // DateTime.Parse calls treat "." as the decimal separator. This only affects the
                // current thread; the Txt entry points set it again because they may run on a
                // different thread.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // bool.TryParse accepts only "true" or "false", ignoring case and surrounding
                // spaces. Any other text, including a null or missing attribute, returns false and
                // leaves the out field false.
                bool b = bool.TryParse(SharedUtils.MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, SharedUtils.MunicipioKeyValues.SetExpect100Continue), out SetExpect100Continue);

                // The failed-parse branch keeps the flag false and logs an error, so a bad or
                // missing config entry never stops construction. For example, "sim" or "1" both
                // end up here.
                if (!b)
                {
                    SetExpect100Continue = false;
                    Log.Error(string.Format(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso"));
                }
            }
        }

        /// <summary>
        /// Holds the last error message built on this thread. With [ThreadStatic] the null
        /// initializer runs only once, so every other thread starts with the default, which is also
        /// null. Catch blocks and the TabelaDados out parameters overwrite it before it is read, so
        /// its starting value does not matter to the code shown.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;

        /// <summary>
        /// Shared by every instance and thread, and rewritten by each constructor call. It is
        /// passed to EasySslValidator.OverrideValidation before every web request.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        #region Métodos Genericos

        /// <summary>
        /// Generic entry point for sending a lot. It takes text content, not XML, and forwards it
        /// unchanged to RecepcionarLoteRpsTxt, which does all parsing, validation and error
        /// wrapping.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                Log.Debug(string.Format("Entrando no método AbrasfV104.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return this.RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Checks the lot's status first, and fetches the full lot only when the numeric status is
        /// above 2. Otherwise it returns the status reply itself. That reply may be a service
        /// answer, a RetNfseEasy error document, or a reply whose status could not be read (-1). So
        /// callers must accept either reply shape from this one method.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                Log.Debug(string.Format("Entrando no método AbrasfV104.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                string returnXml = this.ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo,
                    certFileNameOrThumbPrint, senha);
                // The reply, which may be an error document from ConsultarSituacaoLoteRps, is
                // reduced to a single integer here. A status of -1 means no status line was found.
                int result = this.ProcessarConsultaSituacao(returnXml);

                // Worked example: a status line of "Situacao|x|4" gives 4, which is above 2, so a
                // second round trip to ConsultarLoteRps is made with the same credentials. A
                // status of 1, 2 or -1 returns returnXml unchanged.
                return result > 2 ?
                       this.ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo,
                                            certFileNameOrThumbPrint, senha) :
                    returnXml;
            }
        }

        /// <summary>
        /// Reads the status number from a status-query reply. It converts the XML to the
        /// pipe-separated text form and takes the third field of the first line that starts with
        /// "Situacao". It returns -1 when no such line exists. There is no try/catch here, so a
        /// malformed status line surfaces as an exception to ConsultarLoteGenerico's caller.
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            using (ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                // An empty municipality code is passed because it is used only in log text. If the
                // conversion fails, ConverterXml2Txt returns its error text instead of throwing.
                // Unless that text contains a line starting with "Situacao", the result then
                // becomes -1.
                var retorno = ConverterXml2Txt("", consulta);

                // Splitting on both the CR and LF characters, with empty entries dropped, handles
                // "\r\n" and "\n" endings alike, so no blank entries appear between lines.
                var s = retorno.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // String.StartsWith(string) here compares with the thread's current culture and is
                // case-sensitive, so a line beginning "situacao" is not matched.
                var sitNfse = s.FirstOrDefault(x => x.StartsWith("Situacao"));
                // A null means the converted text had no status line, for example an error message
                // or an unexpected reply. The raw reply is logged for diagnosis and -1 is
                // returned, which ConsultarLoteGenerico treats as "do not fetch the lot".
                if (sitNfse == null)
                {
                    Log.Debug(string.Format("Erro no ConsultarSituacaoLoteRps {0}", consulta));
                    return -1;
                }

                var sitNfses = sitNfse.Split("|".ToCharArray());

                // Worked example: "Situacao|abc|3" splits into ["Situacao", "abc", "3"], and index
                // 2 gives 3. A line with fewer than three fields throws IndexOutOfRangeException,
                // and a non-numeric third field throws FormatException. Neither is caught in this
                // method.
                return int.Parse(sitNfses[2]);
            }
        }

        /// <summary>
        /// Generic cancel entry point. It passes all arguments straight to CancelarNfse, which
        /// builds, signs and sends the request.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                Log.Debug(string.Format("Entrando no método AbrasfV104.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return this.CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        #endregion

        #region Chamada metodos principais acesso ao WS.

        /// <summary>
        /// Makes no web call and loads no certificate. It only formats a reply from its two
        /// arguments, so it is usable as a quick check that this implementation was selected for a
        /// municipality code.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                Log.Debug(string.Format("Entrando no método AbrasfV104.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                return string.Format("Método chamado AbrasfV104.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }
        /// <summary>
        /// Converts a service XML reply to the pipe-separated text form through
        /// ProtocoloAbrasfV104.GetProtocolo. On any exception it returns a text-form error
        /// (MsgErrToStringTxt) with code -1031. Unlike the other methods, which return the XML
        /// form, it keeps its output in the same text format callers already expect.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                Log.Debug(string.Format("Entrando no método AbrasfV104.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                try
                {
                    // Any exception thrown while parsing is caught just below, so callers such as
                    // ProcessarConsultaSituacao never see a parse failure from this call.
                    return ProtocoloAbrasfV104.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    Log.Error(
                        string.Format(
                            "[AbrasfV104] Erro em ws.InternalRecepcionarLoteRps().{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}Codigo Municipio: [{1}], {0}XML Recebido: {2}",
                            Environment.NewLine, codIbgeMunicipio, xml), ex);
                    // envia o erro na forma de mensagem Easynfse 
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", ex.Message);
                    // The error is also left in the thread-static field. A later catch on the same
                    // thread replaces it.
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }
        /// <summary>
        /// XML entry point for sending a lot. The caller supplies an already-built
        /// EnviarLoteRpsEnvio document. It is passed as-is to InternalRecepcionarLoteRps for
        /// signing and sending, without the text parsing done by RecepcionarLoteRpsTxt.
        /// </summary>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                Log.Debug(string.Format("Entrando no método AbrasfV104.RecepcionarLoteRps(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }
        /// <summary>
        /// Builds a lot from text and sends it. The content is parsed into a generic or Abrasf lot
        /// depending on its prefix, mapped to EnviarLoteRpsEnvio, serialized to XML, and then
        /// signed and sent by InternalRecepcionarLoteRps. Parse failures return TabelaDados' own
        /// RetNfseEasy. Any exception before the send becomes code -1037, with the failing step
        /// named in the message.
        /// </summary>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                // Set again here because InicializarAbrasf and InicializarGenerico parse decimals
                // and dates with the current culture. Under en-US, "1500.50" parses as 1500.50.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                Log.Debug(string.Format("Entrando no método AbrasfV104.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                Log.Debug("Entrando no método Webiss.Echo. Município: " + codIbgeMunicipio);
                Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");

                // Tracks how far processing got so the catch message names the step. The
                // Inicializar methods write it through an out parameter. Because out writes go
                // straight to this variable, the last step they set is still visible here even
                // when they throw.
                string etapaProcesso = "";
                try
                {

                    // These placeholders are replaced by the out arguments of GerarGenerico or
                    // GerarAbrasf. Only the one matching the chosen layout is used afterwards.
                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteRps = new Lote();

                    // A "GN" prefix selects the generic layout; any other content, including an
                    // empty string, is parsed as the Abrasf layout. A null conteudoLoteTxt throws
                    // here and is reported as -1037.
                    bool bGenerica = conteudoLoteTxt.StartsWith("GN");

                    etapaProcesso = "Iniciando validação de dados.";
                    #region Validando dados

                    if (bGenerica)
                    {
                        // On a false result, TabelaDados has filled retNfseEasy with the
                        // validation errors. That document is returned as XML, and no certificate
                        // is loaded and no web call is made.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }

                    }
                    else
                    {
                        // Same failure path as the generic layout: the validation message from
                        // GerarAbrasf is returned directly.
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }


                    #endregion



                    EnviarLoteRpsEnvio enviarLoteRpsEnvio = null;


                    // The branch chosen must match the one used during validation, because only
                    // that lot object was filled. Passing the other one would map an empty lot.
                    if (bGenerica)
                        enviarLoteRpsEnvio = InicializarGenerico(out etapaProcesso, loteRps);
                    else
                        enviarLoteRpsEnvio = InicializarAbrasf(out etapaProcesso, loteRpsAbrasf);


                    Log.Debug(( "Inicia serialização do lote."));
                    // The whole request object becomes one XML document, with the lot's RPS list
                    // inside it. Signing happens later, in InternalRecepcionarLoteRps, not here.
                    System.IO.MemoryStream loteRpsStream = SharedUtils.XmlUtils.SerializeToXmlStream(enviarLoteRpsEnvio);

                    loteRpsStream.Flush();
                    // Rewinding is needed because serialization leaves the position at the end.
                    // Without it, ReadToEnd would return an empty string and an empty document
                    // would be signed.
                    loteRpsStream.Position = 0;

                    System.IO.StreamReader stringLoteRps = new System.IO.StreamReader(loteRpsStream);

                    string sLoteRps = stringLoteRps.ReadToEnd();
                    // Closing the reader also closes the MemoryStream it wraps, so the extra Close
                    // on the next line has nothing left to release.
                    stringLoteRps.Close();
                    loteRpsStream.Close();

                    ProjetoBase.Log.Debug(( "Executando chamada do método para envio do lote."));
                    etapaProcesso = "Executando chamada do método para envio do lote.";

                    // Certificate loading, signing and the network call, along with their error
                    // codes (-1028, -1026, -1037), are handled inside this call. The catch below
                    // only sees failures from the parsing and mapping steps above.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, sLoteRps, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // Example message: if decimal.Parse fails on the rate field, it reads
                    // "(AbrasfV104) Erro em RecepcionarLoteRpsTxt: Aliquota. Erro: ...", because
                    // InicializarAbrasf set the step just before parsing.
                    string erro = "(AbrasfV104) Erro em RecepcionarLoteRpsTxt: " + etapaProcesso + ". Erro: " + ex.Message;
                    Log.Error(erro, ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }
        /// <summary>
        /// XML entry point for issuing a single NFS-e. The caller supplies a GerarNfseEnvio
        /// document, which InternalGerarNfseV2 signs at GerarNfseEnvio/Rps and sends.
        /// </summary>
        internal override string GerarNfseV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseV2"))
            {
                Log.Debug(string.Format("Entrando no método AbrasfV104.GerarNfseV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return InternalGerarNfseV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Issues one NFS-e from text. It uses the same parsing and mapping as
        /// RecepcionarLoteRpsTxt, then wraps only the first mapped RPS in a GerarNfseEnvio and
        /// sends it through InternalGerarNfseV2. Errors before the send become code -1053 with the
        /// recorded step.
        /// </summary>
        internal override string GerarNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseTxtV2"))
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                Log.Debug(string.Format("Entrando no método AbrasfV104.GerarNfseTxtV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                string etapaProcesso = string.Empty;
                try
                {
                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteRps = new Lote();

                    // Same layout switch as the lot path: a "GN" prefix means the generic layout,
                    // and anything else means Abrasf.
                    bool bGenerica = conteudoRpsTxt.StartsWith("GN");

                    etapaProcesso = "Iniciando validação de dados.";
                    #region Validando dados

                    if (bGenerica)
                    {
                        if (!TabelaDados.GerarGenerico(conteudoRpsTxt, out loteRps, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoRpsTxt, out loteRpsAbrasf, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    #endregion

                    EnviarLoteRpsEnvio enviarLoteRpsEnvio = null;

                    if (bGenerica)
                        enviarLoteRpsEnvio = InicializarGenerico(out etapaProcesso, loteRps);
                    else
                        enviarLoteRpsEnvio = InicializarAbrasf(out etapaProcesso, loteRpsAbrasf);

                    // Only the first RPS is sent; any further RPS in the text are mapped and then
                    // dropped. An empty list makes First() throw InvalidOperationException, which
                    // the catch reports as -1053.
                    var arquivoNfse = new GerarNfseEnvio
                    {
                        Rps = enviarLoteRpsEnvio.LoteRps.ListaRps.First()
                    };

                    Log.Debug("Inicia serialização do Rps.");

                    // The document root is GerarNfseEnvio rather than a lot. This is why
                    // InternalGerarNfseV2 signs the GerarNfseEnvio/Rps node instead of the lot
                    // root.
                    System.IO.MemoryStream nfseStream = SharedUtils.XmlUtils.SerializeToXmlStream(arquivoNfse);

                    nfseStream.Flush();
                    // Rewind before reading, for the same reason as the lot path: serialization
                    // leaves the stream at its end.
                    nfseStream.Position = 0;

                    System.IO.StreamReader strLoteRps = new System.IO.StreamReader(nfseStream);

                    string sLoteRps = strLoteRps.ReadToEnd();
                    strLoteRps.Close();
                    nfseStream.Close();

                    ProjetoBase.Log.Debug(("Executando chamada do método para envio do lote."));
                    etapaProcesso = "Executando chamada do método para envio do lote.";

                    // Certificate, signing and network errors are reported from inside
                    // InternalGerarNfseV2, also with code -1053 for generic failures.
                    return InternalGerarNfseV2(codIbgeMunicipio, sLoteRps, certFileNameOrThumbPrint, senha);

                }
                catch (Exception ex)
                {
                    // The message includes the step recorded in etapaProcesso. For example, a bad
                    // emission date is reported under "Inicia loop", because no later step had
                    // been set yet.
                    string erro = "(AbrasfV104) Erro em GerarNfseTxtV2: " + etapaProcesso + ". Erro: " + ex.Message;
                    Log.Error(erro, ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1053|" + @"Ocorreu um erro de processamento em: Gerar Nfse." + "|", erro);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }
        #region Metodos

        /// <summary>
        /// Asks the service for the processing status of a lot by protocol. The request carries
        /// provider CNPJ, municipal registration and protocol, and is sent unsigned; only the TLS
        /// client certificate identifies the sender. The raw reply is returned, or a RetNfseEasy
        /// error document. ProcessarConsultaSituacao parses this reply for ConsultarLoteGenerico.
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                Log.Debug(string.Format("Entrando no método AbrasfV104.ConsultarSituacaoLoteRps()." + " codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    // Paired with RestoreValidation in finally. A return from inside this try,
                    // including the certificate-error returns below, still runs that finally
                    // block.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);


                    #region Verificando os certificado digital

                    var situacaoCertificado = CertificadoUtils.SituacaoCertificado.CertificadoValido;

                    // The third argument is true whenever the X509KeyStorageFlags app setting is
                    // non-blank; its actual value is not passed here. certFileNameOrThumbPrint may
                    // be a PFX path, a thumbprint or Base64 content, according to the NuloInexiste
                    // message below.
                    X509Certificate2 X509Cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    // Only the three listed statuses return an error (-1058, -1059 and -1060). Any
                    // other non-valid status leaves the switch and continues with the returned
                    // certificate.
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.CertificadoValido)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CadeiaInvalida:
                                {

                                    // This case block declares a local that shares the field's
                                    // name, so the thread-static retNfseEasy field is not updated
                                    // on the certificate-error returns.
                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1058|" + @"Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1059|" + @"Certificado Vencido, atualize seu certificado antes de emitir NFS-e." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }

                            case CertificadoUtils.SituacaoCertificado.NuloInexiste:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1060|" + @"Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }
                        }
                    }

                    #endregion

                    #region Inicializar variável txt
                    // The request uses only provider identification plus protocol. cnpj and
                    // inscricaoEmissor are copied as given, without removing formatting.
                    ConsultarSituacaoLoteRpsEnvio enviConsultloteRpsEnvio = new ConsultarSituacaoLoteRpsEnvio();
                    enviConsultloteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    enviConsultloteRpsEnvio.Prestador.Cnpj = cnpj;
                    enviConsultloteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    enviConsultloteRpsEnvio.Protocolo = protocolo;
                    #endregion


                    ProjetoBase.Log.Debug(("Serializando o objeto para consulta"));
                    // The serialized string is sent as-is, without a signature, unlike the cancel
                    // and issue paths.
                    string cXml = SharedUtils.XmlUtils.Serialize(enviConsultloteRpsEnvio);

                    // The client is resolved from the municipality code, so the same code path
                    // serves any municipality mapped to this service.
                    Nfse WsNfse = WsHelper.GetWebService<Nfse>(codIbgeMunicipio);

                    // The certificate is attached for the TLS connection. If no certificate was
                    // loaded and the status still passed the switch, the later failure is caught
                    // below.
                    WsNfse.ClientCertificates.Add(X509Cert);

                    Log.Debug(("Iniciando chamada ao Web Service (AbrasfV104) ws.ConsultarSituacaoLoteRps()."));
                    // The reply string is returned unparsed. Interpreting it is left to callers
                    // such as ProcessarConsultaSituacao.
                    string result = WsNfse.ConsultarSituacaoLoteRps(cXml);

                    Log.Debug((string.Format("Retorno do ws.ConsultarSituacaoLoteRps(): {0}{1}", Environment.NewLine, result)));

                    return result;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    // The catch clauses run from most specific to most general. C# rejects a
                    // specific catch placed after catch (Exception), so new handlers must go above
                    // the last one. Cryptographic failures map to -1028, network failures to
                    // -1026, and anything else to this method's own code, -1032.
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsAbrasfV104) ws.ConsultarSituacaoLoteRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|" + @"Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();

                }
                catch (System.Net.WebException ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsAbrasfV104) ws.ConsultarSituacaoLoteRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|" + @"Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();

                }
                catch (Exception ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsAbrasfV104) ws.ConsultarSituacaoLoteRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|" + @"Ocorreu um erro de processamento em: Consultar Situação do Lote RPS." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs on every exit path: success, early return and each catch. This keeps
                    // the override from leaking into later calls on this thread.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Looks up an NFS-e by the RPS that produced it, identified by number, series and type,
        /// plus the provider. The type must convert to a signed byte (-128..127). Otherwise a
        /// plain-text message is returned instead of an XML error document. Network, cryptographic
        /// and other failures use codes -1026, -1028 and -1033.
        /// </summary>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                Log.Debug(string.Format("Entrando no método AbrasfV104.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    #region Verificando os certificado digital

                    var situacaoCertificado = CertificadoUtils.SituacaoCertificado.CertificadoValido;

                    X509Certificate2 X509Cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.CertificadoValido)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CadeiaInvalida:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1058|" + @"Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1059|" + @"Certificado Vencido, atualize seu certificado antes de emitir NFS-e." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }

                            case CertificadoUtils.SituacaoCertificado.NuloInexiste:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1060|" + @"Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }
                        }
                    }

                    #endregion

                    #region Inicializar variável txt
                    ConsultarNfseRpsEnvio consNfseRpsEnvio = new ConsultarNfseRpsEnvio();
                    consNfseRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consNfseRpsEnvio.Prestador.Cnpj = cnpj;
                    consNfseRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();
                    consNfseRpsEnvio.IdentificacaoRps.Numero = numRps;
                    consNfseRpsEnvio.IdentificacaoRps.Serie = serieRps;
                    // The inner try exists only so that a bad type produces its own message.
                    // Without it, the conversion error would fall to the outer catch and become
                    // the generic -1033 document.
                    try
                    {
                        // Convert.ToSByte parses the text. For example, "1" gives 1, "200" throws
                        // OverflowException, and "A" throws FormatException; both errors land in
                        // the catch below.
                        consNfseRpsEnvio.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This return is a bare sentence, not a serialized RetNfseEasy. Callers
                        // parsing XML must handle it separately, and the thread-static field keeps
                        // whatever it held before.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    #endregion


                    ProjetoBase.Log.Debug(("Serializando o objeto para consulta"));
                    string cXml = SharedUtils.XmlUtils.Serialize(consNfseRpsEnvio);

                    Nfse WsNfse = WsHelper.GetWebService<Nfse>(codIbgeMunicipio);

                    WsNfse.ClientCertificates.Add(X509Cert);

                    Log.Debug(("Iniciando chamada ao Web Service (AbrasfV104) ws.ConsultarNfsePorRps()."));
                    string result = WsNfse.ConsultarNfsePorRps(cXml);
                    
                    Log.Debug((string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, result)));

                    return result;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.ConsultarNfsePorRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|" + @"Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();

                }
                catch (System.Net.WebException ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.ConsultarNfsePorRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|" + @"Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();

                }
                catch (Exception ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.ConsultarNfsePorRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|" + @"Ocorreu um erro de processamento em: Consultar NFS-e por RPS." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }


        /// <summary>
        /// Fetches the full result of a processed lot by protocol. The request has the same shape
        /// as the status query: provider CNPJ, municipal registration and protocol, unsigned.
        /// ConsultarLoteGenerico calls this only when the status is above 2; direct callers get the
        /// reply whatever the lot's state.
        /// </summary>
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                Log.Debug(string.Format("Entrando no método AbrasfV104.ConsultarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    #region Verificando os certificado digital

                    var situacaoCertificado = CertificadoUtils.SituacaoCertificado.CertificadoValido;

                    X509Certificate2 X509Cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.CertificadoValido)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CadeiaInvalida:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1058|" + @"Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1059|" + @"Certificado Vencido, atualize seu certificado antes de emitir NFS-e." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }

                            case CertificadoUtils.SituacaoCertificado.NuloInexiste:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1060|" + @"Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }
                        }
                    }

                    #endregion

                    #region Inicializar variável txt
                    // The fields match ConsultarSituacaoLoteRps, but the request type differs, and
                    // that type decides which service operation's document is built.
                    var consultaLoteRps = new ConsultarLoteRpsEnvio();
                    consultaLoteRps.Prestador = new tcIdentificacaoPrestador();
                    consultaLoteRps.Prestador.Cnpj = cnpj;
                    consultaLoteRps.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultaLoteRps.Protocolo = protocolo;
                    #endregion


                    ProjetoBase.Log.Debug(("Serializando o objeto para consulta"));
                    string cXml = SharedUtils.XmlUtils.Serialize(consultaLoteRps);

                    Nfse WsNfse = WsHelper.GetWebService<Nfse>(codIbgeMunicipio);

                    WsNfse.ClientCertificates.Add(X509Cert);

                    Log.Debug(("Iniciando chamada ao Web Service (AbrasfV104) ws.ConsultarLoteRps()."));
                    // The raw reply is returned to the caller. ConsultarLoteGenerico passes it
                    // through unchanged.
                    string result = WsNfse.ConsultarLoteRps(cXml);

                    Log.Debug((string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, result)));

                    return result;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.ConsultarLoteRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|" + @"Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();

                }
                catch (System.Net.WebException ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.ConsultarLoteRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|" + @"Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();

                }
                catch (Exception ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.ConsultarLoteRps().", ex);

                    // -1034 identifies failures in this lot query, distinct from -1032 for the
                    // status query.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|" + @"Ocorreu um erro de processamento em: Consultar Lote por RPS." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Generic query entry point. It forwards every filter unchanged to ConsultarNfse, so the
        /// optional-filter rules there apply.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                Log.Debug(string.Format("Entrando no método AbrasfV104.'rNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return this.ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }
        }
        /// <summary>
        /// Queries issued NFS-e by provider plus optional filters: number, emission period, taker
        /// and intermediary. Each filter is added only when its input is non-empty. The request is
        /// logged in formatted form and sent unsigned. Errors map to -1028, -1026 or -1035.
        /// </summary>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfSe, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                Log.Debug(string.Format("Entrando no método AbrasfV104.ConsultarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {

                    EasySslValidator.OverrideValidation(SetExpect100Continue);


                    #region Verificando os certificado digital

                    var situacaoCertificado = CertificadoUtils.SituacaoCertificado.CertificadoValido;

                    X509Certificate2 X509Cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.CertificadoValido)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CadeiaInvalida:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1058|" + @"Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1059|" + @"Certificado Vencido, atualize seu certificado antes de emitir NFS-e." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }

                            case CertificadoUtils.SituacaoCertificado.NuloInexiste:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1060|" + @"Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }
                        }
                    }

                    #endregion

                    #region Inicializar objetos txt e prover valores
                    var consultaNFSe = new ConsultarNfseEnvio();
                    consultaNFSe.Prestador = new tcIdentificacaoPrestador
                    {
                        Cnpj = cnpjEmissor,
                        InscricaoMunicipal = inscricaoEmissor
                    };
                    // Leaving NumeroNfse unset when empty keeps that filter out of the request, so
                    // the query is not narrowed to an empty number.
                    if (!string.IsNullOrEmpty(numNfSe))
                        consultaNFSe.NumeroNfse = numNfSe;
                    // The period is added only when both ends are given; a single date alone is
                    // ignored. ConvertUtils.StringToDate does the parsing, and a failure there
                    // ends in the -1035 catch.
                    if (!string.IsNullOrEmpty(dataInicial) && !string.IsNullOrEmpty(dataFinal))
                    {
                        consultaNFSe.PeriodoEmissao = new ConsultarNfseEnvioPeriodoEmissao()
                        {
                            DataInicial = SharedUtils.ConvertUtils.StringToDate(dataInicial),
                            DataFinal = SharedUtils.ConvertUtils.StringToDate(dataFinal)
                        };
                    }
                    // The taker block is built only from a non-empty CNPJ/CPF. inscricaoTomador
                    // alone is ignored.
                    if (!String.IsNullOrEmpty(cnpjTomador))
                    {
                        consultaNFSe.Tomador = new tcIdentificacaoTomador();
                        consultaNFSe.Tomador.CpfCnpj = new tcCpfCnpj();
                        consultaNFSe.Tomador.CpfCnpj.Item = cnpjTomador;
                        // Punctuation is stripped only to measure the length; Item keeps the
                        // caller's formatting. For example, "12.345.678/0001-99" has 14 digits and
                        // is tagged Cnpj, while "123.456.789-09" has 11 and is tagged Cpf. Exactly
                        // 12 digits also counts as Cpf.
                        if (SharedUtils.FormatarUtils.RemoveFormat(cnpjTomador, ".-/").Length > 12)
                            consultaNFSe.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            consultaNFSe.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                        consultaNFSe.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }
                    // The intermediary block requires a non-empty CNPJ/CPF. The registration and
                    // company name are copied into it even when empty.
                    if (!String.IsNullOrEmpty(cnpjIntermediario))
                    {
                        consultaNFSe.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                        consultaNFSe.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        consultaNFSe.IntermediarioServico.CpfCnpj.Item = cnpjIntermediario;
                        // Same length rule as the taker: more than 12 digits after stripping ".",
                        // "-" and "/" means Cnpj, otherwise Cpf.
                        if (SharedUtils.FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/").Length > 12)
                            consultaNFSe.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            consultaNFSe.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                        consultaNFSe.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                        consultaNFSe.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
                    }
                    #endregion


                    ProjetoBase.Log.Debug(("Serializando o objeto para consulta"));
                    string cXml = SharedUtils.XmlUtils.Serialize(consultaNFSe);
                    // GetFormatXml only affects the log text; the string sent below is the
                    // unformatted cXml.
                    Log.Debug(string.Format("Documento XML do pedido de Consulta NFS-e sem Assinatura:{0}{1}", Environment.NewLine, SharedUtils.FormatarUtils.GetFormatXml(cXml)));

                    Nfse WsNfse = WsHelper.GetWebService<Nfse>(codIbgeMunicipio);

                    WsNfse.ClientCertificates.Add(X509Cert);

                    Log.Debug(("Iniciando chamada ao Web Service (AbrasfV104) ws.ConsultarNfse()."));
                    string result = WsNfse.ConsultarNfse(cXml);

                    Log.Debug((string.Format("Retorno do ws.ConsultarNfse(): {0}{1}", Environment.NewLine, result)));

                    return result;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.ConsultarNfse().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|" + @"Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();

                }
                catch (System.Net.WebException ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.ConsultarNfse().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|" + @"Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();

                }
                catch (Exception ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.ConsultarNfse().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035|" + @"Ocorreu um erro de processamento em: Consultar NFS-e." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        /// <summary>
        /// Cancels an NFS-e by number. It builds the request with an Id derived from CNPJ and
        /// number, strips the W3C namespace from the root, signs the Pedido node with the
        /// certificate and sends the signed XML. Errors map to -1028, -1026 or -1036, and
        /// certificate problems to -1058..-1060.
        /// </summary>
        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                Log.Debug(string.Format("Entrando no método AbrasfV104.CancelarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);


                    #region Verificando os certificado digital

                    var situacaoCertificado = CertificadoUtils.SituacaoCertificado.CertificadoValido;

                    X509Certificate2 X509Cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.CertificadoValido)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CadeiaInvalida:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1058|" + @"Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1059|" + @"Certificado Vencido, atualize seu certificado antes de emitir NFS-e." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }

                            case CertificadoUtils.SituacaoCertificado.NuloInexiste:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1060|" + @"Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }
                        }
                    }

                    #endregion

                    #region Inicializar variável txt
                    var enviCancelNfse = new CancelarNfseEnvio();
                    enviCancelNfse.Pedido = new tcPedidoCancelamento();
                    enviCancelNfse.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    enviCancelNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                    enviCancelNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = cnpj;
                    enviCancelNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    enviCancelNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The municipality code is trimmed and must be all digits. For example, " 1234
                    // " gives 1234, while a code with letters throws FormatException and ends in
                    // the -1036 catch.
                    enviCancelNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());
                    enviCancelNfse.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;
                    // The Id is the literal "Canc" followed by the CNPJ and number as given. For
                    // example, cnpj "111" and number "45" give "Canc11145". Formatting characters
                    // in the CNPJ are carried into the Id.
                    enviCancelNfse.Pedido.InfPedidoCancelamento.Id = string.Format("Canc{0}{1}", cnpj, numNFSe);
                    #endregion


                    ProjetoBase.Log.Debug(("Serializando o objeto para consulta"));
                    string cXml = SharedUtils.XmlUtils.Serialize(enviCancelNfse);
                    // The namespace is removed from the serialized text before signing. Removing
                    // it afterwards would change the signed content.
                    cXml = SharedUtils.XmlUtils.RemoverNamespaceW3C(cXml, "CancelarNfseEnvio");

                    ProjetoBase.Log.Debug(("Convertendo string para array de bytes"));
                    // The signer works on a stream, so the XML is turned into its UTF-8 bytes
                    // first.
                    var xmlStream = new System.IO.MemoryStream(SharedUtils.ConvertUtils.StringToUTF8ByteArray(cXml));


                    ProjetoBase.Log.Debug(("Assinando cancelamento de NFSe"));

                    // Only the CancelarNfseEnvio/Pedido node is signed. The returned stream
                    // replaces the unsigned one, and MsToString reads the signed version from it.
                    xmlStream = SharedUtils.AssinaDocs.AssinaLote(xmlStream, "CancelarNfseEnvio/Pedido", X509Cert);

                    string xmldata = SharedUtils.XmlUtils.MsToString(xmlStream);
                    Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, SharedUtils.FormatarUtils.GetFormatXml(xmldata)));

                    Nfse WsNfse = WsHelper.GetWebService<Nfse>(codIbgeMunicipio);

                    WsNfse.ClientCertificates.Add(X509Cert);

                    ProjetoBase.Log.Debug(("Iniciando chamada ao Web Service (AbrasfV104) ws.CancelarNfse()."));
                    // The signed XML, not cXml, is sent. Sending cXml would submit an unsigned
                    // cancellation.
                    string result = WsNfse.CancelarNfse(xmldata);

                    ProjetoBase.Log.Debug((string.Format("Retorno do ws.CancelarNfse(): {0}{1}", Environment.NewLine, result)));

                    return result;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.CancelarNfse().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|" + @"Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();

                }
                catch (System.Net.WebException ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.CancelarNfse().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|" + @"Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();

                }
                catch (Exception ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.CancelarNfse().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|" + @"Ocorreu um erro de processamento em: Cancelamento da NFS-e." + "|", msgEx);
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

        #region métodos auxiliares privados.
        /// <summary>
        /// Signs and sends a complete EnviarLoteRpsEnvio XML document. Both RecepcionarLoteRps and
        /// RecepcionarLoteRpsTxt end here. It loads and checks the certificate, signs the document
        /// at the EnviarLoteRpsEnvio root through AssinaLote, and posts it with RecepcionarLoteRps.
        /// It is static, so it reads only static state: SetExpect100Continue and the thread-static
        /// error field.
        /// </summary>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                Log.Debug(string.Format("Entrando no método AbrasfV104.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    // schema mapeado em SharedUtils.
                    string rootElementName = "EnviarLoteRpsEnvio";

                    Log.Debug(("XML recebido foi validado corretamente."));

                    #region Carregando o certificado digital

                    // Certificate loading happens inside the try, so loader exceptions are
                    // reported through the catch codes. Status problems return -1058..-1060 before
                    // any signing.
                    var situacaoCertificado = CertificadoUtils.SituacaoCertificado.CertificadoValido;

                    X509Certificate2 X509Cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.CertificadoValido)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CadeiaInvalida:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1058|" + @"Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1059|" + @"Certificado Vencido, atualize seu certificado antes de emitir NFS-e." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }

                            case CertificadoUtils.SituacaoCertificado.NuloInexiste:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1060|" + @"Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }
                        }
                    }

                    #endregion

                    Log.Debug(("Certificado carregado."));
                    // The XML string is encoded as UTF-8 bytes for the signer. The content must
                    // already be a complete EnviarLoteRpsEnvio document, because the signer is
                    // told that root name.
                    var xmlStream = new System.IO.MemoryStream(SharedUtils.ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    Log.Debug(("Assinatura dos Rps's terminados."));

                    // rootElementName, set at the top of the try, tells AssinaLote which element
                    // to sign. Changing the root of the serialized lot without changing it here
                    // would break signing.
                    System.IO.MemoryStream memAssinado = SharedUtils.AssinaDocs.AssinaLote(xmlStream, rootElementName, X509Cert);
                    string xmlbase = SharedUtils.XmlUtils.MsToString(memAssinado);

                    // The formatted copy goes only to the log. xmlbase, as returned by the signer,
                    // is what gets sent.
                    ProjetoBase.Log.Debug(("Assinatura do lote terminada. NFS-e assinada:" + Environment.NewLine + SharedUtils.FormatarUtils.GetFormatXml(xmlbase)));

                    Nfse WsNfse = WsHelper.GetWebService<Nfse>(codIbgeMunicipio);

                    WsNfse.ClientCertificates.Add(X509Cert);

                    Log.Debug(("Iniciando chamada ao Web Service (AbrasfV104) ws.RecepcionarLoteRps()."));
                    // The service reply is returned unchanged to RecepcionarLoteRps or
                    // RecepcionarLoteRpsTxt, and from there to the caller.
                    string result = WsNfse.RecepcionarLoteRps(xmlbase);

                    Log.Debug((string.Format("Retorno do ws.RecepcionarLoteRps(): {0}{1}", Environment.NewLine, result)));
                    return result;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.InternalRecepcionarLoteRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|" + @"Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();

                }
                catch (System.Net.WebException ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.InternalRecepcionarLoteRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|" + @"Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();

                }
                catch (Exception ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.InternalRecepcionarLoteRps().", ex);

                    // -1037 is the same code RecepcionarLoteRpsTxt uses for mapping failures, so
                    // it alone does not tell which stage failed; the logged exception does.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|" + @"Ocorreu um erro de processamento em: Recepcionar Lotes." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Signs and sends a GerarNfseEnvio document holding one RPS. GerarNfseV2 and
        /// GerarNfseTxtV2 both end here. It uses the same certificate checks and TLS override as
        /// the other calls, but signs through AssinaRps at GerarNfseEnvio/Rps instead of at a lot
        /// root.
        /// </summary>
        private static string InternalGerarNfseV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalGerarNfseV2"))
            {
                Log.Debug(string.Format("Entrando no método AbrasfV104.InternalGerarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    Log.Debug(("XML recebido foi validado corretamente."));

                    #region Carregando o certificado digital

                    var situacaoCertificado = CertificadoUtils.SituacaoCertificado.CertificadoValido;

                    X509Certificate2 X509Cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.CertificadoValido)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CadeiaInvalida:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1058|" + @"Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1059|" + @"Certificado Vencido, atualize seu certificado antes de emitir NFS-e." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }

                            case CertificadoUtils.SituacaoCertificado.NuloInexiste:
                                {

                                    RetNfseEasy retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1060|" + @"Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64." + "|");
                                    return retNfseEasy.SerializeToXml();
                                }
                        }
                    }

                    #endregion

                    Log.Debug(("Certificado carregado."));
                    // The input must already be a serialized GerarNfseEnvio. The path on the next
                    // line is looked up inside this document.
                    var xmlStream = new System.IO.MemoryStream(SharedUtils.ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    var tagRps = "GerarNfseEnvio/Rps";
                    // The signer's returned stream replaces the unsigned one, so MsToString below
                    // reads the signed document.
                    xmlStream = SharedUtils.AssinaDocs.AssinaRps(xmlStream, tagRps, X509Cert);
                    string xmlbase = SharedUtils.XmlUtils.MsToString(xmlStream);

                    ProjetoBase.Log.Debug(("Assinatura do rps terminada. NFS-e assinada:" + Environment.NewLine + SharedUtils.FormatarUtils.GetFormatXml(xmlbase)));

                    Nfse WsNfse = WsHelper.GetWebService<Nfse>(codIbgeMunicipio);

                    WsNfse.ClientCertificates.Add(X509Cert);

                    Log.Debug(("Iniciando chamada ao Web Service (AbrasfV104) ws.GerarNfse()."));
                    // The reply of the issue operation is returned unparsed.
                    string result = WsNfse.GerarNfse(xmlbase);

                    Log.Debug((string.Format("Retorno do ws.GerarNfseV2(): {0}{1}", Environment.NewLine, result)));
                    return result;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.InternalGerarNfseV2().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|" + @"Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();

                }
                catch (System.Net.WebException ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.InternalGerarNfseV2().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|" + @"Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();

                }
                catch (Exception ex)
                {
                    string msgEx = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (AbrasfV104) ws.InternalGerarNfseV2().", ex);

                    // -1053 is also the code GerarNfseTxtV2 uses for its own mapping failures.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1053|" + @"Ocorreu um erro de processamento em: Gerar Nfse." + "|", msgEx);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #region Tags Generica Abrasf

        /// <summary>
        /// Maps a parsed Abrasf-layout text lot onto the web service's request types: one tcRps per
        /// input RPS, in input order, inside a tcLoteRps. Optional fields are set, together with
        /// their Specified flags, only when their text is non-empty. Numbers and dates are parsed
        /// with the thread culture. posicaoCodigo is updated before each risky parse so the
        /// caller's catch can name the failing field.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            // The array is sized from the list count, and i fills it in order, so QuantidadeRps
            // and ListaRps.Length always agree. An empty list gives an empty lot.
            var listaRps = new tcRps[loteRpsAbrasf.ListaRps.Count];
            var i = 0;
            Log.Debug(string.Format("Dados do arquivo copiados para o objeto LoteRpsAbrasf."));



            // Set before the loop, so a failure in the identification, date or nature-of-operation
            // parsing below is reported as "Inicia loop".
            posicaoCodigo = "Inicia loop";
            foreach (RenriDex.Entidades.RpsAbrasf rps in loteRpsAbrasf.ListaRps)
            {
                Log.Debug(("Criando registro do RPS n. " + (i + 1) + "."));

                #region RPS dentro do Lote, um só para todos os casos (envio síncrnono não obriga lote)

                var tcRpsTemp = new tcRps();

                tcRpsTemp.InfRps = new tcInfRps();

                // sbyte.Parse requires a numeric type. For example, "1" works, while an empty type
                // throws and aborts the whole lot.
                tcRpsTemp.InfRps.IdentificacaoRps = new tcIdentificacaoRps { Numero = rps.Num, Serie = rps.Serie, Tipo = sbyte.Parse(rps.Tipo) };
                // When no Id is supplied, one is built by concatenation. For example, number "10",
                // series "A" and type "1" give "Rps10A1".
                if (!string.IsNullOrEmpty(rps.IdRps))
                    tcRpsTemp.InfRps.Id = rps.IdRps;
                else
                    tcRpsTemp.InfRps.Id = "Rps" + rps.Num + rps.Serie + rps.Tipo;
                // DateTime.Parse uses the thread culture, which the Txt entry points set to en-US,
                // so slash dates are read month first.
                tcRpsTemp.InfRps.DataEmissao = DateTime.Parse(rps.DataEmissao);
                // Parsing goes through Int32 and then SByte, so values outside -128..127 throw
                // OverflowException rather than wrapping.
                tcRpsTemp.InfRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacao));

                // Setting Specified to true is what makes the XML serializer write the element.
                // Without it, the converted value would be left out of the document.
                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    tcRpsTemp.InfRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    tcRpsTemp.InfRps.RegimeEspecialTributacaoSpecified = true;
                }

                

                string optanteSN = rps.OptanteSimplesNacional;
                // Only "S" or "1" map to 1. Anything else, including "s", "N", empty or null, maps
                // to 2.
                tcRpsTemp.InfRps.OptanteSimplesNacional = (sbyte)((optanteSN == "S" || optanteSN == "1") ? 1 : 2);

                string incentivador = rps.IncentivadorCultural;
                tcRpsTemp.InfRps.IncentivadorCultural = (sbyte)((incentivador == "S" || incentivador == "1") ? 1 : 2);

                // Status goes through ConvertUtils.GetSbyte rather than sbyte.Parse. Its handling
                // of empty input is defined there.
                tcRpsTemp.InfRps.Status = SharedUtils.ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RpsSubstituida";
                // The replaced-RPS block is created only when a replaced number is present. Series
                // and type are copied from their own fields even if empty.
                if (!string.IsNullOrEmpty(rps.NumSubst))
                {
                    tcRpsTemp.InfRps.RpsSubstituido = new tcIdentificacaoRps();
                    tcRpsTemp.InfRps.RpsSubstituido.Numero = rps.NumSubst;
                    tcRpsTemp.InfRps.RpsSubstituido.Serie = rps.SerieSubst;
                    tcRpsTemp.InfRps.RpsSubstituido.Tipo = SharedUtils.ConvertUtils.GetSbyte(rps.TipoSubst);
                }

                tcRpsTemp.InfRps.Servico = new tcDadosServico();
                tcRpsTemp.InfRps.Servico.Valores = new tcValores();


                posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified flag here. When the text is empty, the value is
                // simply not assigned and keeps whatever tcValores holds.
                if (!string.IsNullOrEmpty(rps.ValorServicos))
                    tcRpsTemp.InfRps.Servico.Valores.ValorServicos = decimal.Parse(rps.ValorServicos);

                // Each optional amount follows the same pattern: record the step, parse with the
                // thread culture, then set Specified. For example, "1,200.50" parses as 1200.50
                // under en-US.
                if (!string.IsNullOrEmpty(rps.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    tcRpsTemp.InfRps.Servico.Valores.ValorDeducoes = decimal.Parse(rps.ValorDeducoes);
                    tcRpsTemp.InfRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    tcRpsTemp.InfRps.Servico.Valores.ValorPis = decimal.Parse(rps.ValorPis);
                    tcRpsTemp.InfRps.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    tcRpsTemp.InfRps.Servico.Valores.ValorCofins = decimal.Parse(rps.ValorCofins);
                    tcRpsTemp.InfRps.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    tcRpsTemp.InfRps.Servico.Valores.ValorInss = decimal.Parse(rps.ValorInss);
                    tcRpsTemp.InfRps.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    tcRpsTemp.InfRps.Servico.Valores.ValorIr = decimal.Parse(rps.ValorIr);
                    tcRpsTemp.InfRps.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    tcRpsTemp.InfRps.Servico.Valores.ValorCsll = decimal.Parse(rps.ValorCsll);
                    tcRpsTemp.InfRps.Servico.Valores.ValorCsllSpecified = true;
                }

                string issRetido = rps.IssRetido;
                // Same rule as the Simples Nacional flag: "S" or "1" means 1, and every other
                // value means 2.
                tcRpsTemp.InfRps.Servico.Valores.IssRetido = (sbyte)((issRetido == "S" || issRetido == "1") ? 1 : 2);

                if (!string.IsNullOrEmpty(rps.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    tcRpsTemp.InfRps.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.OutrasRetencoes);
                    tcRpsTemp.InfRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    tcRpsTemp.InfRps.Servico.Valores.BaseCalculo = decimal.Parse(rps.BaseCalculo);
                    tcRpsTemp.InfRps.Servico.Valores.BaseCalculoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The text is a percentage, and the request carries a fraction. For example,
                    // "5" becomes 0.05 and "2.5" becomes 0.025.
                    tcRpsTemp.InfRps.Servico.Valores.Aliquota = decimal.Parse(rps.Aliquota) * 0.01M;
                    tcRpsTemp.InfRps.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    tcRpsTemp.InfRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rps.ValorLiquidoNfse);
                    tcRpsTemp.InfRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    tcRpsTemp.InfRps.Servico.Valores.ValorIssRetido = decimal.Parse(rps.ValorIssRetido);
                    tcRpsTemp.InfRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }


                if (!string.IsNullOrEmpty(rps.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    tcRpsTemp.InfRps.Servico.Valores.ValorIss = decimal.Parse(rps.ValorIss);
                    tcRpsTemp.InfRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    tcRpsTemp.InfRps.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.DescontoCondicionado);
                    tcRpsTemp.InfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    tcRpsTemp.InfRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.DescontoIncondicionado);
                    tcRpsTemp.InfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // ItemListaServico and Discriminacao are copied without checks, so empty input
                // reaches the XML as given.
                tcRpsTemp.InfRps.Servico.ItemListaServico = rps.ItemListaServico;

                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    tcRpsTemp.InfRps.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    tcRpsTemp.InfRps.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    tcRpsTemp.InfRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                tcRpsTemp.InfRps.Servico.Discriminacao = rps.Discriminacao;
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // This sets only the service municipality code, with no Specified flag. An
                    // empty value leaves it unassigned.
                    tcRpsTemp.InfRps.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }


                #region Prestador
                // Provider identity comes from each RPS line, separate from the lot header's
                // CpfCnpjPrestador assigned after the loop.
                tcRpsTemp.InfRps.Prestador = new tcIdentificacaoPrestador();
                tcRpsTemp.InfRps.Prestador.Cnpj = rps.CpfCnpjPrestador;
                tcRpsTemp.InfRps.Prestador.InscricaoMunicipal = rps.InscricaoPrestador;
                #endregion

                #region Tomador

                tcRpsTemp.InfRps.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(rps.RazaoSocialTomador))
                    tcRpsTemp.InfRps.Tomador.RazaoSocial = rps.RazaoSocialTomador;



                #region Identificação do Tomador

                // The identification block is created when either the CPF/CNPJ or the municipal
                // registration is present. Each part inside is filled only if its own value is
                // non-empty.
                if (!(string.IsNullOrEmpty(rps.CpfCnpjTomador)) || !string.IsNullOrEmpty(rps.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    tcRpsTemp.InfRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!String.IsNullOrEmpty(rps.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        tcRpsTemp.InfRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        tcRpsTemp.InfRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = rps.CpfCnpjTomador;
                        // The raw string length is compared, so punctuation counts. An unformatted
                        // 11-digit value is Cpf, while 14 digits, or a CPF with dots and hyphen
                        // (14 characters), becomes Cnpj.
                        tcRpsTemp.InfRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                            (tcRpsTemp.InfRps.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);

                    }

                    if (!string.IsNullOrEmpty(rps.InscricaoTomador))
                        tcRpsTemp.InfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.InscricaoTomador;

                }
                #endregion

                // The address block exists only when a street is given. Number and Uf are then
                // copied even if empty.
                if (!string.IsNullOrEmpty(rps.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    tcRpsTemp.InfRps.Tomador.Endereco = new tcEndereco();
                    tcRpsTemp.InfRps.Tomador.Endereco.Endereco = rps.EnderecoTomador;
                    // Once the block exists, the other address fields are filled only when
                    // present, except Numero and Uf.
                    tcRpsTemp.InfRps.Tomador.Endereco.Numero = rps.NumeroEnderecoTomador;

                    if (!string.IsNullOrEmpty(rps.ComplementoTomador))
                        tcRpsTemp.InfRps.Tomador.Endereco.Complemento = rps.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rps.BairroTomador))
                        tcRpsTemp.InfRps.Tomador.Endereco.Bairro = rps.BairroTomador;
                    if (!string.IsNullOrEmpty(rps.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        // The municipality code becomes an int, so any non-digit character throws.
                        // The step name makes the error message point at this field.
                        tcRpsTemp.InfRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.CodigoMunicipioTomador);
                        tcRpsTemp.InfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    tcRpsTemp.InfRps.Tomador.Endereco.Uf = rps.UfTomador;
                    if (!string.IsNullOrEmpty(rps.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        // int.Parse rejects a hyphen, so the postal code must be digits only. For
                        // example, "01310100" is accepted, and the leading zero is dropped in the
                        // int value (1310100).
                        tcRpsTemp.InfRps.Tomador.Endereco.Cep = int.Parse(rps.CepTomador);
                        tcRpsTemp.InfRps.Tomador.Endereco.CepSpecified = true;
                    }
                }
                // The contact block is created when email or phone is present, and each is copied
                // only if non-empty.
                if (!string.IsNullOrEmpty(rps.EmailTomador) || !string.IsNullOrEmpty(rps.TelefoneTomador))
                {
                    tcRpsTemp.InfRps.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rps.EmailTomador))
                        tcRpsTemp.InfRps.Tomador.Contato.Email = rps.EmailTomador;
                    if (!string.IsNullOrEmpty(rps.TelefoneTomador))
                        tcRpsTemp.InfRps.Tomador.Contato.Telefone = rps.TelefoneTomador;
                }
                #endregion

                #region Intermediario

                // The intermediary block is created when any of its three fields is set. The
                // CPF/CNPJ inside follows the same raw-length rule as the taker.
                if ((!String.IsNullOrEmpty(rps.RazaoSocialIntermediario))
                    || (!String.IsNullOrEmpty(rps.InscricaoIntermediario))
                    || (!String.IsNullOrEmpty(rps.CpfCnpjIntermediario)))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    tcRpsTemp.InfRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                    if (!String.IsNullOrEmpty(rps.RazaoSocialIntermediario))
                        tcRpsTemp.InfRps.IntermediarioServico.RazaoSocial = rps.RazaoSocialIntermediario;
                    if (!String.IsNullOrEmpty(rps.InscricaoIntermediario))
                        tcRpsTemp.InfRps.IntermediarioServico.InscricaoMunicipal = rps.InscricaoIntermediario;
                    if (!string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        tcRpsTemp.InfRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        tcRpsTemp.InfRps.IntermediarioServico.CpfCnpj.Item = rps.CpfCnpjIntermediario;
                        tcRpsTemp.InfRps.IntermediarioServico.CpfCnpj.ItemElementName =
                            (tcRpsTemp.InfRps.IntermediarioServico.CpfCnpj.Item.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
                    }

                }
                #endregion

                // Construction data is added only when a work code is present. The Art number is
                // copied with it, even if empty.
                if (!string.IsNullOrEmpty(rps.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    tcRpsTemp.InfRps.ConstrucaoCivil = new tcDadosConstrucaoCivil();
                    tcRpsTemp.InfRps.ConstrucaoCivil.Art = rps.CCArt;
                    tcRpsTemp.InfRps.ConstrucaoCivil.CodigoObra = rps.CCCodigoObra;
                }



                #endregion

                // i advances only after a complete RPS is stored, so a throw midway leaves the
                // rest of the array unfilled. The whole mapping is then abandoned by the caller.
                listaRps[i] = tcRpsTemp;

                i++;
            }

            Log.Debug(string.Format("Criando registro do lote (RPS's já criados)."));
            // This step label covers building the lot header. Nothing below it parses text, so
            // failures here are rare.
            posicaoCodigo = "Informações Prestador";
            var enviarLoteRpsenvio = new EnviarLoteRpsEnvio();

            #region Lote


            var tcLoteRpsTemp = new tcLoteRps();
            enviarLoteRpsenvio.LoteRps = tcLoteRpsTemp;
            tcLoteRpsTemp.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            tcLoteRpsTemp.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            tcLoteRpsTemp.NumeroLote = loteRpsAbrasf.NumLote;
            // A missing lot Id is built from the lot fields. For example, CNPJ "111", registration
            // "22" and lot "5" give "Lote111225".
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                tcLoteRpsTemp.Id = loteRpsAbrasf.IdLote;
            else
                tcLoteRpsTemp.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;
            // The count always matches the array length, because both come from ListaRps.Count.
            tcLoteRpsTemp.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            tcLoteRpsTemp.ListaRps = listaRps;

            #endregion


            return enviarLoteRpsenvio;
        }
        #endregion

        #region Tags Generica TecnoSpeed

        /// <summary>
        /// Same mapping as InicializarAbrasf, but it reads the generic layout. There, values are
        /// grouped in nested objects (Valores, Prestador, Tomador, Intermediario) and some fields
        /// have different names. The rules for optional fields, Specified flags, parsing and step
        /// labels are identical. If a nested object is null, the exception reaches the caller's
        /// catch with the last step recorded.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            // The array is filled in list order with index i, so the lot's RPS count equals the
            // input count.
            var listaRps = new tcRps[loteRps.ListaRps.Count];
            var i = 0;
            Log.Debug(string.Format("Dados do arquivo copiados para o Hashtable."));

            posicaoCodigo = "Inicia loop";
            foreach (RenriDex.Entidades.Generico.Rps rps in loteRps.ListaRps)
            {
                Log.Debug(("Criando registro do RPS n. " + (i + 1) + "."));

                #region RPS dentro do Lote, um só para todos os casos (envio síncrnono não obriga lote)

                var tcRpsTemp = new tcRps();

                tcRpsTemp.InfRps = new tcInfRps();

                // The Id fallback matches the Abrasf path. For example, number "7", series "B" and
                // type "2" give "Rps7B2".
                tcRpsTemp.InfRps.IdentificacaoRps = new tcIdentificacaoRps { Numero = rps.Numero, Serie = rps.Serie, Tipo = sbyte.Parse(rps.Tipo) };
                if (!string.IsNullOrEmpty(rps.Id))
                    tcRpsTemp.InfRps.Id = rps.Id;
                else
                    tcRpsTemp.InfRps.Id = "Rps" + rps.Numero + rps.Serie + rps.Tipo;
                tcRpsTemp.InfRps.DataEmissao = DateTime.Parse(rps.DataEmissao);
                // The nature of operation comes from NaturezaOperacaoExigibilidadeIss in this
                // layout. It is range-checked through Int32 and then SByte, as in the Abrasf path.
                tcRpsTemp.InfRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacaoExigibilidadeIss));

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    tcRpsTemp.InfRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    tcRpsTemp.InfRps.RegimeEspecialTributacaoSpecified = true;
                }



                string optanteSN = rps.OptanteSimplesNacional;
                tcRpsTemp.InfRps.OptanteSimplesNacional = (sbyte)((optanteSN == "S" || optanteSN == "1") ? 1 : 2);

                string incentivador = rps.IncentivadorCulturalFiscal;
                tcRpsTemp.InfRps.IncentivadorCultural = (sbyte)((incentivador == "S" || incentivador == "1") ? 1 : 2);

                tcRpsTemp.InfRps.Status = SharedUtils.ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    tcRpsTemp.InfRps.RpsSubstituido = new tcIdentificacaoRps();
                    tcRpsTemp.InfRps.RpsSubstituido.Numero = rps.NumSubstituido;
                    tcRpsTemp.InfRps.RpsSubstituido.Serie = rps.SerieSubstituido;
                    tcRpsTemp.InfRps.RpsSubstituido.Tipo = SharedUtils.ConvertUtils.GetSbyte(rps.TipoSubstituido);
                }

                tcRpsTemp.InfRps.Servico = new tcDadosServico();
                tcRpsTemp.InfRps.Servico.Valores = new tcValores();


                posicaoCodigo = "Valor Serviços";
                // Amounts are read from rps.Valores, so that object must exist even when every
                // amount is empty.
                if (!string.IsNullOrEmpty(rps.Valores.ValorServicos))
                    tcRpsTemp.InfRps.Servico.Valores.ValorServicos = decimal.Parse(rps.Valores.ValorServicos);

                if (!string.IsNullOrEmpty(rps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    tcRpsTemp.InfRps.Servico.Valores.ValorDeducoes = decimal.Parse(rps.Valores.ValorDeducoes);
                    tcRpsTemp.InfRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    tcRpsTemp.InfRps.Servico.Valores.ValorPis = decimal.Parse(rps.Valores.ValorPis);
                    tcRpsTemp.InfRps.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    tcRpsTemp.InfRps.Servico.Valores.ValorCofins = decimal.Parse(rps.Valores.ValorCofins);
                    tcRpsTemp.InfRps.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    tcRpsTemp.InfRps.Servico.Valores.ValorInss = decimal.Parse(rps.Valores.ValorInss);
                    tcRpsTemp.InfRps.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    tcRpsTemp.InfRps.Servico.Valores.ValorIr = decimal.Parse(rps.Valores.ValorIr);
                    tcRpsTemp.InfRps.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    tcRpsTemp.InfRps.Servico.Valores.ValorCsll = decimal.Parse(rps.Valores.ValorCsll);
                    tcRpsTemp.InfRps.Servico.Valores.ValorCsllSpecified = true;
                }

                string issRetido = rps.IssRetido;
                tcRpsTemp.InfRps.Servico.Valores.IssRetido = (sbyte)((issRetido == "S" || issRetido == "1") ? 1 : 2);

                if (!string.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    tcRpsTemp.InfRps.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.Valores.OutrasRetencoes);
                    tcRpsTemp.InfRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    tcRpsTemp.InfRps.Servico.Valores.BaseCalculo = decimal.Parse(rps.Valores.BaseCalculo);
                    tcRpsTemp.InfRps.Servico.Valores.BaseCalculoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The percentage-to-fraction conversion is the same as the Abrasf path. For
                    // example, "3" becomes 0.03.
                    tcRpsTemp.InfRps.Servico.Valores.Aliquota = decimal.Parse(rps.Valores.Aliquota) * 0.01M;
                    tcRpsTemp.InfRps.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    tcRpsTemp.InfRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rps.Valores.ValorLiquidoNfse);
                    tcRpsTemp.InfRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    tcRpsTemp.InfRps.Servico.Valores.ValorIssRetido = decimal.Parse(rps.Valores.ValorIssRetido);
                    tcRpsTemp.InfRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }


                if (!string.IsNullOrEmpty(rps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    tcRpsTemp.InfRps.Servico.Valores.ValorIss = decimal.Parse(rps.Valores.ValorIss);
                    tcRpsTemp.InfRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    tcRpsTemp.InfRps.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.Valores.DescontoCondicionado);
                    tcRpsTemp.InfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    tcRpsTemp.InfRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.Valores.DescontoIncondicionado);
                    tcRpsTemp.InfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                tcRpsTemp.InfRps.Servico.ItemListaServico = rps.ItemListaServico;

                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    tcRpsTemp.InfRps.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    tcRpsTemp.InfRps.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    tcRpsTemp.InfRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                tcRpsTemp.InfRps.Servico.Discriminacao = rps.Discriminacao;
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    tcRpsTemp.InfRps.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }



                #region Prestador

                tcRpsTemp.InfRps.Prestador = new tcIdentificacaoPrestador();
                // Provider data comes from rps.Prestador here, instead of flat fields on the RPS.
                tcRpsTemp.InfRps.Prestador.Cnpj = rps.Prestador.CpfCnpjPrestador;
                tcRpsTemp.InfRps.Prestador.InscricaoMunicipal = rps.Prestador.InscricaoMunicipalPrestador;

                #endregion

                #region Tomador
                tcRpsTemp.InfRps.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
                    tcRpsTemp.InfRps.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;

                #region Identificação do Tomador

                // Taker data is read from rps.Tomador, so a null Tomador throws before any of its
                // fields are checked.
                if (!(string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador)) || !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    tcRpsTemp.InfRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!String.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        tcRpsTemp.InfRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        tcRpsTemp.InfRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = rps.Tomador.CpfCnpjTomador;
                        // Raw length above 11 characters means Cnpj, exactly as in
                        // InicializarAbrasf. Formatting characters count toward the length.
                        tcRpsTemp.InfRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                            (tcRpsTemp.InfRps.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);

                    }

                    if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                        tcRpsTemp.InfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;

                }

                #endregion
                // The taker address is built only when a street is given. The postal code and
                // municipality code must be digits only for int.Parse.
                if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    tcRpsTemp.InfRps.Tomador.Endereco = new tcEndereco();
                    tcRpsTemp.InfRps.Tomador.Endereco.Endereco = rps.Tomador.EnderecoTomador;
                    tcRpsTemp.InfRps.Tomador.Endereco.Numero = rps.Tomador.NumeroEnderecoTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
                        tcRpsTemp.InfRps.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador))
                        tcRpsTemp.InfRps.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        tcRpsTemp.InfRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.Tomador.CodigoMunicipioTomador);
                        tcRpsTemp.InfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    tcRpsTemp.InfRps.Tomador.Endereco.Uf = rps.Tomador.UfTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        tcRpsTemp.InfRps.Tomador.Endereco.Cep = int.Parse(rps.Tomador.CepTomador);
                        tcRpsTemp.InfRps.Tomador.Endereco.CepSpecified = true;
                    }
                }
                if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) || !string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                {
                    tcRpsTemp.InfRps.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador))
                        tcRpsTemp.InfRps.Tomador.Contato.Email = rps.Tomador.EmailTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                        tcRpsTemp.InfRps.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                }
                #endregion

                #region Intermediario

                // rps.Intermediario is dereferenced even when no intermediary data exists, so this
                // layout expects the object to always be present.
                if ((!String.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
                    || (!String.IsNullOrEmpty(rps.Intermediario.Inscricao))
                    || (!String.IsNullOrEmpty(rps.Intermediario.CpfCnpj)))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    tcRpsTemp.InfRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                    if (!String.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
                        tcRpsTemp.InfRps.IntermediarioServico.RazaoSocial = rps.Intermediario.RazaoSocial;
                    if (!String.IsNullOrEmpty(rps.Intermediario.Inscricao))
                        tcRpsTemp.InfRps.IntermediarioServico.InscricaoMunicipal = rps.Intermediario.Inscricao;
                    if (!string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        tcRpsTemp.InfRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        tcRpsTemp.InfRps.IntermediarioServico.CpfCnpj.Item = rps.Intermediario.CpfCnpj;
                        tcRpsTemp.InfRps.IntermediarioServico.CpfCnpj.ItemElementName =
                            (tcRpsTemp.InfRps.IntermediarioServico.CpfCnpj.Item.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
                    }

                }

                #endregion

                // The construction block depends on CcCodigoObra alone. CcArt is copied alongside
                // it without its own check.
                if (!string.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    tcRpsTemp.InfRps.ConstrucaoCivil = new tcDadosConstrucaoCivil();
                    tcRpsTemp.InfRps.ConstrucaoCivil.Art = rps.CcArt;
                    tcRpsTemp.InfRps.ConstrucaoCivil.CodigoObra = rps.CcCodigoObra;
                }


                #endregion

                listaRps[i] = tcRpsTemp;

                i++;
            }

            Log.Debug(string.Format("Criando registro do lote (RPS's já criados)."));
            posicaoCodigo = "Informações Prestador";
            var enviarLoteRpsenvio = new EnviarLoteRpsEnvio();

            #region Lote


            var tcLoteRpsTemp = new tcLoteRps();
            enviarLoteRpsenvio.LoteRps = tcLoteRpsTemp;
            // The lot header uses the sender's CNPJ and registration from the generic lot, not the
            // provider fields on each RPS.
            tcLoteRpsTemp.Cnpj = loteRps.CpfCnpjRemetente;
            tcLoteRpsTemp.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            tcLoteRpsTemp.NumeroLote = loteRps.Numero;
            // The Id fallback concatenates the sender CNPJ, registration and lot number after
            // "Lote", the same pattern as the Abrasf path.
            if (!string.IsNullOrEmpty(loteRps.Id))
                tcLoteRpsTemp.Id = loteRps.Id;
            else
                tcLoteRpsTemp.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;
            // The count comes from the same list that sized the array, so the declared quantity
            // and the serialized list cannot differ.
            tcLoteRpsTemp.QuantidadeRps = loteRps.ListaRps.Count;
            tcLoteRpsTemp.ListaRps = listaRps;

            #endregion


            return enviarLoteRpsenvio;
        }
        #endregion
        #endregion
    }
}
