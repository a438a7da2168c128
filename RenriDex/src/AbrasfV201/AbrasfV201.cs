/*
 * Turns NFS-e requests into calls to a SOAP service that follows schema 2.01. Lots of RPS arrive
 * as text or XML; they are parsed, mapped into the generated request types, serialized, signed
 * with an X.509 certificate and sent through NfseWSService, and the service's XML reply is
 * returned unchanged. Text that starts with "GN" goes through the generic Lote model, and any
 * other text goes through LoteRpsAbrasf; both paths end in the same signing and sending helpers.
 * Each remote call is bracketed by EasySslValidator.OverrideValidation and RestoreValidation,
 * using the static SetExpect100Continue flag that the constructor reads from the municipality
 * configuration. Failures come back as serialized RetNfseEasy messages, kept in the thread-static
 * retNfseEasy.
 */
using log4net;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.wsAbrasfV201;
using SharedUtils;

namespace RenriDex.AbrasfV201
{
    /// <summary>
    /// Each operation pushes its own name onto the log4net NDC stack inside a using block. Every
    /// log line written during the call carries that context, and the entry is popped on any exit,
    /// including early returns and caught exceptions. The operations that reach the service catch
    /// exceptions inside themselves and return one of two things: the service's reply string, or a
    /// RetNfseEasy message with a negative code.
    /// </summary>
    internal class AbrasfV201 : Implementacao
    {
        /// <summary>
        /// Written into the cabecalho header as both versao and versaoDados, and into each
        /// tcLoteRps.versao. Changing it changes the version stated by every request this class
        /// builds.
        /// </summary>
        internal static string VersaoSchema => "2.01";
        /// <summary>
        /// Passed to EasySslValidator.OverrideValidation before each remote call. It is static, not
        /// thread-static, so constructing any instance overwrites it for all instances and threads.
        /// It falls back to false when the configured text is not a valid boolean.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <summary>
        /// Holds the last RetNfseEasy built on this thread. Because it is ThreadStatic, concurrent
        /// calls on different threads do not overwrite each other's message.
        /// TabelaDados.GerarGenerico and GerarAbrasf fill it through their out parameter when they
        /// reject input.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;


        /// <summary>
        /// Reads the SetExpect100Continue attribute configured for the municipality with this IBGE
        /// code and parses it straight into the static field. The municipality code given here only
        /// selects which configuration value is read; each operation takes its own code for the
        /// service endpoint.
        /// </summary>
        public AbrasfV201(string codIbgeMunicipio)
        {
            using (ThreadContext.Stacks["NDC"].Push("AbrasfV201"))
            {
                // Changes the culture of the constructing thread only. Later decimal.Parse and
                // DateTime.Parse calls on that same thread read a dot as the decimal separator, so
                // "1500.75" becomes 1500.75. Calls running on other threads keep their own
                // culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                ProjetoBase.Log.Debug(
                    $"Entrando no contrutor da classe, codIbgeMunicípio:[{codIbgeMunicipio}].");
                // bool.TryParse accepts "true" or "false" in any letter case, with surrounding
                // white space. Any other text, including null, makes it return false.
                var resultado =
                    bool.TryParse(
                        MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio,
                            MunicipioKeyValues.SetExpect100Continue), out SetExpect100Continue);
                // On failure the flag ends up false, and the constructor completes normally.
                // Requests then run with the default instead of construction failing.
                if (!resultado)
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(
                        " Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }


        /// <summary>
        /// Entry point for a text lot. It always takes the synchronous path of
        /// RecepcionarLoteRpsTxtV2, never the asynchronous one.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt,
            string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbrasfV201.EnviarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }


        /// <summary>
        /// Forwards the generic lot query to ConsultarLoteRpsV2 with the same arguments in the same
        /// order.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj,
            string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbrasfV201.ConsultarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo,
                    certFileNameOrThumbPrint,
                    senha);
            }
        }


        /// <summary>
        /// Forwards the generic cancellation to CancelarNfseV2 unchanged; numNfse and
        /// codCancelamento are interpreted there.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
            string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbrasfV201.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return CancelarNfseV2(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento,
                    certFileNameOrThumbPrint,
                    senha);
            }
        }


        /// <summary>
        /// Makes no remote call and loads no certificate. It only returns the code and text inside
        /// a fixed sentence, which shows that a call reached this implementation.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbrasfV201.Echo(). codIbgeMunicípio:[{codIbgeMunicipio}].");

                return $"Método chamado AbrasfV201.Echo(). Código IBGE:[{codIbgeMunicipio}]. Texto ECHO[{texto}].";
            }
        }


        /// <summary>
        /// Converts a reply XML into the text protocol through ProtocoloAbrasfV201.GetProtocolo. A
        /// parse failure is logged with the full received XML. The reply then uses the text form of
        /// RetNfseEasy (MsgErrToStringTxt), not the XML form the other operations return.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbrasfV201.ConverterXml2Txt(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                try
                {
                    return ProtocoloAbrasfV201.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error(
                        $"[AbrasfV201] Erro em ws.ConverterXml2Txt()." + Environment.NewLine +
                        $"--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. " +
                        $"{Environment.NewLine}" +
                        $"Codigo Municipio: [{codIbgeMunicipio}], " + Environment.NewLine +
                        $"XML Recebido: {xml}", ex);
                    // The exception message and stack trace go into the detail part of the
                    // message, next to the fixed -1031 text.
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|",
                        msg);
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// XML-input variant of sending a lot. There is no parsing or mapping: the caller's XML
        /// goes straight to the synchronous sender, which still strips the W3C namespace and signs
        /// it.
        /// </summary>
        internal override string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml,
            string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbrasfV201.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint,
                    senha);
            }
        }

        /// <summary>
        /// Asynchronous counterpart of RecepcionarLoteRpsV2. It is not an override, so callers
        /// reach it only through a reference typed as AbrasfV201.
        /// </summary>
        internal string RecepcionarLoteRpsAssincronoV2(string codIbgeMunicipio, string conteudoLoteXml,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbrasfV201.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return InternalRecepcionarLoteRpsAssincronoV2(codIbgeMunicipio, conteudoLoteXml,
                    certFileNameOrThumbPrint,
                    senha);
            }
        }



        /// <summary>
        /// Synchronous text-lot pipeline: parse the text into a lot model, map it to
        /// EnviarLoteRpsSincronoEnvio, serialize it, then hand the XML to
        /// InternalRecepcionarLoteRpsV2 for signing and sending. Parser validation errors are
        /// returned as they come. Any exception along the way becomes a -1037 message whose detail
        /// begins with the last stage recorded in posicaoCodigo.
        /// </summary>
        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt,
            string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbrasfV201.RecepcionarLoteRpsTxtV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                // Every method below receives this as an out parameter, which is passed by
                // reference. Each assignment inside a callee therefore lands here at once. If a
                // later step throws, the catch block sees the stage the callee had reached, for
                // example "Valor PIS" when that field fails decimal.Parse.
                var posicaoCodigo = string.Empty;
                try
                {
                    var loteRps = GerarLoteRps(out posicaoCodigo, conteudoLoteTxt);
                    // GerarLoteRps returns object. A string means the parser rejected the text; it
                    // holds the serialized error XML and is returned unchanged. Any other value is
                    // a Lote or a LoteRpsAbrasf.
                    if (loteRps is string erroValidacao)
                    {
                        return erroValidacao;
                    }

                    // Repeats the same "GN" prefix test as GerarLoteRps, so the cast below matches
                    // the type that method returned: "GN..." produced a Lote, anything else a
                    // LoteRpsAbrasf. If the two tests disagreed, the cast would throw
                    // InvalidCastException, which would be reported as -1037.
                    var generico = conteudoLoteTxt.StartsWith("GN");

                    ProjetoBase.Log.Debug("Inicializando objeto (Sincrono)");
                    var enviar = generico
                        ? InicializarGenericoSincrono(out posicaoCodigo, (Lote)loteRps)
                        : InicializarAbrasfSincrono(out posicaoCodigo, (Entidades.LoteRpsAbrasf)loteRps);
                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    // SerializeToXmlStream yields a MemoryStream. GerarLoteRpsXml rewinds it,
                    // reads it into a string and closes it.
                    var conteudoXml = GerarLoteRpsXml(XmlUtils.SerializeToXmlStream(enviar));
                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    // Set before the call so that an exception escaping the send carries this
                    // stage. InternalRecepcionarLoteRpsV2 catches its own exceptions, though, and
                    // answers -1015 for failures inside it.
                    posicaoCodigo = "Executando chamada do método para envio do lote.";
                    return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoXml, certFileNameOrThumbPrint,
                        senha);
                }
                catch (Exception ex)
                {
                    // The stage text comes first in the detail, followed by the exception message
                    // and stack trace.
                    var msgerr = $"Erro em RecepcionarLoteRpsTxtV2: [{posicaoCodigo}]. ";
                    msgerr += MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (AbrasfV201) ws.RecepcionarLoteRpsTxtV2().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|",
                        msgerr);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Same pipeline as RecepcionarLoteRpsTxtV2, with two differences: the lot is mapped to
        /// EnviarLoteRpsEnvio, and it is sent through InternalRecepcionarLoteRpsAssincronoV2, which
        /// calls the service's RecepcionarLoteRps. Errors use the same -1037 code and stage prefix.
        /// </summary>
        internal string RecepcionarLoteRpsTxtAssincronoV2(string codIbgeMunicipio, string conteudoLoteTxt,
            string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtAssincronoV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbrasfV201.RecepcionarLoteRpsTxtAssincronoV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                var posicaoCodigo = string.Empty;
                try
                {
                    var loteRps = GerarLoteRps(out posicaoCodigo, conteudoLoteTxt);
                    if (loteRps is string erroValidacao)
                    {
                        return erroValidacao;
                    }

                    var generico = conteudoLoteTxt.StartsWith("GN");

                    ProjetoBase.Log.Debug("Inicializando objeto (Assincrono)");
                    // The asynchronous initializers fill the same tcLoteRps content as the
                    // synchronous ones; only the envelope type differs. The sender later strips
                    // the namespace from, and signs, the root named EnviarLoteRpsEnvio.
                    var enviar = generico
                        ? InicializarGenericoAssincrono(out posicaoCodigo, (Lote) loteRps)
                        : InicializarAbrasfAssincrono(out posicaoCodigo, (Entidades.LoteRpsAbrasf) loteRps);
                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    var conteudoXml = GerarLoteRpsXml(XmlUtils.SerializeToXmlStream(enviar));
                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";
                    return InternalRecepcionarLoteRpsAssincronoV2(codIbgeMunicipio, conteudoXml,
                        certFileNameOrThumbPrint,
                        senha);
                }
                catch (Exception ex)
                {
                    var msgerr = $"Erro em RecepcionarLoteRpsTxtAssincronoV2: [{posicaoCodigo}]. ";
                    msgerr += MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (AbrasfV201) ws.RecepcionarLoteRpsTxtAssincronoV2().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|",
                        msgerr);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// XML-input emission of a single RPS. The caller's GerarNfseEnvio document goes unchanged
        /// to InternalGerarNfseV2.
        /// </summary>
        internal override string GerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml,
            string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbrasfV201.GerarNfseV2(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senha);
            }
        }


        /// <summary>
        /// Text-input emission of a single RPS. The text is parsed as a whole lot and mapped with
        /// the synchronous lot initializer. Only the first Rps of ListaRps is then wrapped into
        /// GerarNfseEnvio, so any further RPS in the text are not sent. An empty list makes First
        /// throw, which is caught and reported as -1053.
        /// </summary>
        internal override string GerarNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt,
            string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseTxtV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbrasfV201.GerarNfseV2Txt(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                var posicaoCodigo = string.Empty;
                try
                {
                    // Both models are created before the branch, and each parser call assigns only
                    // its own out value. The model of the branch not taken is never used.
                    var rps = new Entidades.LoteRpsAbrasf();
                    var rpsg = new Lote();
                    var generico = conteudoRpsTxt.StartsWith("GN");
                    posicaoCodigo = "Iniciando validação de dados.";
                    if (generico)
                    {
                        // On false, the parser has already put its validation message into
                        // retNfseEasy. That message is returned as XML with no remote call.
                        if (!TabelaDados.GerarGenerico(conteudoRpsTxt, out rpsg, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoRpsTxt, out rps, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }

                    var enviar = generico
                        ? InicializarGenericoSincrono(out posicaoCodigo, rpsg)
                        : InicializarAbrasfSincrono(out posicaoCodigo, rps);
                    // GerarNfseEnvio takes one Rps element. The lot envelope built above serves
                    // only as a way to reuse the RPS mapping.
                    var gerar = new GerarNfseEnvio {Rps = enviar.LoteRps.ListaRps.First()};
                    ProjetoBase.Log.Debug("Inicia serialização do Rps.");
                    // The stream is flushed and rewound to position 0 so that ReadToEnd starts at
                    // the first byte, wherever serialization left the position. Reading, rewinding
                    // and closing follow the same steps as GerarLoteRpsXml.
                    var ms = XmlUtils.SerializeToXmlStream(gerar);
                    ms.Flush();
                    ms.Position = 0;
                    var sr = new StreamReader(ms);
                    var conteudoXml = sr.ReadToEnd();
                    sr.Close();
                    ms.Close();
                    ProjetoBase.Log.Debug("Executando chamada do método para envio do Rps.");
                    posicaoCodigo = "Executando chamada do método para envio do Rps.";
                    return InternalGerarNfseV2(codIbgeMunicipio, conteudoXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // Unlike the lot methods, the stage text is appended after the exception
                    // message and stack trace.
                    var msgerr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    msgerr += "Erro em GerarNfseTxtV2: " + posicaoCodigo;
                    ProjetoBase.Log.Error("Erro em ws.GerarNfseTxtV2().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|",
                        msgerr);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }


        /// <summary>
        /// Builds the header string passed as the first argument of every service call. Both versao
        /// and versaoDados carry VersaoSchema, so both read "2.01".
        /// </summary>
        internal static string GerarCabecalho()
        {
            var cabecalho = new cabecalho {versao = VersaoSchema, versaoDados = VersaoSchema};

            return XmlUtils.Serialize(cabecalho);
        }


        /// <summary>
        /// Queries a lot by protocolo. The certificate is loaded before anything else is built, so
        /// an unusable certificate returns -1058, -1059 or -1060 without serializing or calling.
        /// The request body is not signed; the certificate is only added to the client's
        /// ClientCertificates.
        /// </summary>
        internal override string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
            string protocolo, string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbrasfV201.ConsultarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    // Called inside the try, so the finally runs RestoreValidation on every exit:
                    // normal return, the early certificate return, or an exception.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    var resultado = GetCertificado(out var x509Certificate2, certFileNameOrThumbPrint, senha);
                    if (resultado != null)
                    {
                        return resultado;
                    }

                    // Only the provider identification and the protocol are filled; no other query
                    // fields are set.
                    var envio = new ConsultarLoteRpsEnvio();
                    envio.Prestador = new tcIdentificacaoPrestador();
                    envio.Prestador.CpfCnpj = new tcCpfCnpj();

                    envio.Prestador.CpfCnpj.Item = cnpj;
                    // After RemoveFormat with ".-/", a value longer than 11 characters is tagged
                    // Cnpj and anything of 11 or fewer is tagged Cpf. For example, 14 digits give
                    // Cnpj and 11 digits give Cpf. Item still receives the original string as
                    // passed in.
                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11) envio.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else envio.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                    envio.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    envio.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xml = XmlUtils.Serialize(envio);
                    ProjetoBase.Log.Debug(
                        $"Objeto Consulta Serializado, XML:{Environment.NewLine}{FormatarUtils.GetFormatXml(xml)}");

                    // The client is resolved from the IBGE code, so the endpoint depends on
                    // configuration for that municipality. The loaded certificate is added before
                    // the call.
                    var webServiceSts = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                    webServiceSts.ClientCertificates.Add(x509Certificate2);

                    ProjetoBase.Log.Debug(
                        "Iniciando chamada ao Web Service (AbrasfV201) ws.ConsultarLoteRps().");
                    var cabecalho = GerarCabecalho();
                    var retorno = webServiceSts.ConsultarLoteRps(cabecalho, xml);
                    ProjetoBase.Log.Debug(
                        $"Retorno do ws.ConsultarLoteRps(): {Environment.NewLine}{FormatarUtils.GetFormatXml(retorno)}");

                    // The reply is returned as the service produced it, without parsing; only the
                    // log receives a formatted copy.
                    return retorno;
                }
                catch (Exception ex)
                {
                    var msgerr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em ws.ConsultarLoteRps().", ex);
                    // Any exception, from serialization, client creation or the call itself, ends
                    // up here as the generic -1015 message, with the exception detail attached.
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |",
                            msgerr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Always answers with a -1038 message. It uses none of its arguments and never calls the
        /// service; lookups are available only through ConsultarLoteRpsV2 and
        /// ConsultarNfsePorRpsV2.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor,
            string inscricaoEmissor,
            string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador,
            string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario,
            string certFileNameOrThumbPrint, string senha)
        {

            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|",
                    "Caso necessite, acione o suporte da Exemplar Sistemas, Abrasf V2.XX não possui este método, somente ConsultarLoteRps ou ConsultarNfsePorRps");
                return retNfseEasy.SerializeToXml();
            }
        }

        /// <summary>
        /// Queries an NFS-e by RPS number, series and type. The flow matches ConsultarLoteRpsV2:
        /// certificate first, an unsigned request, the certificate attached to the client, and the
        /// raw reply returned.
        /// </summary>
        internal override string ConsultarNfsePorRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
            string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbrasfV201.ConsultarNfsePorRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    var resultado = GetCertificado(out var x509Certificate2, certFileNameOrThumbPrint, senha);
                    if (resultado != null)
                    {
                        return resultado;
                    }

                    var envio = new ConsultarNfseRpsEnvio();
                    envio.Prestador = new tcIdentificacaoPrestador();
                    envio.Prestador.CpfCnpj = new tcCpfCnpj();
                    envio.Prestador.CpfCnpj.Item = cnpj;
                    envio.Prestador.CpfCnpj.ItemElementName = (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11
                        ? ItemChoiceType.Cnpj
                        : ItemChoiceType.Cpf);
                    envio.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    // Numero and Serie are copied as text. Tipo is set separately below because it
                    // needs a conversion that can fail.
                    envio.IdentificacaoRps = new tcIdentificacaoRps
                    {
                        Numero = numRps,
                        Serie = serieRps
                    };
                    // tipoRps must convert to an sbyte from -128 to 127. "1" passes; "", "A" or
                    // "300" fail; a null tipoRps converts to 0 without error. A failure returns a
                    // plain sentence instead of RetNfseEasy XML, and the finally still restores
                    // validation.
                    try
                    {
                        envio.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xml = XmlUtils.Serialize(envio);
                    ProjetoBase.Log.Debug(
                        $"Objeto Consulta Serializado, XML:{Environment.NewLine}{FormatarUtils.GetFormatXml(xml)}");

                    ProjetoBase.Log.Debug(
                        "Iniciando chamada ao Web Service (AbrasfV201) ws.ConsultarNfsePorRpsV2().");
                    var webServiceSts = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                    webServiceSts.ClientCertificates.Add(x509Certificate2);
                    var cabecalho = GerarCabecalho();
                    var retorno = webServiceSts.ConsultarNfsePorRps(cabecalho, xml);
                    ProjetoBase.Log.Debug(
                        $"Retorno do ws.ConsultarNfsePorRps(): {Environment.NewLine}{FormatarUtils.GetFormatXml(retorno)}");

                    return retorno;
                }
                catch (Exception ex)
                {
                    var msgerr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |",
                            msgerr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Cancels an NFS-e. It builds the pedido, strips the W3C namespace from the
        /// CancelarNfseEnvio root, loads the certificate, signs the Pedido element and sends the
        /// signed XML. Unlike the queries, the certificate is loaded only after serialization, so
        /// serialization errors are reported before certificate problems.
        /// </summary>
        internal override string CancelarNfseV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
            string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseV2 - ws.CancelarNfse()"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbrasfV201.CancelarNfseV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    var cancelar = new CancelarNfseEnvio
                    {
                        Pedido = new tcPedidoCancelamento
                        {
                            InfPedidoCancelamento = new tcInfPedidoCancelamento
                            {
                                IdentificacaoNfse = new tcIdentificacaoNfse
                                {
                                    CpfCnpj = new tcCpfCnpj
                                    {
                                        Item = cnpj
                                    }
                                }
                            }
                        }
                    };
                    // Same rule as the queries: more than 11 characters after RemoveFormat with
                    // ".-/" selects Cnpj, otherwise Cpf.
                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        cancelar.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName =
                            ItemChoiceType.Cnpj;
                    else
                        cancelar.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName =
                            ItemChoiceType.Cpf;

                    cancelar.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    cancelar.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The IBGE code is trimmed and converted to int. A non-numeric code throws
                    // FormatException, which is caught below as -1015.
                    cancelar.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio =
                        Convert.ToInt32(codIbgeMunicipio.Trim());
                    // CodigoCancelamento is sent only when given. GetUltimoSbyte turns the string
                    // into an sbyte, and CodigoCancelamentoSpecified = true makes the XML
                    // serializer emit the optional element. An empty code leaves the element out.
                    if (!string.IsNullOrEmpty(codCancelamento))
                    {
                        cancelar.Pedido.InfPedidoCancelamento.CodigoCancelamento =
                            ConvertUtils.GetUltimoSbyte(codCancelamento);
                        cancelar.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                    }

                    // The Id joins the cnpj, the NFS-e number and the current time of day down to
                    // milliseconds, with no date part. At 14:05:09.123, with cnpj "12345678000190"
                    // and number "77", it reads "Canc_1234567800019077-14h05m9s123ms". Seconds are
                    // not zero-padded.
                    cancelar.Pedido.InfPedidoCancelamento.Id = $"Canc_{cnpj}{numNFSe}{DateTime.Now:-HH'h'mm'm's's'fff'ms'}";

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");

                    var pedidoXml = XmlUtils.Serialize(cancelar);
                    // Done before signing, so the signature is computed over the XML without that
                    // namespace declaration, which is the form sent.
                    pedidoXml = XmlUtils.RemoverNamespaceW3C(pedidoXml, "CancelarNfseEnvio");
                    ProjetoBase.Log.Debug($"Protocolo de Cancelamento: {Environment.NewLine}{pedidoXml}");

                    var resultado = GetCertificado(out var x509Certificate2, certFileNameOrThumbPrint, senha);
                    if (resultado != null)
                    {
                        return resultado;
                    }

                    // The signer works on a MemoryStream of UTF-8 bytes and returns a new stream,
                    // which MsToString turns back into the string sent.
                    var loteEnvio = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(pedidoXml));
                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                    // Only the Pedido element under CancelarNfseEnvio is signed, using AssinaLote
                    // with that path.
                    loteEnvio = AssinaDocs.AssinaLote(loteEnvio, "CancelarNfseEnvio/Pedido", x509Certificate2);
                    var loteAssinado = XmlUtils.MsToString(loteEnvio);
                    ProjetoBase.Log.Debug(
                        $"Documento XML do pedido de Cancelamento Assinado:{Environment.NewLine}" +
                        $"{FormatarUtils.GetFormatXml(loteAssinado)}");

                    ProjetoBase.Log.Debug(
                        "Iniciando chamada ao Web Service (AbrasfV201) ws.CancelarNfse().");
                    // The client is created only after signing, so signing errors happen before
                    // any endpoint lookup.
                    var webServiceSts = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                    webServiceSts.ClientCertificates.Add(x509Certificate2);
                    var cabecalho = GerarCabecalho();
                    var retorno = webServiceSts.CancelarNfse(cabecalho, loteAssinado);
                    ProjetoBase.Log.Debug(
                        $"Retorno do CancelarNfse(): {Environment.NewLine}{FormatarUtils.GetFormatXml(retorno)}");
                    return retorno;
                }
                catch (Exception ex)
                {
                    var msgerr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em ws.CancelarNfseV2().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |",
                            msgerr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }


        /// <summary>
        /// Shared synchronous sender. It strips the W3C namespace from the
        /// EnviarLoteRpsSincronoEnvio root, loads the certificate, and lets GetWebService sign each
        /// Rps and then the lot. It then calls RecepcionarLoteRpsSincrono with the header. Both the
        /// text and the XML entry points end here, so a change to signing or sending affects both.
        /// </summary>
        private static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2 - ws.RecepcionarLoteRpsSincrono"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbrasfV201.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    // Placed first inside the try so the finally restores validation on every
                    // path, including the early certificate return.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    // The root name must match the serialized synchronous envelope. The
                    // asynchronous sender uses EnviarLoteRpsEnvio instead.
                    conteudoLoteXml = XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, "EnviarLoteRpsSincronoEnvio");

                    // A non-null result is the certificate error XML and becomes the reply as it
                    // is.
                    var resultado = GetCertificado(out var certificado, certFileNameOrThumbPrint, senha);
                    if (resultado != null)
                    {
                        return resultado;
                    }

                    ProjetoBase.Log.Debug("Certificado carregado.");

                    // The same root name is passed as the element the lot signature is applied to,
                    // so it has to agree with the namespace removal above.
                    var ws = GetWebService(out var xmlAssinado, conteudoLoteXml, certificado, codIbgeMunicipio,
                        "EnviarLoteRpsSincronoEnvio");

                    ProjetoBase.Log.Debug(
                        "Iniciando chamada ao Web Service (AbrasfV201) ws.RecepcionarLoteRpsSincrono");
                    var cabecalho = GerarCabecalho();
                    var retorno = ws.RecepcionarLoteRpsSincrono(cabecalho, xmlAssinado);
                    // This reply is logged raw, while the query and GerarNfse paths log a
                    // formatted copy.
                    ProjetoBase.Log.Debug(
                        $"Retorno do RecepcionarLoteRpsSincrono: {Environment.NewLine}{retorno}");

                    return retorno;
                }
                catch (Exception ex)
                {
                    var msgerr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em ws.RecepcionarLoteRpsSincrono", ex);
                    retNfseEasy = new RetNfseEasy($"MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |",
                        msgerr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Asynchronous sender with the same steps as InternalRecepcionarLoteRpsV2, but rooted at
        /// EnviarLoteRpsEnvio. It calls RecepcionarLoteRps and returns that reply as it is, without
        /// polling for a result.
        /// </summary>
        private static string InternalRecepcionarLoteRpsAssincronoV2(string codIbgeMunicipio, string conteudoLoteXml,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2 - ws.RecepcionarLoteRpsAssincrono"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbrasfV201.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    // Must match the asynchronous envelope root, which is also the element signed
                    // by GetWebService below.
                    conteudoLoteXml = XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, "EnviarLoteRpsEnvio");

                    var resultado = GetCertificado(out var certificado, certFileNameOrThumbPrint, senha);
                    if (resultado != null)
                    {
                        return resultado;
                    }

                    ProjetoBase.Log.Debug("Certificado carregado.");

                    var ws = GetWebService(out var xmlAssinado, conteudoLoteXml, certificado, codIbgeMunicipio,
                        "EnviarLoteRpsEnvio");

                    ProjetoBase.Log.Debug(
                        "Iniciando chamada ao Web Service (AbrasfV201) ws.RecepcionarLoteRpsAssincrono");
                    var cabecalho = GerarCabecalho();
                    var retorno = ws.RecepcionarLoteRps(cabecalho, xmlAssinado);
                    ProjetoBase.Log.Debug(
                        $"Retorno do RecepcionarLoteRpsAssincrono: {Environment.NewLine}{retorno}");

                    return retorno;
                }
                catch (Exception ex)
                {
                    var msgerr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em ws.RecepcionarLoteRpsAssincrono", ex);
                    retNfseEasy = new RetNfseEasy(
                        $"MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |",
                        msgerr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Signs and sends a single RPS. It removes the W3C namespace from the GerarNfseEnvio root,
        /// loads the certificate, signs at path GerarNfseEnvio/Rps through AssinaRps instead of the
        /// list signer, attaches the certificate and calls GerarNfse.
        /// </summary>
        private static string InternalGerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalGerarNfseV2 - ws.GerarNfse"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbrasfV201.InternalGerarNfseV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    // Called inside the try, before any step that can fail, so the finally always
                    // restores validation.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    conteudoRpsXml = XmlUtils.RemoverNamespaceW3C(conteudoRpsXml, "GerarNfseEnvio");

                    var resultado = GetCertificado(out var certificado, certFileNameOrThumbPrint, senha);
                    if (resultado != null)
                    {
                        return resultado;
                    }

                    var loteEnvio = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoRpsXml));
                    // Only the Rps element is signed. There is no second signature over the
                    // GerarNfseEnvio root, unlike the lot senders.
                    loteEnvio = AssinaDocs.AssinaRps(loteEnvio, "GerarNfseEnvio/Rps", certificado);

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    var xmlAssinado = XmlUtils.MsToString(loteEnvio);
                    ProjetoBase.Log.Debug(
                        $"Assinatura do RPS terminada. XML assinado:{Environment.NewLine}{FormatarUtils.GetFormatXml(xmlAssinado)}");

                    ProjetoBase.Log.Debug(
                        "Iniciando chamada ao Web Service (AbrasfV201) ws.GerarNfse().");
                    var webServiceSts = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                    webServiceSts.ClientCertificates.Add(certificado);
                    var cabecalho = GerarCabecalho();
                    var retorno = webServiceSts.GerarNfse(cabecalho, xmlAssinado);
                    ProjetoBase.Log.Debug(
                        $"Retorno do sr.GerarNfse(): {Environment.NewLine}{FormatarUtils.GetFormatXml(retorno)}");

                    return retorno;
                }
                catch (Exception ex)
                {
                    var msgerr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (AbrasfV201) ws.GerarNfse().", ex);
                    retNfseEasy = new RetNfseEasy(
                        $"MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |",
                        msgerr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Maps a parsed LoteRpsAbrasf to the asynchronous envelope. posicaoCodigo is updated
        /// before each header field so that a failure names it. InicializarAbrasf builds the Rps
        /// array and takes over the same out variable.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarAbrasfAssincrono(out string posicaoCodigo,
            Entidades.LoteRpsAbrasf loteRpsAbrasf)
        {
            posicaoCodigo = "Informações Prestador";
            var enviar = new EnviarLoteRpsEnvio();
            var loteRps = new tcLoteRps();
            enviar.LoteRps = loteRps;
            loteRps.CpfCnpj = new tcCpfCnpj();
            posicaoCodigo = "Informações Prestador: [CPF ou CNPJ]";
            loteRps.CpfCnpj.Item = loteRpsAbrasf.CpfCnpjPrestador;
            // The tag is chosen from the raw length, with no formatting removed: "12345678901" (11
            // characters) gives Cpf and "12345678000190" (14) gives Cnpj. A null CpfCnpjPrestador
            // throws here, and the caller reports stage "Informações Prestador: [CPF ou CNPJ]".
            loteRps.CpfCnpj.ItemElementName = (loteRpsAbrasf.CpfCnpjPrestador.Length > 11
                ? ItemChoiceType.Cnpj
                : ItemChoiceType.Cpf);
            posicaoCodigo = "Informações Prestador: [Insc. Prestador]";
            loteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            posicaoCodigo = "Informações Prestador: [Num. Lote]";
            loteRps.NumeroLote = loteRpsAbrasf.NumLote;
            // A lot Id given in the input takes precedence. Otherwise the Id is "Lote" + CPF/CNPJ
            // + inscrição + lot number; for example, "12345678000190", "123" and "5" give
            // "Lote123456780001901235".
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                loteRps.Id = loteRpsAbrasf.IdLote;
            else
                loteRps.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador +
                             loteRpsAbrasf.NumLote;
            loteRps.versao = VersaoSchema;
            // QuantidadeRps is taken from the list count, so it always equals the length of the
            // array built on the next line.
            loteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            loteRps.ListaRps = InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

            return enviar;
        }

        /// <summary>
        /// Same as InicializarAbrasfAssincrono except for the envelope type
        /// EnviarLoteRpsSincronoEnvio. A change to the header mapping has to be made in both.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarAbrasfSincrono(out string posicaoCodigo,
            Entidades.LoteRpsAbrasf loteRpsAbrasf)
        {
            posicaoCodigo = "Informações Prestador";
            var enviar = new EnviarLoteRpsSincronoEnvio();
            var loteRps = new tcLoteRps();
            enviar.LoteRps = loteRps;
            loteRps.CpfCnpj = new tcCpfCnpj();
            posicaoCodigo = "Informações Prestador: [CPF ou CNPJ]";
            loteRps.CpfCnpj.Item = loteRpsAbrasf.CpfCnpjPrestador;
            loteRps.CpfCnpj.ItemElementName = (loteRpsAbrasf.CpfCnpjPrestador.Length > 11
                ? ItemChoiceType.Cnpj
                : ItemChoiceType.Cpf);
            posicaoCodigo = "Informações Prestador: [Insc. Prestador]";
            loteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            posicaoCodigo = "Informações Prestador: [Num. Lote]";
            loteRps.NumeroLote = loteRpsAbrasf.NumLote;
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                loteRps.Id = loteRpsAbrasf.IdLote;
            else
                loteRps.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador +
                             loteRpsAbrasf.NumLote;
            loteRps.versao = VersaoSchema;
            loteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            loteRps.ListaRps = InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

            return enviar;
        }


        /// <summary>
        /// Converts each RPS, in list order, into a tcDeclaracaoPrestacaoServico stored in an array
        /// sized by the list count. Text values are parsed with the thread's culture. Any failure
        /// throws out of the loop with posicaoCodigo naming the field, so the whole lot is rejected
        /// and no partial array is returned. Optional elements are set only for non-empty input and
        /// flagged with their Specified property, so the serializer omits the rest.
        /// </summary>
        private tcDeclaracaoPrestacaoServico[] InicializarAbrasf(out string posicaoCodigo,
            Entidades.LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            var listaRps = new tcDeclaracaoPrestacaoServico[loteRpsAbrasf.ListaRps.Count];
            var i = 0;
            foreach (var rpsAbrs in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (i + 1) + ".");

                var dPrestServico = new tcDeclaracaoPrestacaoServico();
                var infDPServico = new tcInfDeclaracaoPrestacaoServico();
                var infRps = new tcInfRps();

                dPrestServico.InfDeclaracaoPrestacaoServico = infDPServico;
                infDPServico.Rps = infRps;
                // Numero and Serie are copied as text; the Tipo text goes through
                // ConvertUtils.GetSbyte.
                infRps.IdentificacaoRps = new tcIdentificacaoRps
                    {Numero = rpsAbrs.Num, Serie = rpsAbrs.Serie, Tipo = ConvertUtils.GetSbyte(rpsAbrs.Tipo)};

                // The fallback Id is "Rps" + number + series + type, concatenated as text: "10",
                // "A" and "1" give "Rps10A1".
                if (!string.IsNullOrEmpty(rpsAbrs.IdRps))
                    infDPServico.Id = rpsAbrs.IdRps;
                else
                    infDPServico.Id = "Rps" + rpsAbrs.Num + rpsAbrs.Serie + rpsAbrs.Tipo;

                posicaoCodigo = "Data de Emissão";
                // DateTime.Parse uses the thread's current culture. Empty, null or unparsable text
                // throws and stops the whole lot at stage "Data de Emissão".
                infRps.DataEmissao = DateTime.Parse(rpsAbrs.DataEmissao);
                posicaoCodigo = "Status";
                infRps.Status = ConvertUtils.GetSbyte(rpsAbrs.Status);
                posicaoCodigo = "RegimeEspecialTributacao";

                // The regime is sent only when it is non-empty and not "0". For example, "3"
                // becomes 3 with Specified set, while "0" leaves the optional element out.
                // Convert.ToSByte throws for non-numeric text or values outside -128..127.
                if (!string.IsNullOrEmpty(rpsAbrs.RegimeEspecialTributacao) &&
                    rpsAbrs.RegimeEspecialTributacao != "0")
                {
                    infDPServico.RegimeEspecialTributacao =
                        Convert.ToSByte(rpsAbrs.RegimeEspecialTributacao);
                    infDPServico.RegimeEspecialTributacaoSpecified = true;
                }

                // Only "S" or "1" count as yes and give 1. Any other value, including "N", "0",
                // empty or null, gives 2. IncentivoFiscal follows the same rule, taken from
                // IncentivadorCultural.
                var optantes = rpsAbrs.OptanteSimplesNacional == "S" || rpsAbrs.OptanteSimplesNacional == "1";
                infDPServico.OptanteSimplesNacional = (sbyte) (optantes ? 1 : 2);
                var incentivador = rpsAbrs.IncentivadorCultural == "S" || rpsAbrs.IncentivadorCultural == "1";
                infDPServico.IncentivoFiscal = (sbyte) (incentivador ? 1 : 2);

                // Competencia is set only when the text has non-white-space content; otherwise the
                // property keeps its default.
                if (!string.IsNullOrWhiteSpace(rpsAbrs.CompetenciaV2))
                    infDPServico.Competencia = DateTime.Parse(rpsAbrs.CompetenciaV2);

                infRps.Status = ConvertUtils.GetSbyte(rpsAbrs.Status);
                posicaoCodigo = "RpsSubstituida";
                // RpsSubstituido is built only when a substituted number exists. Series and type
                // are then copied even if empty, with the type text passed through GetSbyte.
                if (!string.IsNullOrEmpty(rpsAbrs.NumSubst))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rpsAbrs.NumSubst,
                        Serie = rpsAbrs.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(rpsAbrs.TipoSubst)
                    };
                }

                // Servico and Valores are always created, so the service element is present even
                // when no amount is filled. ValorServicos has no Specified flag and keeps its
                // default when the text is empty.
                infDPServico.Servico = new tcDadosServico {Valores = new tcValoresDeclaracaoServico()};
                posicaoCodigo = "Valor Serviços";
                if (!string.IsNullOrEmpty(rpsAbrs.ValorServicos))
                    infDPServico.Servico.Valores.ValorServicos = decimal.Parse(rpsAbrs.ValorServicos);
                // Each optional amount follows one pattern: skip it when empty; otherwise parse it
                // with decimal.Parse under the thread's culture and set its Specified flag. Under
                // en-US, "1500.75" becomes 1500.75.
                if (!string.IsNullOrEmpty(rpsAbrs.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infDPServico.Servico.Valores.ValorDeducoes = decimal.Parse(rpsAbrs.ValorDeducoes);
                    infDPServico.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infDPServico.Servico.Valores.ValorPis = decimal.Parse(rpsAbrs.ValorPis);
                    infDPServico.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infDPServico.Servico.Valores.ValorCofins = decimal.Parse(rpsAbrs.ValorCofins);
                    infDPServico.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infDPServico.Servico.Valores.ValorInss = decimal.Parse(rpsAbrs.ValorInss);
                    infDPServico.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infDPServico.Servico.Valores.ValorIr = decimal.Parse(rpsAbrs.ValorIr);
                    infDPServico.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infDPServico.Servico.Valores.ValorCsll = decimal.Parse(rpsAbrs.ValorCsll);
                    infDPServico.Servico.Valores.ValorCsllSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infDPServico.Servico.Valores.OutrasRetencoes = decimal.Parse(rpsAbrs.OutrasRetencoes);
                    infDPServico.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    infDPServico.Servico.Valores.Aliquota = decimal.Parse(rpsAbrs.Aliquota);
                    infDPServico.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infDPServico.Servico.Valores.ValorIss = decimal.Parse(rpsAbrs.ValorIss);
                    infDPServico.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";


                    infDPServico.Servico.Valores.DescontoCondicionado =
                        decimal.Parse(rpsAbrs.DescontoCondicionado);
                    infDPServico.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";

                    infDPServico.Servico.Valores.DescontoIncondicionado =
                        decimal.Parse(rpsAbrs.DescontoIncondicionado);
                    infDPServico.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // IssRetido is mandatory. Any text that sbyte.TryParse rejects, including empty or
                // null, is logged and thrown, and the caller reports stage "Iss Retido". Values
                // that do parse are not range-checked here, so "3" passes as 3.
                posicaoCodigo = "Iss Retido";
                if (!sbyte.TryParse(rpsAbrs.IssRetido, out var iss))
                {
                    ProjetoBase.Log.Error(
                        "Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                    throw new Exception(
                        "Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                }

                infDPServico.Servico.IssRetido = iss;

                if (!string.IsNullOrEmpty(rpsAbrs.ItemListaServico))
                    infDPServico.Servico.ItemListaServico = rpsAbrs.ItemListaServico;
                // ResponsavelRetencao is emitted only when given, converted with GetSbyte and
                // flagged Specified.
                if (!string.IsNullOrEmpty(rpsAbrs.ResponsavelRetencaoV2))
                {
                    posicaoCodigo = "Responsável retenção";
                    infDPServico.Servico.ResponsavelRetencao =
                        ConvertUtils.GetSbyte(rpsAbrs.ResponsavelRetencaoV2);
                    infDPServico.Servico.ResponsavelRetencaoSpecified = true;
                }

                // CodigoCnae must be integer text when present; Convert.ToInt32 throws otherwise
                // and stops the lot at stage "Código CNAE".
                if (!string.IsNullOrWhiteSpace(rpsAbrs.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infDPServico.Servico.CodigoCnae = Convert.ToInt32(rpsAbrs.CodigoCnae);
                    infDPServico.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.CodigoTributacaoMunicipio))
                {
                    infDPServico.Servico.CodigoTributacaoMunicipio =
                        rpsAbrs.CodigoTributacaoMunicipio;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.Discriminacao))
                    infDPServico.Servico.Discriminacao = rpsAbrs.Discriminacao;
                // CodigoMunicipio is parsed with int.Parse only when it has non-white-space
                // content. It has no Specified flag, so when it is empty the property keeps its
                // default.
                if (!string.IsNullOrWhiteSpace(rpsAbrs.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infDPServico.Servico.CodigoMunicipio = int.Parse(rpsAbrs.CodigoMunicipio);
                }

                if (!string.IsNullOrEmpty(rpsAbrs.CodigoPaisV2))
                    infDPServico.Servico.CodigoPais = rpsAbrs.CodigoPaisV2;

                // ExigibilidadeISS has no emptiness check. sbyte.Parse throws on null, empty or
                // non-numeric text, so every RPS has to carry this field.
                posicaoCodigo = "ExigibilidadeIss";
                infDPServico.Servico.ExigibilidadeISS = sbyte.Parse(rpsAbrs.ExigibilidadeISSV2);

                if (!string.IsNullOrWhiteSpace(rpsAbrs.MunicipioIncidenciaV2))
                {
                    posicaoCodigo = "Município Incidência";
                    infDPServico.Servico.MunicipioIncidencia = Convert.ToInt32(rpsAbrs.MunicipioIncidenciaV2);
                    infDPServico.Servico.MunicipioIncidenciaSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.NumeroProcessoV2))
                    infDPServico.Servico.NumeroProcesso = rpsAbrs.NumeroProcessoV2;
                // The provider is copied from the lot header into every RPS, so all RPS in a lot
                // carry the same provider, tagged by the same raw-length rule as the lot.
                posicaoCodigo = "Dados do prestador";
                infDPServico.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj {Item = loteRpsAbrasf.CpfCnpjPrestador}
                };
                infDPServico.Prestador.CpfCnpj.ItemElementName = (loteRpsAbrasf.CpfCnpjPrestador.Length > 11
                    ? ItemChoiceType.Cnpj
                    : ItemChoiceType.Cpf);
                infDPServico.Prestador.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;

                // Tomador is always created, even when every taker field is empty.
                infDPServico.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(rpsAbrs.RazaoSocialTomador))
                    infDPServico.Tomador.RazaoSocial = rpsAbrs.RazaoSocialTomador;
                // IdentificacaoTomador exists when either the CPF/CNPJ or the inscrição is
                // present. Its CpfCnpj child is added only when the CPF/CNPJ itself is present,
                // tagged Cnpj when it is longer than 11 characters.
                if (!string.IsNullOrEmpty(rpsAbrs.CpfCnpjTomador) ||
                    !string.IsNullOrEmpty(rpsAbrs.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infDPServico.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rpsAbrs.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infDPServico.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        infDPServico.Tomador.IdentificacaoTomador.CpfCnpj.Item = rpsAbrs.CpfCnpjTomador;

                        infDPServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                            (infDPServico.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length >
                                              11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf);
                    }
                    

                    if (!string.IsNullOrEmpty(rpsAbrs.InscricaoTomador))
                        infDPServico.Tomador.IdentificacaoTomador.InscricaoMunicipal =
                            rpsAbrs.InscricaoTomador;
                }

                // The address is built only when the street is given. Numero and Uf are then
                // copied even if empty. CodigoMunicipio is parsed with int.Parse and flagged
                // Specified only when present.
                if (!string.IsNullOrEmpty(rpsAbrs.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infDPServico.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = rpsAbrs.EnderecoTomador,
                        Numero = rpsAbrs.NumeroEnderecoTomador
                    };
                    if (!string.IsNullOrEmpty(rpsAbrs.ComplementoTomador))
                        infDPServico.Tomador.Endereco.Complemento = rpsAbrs.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rpsAbrs.BairroTomador))
                        infDPServico.Tomador.Endereco.Bairro = rpsAbrs.BairroTomador;
                    if (!string.IsNullOrEmpty(rpsAbrs.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infDPServico.Tomador.Endereco.CodigoMunicipio =
                            int.Parse(rpsAbrs.CodigoMunicipioTomador);
                        infDPServico.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infDPServico.Tomador.Endereco.Uf = rpsAbrs.UfTomador;

                    if (!string.IsNullOrEmpty(rpsAbrs.CodigoPaisTomadorV2))
                        infDPServico.Tomador.Endereco.CodigoPais = rpsAbrs.CodigoPaisTomadorV2;

                    if (!string.IsNullOrEmpty(rpsAbrs.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infDPServico.Tomador.Endereco.Cep = rpsAbrs.CepTomador;
                    }
                }

                // A Contato element is created when either the e-mail or the phone is present;
                // each is copied only if it is non-empty.
                if (!string.IsNullOrEmpty(rpsAbrs.EmailTomador) || !string.IsNullOrEmpty(rpsAbrs.TelefoneTomador))
                {
                    infDPServico.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rpsAbrs.EmailTomador))
                        infDPServico.Tomador.Contato.Email = rpsAbrs.EmailTomador;
                    if (!string.IsNullOrEmpty(rpsAbrs.TelefoneTomador))
                        infDPServico.Tomador.Contato.Telefone = rpsAbrs.TelefoneTomador;
                }

                // The intermediary block is created when any of the three fields is present.
                // IdentificacaoIntermediario is always added inside it, even when only the name is
                // given.
                if ((!string.IsNullOrEmpty(rpsAbrs.RazaoSocialIntermediario) ||
                     !string.IsNullOrEmpty(rpsAbrs.InscricaoIntermediario)) ||
                    !string.IsNullOrEmpty(rpsAbrs.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infDPServico.Intermediario = new tcDadosIntermediario();

                    if (!string.IsNullOrEmpty(rpsAbrs.RazaoSocialIntermediario))
                        infDPServico.Intermediario.RazaoSocial = rpsAbrs.RazaoSocialIntermediario;

                    infDPServico.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rpsAbrs.InscricaoIntermediario))
                        infDPServico.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal =
                            rpsAbrs.InscricaoIntermediario;
                    if (!string.IsNullOrEmpty(rpsAbrs.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infDPServico.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj();
                        infDPServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item =
                            rpsAbrs.CpfCnpjIntermediario;
                        infDPServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName =
                            (infDPServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item
                                                  .Length > 11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf);
                    }
                }

                // ConstrucaoCivil depends only on the obra code; Art is copied along with it, even
                // when empty.
                if (!string.IsNullOrEmpty(rpsAbrs.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infDPServico.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rpsAbrs.CCArt,
                        CodigoObra = rpsAbrs.CCCodigoObra
                    };
                }

                // i tracks the array slot separately from the foreach, so slots follow list order.
                // It also numbers the RPS in the debug log starting from 1.
                listaRps[i] = dPrestServico;
                i++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            return listaRps;
        }

        /// <summary>
        /// Generic-layout counterpart of InicializarAbrasfAssincrono, with the same rules. Provider
        /// data comes from CpfCnpjRemetente and InscriaoMunicipalRemetente, and the lot number and
        /// Id come from Numero and Id of Lote.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarGenericoAssincrono(out string posicaoCodigo, Lote loteRps)
        {
            posicaoCodigo = "Informações Prestador";
            var enviar = new EnviarLoteRpsEnvio();
            var loteSend = new tcLoteRps();
            enviar.LoteRps = loteSend;
            loteSend.CpfCnpj = new tcCpfCnpj();
            posicaoCodigo = "Informações Prestador: [CPF ou CNPJ]";
            loteSend.CpfCnpj.Item = loteRps.CpfCnpjRemetente;
            loteSend.CpfCnpj.ItemElementName = (loteRps.CpfCnpjRemetente.Length > 11
                ? ItemChoiceType.Cnpj
                : ItemChoiceType.Cpf);
            posicaoCodigo = "Informações Prestador: [Insc. Prestador]";
            loteSend.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            posicaoCodigo = "Informações Prestador: [Num. Lote]";
            loteSend.NumeroLote = loteRps.Numero;
            if (!string.IsNullOrEmpty(loteRps.Id))
                loteSend.Id = loteRps.Id;
            else
                loteSend.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente +
                              loteRps.Numero;
            loteSend.versao = VersaoSchema;
            loteSend.QuantidadeRps = loteRps.ListaRps.Count;
            loteSend.ListaRps = InicializarGenerico(out posicaoCodigo, loteRps);

            return enviar;
        }

        /// <summary>
        /// Same as InicializarGenericoAssincrono except for the envelope type
        /// EnviarLoteRpsSincronoEnvio, which the synchronous sender expects as root.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarGenericoSincrono(out string posicaoCodigo, Lote loteRps)
        {
            posicaoCodigo = "Informações Prestador";
            var enviar = new EnviarLoteRpsSincronoEnvio();
            var loteSend = new tcLoteRps();
            enviar.LoteRps = loteSend;
            loteSend.CpfCnpj = new tcCpfCnpj();
            posicaoCodigo = "Informações Prestador: [CPF ou CNPJ]";
            loteSend.CpfCnpj.Item = loteRps.CpfCnpjRemetente;
            loteSend.CpfCnpj.ItemElementName = (loteRps.CpfCnpjRemetente.Length > 11
                ? ItemChoiceType.Cnpj
                : ItemChoiceType.Cpf);
            posicaoCodigo = "Informações Prestador: [Insc. Prestador]";
            loteSend.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            posicaoCodigo = "Informações Prestador: [Num. Lote]";
            loteSend.NumeroLote = loteRps.Numero;
            if (!string.IsNullOrEmpty(loteRps.Id))
                loteSend.Id = loteRps.Id;
            else
                loteSend.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente +
                              loteRps.Numero;
            loteSend.versao = VersaoSchema;
            loteSend.QuantidadeRps = loteRps.ListaRps.Count;
            loteSend.ListaRps = InicializarGenerico(out posicaoCodigo, loteRps);

            return enviar;
        }

        /// <summary>
        /// Same mapping as InicializarAbrasf, for the generic model. Amounts come from the nested
        /// Valores object, taker fields from Tomador and intermediary fields from Intermediario. If
        /// one of those nested objects is null, reading its fields throws NullReferenceException
        /// and the lot is rejected.
        /// </summary>
        private tcDeclaracaoPrestacaoServico[] InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            var listaRps = new tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];
            var i = 0;
            foreach (var rpsAbrs in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (i + 1) + ".");

                var dPrestServico = new tcDeclaracaoPrestacaoServico();
                var infDPServico = new tcInfDeclaracaoPrestacaoServico();
                var infRps = new tcInfRps();

                dPrestServico.InfDeclaracaoPrestacaoServico = infDPServico;
                infDPServico.Rps = infRps;
                infRps.IdentificacaoRps = new tcIdentificacaoRps
                    {Numero = rpsAbrs.Numero, Serie = rpsAbrs.Serie, Tipo = ConvertUtils.GetSbyte(rpsAbrs.Tipo)};

                // With no Id in the input, the fallback joins "Rps", Numero, Serie and Tipo as
                // text, just as in the Abrasf mapping.
                if (!string.IsNullOrEmpty(rpsAbrs.Id))
                    infDPServico.Id = rpsAbrs.Id;
                else
                    infDPServico.Id = "Rps" + rpsAbrs.Numero + rpsAbrs.Serie + rpsAbrs.Tipo;

                posicaoCodigo = "Data de Emissão";
                infRps.DataEmissao = DateTime.Parse(rpsAbrs.DataEmissao);
                posicaoCodigo = "Status";
                infRps.Status = ConvertUtils.GetSbyte(rpsAbrs.Status);
                posicaoCodigo = "RegimeEspecialTributacao";

                if (!string.IsNullOrEmpty(rpsAbrs.RegimeEspecialTributacao) &&
                    rpsAbrs.RegimeEspecialTributacao != "0")
                {
                    infDPServico.RegimeEspecialTributacao =
                        Convert.ToSByte(rpsAbrs.RegimeEspecialTributacao);
                    infDPServico.RegimeEspecialTributacaoSpecified = true;
                }

                // Same yes/no rule: only "S" or "1" give 1, anything else gives 2. Here the
                // incentive flag is read from IncentivadorCulturalFiscal.
                var optantes = rpsAbrs.OptanteSimplesNacional == "S" || rpsAbrs.OptanteSimplesNacional == "1";
                infDPServico.OptanteSimplesNacional = (sbyte) (optantes ? 1 : 2);
                var incentivador = rpsAbrs.IncentivadorCulturalFiscal == "S" ||
                                   rpsAbrs.IncentivadorCulturalFiscal == "1";
                infDPServico.IncentivoFiscal = (sbyte) (incentivador ? 1 : 2);

                if (!string.IsNullOrWhiteSpace(rpsAbrs.DataCompetencia))
                    infDPServico.Competencia = DateTime.Parse(rpsAbrs.DataCompetencia);

                infRps.Status = ConvertUtils.GetSbyte(rpsAbrs.Status);
                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(rpsAbrs.NumSubstituido))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rpsAbrs.NumSubstituido,
                        Serie = rpsAbrs.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(rpsAbrs.TipoSubstituido)
                    };
                }

                infDPServico.Servico = new tcDadosServico {Valores = new tcValoresDeclaracaoServico()};
                posicaoCodigo = "Valor Serviços";
                // ValorServicos comes from Valores and, like the other amounts, is parsed with the
                // thread's culture.
                if (!string.IsNullOrEmpty(rpsAbrs.Valores.ValorServicos))
                    infDPServico.Servico.Valores.ValorServicos = decimal.Parse(rpsAbrs.Valores.ValorServicos);
                if (!string.IsNullOrEmpty(rpsAbrs.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infDPServico.Servico.Valores.ValorDeducoes = decimal.Parse(rpsAbrs.Valores.ValorDeducoes);
                    infDPServico.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infDPServico.Servico.Valores.ValorPis = decimal.Parse(rpsAbrs.Valores.ValorPis);
                    infDPServico.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infDPServico.Servico.Valores.ValorCofins = decimal.Parse(rpsAbrs.Valores.ValorCofins);
                    infDPServico.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infDPServico.Servico.Valores.ValorInss = decimal.Parse(rpsAbrs.Valores.ValorInss);
                    infDPServico.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infDPServico.Servico.Valores.ValorIr = decimal.Parse(rpsAbrs.Valores.ValorIr);
                    infDPServico.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infDPServico.Servico.Valores.ValorCsll = decimal.Parse(rpsAbrs.Valores.ValorCsll);
                    infDPServico.Servico.Valores.ValorCsllSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infDPServico.Servico.Valores.OutrasRetencoes = decimal.Parse(rpsAbrs.Valores.OutrasRetencoes);
                    infDPServico.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    infDPServico.Servico.Valores.Aliquota = decimal.Parse(rpsAbrs.Valores.Aliquota);
                    infDPServico.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infDPServico.Servico.Valores.ValorIss = decimal.Parse(rpsAbrs.Valores.ValorIss);
                    infDPServico.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";


                    infDPServico.Servico.Valores.DescontoCondicionado =
                        decimal.Parse(rpsAbrs.Valores.DescontoCondicionado);
                    infDPServico.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";

                    infDPServico.Servico.Valores.DescontoIncondicionado =
                        decimal.Parse(rpsAbrs.Valores.DescontoIncondicionado);
                    infDPServico.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                posicaoCodigo = "Iss Retido";
                // IssRetido is mandatory here as well; text that does not parse is logged and
                // thrown with stage "Iss Retido".
                if (!sbyte.TryParse(rpsAbrs.IssRetido, out var iss))
                {
                    ProjetoBase.Log.Error(
                        "Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                    throw new Exception(
                        "Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                }

                infDPServico.Servico.IssRetido = iss;

                if (!string.IsNullOrEmpty(rpsAbrs.ItemListaServico))
                    infDPServico.Servico.ItemListaServico = rpsAbrs.ItemListaServico;
                if (!string.IsNullOrEmpty(rpsAbrs.ResponsavelRetencao))
                {
                    posicaoCodigo = "Responsável retenção";
                    infDPServico.Servico.ResponsavelRetencao =
                        ConvertUtils.GetSbyte(rpsAbrs.ResponsavelRetencao);
                    infDPServico.Servico.ResponsavelRetencaoSpecified = true;
                }

                if (!string.IsNullOrWhiteSpace(rpsAbrs.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infDPServico.Servico.CodigoCnae = Convert.ToInt32(rpsAbrs.CodigoCnae);
                    infDPServico.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.CodigoTributacaoMunicipio))
                {
                    infDPServico.Servico.CodigoTributacaoMunicipio =
                        rpsAbrs.CodigoTributacaoMunicipio;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.Discriminacao))
                    infDPServico.Servico.Discriminacao = rpsAbrs.Discriminacao;
                if (!string.IsNullOrWhiteSpace(rpsAbrs.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infDPServico.Servico.CodigoMunicipio = int.Parse(rpsAbrs.CodigoMunicipio);
                }

                if (!string.IsNullOrEmpty(rpsAbrs.CodigoPais))
                    infDPServico.Servico.CodigoPais = rpsAbrs.CodigoPais;

                posicaoCodigo = "ExigibilidadeIss";
                // Here ExigibilidadeISS comes from NaturezaOperacaoExigibilidadeIss. It is
                // mandatory in the same way: sbyte.Parse throws when it is empty or null.
                infDPServico.Servico.ExigibilidadeISS = sbyte.Parse(rpsAbrs.NaturezaOperacaoExigibilidadeIss);

                if (!string.IsNullOrWhiteSpace(rpsAbrs.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência";
                    infDPServico.Servico.MunicipioIncidencia = Convert.ToInt32(rpsAbrs.MunicipioIncidencia);
                    infDPServico.Servico.MunicipioIncidenciaSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.NumeroProcesso))
                    infDPServico.Servico.NumeroProcesso = rpsAbrs.NumeroProcesso;
                posicaoCodigo = "Dados do prestador";
                // Every RPS gets the provider of the lot header, tagged Cnpj above 11 characters
                // of CpfCnpjRemetente.
                infDPServico.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj {Item = loteRps.CpfCnpjRemetente}
                };
                infDPServico.Prestador.CpfCnpj.ItemElementName = (loteRps.CpfCnpjRemetente.Length > 11
                    ? ItemChoiceType.Cnpj
                    : ItemChoiceType.Cpf);
                infDPServico.Prestador.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;

                infDPServico.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(rpsAbrs.Tomador.RazaoSocialTomador))
                    infDPServico.Tomador.RazaoSocial = rpsAbrs.Tomador.RazaoSocialTomador;
                // Taker identification follows the Abrasf rules, reading from the nested Tomador
                // object.
                if (!string.IsNullOrEmpty(rpsAbrs.Tomador.CpfCnpjTomador) ||
                    !string.IsNullOrEmpty(rpsAbrs.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infDPServico.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rpsAbrs.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infDPServico.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        infDPServico.Tomador.IdentificacaoTomador.CpfCnpj.Item = rpsAbrs.Tomador.CpfCnpjTomador;

                        infDPServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                            (infDPServico.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length >
                                              11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf);
                    }

                    if (!string.IsNullOrEmpty(rpsAbrs.Tomador.InscricaoMunicipalTomador))
                        infDPServico.Tomador.IdentificacaoTomador.InscricaoMunicipal =
                            rpsAbrs.Tomador.InscricaoMunicipalTomador;
                }

                if (!string.IsNullOrEmpty(rpsAbrs.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infDPServico.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = rpsAbrs.Tomador.EnderecoTomador,
                        Numero = rpsAbrs.Tomador.NumeroEnderecoTomador
                    };
                    if (!string.IsNullOrEmpty(rpsAbrs.Tomador.ComplementoTomador))
                        infDPServico.Tomador.Endereco.Complemento = rpsAbrs.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rpsAbrs.Tomador.BairroTomador))
                        infDPServico.Tomador.Endereco.Bairro = rpsAbrs.Tomador.BairroTomador;
                    if (!string.IsNullOrEmpty(rpsAbrs.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infDPServico.Tomador.Endereco.CodigoMunicipio =
                            int.Parse(rpsAbrs.Tomador.CodigoMunicipioTomador);
                        infDPServico.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infDPServico.Tomador.Endereco.Uf = rpsAbrs.Tomador.UfTomador;

                    if (!string.IsNullOrEmpty(rpsAbrs.Tomador.CodigoPaisTomador))
                        infDPServico.Tomador.Endereco.CodigoPais = rpsAbrs.Tomador.CodigoPaisTomador;

                    if (!string.IsNullOrEmpty(rpsAbrs.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infDPServico.Tomador.Endereco.Cep = rpsAbrs.Tomador.CepTomador;
                    }
                }

                // The phone is taken from TelefoneCompletoTomador; the contact element appears
                // only when it or the e-mail is present.
                if (!string.IsNullOrEmpty(rpsAbrs.Tomador.EmailTomador) ||
                    !string.IsNullOrEmpty(rpsAbrs.Tomador.TelefoneCompletoTomador))
                {
                    infDPServico.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rpsAbrs.Tomador.EmailTomador))
                        infDPServico.Tomador.Contato.Email = rpsAbrs.Tomador.EmailTomador;
                    if (!string.IsNullOrEmpty(rpsAbrs.Tomador.TelefoneCompletoTomador))
                        infDPServico.Tomador.Contato.Telefone = rpsAbrs.Tomador.TelefoneCompletoTomador;
                }

                // Created when any intermediary field is present; IdentificacaoIntermediario is
                // always added inside it.
                if ((!string.IsNullOrEmpty(rpsAbrs.Intermediario.RazaoSocial) ||
                     !string.IsNullOrEmpty(rpsAbrs.Intermediario.Inscricao)) ||
                    !string.IsNullOrEmpty(rpsAbrs.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infDPServico.Intermediario = new tcDadosIntermediario();

                    if (!string.IsNullOrEmpty(rpsAbrs.Intermediario.RazaoSocial))
                        infDPServico.Intermediario.RazaoSocial = rpsAbrs.Intermediario.RazaoSocial;

                    infDPServico.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rpsAbrs.Intermediario.Inscricao))
                        infDPServico.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal =
                            rpsAbrs.Intermediario.Inscricao;
                    if (!string.IsNullOrEmpty(rpsAbrs.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infDPServico.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj();
                        infDPServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item =
                            rpsAbrs.Intermediario.CpfCnpj;
                        infDPServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName =
                            (infDPServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item
                                                  .Length > 11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf);
                    }
                }

                if (!string.IsNullOrEmpty(rpsAbrs.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infDPServico.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rpsAbrs.CcArt,
                        CodigoObra = rpsAbrs.CcCodigoObra
                    };
                }

                // Each mapped RPS goes into the next array slot in list order.
                listaRps[i] = dPrestServico;
                i++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            return listaRps;
        }

        /// <summary>
        /// Parses lot text into a model. Text starting with "GN" goes to TabelaDados.GerarGenerico
        /// and yields a Lote; any other text goes to GerarAbrasf and yields a LoteRpsAbrasf. When
        /// the parser returns false, the serialized retNfseEasy it filled is returned instead, so
        /// callers must test for string before casting. Null text throws NullReferenceException on
        /// StartsWith, which the calling methods catch.
        /// </summary>
        private object GerarLoteRps(out string posicaoCodigo, string conteudoLoteTxt)
        {
            var generico = conteudoLoteTxt.StartsWith("GN");
            posicaoCodigo = "Iniciando validação de dados.";
            if (generico)
            {
                // The parser returns false for invalid content and puts the reason into the
                // thread-static retNfseEasy through the out parameter.
                if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out Lote loteGenerico, out retNfseEasy))
                {
                    return retNfseEasy.SerializeToXml();
                }

                return loteGenerico;
            }

            if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out Entidades.LoteRpsAbrasf rps,
                out retNfseEasy))
            {
                return retNfseEasy.SerializeToXml();
            }

            return rps;
        }

        /// <summary>
        /// Reads a serialized stream into a string. Flush and Position = 0 make ReadToEnd start at
        /// the first byte. Closing the StreamReader also closes the underlying stream, so a caller
        /// must not reuse the stream afterwards.
        /// </summary>
        private string GerarLoteRpsXml(MemoryStream ms)
        {
            ms.Flush();
            ms.Position = 0;

            var sr = new StreamReader(ms);
            var conteudoXml = sr.ReadToEnd();

            sr.Close();
            ms.Close();

            return conteudoXml;
        }


        /// <summary>
        /// Loads the certificate from certFileNameOrThumbPrint, with senha as the password. The
        /// third argument is true when the X509KeyStorageFlags setting is not blank. The method
        /// returns null when the certificate can be used. Otherwise it returns a serialized
        /// RetNfseEasy: -1058 for an incomplete chain, -1059 for an expired certificate, -1060 for
        /// a missing one. Callers treat any non-null value as the final reply.
        /// </summary>
        private static string GetCertificado(out X509Certificate2 cert, string certFileNameOrThumbPrint,
            string senha)
        {
            cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(
                Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out var situacao);
            // Only three situations produce an error. Every other situation falls through to null,
            // and the loaded cert is then used as it is.
            switch (situacao)
            {
                case CertificadoUtils.SituacaoCertificado.IncompletaInvalida:
                    return new RetNfseEasy(
                        "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                        .SerializeToXml();
                case CertificadoUtils.SituacaoCertificado.Vencida:
                    return new RetNfseEasy(
                            "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                        .SerializeToXml();
                case CertificadoUtils.SituacaoCertificado.Nula:
                    return new RetNfseEasy(
                            "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                        .SerializeToXml();
            }

            return null;
        }


        /// <summary>
        /// Signs a whole lot and returns a service client ready for the call. AssinaListaRps first
        /// signs each Rps element under ListaRps. The resulting stream is then signed again at
        /// rootLoteRps, so the lot signing receives a document that already contains the Rps
        /// signatures. The client is resolved by IBGE code, the certificate is added to its
        /// ClientCertificates, and EasySslValidator.ShowPropertiesServicePoint is called with the
        /// client's Url.
        /// </summary>
        private static NfseWSService GetWebService(out string xmlAssinado, string conteudoLoteXml,
            X509Certificate2 cert, string codIbgeMunicipio, string rootLoteRps)
        {
            var loteEnvio = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));
            const string path = "ListaRps";
            const string idItem = "Rps";
            loteEnvio = AssinaDocs.AssinaListaRps(loteEnvio, path, idItem, cert);

            ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

            // The lot signature is applied after the Rps signatures, and the output becomes the
            // string sent, so nothing may modify the XML after this point.
            xmlAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(loteEnvio, rootLoteRps, cert));
            ProjetoBase.Log.Debug(
                $"Assinatura do lote terminada. NFS-e assinada:{Environment.NewLine}{FormatarUtils.GetFormatXml(xmlAssinado)}");

            var ws = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
            ws.ClientCertificates.Add(cert);

            EasySslValidator.ShowPropertiesServicePoint(ws.Url);

            return ws;
        }

        /// <summary>
        /// Same signing sequence as GetWebService, but it returns a client of the
        /// NfseServicesService type from the wsMaringaV201 proxy namespace; the two methods differ
        /// only in the client type.
        /// </summary>
        private static RenriDex.wsMaringaV201.NfseServicesService GetWebService1(out string xmlAssinado,
            string conteudoLoteXml, X509Certificate2 cert, string codIbgeMunicipio, string rootLoteRps)
        {
            var loteEnvio = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));
            const string path = "ListaRps";
            const string idItem = "Rps";
            loteEnvio = AssinaDocs.AssinaListaRps(loteEnvio, path, idItem, cert);

            ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

            xmlAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(loteEnvio, rootLoteRps, cert));
            ProjetoBase.Log.Debug(
                $"Assinatura do lote terminada. NFS-e assinada:{Environment.NewLine}{FormatarUtils.GetFormatXml(xmlAssinado)}");

            var ws = WsHelper.GetWebService<RenriDex.wsMaringaV201.NfseServicesService>(codIbgeMunicipio);
            ws.ClientCertificates.Add(cert);

            EasySslValidator.ShowPropertiesServicePoint(ws.Url);

            return ws;
        }
    }
}
