/*
 * Connects the NFS-e operations of Implementacao to a SOAP service reached through the
 * wsCoplanV202 proxy, at schema version 2.02. TXT input is parsed by TabelaDados into a generic
 * lot or an Abrasf lot, chosen by a leading "GN". InicializarGenerico or InicializarAbrasf then
 * maps it into an EnviarLoteRpsSincronoEnvio, which is serialized and either signed as a whole lot
 * or cut down to its first RPS for single-note generation. Every service call keeps the same
 * order: override SSL validation with the shared expect-100 flag, load and check the certificate,
 * build or sign the XML, wrap header and data in CDATA with MontarInput, call the proxy, and
 * restore validation in a finally block. Errors caught inside an operation become RetNfseEasy
 * messages, held in a per-thread static field and returned as strings.
 */
namespace RenriDex.CoplanV202
{
    using Entidades;
    using FrameWork;
    using log4net;
    using SharedUtils;
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Xml;

    /// <summary>
    /// Overrides the provider operations of Implementacao for one municipality code. The public
    /// overrides either delegate to another override or to one of the two private Internal methods,
    /// or they talk to the proxy directly. The only state is the two static fields below, so
    /// instances add no state of their own beyond what the constructor writes into the shared flag.
    /// </summary>
    internal class CoplanV202 : Implementacao
    {
        /// <summary>
        /// Marked ThreadStatic, so each thread sees its own value and concurrent calls on different
        /// threads do not overwrite each other's message. TabelaDados fills it through an out
        /// argument when parsing fails. The catch blocks replace it with a new message before
        /// serializing it. On a thread that has never assigned it, it starts as null.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy RetNfseEasy;

        /// <summary>
        /// Static but not ThreadStatic, so one value is shared by every instance and thread. Each
        /// constructor overwrites it, and every call to EasySslValidator.OverrideValidation reads
        /// whatever value the most recent constructor left.
        /// </summary>
        internal static bool SetExpect100Continue;

        /// <summary>
        /// Fixed at "2.02". The same value goes into both version fields of the header built by
        /// GerarCabecalho and into the versao attribute of every lot built by the two Inicializar
        /// methods.
        /// </summary>
        internal static string VersaoSchema
        {
            get { return "2.02"; }
        }

        /// <summary>
        /// Reads the Expects100Continue attribute for the given municipality from the municipality
        /// configuration and stores it in the shared static flag. The codIbgeMunicipio value is
        /// used only for that lookup and for logging. It is not kept on the instance, so later
        /// calls pass the code again.
        /// </summary>
        public CoplanV202(string codIbgeMunicipio)
        {
            // Pushes a label onto the log4net NDC stack for the duration of the using block. Log
            // lines written inside therefore carry the method name, and the label is popped on
            // every exit, including returns and exceptions. The same pattern wraps every method
            // below.
            using (ThreadContext.Stacks["NDC"].Push("CoplanV202"))
            {
                // Only the thread running the constructor gets en-US. The decimal.Parse,
                // DateTime.Parse and sbyte.Parse calls in the mapping methods use the culture of
                // whatever thread runs them, so "1500.50" reads as 1500.50 when they run here.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                ProjetoBase.Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // bool.TryParse accepts only "true" or "false", ignoring case and surrounding
                // whitespace. Any other value, including a missing attribute, lands in this branch
                // with the flag off and an error logged instead of an exception.
                if (!bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expects100Continue), out SetExpect100Continue))
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        /// <summary>
        /// Accepts a TXT lot, parses it, maps it to the synchronous lot-sending structure,
        /// serializes it to XML and hands it to InternalRecepcionarLoteRpsV2, which signs and sends
        /// it. Parse failures return the parser's own message without contacting the service.
        /// Exceptions thrown while mapping or serializing are reported as code -1020, with the last
        /// step reached appended.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método CoplanV202.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                ProjetoBase.Log.Debug(string.Format("codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                string posicaoCodigo = string.Empty;

                try
                {
                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteGenerico = new RenriDex.Entidades.Generico.Lote();
                    // The prefix decides the parser: text starting with "GN" goes through
                    // GerarGenerico into a generic Lote, and anything else goes through
                    // GerarAbrasf. A null string throws here, and the catch below turns that into
                    // the -1020 message.
                    var generico = conteudoLoteTxt.StartsWith("GN");

                    // posicaoCodigo is a breadcrumb. It is overwritten before each risky step, so
                    // the catch can tell where processing stopped.
                    posicaoCodigo = "Iniciando validação de dados.";
                    if (generico)
                    {
                        // When the parser rejects the text, it has already filled the per-thread
                        // RetNfseEasy through the out argument. That message is serialized and
                        // returned, so no certificate is loaded and no request is sent.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteGenerico, out RetNfseEasy))
                        {
                            return RetNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out RetNfseEasy))
                        {
                            return RetNfseEasy.SerializeToXml();
                        }
                    }

                    // posicaoCodigo is passed as an out argument, which aliases this local. Every
                    // assignment the mapping method makes lands here immediately, so if
                    // decimal.Parse fails on a bad PIS value, the catch still sees "Valor PIS".
                    var enviarLote = generico ? InicializarGenerico(out posicaoCodigo, loteGenerico) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    // Serializes into a stream, then rewinds it to position 0 before reading.
                    // Reading from where writing stopped would return an empty string. The reader
                    // and the stream are closed by hand because no using block covers them.
                    var memXml = XmlUtils.SerializeToXmlStream(enviarLote);
                    memXml.Flush();
                    memXml.Position = 0;
                    var sr = new StreamReader(memXml);
                    var conteudoLoteXml = sr.ReadToEnd();
                    sr.Close();
                    memXml.Close();

                    ProjetoBase.Log.Debug("Lote xml Gerado: " + conteudoLoteXml);
                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";

                    // The serialized lot is still unsigned at this point. Signing with the
                    // caller's certificate happens inside InternalRecepcionarLoteRpsV2 through
                    // AssinarXml, just before the request is sent.
                    return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // Builds the error detail from the exception's message and stack trace plus
                    // the breadcrumb. For example, an empty IssRetido makes sbyte.Parse throw with
                    // posicaoCodigo set to the IssRetido label, and that label ends up after the
                    // stack trace in the returned message.
                    var errMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    errMsg += "Erro em RecepcionarLoteRpsTxtV2: " + posicaoCodigo;
                    ProjetoBase.Log.Error("Erro em (JoaoPessoaPBV20) ws.RecepcionarLoteRpsTxtV2().", ex);
                    RetNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", errMsg);
                    return RetNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Consultation needs no TXT parsing, so the generic entry point forwards its arguments
        /// unchanged to ConsultarLoteRpsV2.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método CoplanV202.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Forwards directly to CancelarNfseV2 with the same arguments. The cancellation code is
        /// interpreted only there.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método CoplanV202.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return CancelarNfseV2(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Makes no service call. It only formats the municipality code and the text into a fixed
        /// sentence, which lets a caller confirm that requests reach this implementation.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método CoplanV202.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                return string.Format("Método chamado CoplanV202.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        /// <returns>Xml convertido em Txt</returns>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            // Cuts the reply down to a single ConsultarLoteRpsResposta document and converts it to
            // the TXT protocol with the Abrasf 2.01 converter. Any exception in either step
            // becomes a -1031 message in text form rather than XML.
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método CoplanV202.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try
                {
                    // Se existir mais de um documento XML no retorno (realiza o tratamento para enviar apenas um)
                    var pos = xml.IndexOf("</ConsultarLoteRpsResposta>", StringComparison.Ordinal);

                    // 27 is the length of "</ConsultarLoteRpsResposta>", so the substring ends
                    // right after the closing '>'. If the tag starts at index 500, Substring(0,
                    // 527) keeps the first document and drops anything after it. When the tag is
                    // not found, IndexOf gives -1 and the whole string is kept.
                    if (pos > 0)
                        xml = xml.Substring(0, pos + 27);

                    // Conversion to text is delegated to the Abrasf 2.01 protocol converter. This
                    // class only decides which part of the reply is passed in.
                    return AbrasfV201.ProtocoloAbrasfV201.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    // The full received XML is written to the error log together with the
                    // municipality code. The return uses MsgErrToStringTxt because this
                    // operation's contract is text output, unlike the other methods, which return
                    // serialized XML.
                    ProjetoBase.Log.Error(string.Format("[CoplanV202] Erro em ws.ConverterXml2Txt().{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}Codigo Municipio: [{1}], {0}XML Recebido: {2}", Environment.NewLine, codIbgeMunicipio, xml), ex);
                    var errMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", errMsg);
                    return RetNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// Entry point for callers that already have the lot XML. It skips TXT parsing and mapping
        /// and goes straight to signing and sending.
        /// </summary>
        internal override string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método CoplanV202.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Entry point for callers that already have GerarNfseEnvio XML. The namespace cleanup,
        /// signing and sending all happen in InternalGerarNfseV2.
        /// </summary>
        internal override string GerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método CoplanV202.GerarNfseV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Parses TXT exactly as EnviarLoteGenerico does and builds the full lot structure. It then
        /// sends only one RPS through the single-note generation call, InternalGerarNfseV2.
        /// Exceptions are reported as -1053 with the breadcrumb appended.
        /// </summary>
        internal override string GerarNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseTxtV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método CoplanV202.GerarNfseV2Txt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                string posicaoCodigo = string.Empty;

                try
                {
                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteGenerico = new RenriDex.Entidades.Generico.Lote();
                    // Same "GN" prefix rule as lot sending: generic parser for "GN", Abrasf parser
                    // otherwise. Both parse failures return the parser's message without
                    // contacting the service.
                    bool generico = conteudoRpsTxt.StartsWith("GN");

                    posicaoCodigo = "Iniciando validação de dados.";
                    if (generico)
                    {
                        if (!TabelaDados.GerarGenerico(conteudoRpsTxt, out loteGenerico, out RetNfseEasy))
                        {
                            return RetNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoRpsTxt, out loteRpsAbrasf, out RetNfseEasy))
                        {
                            return RetNfseEasy.SerializeToXml();
                        }
                    }

                    var enviarLote = generico ? InicializarGenerico(out posicaoCodigo, loteGenerico) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    // Only the first declaration of the mapped lot is wrapped. Any further RPS in
                    // the text are parsed and mapped but not sent. An empty list makes First throw
                    // InvalidOperationException, which the catch reports as -1053.
                    var gerarNfse = new GerarNfseEnvio
                    {
                        Rps = enviarLote.LoteRps.ListaRps.First()
                    };

                    ProjetoBase.Log.Debug("Inicia serialização do Rps.");
                    var memXml = XmlUtils.SerializeToXmlStream(gerarNfse);
                    memXml.Flush();
                    memXml.Position = 0;
                    var sr = new StreamReader(memXml);
                    var conteudoRpsXmlInt = sr.ReadToEnd();
                    sr.Close();
                    memXml.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do Rps.");
                    posicaoCodigo = "Executando chamada do método para envio do Rps.";

                    // conteudoRpsXmlInt is unsigned and may carry serializer namespace
                    // declarations. InternalGerarNfseV2 cleans the GerarNfseEnvio root and signs
                    // the Rps before sending.
                    return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsXmlInt, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // posicaoCodigo tells where processing stopped, for example the last field the
                    // mapping method touched, or the final send step if the failure came after
                    // serialization.
                    var errMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    errMsg += "Erro em GerarNfseTxtV2: " + posicaoCodigo;
                    ProjetoBase.Log.Error("Erro em ws.GerarNfseTxtV2().", ex);
                    RetNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|", errMsg);
                    return RetNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Builds a ConsultarLoteRpsEnvio with the provider identity and protocol, serializes it,
        /// and sends it unsigned to CONSULTARLOTERPS with the certificate attached for the HTTPS
        /// connection. The service reply is returned trimmed. Any exception becomes a -1015
        /// message.
        /// </summary>
        internal override string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método CoplanV202.ConsultarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    // Must come first inside the try. The matching RestoreValidation in finally
                    // then undoes it on every path out, including the early certificate returns
                    // below.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The third argument is true whenever the X509KeyStorageFlags app setting
                    // holds any non-blank text. How that changes loading is decided inside
                    // CertificadoUtils.
                    var certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    // Only these three states stop the operation, each with its own code from
                    // -1058 to -1060. Any other state falls through, and the loaded certificate is
                    // used.
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CadeiaCertificacaoIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNuloOuInexistente:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    var consultarLoteRps = new ConsultarLoteRpsEnvio();
                    consultarLoteRps.Prestador = new tcIdentificacaoPrestador();
                    consultarLoteRps.Prestador.CpfCnpj = new tcCpfCnpj();
                    consultarLoteRps.Prestador.CpfCnpj.Item = cnpj;
                    // The characters '.', '-' and '/' are removed only for counting. An
                    // 18-character masked CNPJ shrinks to 14 digits and is tagged Cnpj, while 11
                    // digits or fewer are tagged Cpf. Item still receives the string exactly as
                    // the caller passed it.
                    consultarLoteRps.Prestador.CpfCnpj.ItemElementName = FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    consultarLoteRps.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarLoteRps.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // Unlike generation and cancellation, the consultation XML goes to the service
                    // without an XML signature. The certificate is used only as the proxy's client
                    // certificate.
                    var consulta = XmlUtils.Serialize(consultarLoteRps);

                    ProjetoBase.Log.Debug($"Objeto Consulta Serializado, XML:{Environment.NewLine}{FormatarUtils.GetFormatXml(consulta)}");

                    // The proxy comes from WsHelper for this municipality code. The certificate is
                    // added to its ClientCertificates so the HTTPS request can present it.
                    var ws = WsHelper.GetWebService<wsCoplanV202.nfse_web_service>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (CoplanV202) ws.ConsultarLoteRps().");
                    // MontarInput wraps a freshly generated 2.02 header and this XML as two CDATA
                    // sections, the two parts the proxy's input type carries.
                    var result = ws.CONSULTARLOTERPS(MontarInput(consulta));
                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarLoteRps(): {Environment.NewLine}{result.outputXML.Trim()}");
                    // A successful reply is returned as the service's own XML, only trimmed. Local
                    // failures return RetNfseEasy XML instead, so callers must handle both shapes.
                    return result.outputXML.Trim();
                }
                catch (Exception ex)
                {
                    // Any failure, from serialization to the network call, is reported with the
                    // same -1015 code and the exception's message and stack trace.
                    var errMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em ws.ConsultarLoteRps().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", errMsg);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs on every exit from the try, including the early returns in the
                    // certificate switch and the catch path. The validation override set above
                    // therefore does not outlive this call.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Identifies one RPS by number, series and type under the given provider, and queries
        /// CONSULTARNFSEPORRPS with an unsigned request. The certificate handling, validation
        /// override and error codes follow the same order as ConsultarLoteRpsV2.
        /// </summary>
        internal override string ConsultarNfsePorRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método CoplanV202.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CadeiaCertificacaoIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNuloOuInexistente:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    var consultarNfseRps = new ConsultarNfseRpsEnvio();
                    consultarNfseRps.Prestador = new tcIdentificacaoPrestador();
                    consultarNfseRps.Prestador.CpfCnpj = new tcCpfCnpj();
                    consultarNfseRps.Prestador.CpfCnpj.Item = cnpj;
                    consultarNfseRps.Prestador.CpfCnpj.ItemElementName = FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    consultarNfseRps.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarNfseRps.IdentificacaoRps = new tcIdentificacaoRps();
                    consultarNfseRps.IdentificacaoRps.Numero = numRps;
                    consultarNfseRps.IdentificacaoRps.Serie = serieRps;
                    try
                    {
                        // Convert.ToSByte accepts -128 to 127, so "1" gives 1, while "200"
                        // overflows and "A" fails to parse. A null tipoRps converts to 0 without
                        // throwing.
                        consultarNfseRps.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // The conversion failure returns this plain sentence, not RetNfseEasy XML.
                        // The finally block still restores SSL validation.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var consulta = XmlUtils.Serialize(consultarNfseRps);

                    ProjetoBase.Log.Debug($"Objeto Consulta Serializado, XML:{Environment.NewLine}{FormatarUtils.GetFormatXml(consulta)}");

                    ProjetoBase.Log.Debug($"Iniciando chamada ao Web Service (CoplanV202) ws.ConsultarNfsePorRpsV2().");
                    var ws = WsHelper.GetWebService<wsCoplanV202.nfse_web_service>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(certificado);
                    var result = ws.CONSULTARNFSEPORRPS(MontarInput(consulta));
                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarNfsePorRps(): {Environment.NewLine}{result.outputXML.Trim()}");
                    return result.outputXML.Trim();
                }
                catch (Exception ex)
                {
                    var errMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em ws.ConsultarNfsePorRps().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", errMsg);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Builds a cancellation request for one note, gives it a time-stamped Id, and serializes
        /// and cleans it. It then loads the certificate, signs the Pedido element with it, and
        /// sends the signed XML to CANCELARNFSE. Failures after the certificate checks come back as
        /// -1015.
        /// </summary>
        internal override string CancelarNfseV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseV2 - ws.CancelarNfse()"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método CoplanV202.CancelarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var pedidoCancelarNfse = new CancelarNfseEnvio();
                    pedidoCancelarNfse.Pedido = new tcPedidoCancelamento();
                    pedidoCancelarNfse.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    pedidoCancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                    pedidoCancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
                    pedidoCancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = cnpj;
                    pedidoCancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    pedidoCancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    pedidoCancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The municipality code is trimmed and converted, so " 1234567 " becomes
                    // 1234567. A non-numeric code throws FormatException before any certificate is
                    // loaded, and the catch reports it as -1015.
                    pedidoCancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());

                    // The code is optional. When it is absent, CodigoCancelamentoSpecified stays
                    // false, and XmlSerializer leaves the element out of the request.
                    if (!string.IsNullOrEmpty(codCancelamento))
                    {
                        pedidoCancelarNfse.Pedido.InfPedidoCancelamento.CodigoCancelamento = ConvertUtils.GetUltimoSbyte(codCancelamento);
                        pedidoCancelarNfse.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                    }

                    // The suffix format mixes literal letters with time fields, and the single 's'
                    // gives seconds without a leading zero. At 14:05:09.123 it yields
                    // "-14h05m9s123ms", so the Id is "Canc_" followed by the CNPJ as given, the
                    // note number and that suffix.
                    var idCancNfse = string.Format("Canc_{0}{1}{2}", cnpj, numNFSe, DateTime.Now.ToString("-HH'h'mm'm's's'fff'ms'"));
                    pedidoCancelarNfse.Pedido.InfPedidoCancelamento.Id = idCancNfse;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var protoCanc = XmlUtils.Serialize(pedidoCancelarNfse);
                    // Applied to the CancelarNfseEnvio root before signing, so the text the
                    // signature is computed over is the cleaned text.
                    protoCanc = XmlUtils.RemoverNamespaceW3C(protoCanc, "CancelarNfseEnvio");

                    ProjetoBase.Log.Debug($"Protocolo de Cancelamento: {Environment.NewLine}{protoCanc}");

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The certificate is loaded only after the request is built. Errors in
                    // building or serializing the request are therefore reported as -1015 even
                    // when the certificate would also have failed.
                    var cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CadeiaCertificacaoIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNuloOuInexistente:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    // The signing helpers work on streams. The XML is turned into UTF-8 bytes, and
                    // each helper returns a stream that replaces the variable.
                    var memProtocoloCanc = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(protoCanc));

                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                    // Signs the Pedido element under the CancelarNfseEnvio root. The same
                    // certificate is then attached to the proxy, so both the XML signature and the
                    // HTTPS client certificate come from one source.
                    memProtocoloCanc = AssinaDocs.AssinaLote(memProtocoloCanc, "CancelarNfseEnvio/Pedido", cert);
                    var protoCancXmlAssinada = XmlUtils.MsToString(memProtocoloCanc);

                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(protoCancXmlAssinada)));
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (CoplanV202) ws.CancelarNfse().");
                    var ws = WsHelper.GetWebService<wsCoplanV202.nfse_web_service>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(cert);
                    // The signed XML, not protoCanc, is what goes into the data CDATA. Sending the
                    // unsigned text would drop the signature.
                    var result = ws.CANCELARNFSE(MontarInput(protoCancXmlAssinada));
                    ProjetoBase.Log.Debug("Retorno do CancelarNfse(): " + Environment.NewLine + result.outputXML.Trim());

                    return result.outputXML.Trim();
                }
                catch (Exception ex)
                {
                    var errMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em ws.CancelarNfseV2().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", errMsg);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Shared sending path for both lot entry points. It checks the certificate, signs the RPS
        /// and then the lot with AssinarXml, and sends the result to RECEPCIONARLOTERPSSINCRONO.
        /// Exceptions are reported as -1037.
        /// </summary>
        private static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método CoplanV202.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CadeiaCertificacaoIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNuloOuInexistente:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    ProjetoBase.Log.Debug("Certificado carregado.");

                    var ws = WsHelper.GetWebService<wsCoplanV202.nfse_web_service>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (CoplanV202) ws.RecepcionarLoteRpsTxtV2().");
                    // AssinarXml runs inside the argument list, after the proxy already has the
                    // certificate. A signing failure therefore surfaces in the catch as -1037
                    // before any request is sent.
                    var result = ws.RECEPCIONARLOTERPSSINCRONO(MontarInput(AssinarXml(conteudoLoteXml, certificado)));
                    ProjetoBase.Log.Debug("Retorno do RecepcionarLoteRpsTxtV2(): " + Environment.NewLine + result.outputXML.Trim());
                    return result.outputXML.Trim();
                }
                catch (Exception ex)
                {
                    var errMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em RecepcionarLoteRpsTxtV20().", ex);
                    RetNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", errMsg);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Shared path for both note-generation entry points. It cleans the GerarNfseEnvio root,
        /// checks the certificate, signs the Rps element and sends the result to GERARNFSE.
        /// Exceptions are reported as -1015.
        /// </summary>
        private static string InternalGerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalGerarNfseV2 - ws.GerarNfse"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método CoplanV202.InternalGerarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    // The namespace cleanup happens before the certificate is even loaded, and
                    // well before signing. The signature is therefore taken over the cleaned XML
                    // that is actually sent.
                    conteudoRpsXml = XmlUtils.RemoverNamespaceW3C(conteudoRpsXml, "GerarNfseEnvio");

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CadeiaCertificacaoIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNuloOuInexistente:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    var memRps = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoRpsXml));
                    // Signs the Rps element under the GerarNfseEnvio root. Unlike lot sending,
                    // there is no second, outer signature here.
                    memRps = AssinaDocs.AssinaRps(memRps, "GerarNfseEnvio/Rps", cert);
                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");
                    var rpsXmlAssinada = XmlUtils.MsToString(memRps);

                    ProjetoBase.Log.Debug($"Assinatura do RPS terminada. XML assinado:{Environment.NewLine}{FormatarUtils.GetFormatXml(rpsXmlAssinada)}");
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (CoplanV202) ws.GerarNfse().");
                    var ws = WsHelper.GetWebService<wsCoplanV202.nfse_web_service>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(cert);
                    var result = ws.GERARNFSE(MontarInput(rpsXmlAssinada));
                    ProjetoBase.Log.Debug("Retorno do sr.GerarNfse(): " + Environment.NewLine + result.outputXML.Trim());

                    return result.outputXML.Trim();
                }
                catch (Exception ex)
                {
                    var errMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (CoplanV202) ws.GerarNfse().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", errMsg);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Builds the message header freshly on each call, with both version fields set to
        /// VersaoSchema. MontarInput places the serialized result in the header CDATA.
        /// </summary>
        private static string GerarCabecalho()
        {
            var cabec = new cabecalho
            {
                versao = VersaoSchema,
                versaoDados = VersaoSchema
            };

            return XmlUtils.Serialize(cabec);
        }

        /// <summary>
        /// Signs in two passes over the same stream chain. First each Rps under ListaRps is signed,
        /// then the EnviarLoteRpsSincronoEnvio root. Returns the signed XML as a string.
        /// </summary>
        private static string AssinarXml(string conteudoLoteXml, X509Certificate2 cert)
        {
            var memLote = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));
            memLote = AssinaDocs.AssinaListaRps(memLote, "ListaRps", "Rps", cert);
            ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

            // The lot signature is applied last, so the RPS signatures are already inside the lot
            // when its signature is computed. Adding them afterwards would change content the lot
            // signature covers.
            memLote = AssinaDocs.AssinaLote(memLote, "EnviarLoteRpsSincronoEnvio", cert);
            var memLoteXml = XmlUtils.MsToString(memLote);

            ProjetoBase.Log.Debug($"Assinatura do lote terminada. NFS-e assinada:{Environment.NewLine}{FormatarUtils.GetFormatXml(memLoteXml)}");
            return memLoteXml;
        }

        /// <summary>
        /// Maps a parsed generic lot into the synchronous lot-sending structure, one declaration
        /// per RPS, then wraps them with the lot-level provider identity. Required fields are
        /// parsed without guards, so bad text throws. posicaoCodigo, an alias of the caller's
        /// local, records the field being handled when that happens.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarGenerico(out string posicaoCodigo, RenriDex.Entidades.Generico.Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";
            // The array length and QuantidadeRps both come from the same ListaRps.Count. Because i
            // advances once per loop pass, every slot is filled and the count matches the array.
            var arrayDePrestacoes = new tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];
            var i = 0;

            foreach (var rps in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (i + 1) + ".");

                var declaracao = new tcDeclaracaoPrestacaoServico();
                var informacao = new tcInfDeclaracaoPrestacaoServico();
                var informacaoRps = new tcInfRps();
                declaracao.InfDeclaracaoPrestacaoServico = informacao;
                informacao.Rps = informacaoRps;
                informacaoRps.IdentificacaoRps = new tcIdentificacaoRps { Numero = rps.Numero, Serie = rps.Serie, Tipo = ConvertUtils.GetSbyte(rps.Tipo) };
                // Without an explicit Id, one is built by plain concatenation. Numero "15", Serie
                // "A" and Tipo "1" give "Rps15A1".
                if (!string.IsNullOrEmpty(rps.Id)) informacaoRps.Id = rps.Id;
                else informacaoRps.Id = "Rps" + rps.Numero + rps.Serie + rps.Tipo;

                posicaoCodigo = "DataEmissao";
                // DateTime.Parse and decimal.Parse use the culture of the current thread. The
                // constructor set en-US only on the thread it ran on.
                informacaoRps.DataEmissao = DateTime.Parse(rps.DataEmissao);
                posicaoCodigo = "Status";
                informacaoRps.Status = ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RegimeEspecialTributacao";
                // Both an empty value and "0" leave RegimeEspecialTributacaoSpecified false, so no
                // regime is serialized. "3" is converted to 3 and flagged as present.
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao) && rps.RegimeEspecialTributacao != "0")
                {
                    informacao.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    informacao.RegimeEspecialTributacaoSpecified = true;
                }

                var optanteSn = rps.OptanteSimplesNacional;
                // Only "S" or "1" map to 1. Any other value, including "N", "2", an empty string
                // or null, maps to 2.
                informacao.OptanteSimplesNacional = optanteSn == "S" || optanteSn == "1" ? (sbyte)1 : (sbyte)2;

                var incentivadorCultural = rps.IncentivadorCulturalFiscal;
                // Same two-value rule as the Simples Nacional flag: "S" or "1" become 1, and
                // everything else becomes 2.
                informacao.IncentivoFiscal = (incentivadorCultural == "S" || incentivadorCultural == "1") ? (sbyte)1 : (sbyte)2;

                posicaoCodigo = "CompetenciaV2";
                // This check uses IsNullOrWhiteSpace, unlike most others here. A value of only
                // spaces is skipped instead of reaching DateTime.Parse and throwing.
                if (!string.IsNullOrWhiteSpace(rps.DataCompetencia)) informacao.Competencia = DateTime.Parse(rps.DataCompetencia);

                posicaoCodigo = "RpsSubstituida";
                // The replaced-RPS block is created only when its number is present. Serie and
                // Tipo are then copied even if they are empty.
                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    informacaoRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rps.NumSubstituido,
                        Serie = rps.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubstituido)
                    };
                }

                informacao.Servico = new tcDadosServico
                {
                    Valores = new tcValoresDeclaracaoServico()
                };

                posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified companion, so it is set only when text is present
                // and otherwise keeps whatever the new tcValoresDeclaracaoServico holds.
                if (!string.IsNullOrEmpty(rps.Valores.ValorServicos)) informacao.Servico.Valores.ValorServicos = decimal.Parse(rps.Valores.ValorServicos);
                // Each optional amount follows the XmlSerializer convention: the value is
                // serialized only when its matching Specified flag is true. The breadcrumb is
                // updated inside the check, before the parse, so a bad value is reported under its
                // own label.
                if (!string.IsNullOrEmpty(rps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    informacao.Servico.Valores.ValorDeducoes = decimal.Parse(rps.Valores.ValorDeducoes);
                    informacao.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    informacao.Servico.Valores.ValorPis = decimal.Parse(rps.Valores.ValorPis);
                    informacao.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    informacao.Servico.Valores.ValorCofins = decimal.Parse(rps.Valores.ValorCofins);
                    informacao.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    informacao.Servico.Valores.ValorInss = decimal.Parse(rps.Valores.ValorInss);
                    informacao.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    informacao.Servico.Valores.ValorIr = decimal.Parse(rps.Valores.ValorIr);
                    informacao.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    informacao.Servico.Valores.ValorCsll = decimal.Parse(rps.Valores.ValorCsll);
                    informacao.Servico.Valores.ValorCsllSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    informacao.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.Valores.OutrasRetencoes);
                    informacao.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota - Grupo G01: digito formato d.dd";
                    informacao.Servico.Valores.Aliquota = decimal.Parse(rps.Valores.Aliquota);
                    informacao.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS - Grupo G01";
                    informacao.Servico.Valores.ValorIss = decimal.Parse(rps.Valores.ValorIss);
                    informacao.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado - Grupo G01";
                    informacao.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.Valores.DescontoCondicionado);
                    informacao.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado - Grupo G01";
                    informacao.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.Valores.DescontoIncondicionado);
                    informacao.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                posicaoCodigo = "Iss Retido - Grupo G01: 1(sim) ou 2(nao)";
                // Required field with no emptiness check. An empty, null or non-numeric IssRetido
                // makes sbyte.Parse throw, and the caller reports it with this breadcrumb. The
                // value itself is not range-checked here.
                informacao.Servico.IssRetido = sbyte.Parse(rps.IssRetido);
                posicaoCodigo = "Item Lista Serviço  - Grupo G";
                if (!string.IsNullOrEmpty(rps.ItemListaServico)) informacao.Servico.ItemListaServico = rps.ItemListaServico;
                posicaoCodigo = "Responsável Retenção - Grupo G01";

                if (!string.IsNullOrEmpty(rps.ResponsavelRetencao))
                {
                    posicaoCodigo = "Responsável retenção - Grupo G01 - RESPONSAVELRETENCAOV2";
                    informacao.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rps.ResponsavelRetencao);
                    informacao.Servico.ResponsavelRetencaoSpecified = true;
                }

                posicaoCodigo = "Código Cnae- Grupo G";
                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE - Grupo G";
                    informacao.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    informacao.Servico.CodigoCnaeSpecified = true;
                }
                posicaoCodigo = "Código Tributação Município - Grupo G";
                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio)) informacao.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                posicaoCodigo = "Discriminação - Grupo G";
                if (!string.IsNullOrEmpty(rps.Discriminacao)) informacao.Servico.Discriminacao = rps.Discriminacao;
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município - Grupo G";
                    informacao.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }

                posicaoCodigo = "Código País - Grupo G";
                if (!string.IsNullOrEmpty(rps.CodigoPais)) informacao.Servico.CodigoPais = rps.CodigoPais;
                posicaoCodigo = "Exigibilidade ISS - Grupo G01";
                // Also required and unguarded. The exigibilidade value comes from the
                // NaturezaOperacaoExigibilidadeIss field of the generic RPS, and parsing fails the
                // whole lot if it is empty.
                informacao.Servico.ExigibilidadeISS = sbyte.Parse(rps.NaturezaOperacaoExigibilidadeIss);

                posicaoCodigo = "Município Incidência";
                if (!string.IsNullOrEmpty(rps.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência - Grupo G";
                    informacao.Servico.MunicipioIncidencia = Convert.ToInt32(rps.MunicipioIncidencia);
                    informacao.Servico.MunicipioIncidenciaSpecified = true;
                }

                posicaoCodigo = "Número Processo - Grupo G";
                if (!string.IsNullOrEmpty(rps.NumeroProcesso)) informacao.Servico.NumeroProcesso = rps.NumeroProcesso;

                posicaoCodigo = "Dados do prestador";
                // The provider of every declaration is copied from the lot-level sender, so all
                // RPS in one lot carry the same CPF/CNPJ and municipal registration. The Cnpj/Cpf
                // choice compares the length of the string as given.
                informacao.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRps.CpfCnpjRemetente,
                        ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                    },
                    InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente
                };

                // A Tomador object is always attached, even when the RPS has no buyer data. Its
                // sub-objects are created only when their source fields have content.
                informacao.Tomador = new tcDadosTomador();
                posicaoCodigo = "Razão Social Tomador";
                if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador)) informacao.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;
                // The identification block appears when either the CPF/CNPJ or the municipal
                // registration is present. Inside it, each of the two is set only if it has
                // content.
                if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    informacao.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        informacao.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.Tomador.CpfCnpjTomador,
                            ItemElementName = rps.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }
                    posicaoCodigo = "Inscrição tomador";
                    if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador)) informacao.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
                }

                // The address is built only when the street is present. Number and Uf are copied
                // as they stand, and the municipality code is parsed and flagged Specified only
                // when given.
                if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    informacao.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = rps.Tomador.EnderecoTomador,
                        Numero = rps.Tomador.NumeroEnderecoTomador,
                    };
                    if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador)) informacao.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador)) informacao.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        informacao.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.Tomador.CodigoMunicipioTomador);
                        informacao.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    // Uf is copied without a check, so an empty state value is carried as is
                    // whenever a street exists.
                    informacao.Tomador.Endereco.Uf = rps.Tomador.UfTomador;
                    posicaoCodigo = "´Código país tomador";
                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoPaisTomador)) informacao.Tomador.Endereco.CodigoPais = rps.Tomador.CodigoPaisTomador;
                    posicaoCodigo = "CEP tomador";
                    if (!string.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        informacao.Tomador.Endereco.Cep = rps.Tomador.CepTomador;
                    }
                }
                posicaoCodigo = "Contato tomador";
                // A contact block is created when either e-mail or phone is present, and each is
                // copied only if non-empty.
                if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) || !string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                {
                    informacao.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador)) informacao.Tomador.Contato.Email = rps.Tomador.EmailTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador)) informacao.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                }
                posicaoCodigo = "Dados intermediário";
                // Any of the three intermediary fields triggers the block.
                // IdentificacaoIntermediario is then always created inside it, even when only the
                // company name was given.
                if (
                    (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial) || !string.IsNullOrEmpty(rps.Intermediario.Inscricao)) ||
                    !string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    informacao.Intermediario = new tcDadosIntermediario();
                    if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial)) informacao.Intermediario.RazaoSocial = rps.Intermediario.RazaoSocial;
                    informacao.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rps.Intermediario.Inscricao)) informacao.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rps.Intermediario.Inscricao;
                    if (!string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        informacao.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj()
                        {
                            Item = rps.Intermediario.CpfCnpj,
                            ItemElementName = rps.Intermediario.CpfCnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }
                }
                posicaoCodigo = "Dados obra";
                // Construction-site data depends only on the site code. Art is copied alongside it
                // whether or not it has content.
                if (!string.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    informacao.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rps.CcArt,
                        CodigoObra = rps.CcCodigoObra
                    };
                }
                // Stores the finished declaration at the current index. The next pass writes the
                // following slot, which keeps the array in input order.
                arrayDePrestacoes[i] = declaracao;
                i++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            // The lot wrapper is built only after every RPS has mapped without error. A failure in
            // any RPS therefore throws before a partial lot is returned.
            var enviar = new EnviarLoteRpsSincronoEnvio();
            var lote = new tcLoteRps();
            enviar.LoteRps = lote;
            lote.CpfCnpj = new tcCpfCnpj()
            {
                Item = loteRps.CpfCnpjRemetente,
                ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
            };
            lote.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            lote.NumeroLote = loteRps.Numero;
            // Without an explicit Id, the lot Id is built by plain concatenation. A sender
            // document X, registration "1234" and lot number "7" give "Lote" + X + "12347".
            if (!string.IsNullOrEmpty(loteRps.Id)) lote.Id = loteRps.Id;
            else lote.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;
            lote.versao = VersaoSchema;
            // Set from the same count used to size the array, so the declared quantity and the
            // number of declarations always agree.
            lote.QuantidadeRps = loteRps.ListaRps.Count;
            lote.ListaRps = arrayDePrestacoes;

            return enviar;
        }

        /// <summary>
        /// Performs the same mapping as InicializarGenerico for Abrasf input. It differs only in
        /// the source field names: amounts and buyer fields sit directly on RpsAbrasf, the
        /// V2-suffixed fields feed competence, retention, ISS exigibility, incidence and country,
        /// and the lot uses CpfCnpjPrestador, InscriaoPrestador, NumLote and IdLote. Keeping both
        /// methods in step keeps the two input formats producing the same XML.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";
            var arrayDePrestacoes = new tcDeclaracaoPrestacaoServico[loteRpsAbrasf.ListaRps.Count];
            var i = 0;

            foreach (RpsAbrasf rps in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (i + 1) + ".");

                var declaracao = new tcDeclaracaoPrestacaoServico();
                var informacao = new tcInfDeclaracaoPrestacaoServico();
                var informacaoRps = new tcInfRps();
                declaracao.InfDeclaracaoPrestacaoServico = informacao;
                informacao.Rps = informacaoRps;
                // Here the RPS number comes from Num and the explicit Id from IdRps. The fallback
                // Id is concatenated the same way as in the generic mapping.
                informacaoRps.IdentificacaoRps = new tcIdentificacaoRps { Numero = rps.Num, Serie = rps.Serie, Tipo = ConvertUtils.GetSbyte(rps.Tipo) };
                if (!string.IsNullOrEmpty(rps.IdRps)) informacaoRps.Id = rps.IdRps;
                else informacaoRps.Id = "Rps" + rps.Num + rps.Serie + rps.Tipo;

                posicaoCodigo = "DataEmissao";
                informacaoRps.DataEmissao = DateTime.Parse(rps.DataEmissao);
                posicaoCodigo = "Status";
                informacaoRps.Status = ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao) && rps.RegimeEspecialTributacao != "0")
                {
                    informacao.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    informacao.RegimeEspecialTributacaoSpecified = true;
                }

                var optanteSn = rps.OptanteSimplesNacional;
                informacao.OptanteSimplesNacional = optanteSn == "S" || optanteSn == "1" ? (sbyte)1 : (sbyte)2;

                var incentivadorCultural = rps.IncentivadorCultural;
                informacao.IncentivoFiscal = (incentivadorCultural == "S" || incentivadorCultural == "1") ? (sbyte)1 : (sbyte)2;

                posicaoCodigo = "CompetenciaV2";
                // Competence comes from CompetenciaV2 and is skipped when blank, with the same
                // whitespace rule as the generic mapping.
                if (!string.IsNullOrWhiteSpace(rps.CompetenciaV2)) informacao.Competencia = DateTime.Parse(rps.CompetenciaV2);

                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(rps.NumSubst))
                {
                    informacaoRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rps.NumSubst,
                        Serie = rps.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubst)
                    };
                }

                informacao.Servico = new tcDadosServico
                {
                    Valores = new tcValoresDeclaracaoServico()
                };

                posicaoCodigo = "Valor Serviços";
                if (!string.IsNullOrEmpty(rps.ValorServicos)) informacao.Servico.Valores.ValorServicos = decimal.Parse(rps.ValorServicos);
                if (!string.IsNullOrEmpty(rps.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    informacao.Servico.Valores.ValorDeducoes = decimal.Parse(rps.ValorDeducoes);
                    informacao.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    informacao.Servico.Valores.ValorPis = decimal.Parse(rps.ValorPis);
                    informacao.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    informacao.Servico.Valores.ValorCofins = decimal.Parse(rps.ValorCofins);
                    informacao.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    informacao.Servico.Valores.ValorInss = decimal.Parse(rps.ValorInss);
                    informacao.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    informacao.Servico.Valores.ValorIr = decimal.Parse(rps.ValorIr);
                    informacao.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    informacao.Servico.Valores.ValorCsll = decimal.Parse(rps.ValorCsll);
                    informacao.Servico.Valores.ValorCsllSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    informacao.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.OutrasRetencoes);
                    informacao.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Aliquota))
                {
                    posicaoCodigo = "Aliquota - Grupo G01: digito formato d.dd";
                    informacao.Servico.Valores.Aliquota = decimal.Parse(rps.Aliquota);
                    informacao.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorIss))
                {
                    posicaoCodigo = "Valor ISS - Grupo G01";
                    informacao.Servico.Valores.ValorIss = decimal.Parse(rps.ValorIss);
                    informacao.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado - Grupo G01";
                    informacao.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.DescontoCondicionado);
                    informacao.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado - Grupo G01";
                    informacao.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.DescontoIncondicionado);
                    informacao.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                posicaoCodigo = "Iss Retido - Grupo G01: 1(sim) ou 2(nao)";
                informacao.Servico.IssRetido = sbyte.Parse(rps.IssRetido);
                posicaoCodigo = "Item Lista Serviço  - Grupo G";
                if (!string.IsNullOrEmpty(rps.ItemListaServico)) informacao.Servico.ItemListaServico = rps.ItemListaServico;
                posicaoCodigo = "Responsável Retenção - Grupo G01";

                // The V2 retention field is read here. It is converted through
                // ConvertUtils.GetSbyte and flagged Specified only when present.
                if (!string.IsNullOrEmpty(rps.ResponsavelRetencaoV2))
                {
                    posicaoCodigo = "Responsável retenção - Grupo G01 - RESPONSAVELRETENCAOV2";
                    informacao.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rps.ResponsavelRetencaoV2);
                    informacao.Servico.ResponsavelRetencaoSpecified = true;
                }

                posicaoCodigo = "Código Cnae- Grupo G";
                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE - Grupo G";
                    informacao.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    informacao.Servico.CodigoCnaeSpecified = true;
                }
                posicaoCodigo = "Código Tributação Município - Grupo G";
                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio)) informacao.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                posicaoCodigo = "Discriminação - Grupo G";
                if (!string.IsNullOrEmpty(rps.Discriminacao)) informacao.Servico.Discriminacao = rps.Discriminacao;
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município - Grupo G";
                    informacao.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }

                posicaoCodigo = "Código País - Grupo G";
                if (!string.IsNullOrEmpty(rps.CodigoPaisV2)) informacao.Servico.CodigoPais = rps.CodigoPaisV2;
                posicaoCodigo = "Exigibilidade ISS - Grupo G01";
                // The Abrasf source for ISS exigibility is ExigibilidadeISSV2. As in the generic
                // mapping it is required, and an empty value throws from sbyte.Parse.
                informacao.Servico.ExigibilidadeISS = sbyte.Parse(rps.ExigibilidadeISSV2);

                posicaoCodigo = "Município Incidência";
                if (!string.IsNullOrEmpty(rps.MunicipioIncidenciaV2))
                {
                    posicaoCodigo = "Município Incidência - Grupo G";
                    informacao.Servico.MunicipioIncidencia = Convert.ToInt32(rps.MunicipioIncidenciaV2);
                    informacao.Servico.MunicipioIncidenciaSpecified = true;
                }

                posicaoCodigo = "Número Processo - Grupo G";
                if (!string.IsNullOrEmpty(rps.NumeroProcessoV2)) informacao.Servico.NumeroProcesso = rps.NumeroProcessoV2;

                posicaoCodigo = "Dados do prestador";
                // The provider identity is taken from the Abrasf lot header, the same for every
                // RPS, with the Cnpj/Cpf choice based on the raw string length.
                informacao.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRpsAbrasf.CpfCnpjPrestador,
                        ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                    },
                    InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador
                };

                informacao.Tomador = new tcDadosTomador();
                posicaoCodigo = "Razão Social Tomador";
                if (!string.IsNullOrEmpty(rps.RazaoSocialTomador)) informacao.Tomador.RazaoSocial = rps.RazaoSocialTomador;
                if (!string.IsNullOrEmpty(rps.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    informacao.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rps.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        informacao.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj()
                        {
                            Item = rps.CpfCnpjTomador,
                            ItemElementName = rps.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }
                    posicaoCodigo = "Inscrição tomador";
                    if (!string.IsNullOrEmpty(rps.InscricaoTomador)) informacao.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.InscricaoTomador;
                }

                if (!string.IsNullOrEmpty(rps.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    informacao.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = rps.EnderecoTomador,
                        Numero = rps.NumeroEnderecoTomador,
                    };
                    if (!string.IsNullOrEmpty(rps.ComplementoTomador)) informacao.Tomador.Endereco.Complemento = rps.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rps.BairroTomador)) informacao.Tomador.Endereco.Bairro = rps.BairroTomador;
                    if (!string.IsNullOrEmpty(rps.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        informacao.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.CodigoMunicipioTomador);
                        informacao.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    informacao.Tomador.Endereco.Uf = rps.UfTomador;
                    posicaoCodigo = "´Código país tomador";
                    if (!string.IsNullOrEmpty(rps.CodigoPaisTomadorV2)) informacao.Tomador.Endereco.CodigoPais = rps.CodigoPaisTomadorV2;
                    posicaoCodigo = "CEP tomador";
                    if (!string.IsNullOrEmpty(rps.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        informacao.Tomador.Endereco.Cep = rps.CepTomador;
                    }
                }
                posicaoCodigo = "Contato tomador";
                // The Abrasf phone comes from TelefoneTomador, while the generic mapping reads
                // TelefoneCompletoTomador.
                if (!string.IsNullOrEmpty(rps.EmailTomador) || !string.IsNullOrEmpty(rps.TelefoneTomador))
                {
                    informacao.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rps.EmailTomador)) informacao.Tomador.Contato.Email = rps.EmailTomador;
                    if (!string.IsNullOrEmpty(rps.TelefoneTomador)) informacao.Tomador.Contato.Telefone = rps.TelefoneTomador;
                }
                posicaoCodigo = "Dados intermediário";
                if (
                    (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario) || !string.IsNullOrEmpty(rps.InscricaoIntermediario)) ||
                    !string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    informacao.Intermediario = new tcDadosIntermediario();
                    if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario)) informacao.Intermediario.RazaoSocial = rps.RazaoSocialIntermediario;
                    informacao.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rps.InscricaoIntermediario)) informacao.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rps.InscricaoIntermediario;
                    if (!string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        informacao.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj()
                        {
                            Item = rps.CpfCnpjIntermediario,
                            ItemElementName = rps.CpfCnpjIntermediario.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }
                }
                posicaoCodigo = "Dados obra";
                if (!string.IsNullOrEmpty(rps.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    informacao.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rps.CCArt,
                        CodigoObra = rps.CCCodigoObra
                    };
                }
                arrayDePrestacoes[i] = declaracao;
                i++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            var enviar = new EnviarLoteRpsSincronoEnvio();
            var lote = new tcLoteRps();
            enviar.LoteRps = lote;
            lote.CpfCnpj = new tcCpfCnpj()
            {
                Item = loteRpsAbrasf.CpfCnpjPrestador,
                ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
            };
            lote.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            lote.NumeroLote = loteRpsAbrasf.NumLote;
            // The fallback lot Id is built from the Abrasf header fields in the same order as the
            // generic one: "Lote", then document, registration and lot number.
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote)) lote.Id = loteRpsAbrasf.IdLote;
            else lote.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;
            lote.versao = VersaoSchema;
            lote.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            lote.ListaRps = arrayDePrestacoes;

            return enviar;
        }

        /// <summary>
        /// Builds the two-part proxy input. A freshly generated header goes into nfseCabecMsg, and
        /// the given XML goes into nfseDadosMsg, each as a CDATA section.
        /// </summary>
        private static wsCoplanV202.input MontarInput(string xmlDados)
        {
            var xmlcabec = new XmlDocument();
            // Each CDATA node is created by its own throwaway XmlDocument and never appended to
            // it. The node is only handed to the proxy, which carries the XML as text rather than
            // as child elements.
            var cabecxml = xmlcabec.CreateCDataSection(GerarCabecalho());

            var xmldados = new XmlDocument();
            var cdata = xmldados.CreateCDataSection(xmlDados);

            // Every service call in this class goes through this method. Changing the header or
            // the wrapping here affects lot sending, generation, consultation and cancellation
            // alike.
            return new wsCoplanV202.input
            {
                nfseCabecMsg = cabecxml,
                nfseDadosMsg = cdata
            };
        }
    }
}
