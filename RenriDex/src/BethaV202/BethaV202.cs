/*
 * Submits service-invoice (NFS-e) requests to a municipal SOAP service for schema "2.02" and
 * returns the service's reply or an error object as a string. Text input is parsed by TabelaDados
 * (through GerarLoteRps in the lot paths) into a generic Lote or a LoteRpsAbrasf, mapped by the
 * Inicializar methods into the generated request classes, and serialized and read back into an XML
 * string. The Internal methods then remove namespaces, load the certificate, sign the document,
 * attach the header and call NfseWSService. Each method that calls the service first sets
 * EasySslValidator with the static SetExpect100Continue flag, read from Municipio.config when the
 * class is constructed, and restores it in a finally block. Failures are mostly returned rather
 * than thrown: each thread reuses its own RetNfseEasy field to build the numbered error message
 * that is sent back.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using log4net;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.wsBethaV202;
using SharedUtils;
using System.Linq;
using CancelarNfse = RenriDex.wsBethaV202.CancelarNfse;
using GerarNfse = RenriDex.wsBethaV202.GerarNfse;
using NfseWSService = RenriDex.wsBethaV202.NfseWSService;
using RecepcionarLoteRps =RenriDex.wsBethaV202.RecepcionarLoteRps;


using RecepcionarLoteRpsSincrono = RenriDex.wsBethaV202.RecepcionarLoteRpsSincrono;


namespace RenriDex.BethaV202
{
    /// <summary>
    /// Implementacao provider for the 2.02 schema. Its entry points fall into three groups: the
    /// "Generico" wrappers that forward to the V2 methods, methods that take ready XML, and methods
    /// that take the text layout, convert it and then call the same private senders as the XML
    /// methods.
    /// </summary>
    internal class BethaV202 : Implementacao
    {
        /// <summary>
        /// Schema version written both into the message header built by GerarCabecalho (versao and
        /// versaoDados) and into the versao attribute of every lot built by the Inicializar
        /// methods, so changing it changes header and lot together.
        /// </summary>
        internal static string VersaoSchema => "2.02";

        /// <summary>
        /// Each thread has its own copy, so concurrent calls on different threads do not overwrite
        /// each other's error. It is the out target of the TabelaDados parsers and is reassigned in
        /// every catch block; within a call it is always assigned before it is read.
        /// </summary>
        [ThreadStatic]
        internal static FrameWork.RetNfseEasy RetNfseEasy = null;

        /// <summary>
        /// Static but not thread-static, so it is shared by all instances and threads, and the last
        /// constructor to run decides the value for every later call. It is passed to
        /// EasySslValidator.OverrideValidation before each web service request.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <summary>
        /// Reads the per-municipality Expect100Continue setting into the shared static flag and
        /// sets the calling thread's culture; nothing else is initialised per instance.
        /// </summary>
        public BethaV202(string codIbgeMunicipio)
        {
            using (ThreadContext.Stacks["NDC"].Push("BethaV202"))
            {
                // The decimal.Parse and DateTime.Parse calls in the Inicializar methods use the
                // current culture, so fixing it to en-US makes "1234.56" read as 1234.56 and dates
                // parse in US order. Only the thread that runs the constructor is changed; calls
                // made from another thread parse with that thread's culture.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                ProjetoBase.Log.Debug($"Entrando no contrutor da classe, codIbgeMunicípio:[{codIbgeMunicipio}].");

                // The out argument writes straight into the static field. bool.TryParse accepts
                // "true" or "false" in any letter case, with surrounding spaces; a missing value
                // or any other text makes it return false.
                var tryParse =
                    bool.TryParse(
                        SharedUtils.MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio,
                            SharedUtils.MunicipioKeyValues.Expect100Continue), out SetExpect100Continue);
                if (!tryParse)
                {
                    // TryParse already leaves the out value false on failure; this assignment
                    // states the default explicitly before the error is logged.
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }
        #region Generico - chama a operação no XX do web service 


        /// <summary>
        /// Text lots sent through the generic entry always take the synchronous path
        /// (RecepcionarLoteRpsSincrono), never the asynchronous one.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint,
                                                   string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método BethaV202.EnviarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Forwards unchanged to ConsultarLoteRpsV2, so the protocol returned by a lot submission
        /// is what the caller must pass here.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo,
                                                      string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método BethaV202.ConsultarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Forwards unchanged to CancelarNfseV2; codCancelamento may be empty, in which case no
        /// cancellation code element is sent.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse,
                                                     string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método BethaV202.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return CancelarNfseV2(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint,
                                      senha);
            }
        }

        /// <summary>
        /// Makes no network call; it only echoes the code and text back, which lets a caller check
        /// that this provider is the one resolved for a municipality.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug($"Entrando no método BethaV202.Echo(). codIbgeMunicípio:[{codIbgeMunicipio}].");

                return $"Método chamado BethaV202.Echo(). Código IBGE:[{codIbgeMunicipio}]. Texto ECHO[{texto}].";
            }
        }

        /// <summary>
        /// Conversion is done entirely by ProtocoloBethaV202.GetProtocolo. Any exception it raises,
        /// such as malformed XML or invalid characters, is logged together with the full input XML
        /// and turned into error -1031.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug($"Entrando no método BethaV202.ConverterXml2Txt(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                try
                {
                    return ProtocoloBethaV202.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error(
                        $"[BethaV202] Erro em ws.ConverterXml2Txt().{Environment.NewLine}--> " +
                        "Erro na analise do documento XML recebido. Verifique se o documento informado está correto. " +
                        $"{Environment.NewLine}" +
                        $"Codigo Municipio: [{codIbgeMunicipio}], {Environment.NewLine}" +
                        $"XML Recebido: {xml}", ex);
                    var mensagem = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    // Unlike the other handlers in this class, which return SerializeToXml, this
                    // one returns MsgErrToStringTxt, so the caller of a conversion to text also
                    // receives its error in text form.
                    RetNfseEasy =
                        new RenriDex.FrameWork.RetNfseEasy(
                            "MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|",
                            mensagem);
                    return RetNfseEasy.MsgErrToStringTxt();
                }
            }
        }
        #endregion Generico - chama a operação no XX do web service 

        /// <summary>
        /// Takes a complete EnviarLoteRpsSincronoEnvio document already in XML and goes straight to
        /// signing and sending; no text parsing happens here.
        /// </summary>
        internal override string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml,
                                                      string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método BethaV202.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio,
                                                    conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Asynchronous counterpart that does not override the base class. It pushes the same NDC
        /// label and debug message as the synchronous method, so log lines from the two paths carry
        /// the same context.
        /// </summary>
        internal string RecepcionarLoteRpsAssincronoV2(string codIbgeMunicipio, string conteudoLoteXml,
                                                               string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método BethaV202.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return InternalRecepcionarLoteRpsAssincronoV2(codIbgeMunicipio,
                                                    conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// The text is parsed into a lot object, mapped to EnviarLoteRpsSincronoEnvio, serialized
        /// to an XML string and handed to InternalRecepcionarLoteRpsV2. The posicao variable
        /// records the step reached so that an exception reports where it happened.
        /// </summary>
        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método BethaV202.RecepcionarLoteRpsTxtV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                string posicao = string.Empty;
                try
                {

                    // GerarLoteRps returns either a string, which is already a serialized
                    // validation error to pass back unchanged, or the parsed lot object, so the
                    // type test chooses between returning early and continuing.
                    var ret = GerarLoteRps(out posicao, conteudoLoteTxt);
                    if (ret is string)
                        return (string)ret;

                    // This is the same "GN" prefix test GerarLoteRps applies, which guarantees the
                    // casts below match: a Lote when the text starts with "GN", and a
                    // LoteRpsAbrasf otherwise. A null text makes GerarLoteRps throw before posicao
                    // is set, so the catch reports an empty position.
                    var genericLayout = (conteudoLoteTxt.StartsWith("GN"));

                    ProjetoBase.Log.Debug("Inicializando objeto (Sincrono)");
                    // posicao is passed as an out argument, which aliases the local, so each
                    // assignment made inside the Inicializar methods is visible here even when
                    // they throw. If "Valor PIS" fails to parse, for example, the catch message
                    // reads "Erro em RecepcionarLoteRpsTxtV2: [Valor PIS]. " followed by the
                    // exception details.
                    var cabecalho = genericLayout ? InicializarGenericoSincrono(out posicao, (Lote)ret) : InicializarAbrasfSincrono(out posicao, (LoteRpsAbrasf)ret);


                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    // SerializeToXmlStream produces a MemoryStream; GerarLoteRpsXml rewinds it,
                    // reads it into a string and closes it. The resulting XML still contains its
                    // declaration and namespaces, which the send step removes.
                    string conteudoLoteXml = GerarLoteRpsXml(SharedUtils.XmlUtils.SerializeToXmlStream(cabecalho));


                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    // Set only after mapping and serialization have succeeded.
                    // InternalRecepcionarLoteRpsV2 catches its own exceptions and returns them as
                    // error strings, so errors from the send usually come back through that
                    // method's -1015 message rather than through this catch.
                    posicao = "Executando chamada do método para envio do lote.";
                    return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);

                }
                catch (Exception ex)
                {
                    // The position text comes first, then the exception message and stack trace
                    // extracted by MessageUtils; the full exception is also logged separately.
                    var msg = $"Erro em RecepcionarLoteRpsTxtV2: [{posicao}]. ";
                    msg += SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (BethaV202) ws.RecepcionarLoteRpsTxtV2().", ex);

                    // Parsing and mapping failures in the lot methods use code -1037 and are
                    // returned as XML, not thrown.
                    RetNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msg);
                    return RetNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Same steps as RecepcionarLoteRpsTxtV2, except that the lot is mapped to
        /// EnviarLoteRpsEnvio and sent through RecepcionarLoteRps. A failure here produces the same
        /// -1037 code as the synchronous path, with only the method name in the message to tell
        /// them apart.
        /// </summary>
        internal string RecepcionarLoteRpsTxtAssincronoV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtAssincronoV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método BethaV202.RecepcionarLoteRpsTxtAssincronoV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                string posicao = string.Empty;
                try
                {

                    var ret = GerarLoteRps(out posicao, conteudoLoteTxt);
                    if (ret is string)
                        return (string)ret;

                    var genericLayout = (conteudoLoteTxt.StartsWith("GN"));

                    ProjetoBase.Log.Debug("Inicializando objeto (Assincrono)");
                    var cabecalho = genericLayout ? InicializarGenericoAssincrono(out posicao, (Lote)ret) : InicializarAbrasfAssincrono(out posicao, (LoteRpsAbrasf)ret);


                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    string conteudoLoteXml = GerarLoteRpsXml(SharedUtils.XmlUtils.SerializeToXmlStream(cabecalho));


                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    posicao = "Executando chamada do método para envio do lote.";
                    return InternalRecepcionarLoteRpsAssincronoV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);

                }
                catch (Exception ex)
                {
                    var msg = $"Erro em RecepcionarLoteRpsTxtAssincronoV2: [{posicao}]. ";
                    msg += SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (BethaV202) ws.RecepcionarLoteRpsTxtAssincronoV2().", ex);

                    RetNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msg);
                    return RetNfseEasy.SerializeToXml();
                }
            }
        }
        /// <summary>
        /// Takes a single-RPS GerarNfseEnvio document in XML; only the RPS is signed, not a lot.
        /// </summary>
        internal override string GerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método BethaV202.GerarNfseV2(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return InternalGerarNfseV2(codIbgeMunicipio,
                                           conteudoRpsXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Builds a whole synchronous lot from the text and then sends only its first RPS as a
        /// GerarNfseEnvio, so any further RPS records in the text are not sent. Errors from parsing
        /// or mapping are reported with code -1053.
        /// </summary>
        internal override string GerarNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt,
                                                               string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseTxtV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método BethaV202.GerarNfseV2Txt(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                var posicao = string.Empty;
                try
                {
                    // Both lot variables start with placeholder instances because only one branch
                    // assigns each through its out parameter. Without them, the later conditional
                    // would read a variable that is not definitely assigned, which the compiler
                    // rejects.
                    var loteAbrasf = new LoteRpsAbrasf();
                    var lote = new Lote();
                    var generic = conteudoRpsTxt.StartsWith("GN");

                    posicao = "Iniciando validação de dados.";
                    if (generic)
                    {
                        // The thread-static RetNfseEasy field is the out target, so a validation
                        // failure is serialized from the same object the parser filled in.
                        if (!TabelaDados.GerarGenerico(conteudoRpsTxt, out lote, out RetNfseEasy))
                        {
                            return RetNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoRpsTxt, out loteAbrasf, out RetNfseEasy))
                        {
                            return RetNfseEasy.SerializeToXml();
                        }
                    }

                    // The synchronous initializers are used here even though only the RPS array is
                    // kept; the lot header they build is discarded.
                    var cabecalho = generic ? InicializarGenericoSincrono(out posicao, lote) : InicializarAbrasfSincrono(out posicao, loteAbrasf);

                    // First() throws InvalidOperationException when the text yields no RPS; the
                    // catch turns that into error -1053.
                    GerarNfseEnvio gerarNfseEnvio = new GerarNfseEnvio { Rps = cabecalho.LoteRps.ListaRps.First() };

                    ProjetoBase.Log.Debug("Inicia serialização do Rps.");
                    // The same rewind, read and close sequence as GerarLoteRpsXml, done inline.
                    // Setting Position to 0 makes the read start at the beginning whatever
                    // position the serializer left in the stream.
                    var ms = SharedUtils.XmlUtils.SerializeToXmlStream(gerarNfseEnvio);

                    ms.Flush();
                    ms.Position = 0;

                    StreamReader stream = new StreamReader(ms);
                    string rpsXml = stream.ReadToEnd();
                    stream.Close();
                    ms.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do Rps.");
                    posicao = "Executando chamada do método para envio do Rps.";
                    return InternalGerarNfseV2(codIbgeMunicipio, rpsXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    var msg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    // The position text is appended after the stack trace here, the reverse of the
                    // order used by the lot methods.
                    msg = msg + ("Erro em GerarNfseTxtV2: " + posicao);
                    ProjetoBase.Log.Error("Erro em ws.GerarNfseTxtV2().", ex);
                    RetNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|", msg);
                    return RetNfseEasy.SerializeToXml();
                }
            }
        }
        /// <summary>
        /// Builds the cabecalho element with both version attributes set to VersaoSchema and
        /// returns it serialized. Every caller passes the result through RemoverTagXml before
        /// placing it in nfseCabecMsg.
        /// </summary>
        internal static string GerarCabecalho()
        {
            var cabcalho = new cabecalho { versao = VersaoSchema, versaoDados = VersaoSchema };
            return SharedUtils.XmlUtils.Serialize(cabcalho);
        }

        /// <summary>
        /// Builds a ConsultarLoteRpsEnvio request from the provider's CPF/CNPJ, municipal
        /// registration and protocol, then sends it unsigned with the header and returns the
        /// service's text unchanged. Only exceptions become error -1015.
        /// </summary>
        internal override string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                    string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método BethaV202.ConsultarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    // This changes SSL and Expect100Continue handling for the duration of the
                    // request; the finally block restores it on every exit, including the early
                    // certificate return.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    X509Certificate2 cert;
                    var retCert = GetCertificado(out cert, certFileNameOrThumbPrint, senha);
                    // GetCertificado returns null on success. A non-null value is already a
                    // serialized error, and returning it from inside the try still runs the
                    // finally block.
                    if (retCert != null)
                        return retCert;

                    // The CPF/CNPJ choice strips the characters ".-/" before measuring the length,
                    // while Item keeps the text as given. For example, "12.345.678/0001-90"
                    // becomes 14 digits, which is more than 11, so it is tagged Cnpj;
                    // "123.456.789-09" becomes 11 digits and is tagged Cpf.
                    var consultarLoteRps = new ConsultarLoteRpsEnvio
                                               {
                                                   Prestador = new tcIdentificacaoPrestador
                                                                   {
                                                                       CpfCnpj =
                                                                           new tcCpfCnpj
                                                                               {
                                                                                   Item = cnpj,
                                                                                   ItemElementName = (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11
                                                                                                          ? ItemChoiceType.
                                                                                                                Cnpj
                                                                                                          : ItemChoiceType
                                                                                                                .Cpf)
                                                                               },
                                                                       InscricaoMunicipal = inscricaoEmissor
                                                                   },
                                                   Protocolo = protocolo
                                               };

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var pedidoXml = SharedUtils.XmlUtils.Serialize(consultarLoteRps);
               
                    ProjetoBase.Log.Debug(
                        $"Objeto Consulta Serializado, XML:{Environment.NewLine}{pedidoXml.GetFormatXml()}");

                    // A new proxy is created per call for the municipality's URL, and the client
                    // certificate is attached for the TLS handshake. Nothing is cached between
                    // calls.
                    var ws = FrameWork.WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(cert);

                    // Header and body travel as strings inside the SOAP message, so their XML
                    // declarations are removed before they are embedded.
                    var cabec = RemoverTagXml(GerarCabecalho());
                    pedidoXml = RemoverTagXml(pedidoXml);

                    var ConsultarLoteRps = new ConsultarLoteRps
                                               {
                                                   nfseCabecMsg = cabec,
                                                   nfseDadosMsg = pedidoXml
                                               };

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (BethaV202) ws.ConsultarLoteRps().");
                    // The service's reply is logged and returned verbatim; a business rejection
                    // from the server comes back as its own XML, not as a RetNfseEasy error.
                    var retorno = ws.ConsultarLoteRps(ConsultarLoteRps);
                    ProjetoBase.Log.Debug(
                        $"Retorno do ws.ConsultarLoteRps(): {Environment.NewLine}{retorno.@return}");

                    return retorno.@return;
                }
                catch (Exception ex)
                {
                    var mensagem = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em ws.ConsultarLoteRps().", ex);
                    RetNfseEasy =
                        new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", mensagem);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Always returns error -1038 without contacting the service; all parameters are ignored.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor,
                                                      string numNfse, string dataInicial, string dataFinal, string cnpjTomador,
                                                      string inscricaoTomador, string cnpjIntermediario,
                                                      string inscricaoIntermediario, string razaoSocialIntermediario,
                                                      string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                RetNfseEasy =
                    new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|",
                            "Caso necessite, acione o suporte da Mivilia, Abrasf V2.XX não possui este método, somente ConsultarLoteRps ou ConsultarNfsePorRps");
                return RetNfseEasy.SerializeToXml();
            }
        }

        /// <summary>
        /// Looks up an NFS-e by RPS number, series and type for the given provider and sends the
        /// request unsigned, the same way ConsultarLoteRpsV2 does.
        /// </summary>
        internal override string ConsultarNfsePorRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps,
                                                      string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método BethaV202.ConsultarNfsePorRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    X509Certificate2 cert;
                    var retCert = GetCertificado(out cert, certFileNameOrThumbPrint, senha);
                    if (retCert != null)
                        return retCert;

                    var consultarNfseRps = new ConsultarNfseRpsEnvio
                                               {
                                                   Prestador =
                                                       new tcIdentificacaoPrestador
                                                           {
                                                               CpfCnpj =
                                                                   new tcCpfCnpj
                                                                       {
                                                                           Item = cnpj,
                                                                           ItemElementName = (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)
                                                                       },
                                                               InscricaoMunicipal = inscricaoEmissor
                                                           },
                                                   IdentificacaoRps = new tcIdentificacaoRps
                                                                          {
                                                                              Numero = numRps,
                                                                              Serie = serieRps
                                                                          }
                                               };
                    // Convert.ToSByte turns "1" into 1 and treats a null string as 0. Text that is
                    // not a number throws FormatException, and values outside -128 to 127, such as
                    // "200", throw OverflowException; both are caught.
                    try
                    {
                        consultarNfseRps.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This failure returns a plain message instead of a serialized
                        // RetNfseEasy. It returns from inside the outer try, so validation is
                        // still restored by the finally block.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var pedidoXml = SharedUtils.XmlUtils.Serialize(consultarNfseRps);

                    ProjetoBase.Log.Debug(
                        $"Objeto Consulta Serializado, XML:{Environment.NewLine}{pedidoXml.GetFormatXml()}");

                    var ws = FrameWork.WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(cert);

                    var cabec = RemoverTagXml(GerarCabecalho());
                    pedidoXml = RemoverTagXml(pedidoXml);

                    var ConsultarNfsePorRps = new ConsultarNfsePorRps
                                                  {
                                                      nfseCabecMsg = cabec,
                                                      nfseDadosMsg = pedidoXml
                                                  };

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (BethaV202) ws.ConsultarNfsePorRpsV2().");
                    var retorno = ws.ConsultarNfsePorRps(ConsultarNfsePorRps);
                    ProjetoBase.Log.Debug(
                        $"Retorno do ws.ConsultarNfsePorRps(): {Environment.NewLine}{retorno.@return}");

                    return retorno.@return;
                }
                catch (Exception ex)
                {
                    var mensagem = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em ws.ConsultarNfsePorRps().", ex);
                    RetNfseEasy =
                        new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", mensagem);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Steps run in this order: build the cancellation request, serialize it, remove the
        /// namespace, load the certificate, sign the Pedido element, and send it with the header.
        /// The service's reply is returned verbatim.
        /// </summary>
        internal override string CancelarNfseV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                string numNFSe, string codCancelamento,
                                                string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseV2 - ws.CancelarNfse()"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método BethaV202.CancelarNfseV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    // CodigoMunicipio is taken from the IBGE code passed in, trimmed and converted
                    // with Convert.ToInt32, so a non-numeric code throws FormatException and is
                    // returned as error -1015. The CPF/CNPJ tag follows the same rule as in the
                    // lookups: formatting is stripped before the length test.
                    var pedido = new CancelarNfseEnvio
                                     {
                                         Pedido = new tcPedidoCancelamento
                                                      {
                                                          InfPedidoCancelamento =
                                                              new tcInfPedidoCancelamento
                                                                  {
                                                                      IdentificacaoNfse =
                                                                          new tcIdentificacaoNfse()
                                                                              {
                                                                                  CpfCnpj =
                                                                                      new tcCpfCnpj
                                                                                          {
                                                                                              Item =
                                                                                                  cnpj,
                                                                                              ItemElementName =
                                                                                                  (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf),
                                                                                          },
                                                                                  InscricaoMunicipal = inscricaoEmissor,
                                                                                  Numero =
                                                                                      numNFSe,
                                                                                  CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim())
                                                                              }
                                                                  }
                                                      }
                                     };
                    // The cancellation code is optional. Setting the Specified flag is what makes
                    // XmlSerializer write CodigoCancelamento; leaving it false omits the element
                    // entirely.
                    if (!string.IsNullOrEmpty(codCancelamento))
                    {
                        pedido.Pedido.InfPedidoCancelamento.CodigoCancelamento =
                            ConvertUtils.GetUltimoSbyte(codCancelamento);
                        pedido.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;

                    }
                    // The Id is built from the CNPJ, the NFS-e number and the current time of day
                    // only. For example, cnpj "12345678000190", number "15" and 14:05:09.123 give
                    // "Canc_1234567800019015-14h05m9s123ms"; the single s format writes seconds
                    // without padding. The value contains no date.
                    var id = $"Canc_{cnpj}{numNFSe}{DateTime.Now:-HH'h'mm'm's's'fff'ms'}";

                    pedido.Pedido.InfPedidoCancelamento.Id = id;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var pedidoXml = SharedUtils.XmlUtils.Serialize(pedido);

                    // The namespace step runs on the serialized text before signing, so the
                    // signature is computed over the document in the form that is sent.
                    pedidoXml = SharedUtils.XmlUtils.RemoverNamespaceW3C(pedidoXml, "CancelarNfseEnvio");
                    ProjetoBase.Log.Debug($"Protocolo de Cancelamento: {Environment.NewLine}{pedidoXml}");

                    // Unlike the other senders, the certificate is loaded only after the request
                    // has been built and serialized; a certificate error still returns through the
                    // finally block.
                    X509Certificate2 cert;
                    var retCert = GetCertificado(out cert, certFileNameOrThumbPrint, senha);
                    if (retCert != null)
                        return retCert;

                    var stream =
                        new MemoryStream(SharedUtils.ConvertUtils.StringToUTF8ByteArray(pedidoXml));

                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                    // Only the Pedido element under CancelarNfseEnvio is signed. The signed stream
                    // is turned back into text before its declaration is removed, so the signature
                    // is produced before any further text change.
                    stream = SharedUtils.AssinaDocs.AssinaLote(stream, "CancelarNfseEnvio/Pedido", cert);
                    var docXmlCancelamentoNfseAssinado = SharedUtils.XmlUtils.MsToString(stream);
                    ProjetoBase.Log.Debug(
                        $"Documento XML do pedido de Cancelamento Assinado:{Environment.NewLine}{docXmlCancelamentoNfseAssinado.GetFormatXml()}");

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (BethaV202) ws.CancelarNfse().");

                    var ws = FrameWork.WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(cert);

                    var cabec = RemoverTagXml(GerarCabecalho());
                    docXmlCancelamentoNfseAssinado = RemoverTagXml(docXmlCancelamentoNfseAssinado);

                    var cancelarNfse = new CancelarNfse
                                          {
                                              nfseCabecMsg = cabec,
                                              nfseDadosMsg = docXmlCancelamentoNfseAssinado,
                                          };

                    var retorno = ws.CancelarNfse(cancelarNfse);
                    ProjetoBase.Log.Debug(
                        $"Retorno do CancelarNfse(): {Environment.NewLine}{retorno.@return}");
                    return retorno.@return;
                }
                catch (Exception ex)
                {
                    var mensagem = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em ws.CancelarNfseV2().", ex);
                    RetNfseEasy =
                       new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", mensagem);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        #region Metódos internos

        /// <summary>
        /// Sends a synchronous lot. It removes the namespace from EnviarLoteRpsSincronoEnvio, loads
        /// the certificate, signs each Rps inside ListaRps, then signs the lot, and calls
        /// RecepcionarLoteRpsSincrono. Every exception is returned as error -1015.
        /// </summary>
        private static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml,
                                                           string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2 - ws.RecepcionarLoteRpsSincrono"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método BethaV202.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    // The root name passed here must match the document root,
                    // EnviarLoteRpsSincronoEnvio; the asynchronous sender passes
                    // EnviarLoteRpsEnvio instead.
                    conteudoLoteXml = SharedUtils.XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, "EnviarLoteRpsSincronoEnvio");

                    X509Certificate2 cert;
                    var retCert = GetCertificado(out cert, certFileNameOrThumbPrint, senha);
                    if (retCert != null)
                        return retCert;

                    ProjetoBase.Log.Debug("Certificado carregado.");

                    var msXml =
                        new MemoryStream(SharedUtils.ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    // Element names used by AssinaListaRps: ListaRps is the container whose Rps
                    // children are signed one by one. The Rps name is the one the signing helper
                    // receives for locating each element's Id attribute.
                    var _tagAssinar = "ListaRps";
                    var _tagAtributoID = "Rps";

                    // The RPS signatures are added first and the lot is signed afterwards, so the
                    // lot signature is computed over a document that already contains them. Doing
                    // it the other way round would change content after the lot had been signed.
                    var msAssinado = SharedUtils.AssinaDocs.AssinaListaRps(msXml, _tagAssinar, _tagAtributoID, cert);
                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");


                    var xmlAssinado = SharedUtils.XmlUtils.MsToString(SharedUtils.AssinaDocs.AssinaLote(msAssinado, "EnviarLoteRpsSincronoEnvio", cert));
                    ProjetoBase.Log.Debug(
                        $"Assinatura do lote terminada. NFS-e assinada:{Environment.NewLine}{xmlAssinado.GetFormatXml()}");

                    // Uses the GetWebService helper, which also logs the service point properties
                    // for the URL, whereas the query, cancellation and GerarNfse methods create
                    // the proxy inline.
                    var ws = GetWebService(cert, codIbgeMunicipio);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (BethaV202) ws.RecepcionarLoteRpsSincrono");


                    var Sincrono = new RecepcionarLoteRpsSincrono
                                        {
                                            nfseCabecMsg = RemoverTagXml(GerarCabecalho()),
                                            nfseDadosMsg = RemoverTagXml(xmlAssinado)
                                        };


                    var retorno = ws.RecepcionarLoteRpsSincrono(Sincrono);

                    ProjetoBase.Log.Debug($"Retorno do RecepcionarLoteRpsSincrono: {Environment.NewLine}{retorno.@return}");

                    // The reply string is returned unchanged; on success it is whatever the
                    // synchronous reception service answered.
                    return retorno.@return;
                }
                catch (Exception ex)
                {
                    string mensagem = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em ws.RecepcionarLoteRpsSincrono", ex);
                    RetNfseEasy =
                        new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", mensagem);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Asynchronous counterpart of InternalRecepcionarLoteRpsV2. It uses the same two-stage
        /// signing, but the root is EnviarLoteRpsEnvio and the call is RecepcionarLoteRps. Its NDC
        /// label and debug text still name InternalRecepcionarLoteRpsV2.
        /// </summary>
        private static string InternalRecepcionarLoteRpsAssincronoV2(string codIbgeMunicipio, string conteudoLoteXml,
                                                   string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2 - ws.RecepcionarLoteRpsAssincrono"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método BethaV202.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    conteudoLoteXml = SharedUtils.XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, "EnviarLoteRpsEnvio");

                    X509Certificate2 cert;
                    var retCert = GetCertificado(out cert, certFileNameOrThumbPrint, senha);
                    if (retCert != null)
                        return retCert;

                    ProjetoBase.Log.Debug("Certificado carregado.");

                    var msXml =
                        new MemoryStream(SharedUtils.ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    var msAssinado = SharedUtils.AssinaDocs.AssinaListaRps(msXml, "ListaRps", "Rps", cert);
                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");


                    var xmlAssinado = SharedUtils.XmlUtils.MsToString(SharedUtils.AssinaDocs.AssinaLote(msAssinado, "EnviarLoteRpsEnvio", cert));
                    ProjetoBase.Log.Debug(
                        $"Assinatura do lote terminada. NFS-e assinada:{Environment.NewLine}{xmlAssinado.GetFormatXml()}");

                    var ws = GetWebService(cert, codIbgeMunicipio);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (BethaV202) ws.RecepcionarLoteRpsAssincrono");


                    var envioAssincrono = new RecepcionarLoteRps
                                        {
                                            nfseCabecMsg = RemoverTagXml(GerarCabecalho()),
                                            nfseDadosMsg = RemoverTagXml(xmlAssinado)
                                        };

                    var retorno = ws.RecepcionarLoteRps(envioAssincrono);

                    ProjetoBase.Log.Debug($"Retorno do RecepcionarLoteRpsAssincrono: {Environment.NewLine}{retorno.@return}");

                    return retorno.@return;
                }
                catch (Exception ex)
                {
                    string mensagem = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em ws.RecepcionarLoteRpsAssincrono", ex);
                    RetNfseEasy =
                        new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", mensagem);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Sends one RPS. The namespace is removed for GerarNfseEnvio, and only the Rps element
        /// under it is signed through AssinaRps; there is no lot-level signature in this path.
        /// </summary>
        private static string InternalGerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml,
                                                  string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalGerarNfseV2 - ws.GerarNfse"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método BethaV202.InternalGerarNfseV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    conteudoRpsXml = SharedUtils.XmlUtils.RemoverNamespaceW3C(conteudoRpsXml, "GerarNfseEnvio");

                    X509Certificate2 cert;
                    var retCert = GetCertificado(out cert, certFileNameOrThumbPrint, senha);
                    if (retCert != null)
                        return retCert;

                    var msXml =
                        new MemoryStream(SharedUtils.ConvertUtils.StringToUTF8ByteArray(conteudoRpsXml));

                    var msAssinado = SharedUtils.AssinaDocs.AssinaRps(msXml, "GerarNfseEnvio/Rps", cert);
                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    var xmlRpsAssinado = SharedUtils.XmlUtils.MsToString(msAssinado);
                    ProjetoBase.Log.Debug(
                        $"Assinatura do RPS terminada. XML assinado:{Environment.NewLine}{xmlRpsAssinado.GetFormatXml()}");

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (BethaV202) ws.GerarNfse().");
                    var ws = FrameWork.WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(cert);

                    var Nfse = new GerarNfse
                                   {
                                       nfseCabecMsg = RemoverTagXml(GerarCabecalho()),
                                       nfseDadosMsg = RemoverTagXml(xmlRpsAssinado)
                                   };

                    var retorno = ws.GerarNfse(Nfse);
                    ProjetoBase.Log.Debug(
                        $"Retorno do sr.GerarNfse(): {Environment.NewLine}{SharedUtils.XmlUtils.Serialize(retorno.@return)}");
                    // Unlike the other senders, the reply is passed through XmlUtils.Serialize
                    // rather than returned as is. Serialize is called separately for the log and
                    // for the return value.
                    return SharedUtils.XmlUtils.Serialize(retorno.@return);

                }
                catch (Exception ex)
                {
                    var mensagem = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (BethaV202) ws.GerarNfse().", ex);
                    RetNfseEasy =
                        new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", mensagem);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        #endregion Metódos internos

        #region Metodos de Geração de Objetos

        /// <summary>
        /// Builds the asynchronous lot root from an Abrasf lot. When IdLote is empty the Id is
        /// "Lote" + CPF/CNPJ + registration + lot number; for example "12345678000190", "1234" and
        /// "7" give "Lote1234567800019012347". QuantidadeRps is always the list count, so it
        /// matches the array built by InicializarAbrasf.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarAbrasfAssincrono(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            posicaoCodigo = "Informações Prestador";
            var cabecalho = new EnviarLoteRpsEnvio();

            var loteRps = new tcLoteRps();
            cabecalho.LoteRps = loteRps;

            loteRps.CpfCnpj = new tcCpfCnpj();
            posicaoCodigo = "Informações Prestador: [CPF ou CNPJ]";
            loteRps.CpfCnpj.Item = loteRpsAbrasf.CpfCnpjPrestador;
            // The length is measured on the value as given, without removing formatting, so this
            // path expects digits only. A formatted CPF such as "123.456.789-09" has 14 characters
            // and would be tagged Cnpj; a null value throws NullReferenceException.
            loteRps.CpfCnpj.ItemElementName = (loteRpsAbrasf.CpfCnpjPrestador.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;

            posicaoCodigo = "Informações Prestador: [Insc. Prestador]";
            loteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;

            posicaoCodigo = "Informações Prestador: [Num. Lote]";
            loteRps.NumeroLote = loteRpsAbrasf.NumLote;

            if (!String.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                loteRps.Id = loteRpsAbrasf.IdLote;
            else
                loteRps.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador +
                             loteRpsAbrasf.NumLote;

            loteRps.versao = VersaoSchema;

            loteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            // InicializarAbrasf overwrites posicaoCodigo from "Inicia loop" onward, so after a
            // failure inside it the caller sees the name of the RPS field being processed.
            loteRps.ListaRps = InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

            return cabecalho;
        }

        /// <summary>
        /// Identical to InicializarAbrasfAssincrono except for the root type,
        /// EnviarLoteRpsSincronoEnvio. A change to how the lot header is filled must be made in
        /// both methods.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarAbrasfSincrono(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            posicaoCodigo = "Informações Prestador";
            var cabecalho = new EnviarLoteRpsSincronoEnvio();

            var loteRps = new tcLoteRps();
            cabecalho.LoteRps = loteRps;

            loteRps.CpfCnpj = new tcCpfCnpj();
            posicaoCodigo = "Informações Prestador: [CPF ou CNPJ]";
            loteRps.CpfCnpj.Item = loteRpsAbrasf.CpfCnpjPrestador;
            loteRps.CpfCnpj.ItemElementName = (loteRpsAbrasf.CpfCnpjPrestador.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;

            posicaoCodigo = "Informações Prestador: [Insc. Prestador]";
            loteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;

            posicaoCodigo = "Informações Prestador: [Num. Lote]";
            loteRps.NumeroLote = loteRpsAbrasf.NumLote;

            if (!String.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                loteRps.Id = loteRpsAbrasf.IdLote;
            else
                loteRps.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador +
                             loteRpsAbrasf.NumLote;

            loteRps.versao = VersaoSchema;

            loteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            loteRps.ListaRps = InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

            return cabecalho;
        }

        /// <summary>
        /// Maps each RpsAbrasf to a tcDeclaracaoPrestacaoServico in list order. The array is sized
        /// from ListaRps.Count and filled through contRps, so an empty list yields an empty array.
        /// posicaoCodigo is set before each parse that can throw, so the first failing field names
        /// itself in the caller's error message.
        /// </summary>
        private tcDeclaracaoPrestacaoServico[] InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";
            var rpsCol = new tcDeclaracaoPrestacaoServico[loteRpsAbrasf.ListaRps.Count];

            int contRps = 0;
            foreach (RpsAbrasf rpsAbrasf in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug($"Criando registro do RPS n. {(contRps + 1)}.");


                var rpsEntrada = new tcDeclaracaoPrestacaoServico();
                var infDec = new tcInfDeclaracaoPrestacaoServico();
                var infRpsEntrada = new tcInfRps();

                rpsEntrada.InfDeclaracaoPrestacaoServico = infDec;
                infDec.Rps = infRpsEntrada;

                // RPS number and series are copied as text; Tipo goes through
                // ConvertUtils.GetSbyte.
                infRpsEntrada.IdentificacaoRps = new tcIdentificacaoRps { Numero = rpsAbrasf.Num, Serie = rpsAbrasf.Serie, Tipo = SharedUtils.ConvertUtils.GetSbyte(rpsAbrasf.Tipo) };

                // When IdRps is empty the Id joins "Rps", number, series and type; for example
                // "10", "A" and "1" give "Rps10A1". Two RPS with the same three values therefore
                // get the same Id.
                if (!String.IsNullOrEmpty(rpsAbrasf.IdRps))
                    infDec.Id = rpsAbrasf.IdRps;
                else
                    infDec.Id = "Rps" + rpsAbrasf.Num +
                                rpsAbrasf.Serie + rpsAbrasf.Tipo;

                posicaoCodigo = "Data de Emissão";
                // DateTime.Parse uses the thread's current culture and throws on empty or
                // malformed text. The required emission date therefore stops the whole lot with
                // position "Data de Emissão".
                infRpsEntrada.DataEmissao = DateTime.Parse(rpsAbrasf.DataEmissao);

                posicaoCodigo = "Status";
                infRpsEntrada.Status = SharedUtils.ConvertUtils.GetSbyte(rpsAbrasf.Status);

                posicaoCodigo = "RegimeEspecialTributacao";
                // An empty value or "0" leaves the Specified flag false, so XmlSerializer omits
                // RegimeEspecialTributacao. Any other value must convert to sbyte, or the
                // conversion throws.
                if (!string.IsNullOrEmpty(rpsAbrasf.RegimeEspecialTributacao) && rpsAbrasf.RegimeEspecialTributacao != "0")
                {
                    infDec.RegimeEspecialTributacao = Convert.ToSByte(rpsAbrasf.RegimeEspecialTributacao);
                    infDec.RegimeEspecialTributacaoSpecified = true;
                }

                var OptanteSN = rpsAbrasf.OptanteSimplesNacional;
                // Only an exact "S" or "1" maps to 1. Everything else, including "s", "N", "2",
                // empty or null, maps to 2. The same rule is applied to the cultural incentive
                // flag just below.
                infDec.OptanteSimplesNacional = (sbyte)((OptanteSN == "S" || OptanteSN == "1") ? 1 : 2);

                var incentivador = rpsAbrasf.IncentivadorCultural;
                infDec.IncentivoFiscal = (sbyte)((incentivador == "S" || incentivador == "1") ? 1 : 2);


                // Competencia is parsed only when non-blank; an empty value leaves the field at
                // its default.
                if (!string.IsNullOrWhiteSpace(rpsAbrasf.CompetenciaV2))
                    infDec.Competencia = DateTime.Parse(rpsAbrasf.CompetenciaV2);

                // Assigns Status again from the same source, so the result is the same value
                // already set above.
                infRpsEntrada.Status = SharedUtils.ConvertUtils.GetSbyte(rpsAbrasf.Status);

                posicaoCodigo = "RpsSubstituida";
                // The substituted RPS block is created only when its number is present; series and
                // type are then taken as given, even if empty.
                if (!string.IsNullOrEmpty(rpsAbrasf.NumSubst))
                {
                    infRpsEntrada.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rpsAbrasf.NumSubst,
                        Serie = rpsAbrasf.SerieSubst,
                        Tipo = SharedUtils.ConvertUtils.GetSbyte(rpsAbrasf.TipoSubst)
                    };
                }

                // Servico and Valores are always created, so the optional amounts below can be
                // assigned without null checks.
                infDec.Servico = new tcDadosServico()
                {
                    Valores = new tcValoresDeclaracaoServico()
                };



                posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified flag. When the text is empty the property keeps
                // its default, 0.
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorServicos))
                    infDec.Servico.Valores.ValorServicos = decimal.Parse(rpsAbrasf.ValorServicos);

                // Pattern repeated for each optional amount: parse only when the text is
                // non-empty, and set the matching Specified flag so the element is serialized.
                // Empty text omits the element. A malformed number throws FormatException, with
                // posicaoCodigo already naming the amount.
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infDec.Servico.Valores.ValorDeducoes = decimal.Parse(rpsAbrasf.ValorDeducoes);
                    infDec.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infDec.Servico.Valores.ValorPis = decimal.Parse(rpsAbrasf.ValorPis);
                    infDec.Servico.Valores.ValorPisSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infDec.Servico.Valores.ValorCofins = decimal.Parse(rpsAbrasf.ValorCofins);
                    infDec.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infDec.Servico.Valores.ValorInss = decimal.Parse(rpsAbrasf.ValorInss);
                    infDec.Servico.Valores.ValorInssSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infDec.Servico.Valores.ValorIr = decimal.Parse(rpsAbrasf.ValorIr);
                    infDec.Servico.Valores.ValorIrSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infDec.Servico.Valores.ValorCsll = decimal.Parse(rpsAbrasf.ValorCsll);
                    infDec.Servico.Valores.ValorCsllSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infDec.Servico.Valores.OutrasRetencoes = decimal.Parse(rpsAbrasf.OutrasRetencoes);
                    infDec.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    infDec.Servico.Valores.Aliquota = decimal.Parse(rpsAbrasf.Aliquota);
                    infDec.Servico.Valores.AliquotaSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infDec.Servico.Valores.ValorIss = decimal.Parse(rpsAbrasf.ValorIss);
                    infDec.Servico.Valores.ValorIssSpecified = true;
                }


                if (!String.IsNullOrEmpty(rpsAbrasf.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infDec.Servico.Valores.DescontoCondicionado = decimal.Parse(rpsAbrasf.DescontoCondicionado);
                    infDec.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infDec.Servico.Valores.DescontoIncondicionado = decimal.Parse(rpsAbrasf.DescontoIncondicionado);
                    infDec.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }




                posicaoCodigo = "Iss Retido";
                sbyte iss_retido;
                // IssRetido is mandatory. Empty or non-numeric text throws an exception that stops
                // the lot. The check enforces only a number in the sbyte range, -128 to 127, so a
                // value such as "3" passes.
                if (!sbyte.TryParse(rpsAbrasf.IssRetido, out iss_retido))
                {
                    ProjetoBase.Log.Error("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                    throw new Exception("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                }
                infDec.Servico.IssRetido = iss_retido;

                if (!String.IsNullOrEmpty(rpsAbrasf.ItemListaServico))
                    infDec.Servico.ItemListaServico = rpsAbrasf.ItemListaServico;

                // ResponsavelRetencao is emitted only when present, through its Specified flag,
                // after conversion by ConvertUtils.GetSbyte.
                if (!String.IsNullOrEmpty(rpsAbrasf.ResponsavelRetencaoV2))
                {
                    posicaoCodigo = "Responsável retenção";
                    infDec.Servico.ResponsavelRetencao =
                        SharedUtils.ConvertUtils.GetSbyte(rpsAbrasf.ResponsavelRetencaoV2);
                    infDec.Servico.ResponsavelRetencaoSpecified = true;
                }

                // Blank or whitespace CNAE is skipped. Otherwise Convert.ToInt32 must succeed, or
                // the lot fails with position "Código CNAE".
                if (!string.IsNullOrWhiteSpace(rpsAbrasf.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infDec.Servico.CodigoCnae = Convert.ToInt32(rpsAbrasf.CodigoCnae);
                    infDec.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoTributacaoMunicipio))
                {
                    infDec.Servico.CodigoTributacaoMunicipio = rpsAbrasf.CodigoTributacaoMunicipio;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.Discriminacao))
                    infDec.Servico.Discriminacao = rpsAbrasf.Discriminacao;

                // CodigoMunicipio has no Specified flag; when the text is blank it keeps its
                // default of 0.
                if (!string.IsNullOrWhiteSpace(rpsAbrasf.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infDec.Servico.CodigoMunicipio = Int32.Parse(rpsAbrasf.CodigoMunicipio);
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.CodigoPaisV2))
                    infDec.Servico.CodigoPais = rpsAbrasf.CodigoPaisV2;

                posicaoCodigo = "ExigibilidadeIss";
                // SByte.Parse runs without an emptiness check, so this field is required in
                // practice. Null throws ArgumentNullException, empty text throws FormatException,
                // and the position reported is "ExigibilidadeIss".
                infDec.Servico.ExigibilidadeISS = SByte.Parse(rpsAbrasf.ExigibilidadeISSV2);

                // MunicipioIncidencia is sent only when non-blank; the Specified flag is set with
                // it.
                if (!string.IsNullOrWhiteSpace(rpsAbrasf.MunicipioIncidenciaV2))
                {
                    posicaoCodigo = "Município Incidência";
                    infDec.Servico.MunicipioIncidencia =
                        Convert.ToInt32(rpsAbrasf.MunicipioIncidenciaV2);
                    infDec.Servico.MunicipioIncidenciaSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.NumeroProcessoV2))
                    infDec.Servico.NumeroProcesso = rpsAbrasf.NumeroProcessoV2;

                posicaoCodigo = "Dados do prestador";
                // The provider on each RPS is copied from the lot-level provider, not from the RPS
                // record. All RPS in a lot therefore carry the same CPF/CNPJ and registration as
                // the lot header.
                infDec.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRpsAbrasf.CpfCnpjPrestador,
                    }
                };

                infDec.Prestador.CpfCnpj.ItemElementName = (loteRpsAbrasf.CpfCnpjPrestador.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                infDec.Prestador.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;

                // A Tomador element is always created, even when the record has no customer data
                // at all.
                infDec.Tomador = new tcDadosTomador();

                if (!String.IsNullOrEmpty(rpsAbrasf.RazaoSocialTomador))
                    infDec.Tomador.RazaoSocial = rpsAbrasf.RazaoSocialTomador;

                // IdentificacaoTomador is created when either the CPF/CNPJ or the municipal
                // registration is present. Inside it, each field is set only if its own text is
                // non-empty.
                if (!String.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador) || !String.IsNullOrEmpty(rpsAbrasf.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infDec.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!String.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infDec.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rpsAbrasf.CpfCnpjTomador
                        };
                        // The same rule as for the provider: the raw length decides the tag, so
                        // more than 11 characters means Cnpj.
                        infDec.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (infDec.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }

                    if (!String.IsNullOrEmpty(rpsAbrasf.InscricaoTomador))
                        infDec.Tomador.IdentificacaoTomador.InscricaoMunicipal = rpsAbrasf.InscricaoTomador;

                }

                // The whole address block depends on EnderecoTomador. If the street is empty,
                // district, CEP, UF and city code are ignored even when they are filled in. Inside
                // the block, Uf is assigned unconditionally.
                if (!String.IsNullOrEmpty(rpsAbrasf.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infDec.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = rpsAbrasf.EnderecoTomador,
                        Numero = rpsAbrasf.NumeroEnderecoTomador
                    };

                    if (!String.IsNullOrEmpty(rpsAbrasf.ComplementoTomador))
                        infDec.Tomador.Endereco.Complemento = rpsAbrasf.ComplementoTomador;

                    if (!String.IsNullOrEmpty(rpsAbrasf.BairroTomador))
                        infDec.Tomador.Endereco.Bairro = rpsAbrasf.BairroTomador;

                    if (!String.IsNullOrEmpty(rpsAbrasf.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        // The customer's city code must be an integer. Its Specified flag is set
                        // only when the code is present.
                        infDec.Tomador.Endereco.CodigoMunicipio = Int32.Parse(rpsAbrasf.CodigoMunicipioTomador);
                        infDec.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infDec.Tomador.Endereco.Uf = rpsAbrasf.UfTomador;

                    if (!String.IsNullOrEmpty(rpsAbrasf.CodigoPaisTomadorV2))
                        infDec.Tomador.Endereco.CodigoPais = rpsAbrasf.CodigoPaisTomadorV2;


                    if (!String.IsNullOrEmpty(rpsAbrasf.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infDec.Tomador.Endereco.Cep = rpsAbrasf.CepTomador;
                    }
                }

                // Contato is created when either the e-mail or the phone is present; each of the
                // two is then set only if non-empty.
                if (!String.IsNullOrEmpty(rpsAbrasf.EmailTomador) || !String.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                {
                    infDec.Tomador.Contato = new tcContato();

                    if (!String.IsNullOrEmpty(rpsAbrasf.EmailTomador))
                        infDec.Tomador.Contato.Email = rpsAbrasf.EmailTomador;

                    if (!String.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                        infDec.Tomador.Contato.Telefone = rpsAbrasf.TelefoneTomador;
                }

                // Any one of name, registration or CPF/CNPJ creates the intermediary. Its
                // IdentificacaoIntermediario is then always created, even when only the name was
                // given.
                if (!String.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario) ||
                    !String.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario) ||
                (!String.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario)))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infDec.Intermediario = new tcDadosIntermediario();

                    if (!String.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario))
                        infDec.Intermediario.RazaoSocial = rpsAbrasf.RazaoSocialIntermediario;

                    infDec.Intermediario.IdentificacaoIntermediario =
                        new tcIdentificacaoIntermediario();

                    if (!String.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario))
                        infDec.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal =
                            rpsAbrasf.InscricaoIntermediario;
                        
                    if (!String.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";

                        infDec.Intermediario.IdentificacaoIntermediario.CpfCnpj =
                            new tcCpfCnpj
                            {
                                Item = rpsAbrasf.CpfCnpjIntermediario
                            };
                        infDec.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = (infDec.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item.Length) > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                }

                // Construction data is keyed on the work code; Art is copied alongside it whether
                // empty or not.
                if (!String.IsNullOrEmpty(rpsAbrasf.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infDec.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rpsAbrasf.CCArt,
                        CodigoObra = rpsAbrasf.CCCodigoObra
                    };
                }

                // The RPS is stored at the next free position. Because the array was sized from
                // the same list, every position is filled once the loop ends.
                rpsCol[contRps] = rpsEntrada;
                contRps++;
            }

            ProjetoBase.Log.Debug($"Criando registro do lote (RPS's já criados).");
            return rpsCol;
        }

        /// <summary>
        /// Same construction as InicializarAbrasfAssincrono, but the sender fields come from a
        /// generic Lote: CpfCnpjRemetente, InscriaoMunicipalRemetente, Numero and Id. The fallback
        /// Id is "Lote" + CPF/CNPJ + registration + number.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarGenericoAssincrono(out string posicaoCodigo, Lote loteRps)
        {
            posicaoCodigo = "Informações Prestador";
            var cabecalho = new EnviarLoteRpsEnvio();

            var loteRpsTmp = new tcLoteRps();
            cabecalho.LoteRps = loteRpsTmp;

            loteRpsTmp.CpfCnpj = new tcCpfCnpj();
            posicaoCodigo = "Informações Prestador: [CPF ou CNPJ]";
            loteRpsTmp.CpfCnpj.Item = loteRps.CpfCnpjRemetente;
            loteRpsTmp.CpfCnpj.ItemElementName = (loteRps.CpfCnpjRemetente.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;

            posicaoCodigo = "Informações Prestador: [Insc. Prestador]";
            loteRpsTmp.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;

            posicaoCodigo = "Informações Prestador: [Num. Lote]";
            loteRpsTmp.NumeroLote = loteRps.Numero;

            if (!String.IsNullOrEmpty(loteRps.Id))
                loteRpsTmp.Id = loteRps.Id;
            else
                loteRpsTmp.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente +
                             loteRps.Numero;

            loteRpsTmp.versao = VersaoSchema;

            loteRpsTmp.QuantidadeRps = loteRps.ListaRps.Count;
            loteRpsTmp.ListaRps = InicializarGenerico(out posicaoCodigo, loteRps);

            return cabecalho;
        }
        /// <summary>
        /// Synchronous twin of InicializarGenericoAssincrono; only the root type differs, so header
        /// changes must be made in both.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarGenericoSincrono(out string posicaoCodigo, Lote loteRps)
        {
            posicaoCodigo = "Informações Prestador";
            var cabecalho = new EnviarLoteRpsSincronoEnvio();

            var loteRpsTmp = new tcLoteRps();
            cabecalho.LoteRps = loteRpsTmp;

            loteRpsTmp.CpfCnpj = new tcCpfCnpj();
            posicaoCodigo = "Informações Prestador: [CPF ou CNPJ]";
            loteRpsTmp.CpfCnpj.Item = loteRps.CpfCnpjRemetente;
            loteRpsTmp.CpfCnpj.ItemElementName = (loteRps.CpfCnpjRemetente.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;

            posicaoCodigo = "Informações Prestador: [Insc. Prestador]";
            loteRpsTmp.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;

            posicaoCodigo = "Informações Prestador: [Num. Lote]";
            loteRpsTmp.NumeroLote = loteRps.Numero;

            if (!String.IsNullOrEmpty(loteRps.Id))
                loteRpsTmp.Id = loteRps.Id;
            else
                loteRpsTmp.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente +
                             loteRps.Numero;

            loteRpsTmp.versao = VersaoSchema;

            loteRpsTmp.QuantidadeRps = loteRps.ListaRps.Count;
            loteRpsTmp.ListaRps = InicializarGenerico(out posicaoCodigo, loteRps);

            return cabecalho;
        }

        /// <summary>
        /// Same mapping rules as InicializarAbrasf, but the amounts are read from rps.Valores, the
        /// customer from rps.Tomador and the intermediary from rps.Intermediario. These nested
        /// objects are dereferenced without null checks, so every Rps in the lot must carry all
        /// three.
        /// </summary>
        private tcDeclaracaoPrestacaoServico[] InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            var rpsCol = new tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];

            int contRps = 0;
            foreach (Rps rps in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug($"Criando registro do RPS n. {(contRps + 1)}.");
                var rpsEntrada = new tcDeclaracaoPrestacaoServico();
                var infDec = new tcInfDeclaracaoPrestacaoServico();
                var infRpsEntrada = new tcInfRps();

                rpsEntrada.InfDeclaracaoPrestacaoServico = infDec;
                infDec.Rps = infRpsEntrada;

                infRpsEntrada.IdentificacaoRps = new tcIdentificacaoRps { Numero = rps.Numero, Serie = rps.Serie, Tipo = SharedUtils.ConvertUtils.GetSbyte(rps.Tipo) };

                if (!String.IsNullOrEmpty(rps.Id))
                    infDec.Id = rps.Id;
                else
                    infDec.Id = "Rps" + rps.Numero +
                               rps.Serie + rps.Tipo;

                posicaoCodigo = "Data de Emissão";
                infRpsEntrada.DataEmissao = DateTime.Parse(rps.DataEmissao);

                posicaoCodigo = "Status";
                infRpsEntrada.Status = SharedUtils.ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao) && rps.RegimeEspecialTributacao != "0")
                {
                    infDec.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    infDec.RegimeEspecialTributacaoSpecified = true;
                }

                var OptanteSN = rps.OptanteSimplesNacional;
                infDec.OptanteSimplesNacional = (sbyte)((OptanteSN == "S" || OptanteSN == "1") ? 1 : 2);

                // In this layout the incentive flag comes from IncentivadorCulturalFiscal; the
                // same "S" or "1" to 1, otherwise 2, rule applies.
                var incentivador = rps.IncentivadorCulturalFiscal;
                infDec.IncentivoFiscal = (sbyte)((incentivador == "S" || incentivador == "1") ? 1 : 2);

                if (!string.IsNullOrWhiteSpace(rps.DataCompetencia))
                    infDec.Competencia = DateTime.Parse(rps.DataCompetencia);

                infRpsEntrada.Status = SharedUtils.ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    infRpsEntrada.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rps.NumSubstituido,
                        Serie = rps.SerieSubstituido,
                        Tipo = SharedUtils.ConvertUtils.GetSbyte(rps.TipoSubstituido)
                    };
                }

                infDec.Servico = new tcDadosServico()
                {
                    Valores = new tcValoresDeclaracaoServico()
                };



                posicaoCodigo = "Valor Serviços";
                // Amounts come from the nested Valores object. The same rule applies as in the
                // Abrasf mapping: parse when non-empty, set Specified, otherwise omit;
                // ValorServicos stays at 0 when empty.
                if (!String.IsNullOrEmpty(rps.Valores.ValorServicos))
                    infDec.Servico.Valores.ValorServicos = decimal.Parse(rps.Valores.ValorServicos);

                if (!String.IsNullOrEmpty(rps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infDec.Servico.Valores.ValorDeducoes = decimal.Parse(rps.Valores.ValorDeducoes);
                    infDec.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infDec.Servico.Valores.ValorPis = decimal.Parse(rps.Valores.ValorPis);
                    infDec.Servico.Valores.ValorPisSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infDec.Servico.Valores.ValorCofins = decimal.Parse(rps.Valores.ValorCofins);
                    infDec.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infDec.Servico.Valores.ValorInss = decimal.Parse(rps.Valores.ValorInss);
                    infDec.Servico.Valores.ValorInssSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infDec.Servico.Valores.ValorIr = decimal.Parse(rps.Valores.ValorIr);
                    infDec.Servico.Valores.ValorIrSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infDec.Servico.Valores.ValorCsll = decimal.Parse(rps.Valores.ValorCsll);
                    infDec.Servico.Valores.ValorCsllSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infDec.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.Valores.OutrasRetencoes);
                    infDec.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    infDec.Servico.Valores.Aliquota = decimal.Parse(rps.Valores.Aliquota);
                    infDec.Servico.Valores.AliquotaSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infDec.Servico.Valores.ValorIss = decimal.Parse(rps.Valores.ValorIss);
                    infDec.Servico.Valores.ValorIssSpecified = true;
                }


                if (!String.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infDec.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.Valores.DescontoCondicionado);
                    infDec.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infDec.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.Valores.DescontoIncondicionado);
                    infDec.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }




                posicaoCodigo = "Iss Retido";
                sbyte iss_retido;
                // Same mandatory IssRetido check as in the Abrasf mapping; any sbyte value is
                // accepted.
                if (!sbyte.TryParse(rps.IssRetido, out iss_retido))
                {
                    ProjetoBase.Log.Error("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                    throw new Exception("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                }
                infDec.Servico.IssRetido = iss_retido;

                if (!String.IsNullOrEmpty(rps.ItemListaServico))
                    infDec.Servico.ItemListaServico = rps.ItemListaServico;

                if (!String.IsNullOrEmpty(rps.ResponsavelRetencao))
                {
                    posicaoCodigo = "Responsável retenção";
                    infDec.Servico.ResponsavelRetencao =
                        SharedUtils.ConvertUtils.GetSbyte(rps.ResponsavelRetencao);
                    infDec.Servico.ResponsavelRetencaoSpecified = true;
                }

                if (!string.IsNullOrWhiteSpace(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infDec.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    infDec.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                {
                    infDec.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                }

                if (!String.IsNullOrEmpty(rps.Discriminacao))
                    infDec.Servico.Discriminacao = rps.Discriminacao;

                if (!string.IsNullOrWhiteSpace(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infDec.Servico.CodigoMunicipio = Int32.Parse(rps.CodigoMunicipio);
                }

                if (!String.IsNullOrEmpty(rps.CodigoPais))
                    infDec.Servico.CodigoPais = rps.CodigoPais;

                posicaoCodigo = "ExigibilidadeIss";
                // The generic layout feeds ExigibilidadeISS from NaturezaOperacaoExigibilidadeIss.
                // As in the Abrasf mapping, it is parsed unconditionally and is required.
                infDec.Servico.ExigibilidadeISS = SByte.Parse(rps.NaturezaOperacaoExigibilidadeIss);

                if (!string.IsNullOrWhiteSpace(rps.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência";
                    infDec.Servico.MunicipioIncidencia = Convert.ToInt32(rps.MunicipioIncidencia);
                    infDec.Servico.MunicipioIncidenciaSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.NumeroProcesso))
                    infDec.Servico.NumeroProcesso = rps.NumeroProcesso;


                posicaoCodigo = "Dados do prestador";
                // As in the Abrasf mapping, the provider of each RPS is the lot's sender, not a
                // field of the RPS.
                infDec.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRps.CpfCnpjRemetente,
                    }
                };
                infDec.Prestador.CpfCnpj.ItemElementName = (loteRps.CpfCnpjRemetente.Length) > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                infDec.Prestador.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;

                infDec.Tomador = new tcDadosTomador();

                if (!String.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
                    infDec.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;

                // The customer fields come from rps.Tomador; the phone used is
                // TelefoneCompletoTomador.
                if (!String.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) || !String.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infDec.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!String.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infDec.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.Tomador.CpfCnpjTomador,
                        };

                        infDec.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (infDec.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }

                    if (!String.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                        infDec.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
                }

                if (!String.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infDec.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = rps.Tomador.EnderecoTomador,
                        Numero = rps.Tomador.NumeroEnderecoTomador
                    };

                    if (!String.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
                        infDec.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;

                    if (!String.IsNullOrEmpty(rps.Tomador.BairroTomador))
                        infDec.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;

                    if (!String.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infDec.Tomador.Endereco.CodigoMunicipio = Int32.Parse(rps.Tomador.CodigoMunicipioTomador);
                        infDec.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infDec.Tomador.Endereco.Uf = rps.Tomador.UfTomador;

                    if (!String.IsNullOrEmpty(rps.Tomador.CodigoPaisTomador))
                        infDec.Tomador.Endereco.CodigoPais = rps.Tomador.CodigoPaisTomador;

                    if (!String.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infDec.Tomador.Endereco.Cep = rps.Tomador.CepTomador;
                    }
                }

                if (!String.IsNullOrEmpty(rps.Tomador.EmailTomador) || !String.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                {
                    infDec.Tomador.Contato = new tcContato();

                    if (!String.IsNullOrEmpty(rps.Tomador.EmailTomador))
                        infDec.Tomador.Contato.Email = rps.Tomador.EmailTomador;

                    if (!String.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                        infDec.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                }

                // The intermediary is read from rps.Intermediario using its RazaoSocial, Inscricao
                // and CpfCnpj fields. If any of them is present an element is created, with the
                // same rules as the Abrasf mapping.
                if (!String.IsNullOrEmpty(rps.Intermediario.RazaoSocial) ||
                    !String.IsNullOrEmpty(rps.Intermediario.Inscricao) ||
                (!String.IsNullOrEmpty(rps.Intermediario.CpfCnpj)))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infDec.Intermediario = new tcDadosIntermediario();

                    if (!String.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
                        infDec.Intermediario.RazaoSocial = rps.Intermediario.RazaoSocial;

                    infDec.Intermediario.IdentificacaoIntermediario =
                        new tcIdentificacaoIntermediario();

                    if (!String.IsNullOrEmpty(rps.Intermediario.Inscricao))
                        infDec.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal =
                            rps.Intermediario.Inscricao;

                    if (!String.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infDec.Intermediario.IdentificacaoIntermediario.CpfCnpj =
                           new tcCpfCnpj
                           {
                               Item = rps.Intermediario.CpfCnpj
                       };

                        infDec.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = (infDec.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item.Length) > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                }

                if (!String.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infDec.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rps.CcArt,
                        CodigoObra = rps.CcCodigoObra
                    };
                }
                rpsCol[contRps] = rpsEntrada;
                contRps++;
            }
            ProjetoBase.Log.Debug($"Criando registro do lote (RPS's já criados).");
            return rpsCol;
        }
        #endregion Metodos de Geração de Objetos

        #region Métodos privados

        /// <summary>
        /// Returns either a string or a lot object, so the caller must test the type. A string is a
        /// serialized RetNfseEasy error from TabelaDados validation. Otherwise the result is a Lote
        /// for text starting with "GN" and a LoteRpsAbrasf for anything else.
        /// </summary>
        private object GerarLoteRps(out string posicaoCodigo, string conteudoLoteTxt)
        {
            var genericLayout = (conteudoLoteTxt.StartsWith("GN"));



            posicaoCodigo = "Iniciando validação de dados.";
            if (genericLayout)
            {
                Lote lote;
                // The parser writes its error object into the thread-static RetNfseEasy field,
                // which is serialized and returned when parsing fails.
                if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out lote, out RetNfseEasy))
                {
                    return RetNfseEasy.SerializeToXml();
                }
                return lote;
            }
            LoteRpsAbrasf loteAbrasf;
            if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteAbrasf, out RetNfseEasy))
            {
                return RetNfseEasy.SerializeToXml();
            }
            return loteAbrasf;

        }

        /// <summary>
        /// Rewinds the serializer's stream, reads all of it as text and closes it. Closing the
        /// reader also closes the MemoryStream, so the caller must not use the stream afterwards.
        /// </summary>
        private string GerarLoteRpsXml(MemoryStream ms)
        {
            ms.Flush();
            ms.Position = 0;

            StreamReader stream = new StreamReader(ms);
            string loteXml = stream.ReadToEnd();
            stream.Close();
            ms.Close();
            return loteXml;
        }
        #endregion Métodos privados

        /// <summary>
        /// Returns null and sets cert when the certificate is usable. For a missing chain, an
        /// expired certificate or a missing certificate it returns serialized errors -1058, -1059
        /// and -1060. Any situacao not listed in the switch also returns null. The third argument
        /// is true whenever the X509KeyStorageFlags application setting is non-blank.
        /// </summary>
        private static string GetCertificado(out X509Certificate2 cert, string certFileNameOrThumbPrint, string senha)
        {
            SharedUtils.CertificadoUtils.SituacaoCertificado situacao;
            cert = SharedUtils.CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacao);
            switch (situacao)
            {
                case SharedUtils.CertificadoUtils.SituacaoCertificado.SemCadeia:
                    return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                case SharedUtils.CertificadoUtils.SituacaoCertificado.Vencido:
                    return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                case SharedUtils.CertificadoUtils.SituacaoCertificado.Inexistente:
                    return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
            }
            return null;
        }

        /// <summary>
        /// Creates the proxy for the municipality's configured URL, attaches the client certificate
        /// and logs the service point properties for that URL. Only the two lot senders use this
        /// helper.
        /// </summary>
        private static NfseWSService GetWebService(X509Certificate2 cert, string codIbgeMunicipio)
        {
            var ws = FrameWork.WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
            ws.ClientCertificates.Add(cert);
            EasySslValidator.ShowPropertiesServicePoint(ws.Url);
            return ws;
        }

        /// <summary>
        /// Removes the exact declaration text, case-sensitively: first the form followed by CRLF,
        /// then the bare form. Reversing the order would leave a stray "\r\n" at the start. A
        /// declaration written differently, such as encoding="UTF-8" or with single quotes, is left
        /// unchanged.
        /// </summary>
        private static string RemoverTagXml(string xml)
        {
            xml = xml.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n", "");
            xml = xml.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
            return xml;
        }
    }
}
