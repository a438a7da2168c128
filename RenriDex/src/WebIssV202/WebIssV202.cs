/*
 * Turns NFS-e requests into calls on a municipal SOAP service at schema 2.02: lot submission,
 * single-RPS generation, lot query, query by RPS and cancellation. TXT input is parsed by
 * TabelaDados into a generic model (text starting with "GN") or an Abrasf model.
 * InicializarGenerico or InicializarAbrasf maps that model into an EnviarLoteRpsSincronoEnvio
 * tree, which is serialized and handed to InternalRecepcionarLoteRpsV2 or InternalGerarNfseV2 to
 * sign and send. Each web-service call here sits between EasySslValidator.OverrideValidation and a
 * RestoreValidation in finally. Failures return RetNfseEasy messages, as XML except in
 * ConverterXml2Txt.
 */
namespace RenriDex.WebIssV202
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.ServiceModel;
    using System.Threading;
    using System.Xml.Serialization;

    using log4net;

    using RenriDex.AbrasfV201;
    using RenriDex.Entidades;
    using RenriDex.Entidades.Generico;
    using RenriDex.FrameWork;
    using RenriDex.wsWebIssV202;

    using SharedUtils;

    using Main = RenriDex.Main;
    /// <summary>
    /// The Generico overrides are thin adapters that forward to the V2 methods. The V2 methods
    /// either build the request object themselves or go through the TXT-to-object path. Instances
    /// declare no instance fields, so the only state the methods share is in the static members
    /// below.
    /// </summary>
    internal class WebIssV202 : Implementacao
    {
        /// <summary>
        /// Per-thread slot for the last RetNfseEasy built by an error path. Error branches assign
        /// it and serialize it in consecutive statements, so a call on another thread cannot
        /// replace the object between those two steps. RecepcionarLoteRpsTxtV2 declares a local of
        /// the same name that hides this field.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// Read from Municipio.config by the constructor and passed to each
        /// EasySslValidator.OverrideValidation call in this class. Because it is static, the value
        /// set by the most recent constructor applies to every instance and every thread.
        /// </summary>
        internal static bool SetExpect100Continue = false;
        /// <summary>
        /// Schema version written into each cabecalho (versao and versaoDados) and into
        /// tcLoteRps.versao, so changing it alters every outgoing header and lot at once.
        /// </summary>
        internal static string VersaoSchema => "2.02";

        public WebIssV202(string codIbgeMunicipio)
        {
            // The using block pushes the class name onto the log4net NDC stack and pops it on
            // dispose, so log lines written inside carry that context. The same pattern wraps
            // every method below with the method's own name.
            using (ThreadContext.Stacks["NDC"].Push("WebIssV202"))
            {
                // Only the thread that runs the constructor gets this culture. The DateTime.Parse,
                // decimal.Parse and Convert calls in the Inicializar methods read the current
                // thread culture. On that thread '1500.75' parses as 1500.75, while under pt-BR
                // the dot would be taken as a group separator and give 150075.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                ProjetoBase.Log.Debug($"Entrando no contrutor da classe, codIbgeMunicípio:[{codIbgeMunicipio}].");

                // TryParse writes its out value straight into the static field. 'true' or 'False'
                // parse. A missing attribute, an empty one or 'sim' make isValidBool false and
                // lead into the branch below.
                var isValidBool = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.expect100Continue), out SetExpect100Continue);
                if (isValidBool == false)
                {
                    // After a failed TryParse the field already holds false, so this line keeps
                    // the same value; the log line records that the fallback was applied.
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error($" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        /// <summary>
        /// The generic submit entry takes TXT content and always goes through the TXT parsing and
        /// mapping path, never the raw-XML one.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebIssV202.EnviarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Generic lot query: every argument is passed unchanged and in the same order to
        /// ConsultarLoteRpsV2.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebIssV202.ConsultarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Generic cancel: forwards to CancelarNfseV2 with the same argument order, so numNfse and
        /// codCancelamento keep their positions.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebIssV202.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return CancelarNfseV2(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Makes no service call and does not touch the certificate; it only formats the IBGE code
        /// and the given text into a reply string.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebIssV202.Echo(). codIbgeMunicípio:[{codIbgeMunicipio}].");

                return $"Método chamado WebIssV202.Echo(). Código IBGE:[{codIbgeMunicipio}]. Texto ECHO[{texto}].";
            }
        }

        /// <summary>
        /// Converts XML into text through ProtocoloAbrasfV201.GetProtocolo. On a parse failure it
        /// logs the whole XML received and returns an error line instead of throwing.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebIssV202.ConverterXml2Txt(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                try
                {
                    // Any exception from GetProtocolo, whatever its cause, is turned into the same
                    // -1031 message below.
                    return ProtocoloAbrasfV201.GetProtocolo(xml);
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error($"[WebIssV202] Erro em ws.ConverterXml2Txt()." +
                                          $"{Environment.NewLine}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. " +
                                          $"{Environment.NewLine}Codigo Municipio: [{codIbgeMunicipio}], " +
                                          $"{Environment.NewLine}XML Recebido: {xml}", e);

                    // Unlike the other error paths, this one returns text via MsgErrToStringTxt,
                    // not XML, matching the text result of the success path. The exception message
                    // travels as the second field.
                    retNfseEasy =
                        new RetNfseEasy(
                            $@"MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", e.Message);
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// XML entry point: the lot XML is taken as ready. It skips TabelaDados and the Inicializar
        /// mapping and goes straight to namespace handling, signing and sending.
        /// </summary>
        internal override string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebIssV202.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Parses a TXT lot, maps it into EnviarLoteRpsSincronoEnvio, serializes it to XML and
        /// sends it through InternalRecepcionarLoteRpsV2. A rejection reported by TabelaDados
        /// returns its own RetNfseEasy. Any exception thrown elsewhere ends in a -1020 message that
        /// carries the last value of posicao.
        /// </summary>
        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebIssV202.RecepcionarLoteRpsTxtV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                // This local hides the thread-static field, so errors produced in this method
                // leave WebIssV202.retNfseEasy unchanged.
                RetNfseEasy retNfseEasy;
                // Progress marker for the catch block. It starts empty, so an exception before the
                // first assignment, such as a null conteudoLoteTxt failing StartsWith, reports an
                // empty position.
                string posicao = string.Empty;
                try
                {
                    // TabelaDados replaces whichever model it receives through its out parameter.
                    // The other model stays an empty instance and is never read.
                    LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
                    Lote loteRps = new Lote();

                    // The format switch looks only at the first two characters: 'GN' selects the
                    // generic layout and anything else goes to the Abrasf parser. The test is
                    // case-sensitive, so 'gn...' is parsed as Abrasf.
                    bool isGenerico = conteudoLoteTxt.StartsWith("GN");
                    posicao = "Iniciando validação de dados.";
                    if (isGenerico)
                    {
                        // A false return means TabelaDados rejected the data and filled
                        // retNfseEasy with the reason. That reason is returned as XML before the
                        // certificate is loaded or the service is contacted.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        // Same contract for the Abrasf layout: on false the parser's message is
                        // returned as XML and nothing else runs.
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }

                    // Inicializa o objeto lote com os dados de entrada
                    EnviarLoteRpsSincronoEnvio loteCompleto = isGenerico ? InicializarGenerico(out posicao, loteRps) : InicializarAbrasf(out posicao, loteRpsAbrasf); 

                    // Serializa o objeto e obtém a string do Lote
                    ProjetoBase.Log.Debug($"Inicia serialização do lote."); 
                    // Serializing to a stream and rewinding to position 0 below makes ReadToEnd
                    // start at the first byte, whatever position the serializer left. Without the
                    // rewind the read could return an empty string.
                    var msLoteBase = XmlUtils.SerializeToXmlStream(loteCompleto);
                    msLoteBase.Flush();
                    msLoteBase.Position = 0;
                    // StreamReader decodes UTF-8 unless a byte-order mark at the start indicates
                    // another encoding.
                    var reader = new StreamReader(msLoteBase);
                    var conteudoLoteXml = reader.ReadToEnd();
                    // Closing the reader also closes msLoteBase. The second Close on an already
                    // closed MemoryStream does nothing.
                    reader.Close();
                    msLoteBase.Close();

                    ProjetoBase.Log.Debug($"Executando chamada do método para envio do lote.");
                    // Last marker set here. InternalRecepcionarLoteRpsV2 catches its own
                    // exceptions and returns a -1037 message, so its failures arrive as a normal
                    // return value rather than through this catch.
                    posicao = "Executando chamada do método para envio do lote.";

                    // Faz a chamada ao método que gera o XML do lote, assina e envia
                    return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception e)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(e);
                    // Because posicao is an out argument of InicializarGenerico and
                    // InicializarAbrasf, it holds the last stage those methods reached even when
                    // they throw. For example, it reads 'Valor PIS' when that value failed
                    // decimal.Parse.
                    msgErr += $"{Environment.NewLine}Erro em RecepcionarLoteRpsTxtV2: {posicao}";

                    ProjetoBase.Log.Error($"Erro em (WebIssV202) ws.RecepcionarLoteRpsTxtV2().", e);

                    // -1020 covers any failure in analysing the TXT. The detail field carries the
                    // exception text, the stack trace and the position appended above.
                    retNfseEasy = new RetNfseEasy($@"MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", msgErr);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// XML entry point for a single RPS: the GerarNfseEnvio XML goes straight to
        /// InternalGerarNfseV2 for namespace handling, signing and sending.
        /// </summary>
        internal override string GerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebIssV202.GerarNfseV2(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// TXT path for one RPS. It reuses the lot parsing and mapping, then wraps only the first
        /// mapped RPS in a GerarNfseEnvio. It declares no local retNfseEasy, so parser rejections
        /// and the -1053 error are stored in the thread-static field.
        /// </summary>
        internal override string GerarNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseTxtV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebIssV202.GerarNfseV2Txt(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                string posicao = string.Empty;
                try
                {
                    LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
                    Lote loteRps = new Lote();

                    // Same 'GN' prefix rule as the lot path: the generic layout when the text
                    // starts with it, Abrasf otherwise.
                    bool isGenerico = conteudoRpsTxt.StartsWith("GN");
                    posicao = "Iniciando validação de dados.";
                    if (isGenerico)
                    {
                        // The out argument writes straight into the thread-static retNfseEasy. On
                        // false, that object is returned as XML.
                        if (!TabelaDados.GerarGenerico(conteudoRpsTxt, out loteRps, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        // Abrasf branch with the same early return when the parser rejects the
                        // content.
                        if (!TabelaDados.GerarAbrasf(conteudoRpsTxt, out loteRpsAbrasf, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }

                    // Inicializa o objeto lote com os dados de entrada
                    EnviarLoteRpsSincronoEnvio loteCompleto = isGenerico ? InicializarGenerico(out posicao, loteRps) : InicializarAbrasf(out posicao, loteRpsAbrasf); 

                    // Criando novo objeto visto que GerarNfseV2 trata string contendo um Rps e não mais um lote
                    GerarNfseEnvio gerarNfseEnvio = new GerarNfseEnvio()
                    {
                        Rps = loteCompleto.LoteRps.ListaRps.First()
                    };

                    // Serializa o objeto e obtém a string do Lote
                    ProjetoBase.Log.Debug($"Inicia serialização do Rps.");
                    // gerarNfseEnvio holds only the first RPS of the mapped list. Further RPS in
                    // the TXT were mapped and then left out. As in the lot path, the stream is
                    // rewound before reading so ReadToEnd starts at the first byte.
                    var msRps = XmlUtils.SerializeToXmlStream(gerarNfseEnvio);
                    msRps.Flush();
                    msRps.Position = 0;
                    var reader = new StreamReader(msRps);
                    var conteudoRpsXml = reader.ReadToEnd();
                    reader.Close();
                    msRps.Close();

                    ProjetoBase.Log.Debug($"Executando chamada do método para envio do Rps.");
                    // InternalGerarNfseV2 handles its own exceptions and returns a -1053 message
                    // itself. This catch therefore sees only failures from parsing, mapping and
                    // serialization.
                    posicao = "Executando chamada do método para envio do Rps.";

                    // Faz a chamada ao método que gera o XML do lote, assina e envia
                    return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception e)
                {
                    // An empty RPS list also ends here. The Inicializar method skips its loop and
                    // sets posicao to 'Informações Prestador', then First() throws
                    // InvalidOperationException, which is reported with that marker.
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(e);
                    msgErr += $"{Environment.NewLine}Erro em GerarNfseTxtV2: {posicao}";

                    ProjetoBase.Log.Error($"Erro em (WebIssV202) ws.GerarNfseTxtV2().", e);

                    // -1053 is also the code InternalGerarNfseV2 returns. Only this path appends
                    // the posicao line to the detail text.
                    retNfseEasy = new RetNfseEasy($@"MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|", msgErr);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Queries a submitted lot by protocol. It loads the certificate, builds
        /// ConsultarLoteRpsEnvio from the provider identity and protocol, serializes the request
        /// and a cabecalho, and calls ConsultarLoteRps. The service reply is returned unchanged.
        /// </summary>
        internal override string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebIssV202.ConsultarLoteRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    // Applied before any certificate or network work. The finally block calls
                    // RestoreValidation on every exit path, including the early returns in the
                    // switch below.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // carrega o certificado
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The third argument is true whenever the X509KeyStorageFlags setting is
                    // non-blank. The out state tells whether, and why, the certificate cannot be
                    // used.
                    X509Certificate2 x509Certificate2 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    // Three states stop the call, each with its own code: -1058 for an incomplete
                    // chain, -1059 for an expired certificate, -1060 for a missing or unloadable
                    // one. Any other state falls through and the request proceeds.
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.Incompleto:
                            return new RetNfseEasy($@"MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy($@"MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy($@"MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    // Cria o objeto da consulta
                    ConsultarLoteRpsEnvio objetoConsulta = new ConsultarLoteRpsEnvio();
                    objetoConsulta.Prestador = new tcIdentificacaoPrestador();
                    objetoConsulta.Prestador.CpfCnpj = new tcCpfCnpj();
                    // Item keeps the text as given, punctuation included. The test that follows
                    // strips '.', '-' and '/' only to count digits: '12.345.678/0001-90' leaves 14
                    // (>11) and becomes Cnpj, while '123.456.789-09' leaves 11 and becomes Cpf.
                    objetoConsulta.Prestador.CpfCnpj.Item = cnpj;
                    // Verifica se é CPF ou CNPJ
                    if (cnpj.RemoveFormat(".-/").Length > 11)
                        objetoConsulta.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        objetoConsulta.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                    objetoConsulta.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    // The protocol is copied as given, without trimming or validation.
                    objetoConsulta.Protocolo = protocolo;

                    ProjetoBase.Log.Debug($"Serializando o objeto para consulta");
                    string xmlRemessa = XmlUtils.Serialize(objetoConsulta);
                    ProjetoBase.Log.Debug($"Objeto ConsultaLote serializado: {xmlRemessa}");

                    // Cria o cabeçalho
                    cabecalho cabecalho = new cabecalho();
                    // Both header attributes take the same 2.02 value. The header is serialized
                    // separately and sent as the first argument of the service operation.
                    cabecalho.versao = VersaoSchema;
                    cabecalho.versaoDados = VersaoSchema;
                    var xmlCabec = XmlUtils.Serialize(cabecalho);

                    // Chama o web service
                    ProjetoBase.Log.Debug($"Iniciando chamada ao Web Service (WebIssV202) ws.ConsultarLoteRpsV2().");
                    // WsHelper returns the proxy configured for the given IBGE code, so the
                    // municipality determines which service is called. The certificate is then
                    // added to the proxy's client certificates.
                    NfseWSService wsWebIssV202 = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);

                    wsWebIssV202.ClientCertificates.Add(x509Certificate2);
                    // The service reply string is logged and returned without any parsing here.
                    var retorno = wsWebIssV202.ConsultarLoteRps(xmlCabec, xmlRemessa);

                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarLoteRpsV2(): {Environment.NewLine}{retorno}");

                    return retorno;
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error($"Erro em (WebIssV202) ws.ConsultarLoteRpsV2().", e);

                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(e);
                    // -1034 identifies lot-query failures. Exceptions from certificate loading,
                    // serialization or the service call all end here with their message and stack
                    // trace as detail.
                    retNfseEasy = new RetNfseEasy($@"MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs after every return above: the certificate switch, the service reply and
                    // the catch.
                    EasySslValidator.RestoreValidation();
                }

            }
        }

        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebIssV202.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador,
                    inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Queries an NFS-e by the RPS that produced it. It has the same shape as the lot query,
        /// with the RPS number, series and type added to ConsultarNfseRpsEnvio.
        /// </summary>
        internal override string ConsultarNfsePorRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebIssV202.ConsultarNfsePorRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    // As in every sender here, the override comes first and the finally restores
                    // it, even on the plain-text early return for an invalid type.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // carrega o certificado
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 x509Certificate2 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.Incompleto:
                            return new RetNfseEasy($@"MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy($@"MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy($@"MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    // Cria o objeto da consulta
                    ConsultarNfseRpsEnvio objetoConsulta = new ConsultarNfseRpsEnvio();
                    objetoConsulta.Prestador = new tcIdentificacaoPrestador();
                    objetoConsulta.Prestador.CpfCnpj = new tcCpfCnpj();
                    // As in the lot query, Item keeps the given text, and the following test
                    // counts digits after removing '.', '-' and '/'. More than 11 selects Cnpj,
                    // otherwise Cpf.
                    objetoConsulta.Prestador.CpfCnpj.Item = cnpj;
                    // Verifica se é CPF ou CNPJ
                    if (cnpj.RemoveFormat(".-/").Length > 11)
                        objetoConsulta.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        objetoConsulta.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                    objetoConsulta.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    // Number and series are copied as text; only the type needs a numeric
                    // conversion.
                    objetoConsulta.IdentificacaoRps = new tcIdentificacaoRps();
                    objetoConsulta.IdentificacaoRps.Numero = numRps;
                    objetoConsulta.IdentificacaoRps.Serie = serieRps;

                    try
                    {
                        // Convert.ToSByte accepts '-128' to '127', and a null string gives 0. Text
                        // such as 'A' or '200' throws and takes the branch below.
                        objetoConsulta.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error($"TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This failure returns a plain sentence, not a serialized RetNfseEasy, so
                        // a caller receives text here instead of XML.
                        return $"TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug($"Serializando o objeto para consulta");
                    string xmlRemessa = XmlUtils.Serialize(objetoConsulta);

                    // Cria o cabeçalho
                    cabecalho cabecalho = new cabecalho();
                    cabecalho.versao = VersaoSchema;
                    cabecalho.versaoDados = VersaoSchema;

                    var xmlCabec = XmlUtils.Serialize(cabecalho);


                    // Chama o web service
                    ProjetoBase.Log.Debug($"Iniciando chamada ao Web Service (WebIssV202) ws.ConsultarNfsePorRpsV2().");

                    NfseWSService wsWebIssV202 = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);

                    wsWebIssV202.ClientCertificates.Add(x509Certificate2);
                    // The reply of ConsultarNfsePorRps is logged and returned unchanged.
                    var retorno = wsWebIssV202.ConsultarNfsePorRps(xmlCabec, xmlRemessa);

                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarNfsePorRpsV2(): {Environment.NewLine}{retorno}");

                    return retorno;
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error($"Erro em (WebIssV202) ws.CancelarNfseV2().", e);

                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(e);
                    // -1033 marks failures of the query by RPS. The exception message and stack
                    // trace travel as detail.
                    retNfseEasy = new RetNfseEasy($@"MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }

            }
        }

        /// <summary>
        /// Builds a cancellation request, serializes it and runs it through RemoverNamespaceW3C. It
        /// then signs the element at 'CancelarNfseEnvio/Pedido' and sends it with the 2.02 header.
        /// The request is built before the certificate is loaded, so an invalid IBGE code fails as
        /// -1036 even when the certificate is also unusable.
        /// </summary>
        internal override string CancelarNfseV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebIssV202.CancelarNfseV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    // The override precedes object construction, so even conversion failures in
                    // the building steps pass through the finally that restores it.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Cria o objeto de cancelamento
                    CancelarNfseEnvio objetoCancelamento = new CancelarNfseEnvio();
                    objetoCancelamento.Pedido = new tcPedidoCancelamento();
                    objetoCancelamento.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    objetoCancelamento.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                    objetoCancelamento.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
                    // Item keeps cnpj as typed. The following lines count its digits without '.',
                    // '-' and '/' and choose Cnpj above 11, Cpf otherwise.
                    objetoCancelamento.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = cnpj;
                    // Verifica se é CPF ou CNPJ
                    if (cnpj.RemoveFormat(".-/").Length > 11)
                        objetoCancelamento.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        objetoCancelamento.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                    objetoCancelamento.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    objetoCancelamento.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The IBGE code must be an integer string, and surrounding spaces are trimmed:
                    // ' 1234567 ' becomes 1234567. Letters throw FormatException and end as -1036.
                    objetoCancelamento.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());

                    // The cancellation code is optional. When it is null or empty,
                    // CodigoCancelamentoSpecified stays false and XmlSerializer leaves the element
                    // out.
                    if (!string.IsNullOrEmpty(codCancelamento))
                    {
                        // ConvertUtils.GetUltimoSbyte produces the sbyte value. Setting the
                        // Specified flag on the next line is what makes XmlSerializer write it.
                        objetoCancelamento.Pedido.InfPedidoCancelamento.CodigoCancelamento = ConvertUtils.GetUltimoSbyte(codCancelamento);
                        objetoCancelamento.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                    }

                    // The Id joins 'Canc_', the document, the NFS-e number and the current time.
                    // Quoted letters are literal, and the seconds field is a single 's' without a
                    // leading zero. With cnpj '12345678000199' and number '57' at 14:05:09.123 it
                    // becomes 'Canc_1234567800019957-14h05m9s123ms'.
                    string id = $"Canc_{cnpj}{numNFSe}{DateTime.Now.ToString("-HH'h'mm'm's's'fff'ms'")}";
                    objetoCancelamento.Pedido.InfPedidoCancelamento.Id = id;

                    ProjetoBase.Log.Debug($"Serializando o objeto para consulta");
                    string xmlCancelamento = XmlUtils.Serialize(objetoCancelamento);
                    // The text is changed here, before signing, so the content that AssinaLote
                    // signs is the content that is sent. Editing the XML after the signature would
                    // alter signed content.
                    xmlCancelamento = XmlUtils.RemoverNamespaceW3C(xmlCancelamento, "CancelarNfseEnvio");

                    // Obtem o certificado
                    X509Certificate2 x509Certificate2 = null;
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // Same certificate check as the queries, run after the request is built. The
                    // three blocking states return early, and the finally still restores
                    // validation.
                    x509Certificate2 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.Incompleto:
                            return new RetNfseEasy($@"MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                .SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy($@"MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                .SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy($@"MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                .SerializeToXml();
                    }

                    // The XML string becomes UTF-8 bytes for AssinaDocs. AssinaLote signs the
                    // element at the given path and returns a new stream, which replaces the first
                    // one.
                    MemoryStream mStreamObjCancelamento = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(xmlCancelamento));
                    ProjetoBase.Log.Debug($"Assinando cancelamento de NFSe");
                    mStreamObjCancelamento = AssinaDocs.AssinaLote(mStreamObjCancelamento, "CancelarNfseEnvio/Pedido", x509Certificate2);

                    //construimos uma string para ser enviada para o método. Esta string deve respeitar o formato do schema.

                    var xmlRemessa = XmlUtils.MsToString(mStreamObjCancelamento);

                    // The signed XML is logged in full at debug level before the service call.
                    ProjetoBase.Log.Debug($"Documento XML do pedido de Cancelamento Assinado:{Environment.NewLine}{xmlRemessa}");

                    // chama o web service
                    ProjetoBase.Log.Debug($"Iniciando chamada ao Web Service (WebIssV202) ws.CancelarNfseV2().");

                    // Instância o WS
                    NfseWSService wsWebIssV202 = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                    // The same certificate that signed the Pedido is added to the proxy's client
                    // certificates.
                    wsWebIssV202.ClientCertificates.Add(x509Certificate2);

                    cabecalho cabecalho = new cabecalho();
                    cabecalho.versao = VersaoSchema;
                    cabecalho.versaoDados = VersaoSchema;

                    var xmlCabec = XmlUtils.Serialize(cabecalho);

                    // The header is serialized per call, and the reply of CancelarNfse is returned
                    // unchanged.
                    var retorno = wsWebIssV202.CancelarNfse(xmlCabec, xmlRemessa);

                    ProjetoBase.Log.Debug($"Retorno do CancelarNfseV2(): {Environment.NewLine}{retorno}");

                    return retorno;
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error($"Erro em (WebIssV202) ws.CancelarNfseV2().", e);

                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(e);
                    // -1036 is the cancellation failure code. Every exception after the override,
                    // including the integer conversion of the IBGE code, is reported with it.
                    retNfseEasy = new RetNfseEasy($@"MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Shared sender for lot XML, used by both the XML and the TXT entry points. The order is
        /// namespace handling, certificate check, RPS signatures, lot signature, header, then
        /// RecepcionarLoteRpsSincrono. Signing the lot last means its signature is computed over
        /// content that already carries the RPS signatures.
        /// </summary>
        private static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebIssV202.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    ProjetoBase.Log.Debug($"XML recebido foi validado corretamente.");

                    // Retira o namespace w3c
                    conteudoLoteXml = XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, "EnviarLoteRpsSincronoEnvio");

                    // Obtem o certificado
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The certificate is loaded after the namespace step and before any signing.
                    // The three blocking states return without contacting the service.
                    X509Certificate2 x509Certificate2 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.Incompleto:
                            return new RetNfseEasy($@"MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                .SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy($@"MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                .SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy($@"MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                .SerializeToXml();
                    }
                    ProjetoBase.Log.Debug($"Certificado carregado.");

                    // The signing helpers work on streams, so the XML text is encoded as UTF-8
                    // bytes first.
                    MemoryStream mStreamLote = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    // Assina os RPSs
                    string ListaRpsEle = "ListaRps";
                    string rpsEle = @"Rps";
                    // AssinaListaRps receives the container name 'ListaRps' and the element name
                    // 'Rps'. It returns a new stream with the RPS signatures in place, which
                    // replaces mStreamLote.
                    mStreamLote = AssinaDocs.AssinaListaRps(mStreamLote, ListaRpsEle, rpsEle, x509Certificate2);
                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    string loteEle = "EnviarLoteRpsSincronoEnvio";
                    // The root EnviarLoteRpsSincronoEnvio is signed on the stream that already
                    // holds the RPS signatures. The result is read back to text and sent without
                    // further edits.
                    var loteAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(mStreamLote, loteEle, x509Certificate2));
                    ProjetoBase.Log.Debug($"Assinatura do lote terminada. NFS-e assinada:{Environment.NewLine}{loteAssinado.GetFormatXml()}");

                    // Cria o cabeçalho
                    cabecalho cabecalho = new cabecalho();
                    cabecalho.versao = VersaoSchema;
                    cabecalho.versaoDados = VersaoSchema;

                    // The header is built fresh per call with both versions at 2.02.
                    var xmlCabec = XmlUtils.Serialize(cabecalho);


                    // Chama o web service
                    ProjetoBase.Log.Debug($"Iniciando chamada ao Web Service (WebIssV202) ws.RecepcionarLoteRpsTxtV2().");

                    //construimos uma string para ser enviada para o método. Esta string deve respeitar o formato do schema.
                    var xmlRemessa = loteAssinado;

                    // The municipality's IBGE code selects the configured proxy. The certificate
                    // used for signing is also added as its client certificate.
                    NfseWSService wsWebIssV202 = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);

                    wsWebIssV202.ClientCertificates.Add(x509Certificate2);
                    // The synchronous reception reply string is logged and returned unchanged.
                    var retorno = wsWebIssV202.RecepcionarLoteRpsSincrono(xmlCabec, xmlRemessa);

                    ProjetoBase.Log.Debug($"Retorno do RecepcionarLoteRpsTxtV2(): {Environment.NewLine}{retorno}");

                    return retorno;
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error($"Erro em (WebIssV202) ws.RecepcionarLoteRpsTxtV20().", e);

                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(e);
                    // -1037 covers failures in namespace handling, signing, header serialization
                    // or the service call.
                    retNfseEasy = new RetNfseEasy($@"MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restores validation on every exit, including the early returns from the
                    // certificate switch.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Shared sender for a single GerarNfseEnvio document. It handles the namespace on the
        /// root, checks the certificate, signs the element at 'GerarNfseEnvio/Rps', then calls
        /// GerarNfse with the 2.02 header. Both GerarNfseV2 and GerarNfseTxtV2 end here.
        /// </summary>
        private static string InternalGerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalGerarNfseV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método WebIssV202.InternalGerarNfseV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Obtem o certificado
                    X509Certificate2 x509Certificate2 = null;

                    ProjetoBase.Log.Debug($"XML recebido foi validado corretamente.");

                    // Retira o namespace w3c
                    conteudoRpsXml = XmlUtils.RemoverNamespaceW3C(conteudoRpsXml, "GerarNfseEnvio");

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // Same three blocking certificate states as the other senders; any other state
                    // proceeds to signing.
                    x509Certificate2 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.Incompleto:
                            return new RetNfseEasy($@"MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                .SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy($@"MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                .SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy($@"MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                .SerializeToXml();
                    }

                    MemoryStream mStreamRps = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoRpsXml));

                    // Assina os RPSs
                    const string rpsEle = "GerarNfseEnvio/Rps";
                    // AssinaRps signs only the element at the given path. Unlike the lot path, no
                    // second signature is added over the whole document.
                    mStreamRps = AssinaDocs.AssinaRps(mStreamRps, rpsEle, x509Certificate2);
                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    var xmlAssinado = XmlUtils.MsToString(mStreamRps);

                    ProjetoBase.Log.Debug($"Assinatura do RPS terminada. XML assinado:{Environment.NewLine}{xmlAssinado}");

                    // Chama o web service
                    ProjetoBase.Log.Debug($"Iniciando chamada ao Web Service (WebIssV202) ws.GerarNfse().");

                    NfseWSService wsWebIssV202 = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                    // The signing certificate is also added to the proxy's client certificates.
                    wsWebIssV202.ClientCertificates.Add(x509Certificate2);

                    cabecalho cabecalho = new cabecalho();
                    cabecalho.versao = VersaoSchema;
                    cabecalho.versaoDados = VersaoSchema;

                    var xmlCabec = XmlUtils.Serialize(cabecalho);

                    // The reply of GerarNfse is logged and returned unchanged.
                    var retorno = wsWebIssV202.GerarNfse(xmlCabec, xmlAssinado);

                    ProjetoBase.Log.Debug($"Retorno do ws.GerarNfse(): {Environment.NewLine}{retorno}");

                    return retorno;
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error($"Erro em (WebIssV202) ws.InternalGerarNfseV2().", e);

                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(e);
                    // -1053 here carries only the exception detail, without the posicao line that
                    // GerarNfseTxtV2 adds to its own -1053.
                    retNfseEasy = new RetNfseEasy($@"MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|", msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Maps the Abrasf TXT model into the 2.02 lot tree: one tcDeclaracaoPrestacaoServico per
        /// RPS in list order, then the tcLoteRps header from provider data. Optional values are
        /// copied only when non-empty, with their Specified flags set, so XmlSerializer omits
        /// absent ones. Required fields are parsed unconditionally and throw on bad input.
        /// posicaoCodigo is updated before risky steps so the caller's catch can name the failing
        /// stage.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug($"Dados do arquivo copiados para o Objeto.");

            // Atribui a lista de RPS ao objeto do lote
            posicaoCodigo = "Inicia loop";
            // The array is sized to the list count and filled by index i, so the array length
            // matches QuantidadeRps.
            tcDeclaracaoPrestacaoServico[] arrayRps = new tcDeclaracaoPrestacaoServico[loteRpsAbrasf.ListaRps.Count];

            int i = 0;
            foreach (var r in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug($"Criando registro do RPS n. {i + 1}.");
                // Atribui valor as variaveis.
                // Cria o RPS
                tcDeclaracaoPrestacaoServico tmpRps = new tcDeclaracaoPrestacaoServico();
                tcInfDeclaracaoPrestacaoServico infoRps = new tcInfDeclaracaoPrestacaoServico();
                tcInfRps infRps = new tcInfRps();
                tmpRps.InfDeclaracaoPrestacaoServico = infoRps;
                infoRps.Rps = infRps;

                // Tipo goes through GetSbyte; Numero and Serie stay as text.
                infRps.IdentificacaoRps = new tcIdentificacaoRps()
                {
                    Numero = r.Num,
                    Serie = r.Serie,
                    Tipo = r.Tipo.GetSbyte()
                };
                // When the TXT carries no RPS Id, one is built from the number, series and type
                // text: number '15', series 'A' and type '1' give 'Rps15A1'. Two RPS with the same
                // three values get the same Id.
                if (!string.IsNullOrEmpty(r.IdRps))
                {
                    infoRps.Id = r.IdRps;
                }
                else
                {
                    infoRps.Id = "Rps" + r.Num + r.Serie + r.Tipo;
                }

                // Parsed with the current thread culture and no format string, so the TXT date
                // must be in a form that culture accepts. ISO-style text parses under any culture.
                infRps.DataEmissao = DateTime.Parse(r.DataEmissao);
                infRps.Status = r.Status.GetSbyte();

                posicaoCodigo = "RegimeEspecialTributacao";
                // Empty text and '0' both mean no special regime, and the element is left out. Any
                // other text, such as '3', is converted with Convert.ToSByte and flagged as
                // specified.
                if (!string.IsNullOrEmpty(r.RegimeEspecialTributacao) && r.RegimeEspecialTributacao != "0")
                {
                    infoRps.RegimeEspecialTributacao = Convert.ToSByte(r.RegimeEspecialTributacao);
                    infoRps.RegimeEspecialTributacaoSpecified = true;
                }

                string osn = r.OptanteSimplesNacional;
                // Only 'S' or '1' map to 1. Everything else, including 'N', lowercase 's', empty
                // and null, maps to 2.
                infoRps.OptanteSimplesNacional = (sbyte)((osn == "S" || osn == "1") ? 1 : 2);

                string ic = r.IncentivadorCultural;
                // Same 1/2 rule as above, read from IncentivadorCultural and written to
                // IncentivoFiscal.
                infoRps.IncentivoFiscal = (sbyte)((ic == "S" || ic == "1") ? 1 : 2);

                // O campo competência passou a ser obrigatório apartir do layout 2.02
                if (!string.IsNullOrWhiteSpace(r.CompetenciaV2))
                    infoRps.Competencia = DateTime.Parse(r.CompetenciaV2);

                infRps.Status = r.Status.GetSbyte();

                posicaoCodigo = "RpsSubstituida";
                // A substituted RPS is emitted only when its number is present. Series and type
                // are then taken as given, the type through GetSbyte.
                if (!string.IsNullOrEmpty(r.NumSubst))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps()
                    {
                        Numero = r.NumSubst,
                        Serie = r.SerieSubst,
                        Tipo = r.TipoSubst.GetSbyte()
                    };
                }

                // Dados do Serviço
                infoRps.Servico = new tcDadosServico();
                // Valores is always created. ValorServicos has no Specified flag set here, so when
                // its text is empty it keeps the decimal default of 0.
                infoRps.Servico.Valores = new tcValoresDeclaracaoServico();

                // Dados de serviço com lógica.
                posicaoCodigo = "Valor Serviços";
                // Each value below uses decimal.Parse with the thread culture. Where shown,
                // posicaoCodigo is set first, and a Specified flag is set so the element is
                // serialized only when the TXT supplied it.
                if (!string.IsNullOrEmpty(r.ValorServicos))
                    infoRps.Servico.Valores.ValorServicos = decimal.Parse(r.ValorServicos);

                if (!string.IsNullOrEmpty(r.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infoRps.Servico.Valores.ValorDeducoes = decimal.Parse(r.ValorDeducoes);
                    infoRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infoRps.Servico.Valores.ValorPis = decimal.Parse(r.ValorPis);
                    infoRps.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infoRps.Servico.Valores.ValorCofins = decimal.Parse(r.ValorCofins);
                    infoRps.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infoRps.Servico.Valores.ValorInss = decimal.Parse(r.ValorInss);
                    infoRps.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infoRps.Servico.Valores.ValorIr = decimal.Parse(r.ValorIr);
                    infoRps.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infoRps.Servico.Valores.ValorCsll = decimal.Parse(r.ValorCsll);
                    infoRps.Servico.Valores.ValorCsllSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infoRps.Servico.Valores.OutrasRetencoes = decimal.Parse(r.OutrasRetencoes);
                    infoRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                // Aliquota is stored as parsed, with no scaling: '2.5' stays 2.5 and '0.025' stays
                // 0.025.
                if (!string.IsNullOrEmpty(r.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    infoRps.Servico.Valores.Aliquota = decimal.Parse(r.Aliquota);
                    infoRps.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infoRps.Servico.Valores.ValorIss = decimal.Parse(r.ValorIss);
                    infoRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infoRps.Servico.Valores.DescontoCondicionado =
                        decimal.Parse(r.DescontoCondicionado);
                    infoRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infoRps.Servico.Valores.DescontoIncondicionado =
                        decimal.Parse(r.DescontoIncondicionado);
                    infoRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // IssRetido is required. Null throws ArgumentNullException, and empty or
                // non-numeric text throws FormatException. The reported stage is the last optional
                // value present, or 'Valor Serviços' when none was.
                infoRps.Servico.IssRetido = sbyte.Parse(r.IssRetido);

                if (!string.IsNullOrEmpty(r.ItemListaServico))
                    infoRps.Servico.ItemListaServico = r.ItemListaServico;

                // ResponsavelRetencaoV2 is converted through ConvertUtils.GetSbyte and flagged as
                // specified only when supplied.
                if (!string.IsNullOrEmpty(r.ResponsavelRetencaoV2))
                {
                    posicaoCodigo = "Responsável retenção";
                    infoRps.Servico.ResponsavelRetencao =
                        ConvertUtils.GetSbyte(r.ResponsavelRetencaoV2);
                    infoRps.Servico.ResponsavelRetencaoSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // Convert.ToInt32 needs digits only: '6201-5/01' throws FormatException,
                    // reported as 'Código CNAE'.
                    infoRps.Servico.CodigoCnae = Convert.ToInt32(r.CodigoCnae);
                    infoRps.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.CodigoTributacaoMunicipio))
                {
                    infoRps.Servico.CodigoTributacaoMunicipio = r.CodigoTributacaoMunicipio;
                }

                if (!string.IsNullOrEmpty(r.Discriminacao))
                    infoRps.Servico.Discriminacao = r.Discriminacao;

                if (!string.IsNullOrEmpty(r.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // int.Parse needs plain digits. No Specified flag is set for this code, so
                    // when it is absent it keeps 0.
                    infoRps.Servico.CodigoMunicipio = int.Parse(r.CodigoMunicipio);
                }

                if (!string.IsNullOrEmpty(r.CodigoPaisV2))
                    infoRps.Servico.CodigoPais = r.CodigoPaisV2;

                // Required like IssRetido. An empty value throws and is reported under the last
                // marker set, 'Valor Serviços' or a later one such as 'Código Município'.
                infoRps.Servico.ExigibilidadeISS = sbyte.Parse(r.ExigibilidadeISSV2);

                if (!string.IsNullOrEmpty(r.MunicipioIncidenciaV2))
                {
                    posicaoCodigo = "Município Incidência";
                    infoRps.Servico.MunicipioIncidencia = Convert.ToInt32(r.MunicipioIncidenciaV2);
                    infoRps.Servico.MunicipioIncidenciaSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.NumeroProcessoV2))
                    infoRps.Servico.NumeroProcesso = r.NumeroProcessoV2;

                // Dados do Remetente
                posicaoCodigo = "Dados do prestador";
                // The provider comes from the lot, not from the RPS, so every RPS in a lot carries
                // the same provider. The CPF/CNPJ choice uses the raw length with no punctuation
                // removed, so digits only are expected: 14 digits give Cnpj and 11 give Cpf.
                infoRps.Prestador = new tcIdentificacaoPrestador()
                {
                    CpfCnpj = new tcCpfCnpj()
                    {
                        Item = loteRpsAbrasf.CpfCnpjPrestador,
                        ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf,
                    },
                    InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador
                };

                // Trata o tomador
                infoRps.Tomador = new tcDadosTomador();
                // An empty tcDadosTomador is always attached, and its parts are filled only from
                // non-empty TXT fields.
                if (!string.IsNullOrEmpty(r.RazaoSocialTomador))
                    infoRps.Tomador.RazaoSocial = r.RazaoSocialTomador;
                // The identification block exists whenever a CPF/CNPJ or a municipal registration
                // is present, and either may be set alone.
                if (!string.IsNullOrEmpty(r.CpfCnpjTomador) || !string.IsNullOrEmpty(r.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infoRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(r.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        // Raw length again: '12345678909' (11 characters) is Cpf, and a 14-digit
                        // string is Cnpj.
                        infoRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj()
                        {
                            Item = r.CpfCnpjTomador,
                            ItemElementName = r.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }

                    if (!string.IsNullOrEmpty(r.InscricaoTomador))
                        infoRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = r.InscricaoTomador;
                }

                // The address block depends only on the street text. Number, state and the other
                // parts are copied inside it, and Uf is assigned even when empty.
                if (!string.IsNullOrEmpty(r.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infoRps.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = r.EnderecoTomador,
                        Numero = r.NumeroEnderecoTomador,
                    };
                    if (!string.IsNullOrEmpty(r.ComplementoTomador))
                        infoRps.Tomador.Endereco.Complemento = r.ComplementoTomador;
                    if (!string.IsNullOrEmpty(r.BairroTomador))
                        infoRps.Tomador.Endereco.Bairro = r.BairroTomador;

                    if (!string.IsNullOrEmpty(r.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        // CodigoMunicipioSpecified is set only after a successful int.Parse, so a
                        // missing code leaves the element out.
                        infoRps.Tomador.Endereco.CodigoMunicipio =
                            int.Parse(r.CodigoMunicipioTomador);
                        infoRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infoRps.Tomador.Endereco.Uf = r.UfTomador;

                    if (!string.IsNullOrEmpty(r.CodigoPaisTomadorV2))
                        infoRps.Tomador.Endereco.CodigoPais = r.CodigoPaisTomadorV2;

                    if (!string.IsNullOrEmpty(r.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infoRps.Tomador.Endereco.Cep = r.CepTomador;
                    }
                }

                // The contact block appears when either e-mail or phone exists, and holds only the
                // ones that do.
                if (!string.IsNullOrEmpty(r.EmailTomador) ||
                    !string.IsNullOrEmpty(r.TelefoneTomador))
                {
                    infoRps.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(r.EmailTomador))
                        infoRps.Tomador.Contato.Email = r.EmailTomador;
                    if (!string.IsNullOrEmpty(r.TelefoneTomador))
                        infoRps.Tomador.Contato.Telefone = r.TelefoneTomador;
                }

                // Trata o Intermediario
                if (!string.IsNullOrEmpty(r.RazaoSocialIntermediario) ||
                    !string.IsNullOrEmpty(r.InscricaoIntermediario) ||
                    !string.IsNullOrEmpty(r.CpfCnpjIntermediario))
                {
                    // Any of name, registration or CPF/CNPJ triggers the intermediary block.
                    // IdentificacaoIntermediario is created inside it even when only the name was
                    // given.
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infoRps.Intermediario = new tcDadosIntermediario();

                    if (!string.IsNullOrEmpty(r.RazaoSocialIntermediario))
                        infoRps.Intermediario.RazaoSocial = r.RazaoSocialIntermediario;

                    infoRps.Intermediario.IdentificacaoIntermediario =
                        new tcIdentificacaoIntermediario();

                    if (!string.IsNullOrEmpty(r.InscricaoIntermediario))
                        infoRps.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal =
                            r.InscricaoIntermediario;

                    if (!string.IsNullOrEmpty(r.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infoRps.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj()
                        {
                            Item = r.CpfCnpjIntermediario,
                            ItemElementName = r.CpfCnpjIntermediario.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }
                }

                // Código de Obras
                if (!string.IsNullOrEmpty(r.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    // Construction data is emitted only with a work code; Art is copied as is and
                    // may be empty.
                    infoRps.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = r.CCArt,
                        CodigoObra = r.CCCodigoObra
                    };
                }

                // Adiciona o Rps no array
                arrayRps[i] = tmpRps;
                // i advances once per RPS, keeping array slots in list order.
                i++;
            }

            ProjetoBase.Log.Debug($"Criando registro do lote (RPS's já criados).");
            // Cria o lote
            posicaoCodigo = "Informações Prestador";
            // The lot header is built after all RPS, so 'Informações Prestador' is also the marker
            // the caller sees when the list was empty.
            var loteCompleto = new EnviarLoteRpsSincronoEnvio();
            var lote = new tcLoteRps();
            loteCompleto.LoteRps = lote;

            lote.CpfCnpj = new tcCpfCnpj()
            {
                Item = loteRpsAbrasf.CpfCnpjPrestador,
                ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
            };

            lote.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            // NumeroLote comes straight from the TXT model.
            lote.NumeroLote = loteRpsAbrasf.NumLote;

            // Without an explicit lot Id, one is concatenated: provider '12345678000199',
            // registration '998877' and lot '10' give 'Lote1234567800019999887710'.
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                lote.Id = loteRpsAbrasf.IdLote;
            else
                lote.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador +
                          loteRpsAbrasf.NumLote;

            // The lot's versao repeats the 2.02 schema version that is also sent in the header.
            lote.versao = VersaoSchema;

            // QuantidadeRps is the list count, equal to the arrayRps length.
            lote.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            lote.ListaRps = arrayRps;

            return loteCompleto;
        }

        /// <summary>
        /// Same mapping as InicializarAbrasf, for the generic TXT model. That model groups values
        /// under r.Valores, customer data under r.Tomador and intermediary data under
        /// r.Intermediario. Field names differ, but the rules for Specified flags, parsing, default
        /// Ids and stage markers are the same.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            ProjetoBase.Log.Debug($"Dados do arquivo copiados para o Objeto.");

            // Atribui a lista de RPS ao objeto do lote
            posicaoCodigo = "Inicia loop";
            // The array is sized from the generic list count and filled by the index i below.
            tcDeclaracaoPrestacaoServico[] arrayRps = new tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];

            int i = 0;
            foreach (var r in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug($"Criando registro do RPS n. {i + 1}.");
                // Atribui valor as variaveis.
                // Cria o RPS
                tcDeclaracaoPrestacaoServico tmpRps = new tcDeclaracaoPrestacaoServico();
                tcInfDeclaracaoPrestacaoServico infoRps = new tcInfDeclaracaoPrestacaoServico();
                tcInfRps infRps = new tcInfRps();
                tmpRps.InfDeclaracaoPrestacaoServico = infoRps;
                infoRps.Rps = infRps;

                infRps.IdentificacaoRps = new tcIdentificacaoRps()
                {
                    Numero = r.Numero,
                    Serie = r.Serie,
                    Tipo = r.Tipo.GetSbyte()
                };
                // Default RPS Id: 'Rps' + number + series + type text, so '15', 'A' and '1' give
                // 'Rps15A1'.
                if (!string.IsNullOrEmpty(r.Id))
                {
                    infoRps.Id = r.Id;
                }
                else
                {
                    infoRps.Id = "Rps" + r.Numero + r.Serie + r.Tipo;
                }

                infRps.DataEmissao = DateTime.Parse(r.DataEmissao);
                infRps.Status = r.Status.GetSbyte();

                posicaoCodigo = "RegimeEspecialTributacao";
                // '0' or empty leaves the special regime out; other values go through
                // Convert.ToSByte.
                if (!string.IsNullOrEmpty(r.RegimeEspecialTributacao) && r.RegimeEspecialTributacao != "0")
                {
                    infoRps.RegimeEspecialTributacao = Convert.ToSByte(r.RegimeEspecialTributacao);
                    infoRps.RegimeEspecialTributacaoSpecified = true;
                }

                string osn = r.OptanteSimplesNacional;
                // 'S' or '1' give 1; any other value gives 2.
                infoRps.OptanteSimplesNacional = (sbyte)((osn == "S" || osn == "1") ? 1 : 2);

                string ic = r.IncentivadorCulturalFiscal;
                // Read from IncentivadorCulturalFiscal, with the same 1/2 mapping.
                infoRps.IncentivoFiscal = (sbyte)((ic == "S" || ic == "1") ? 1 : 2);

                // O campo competência Apartir do layout 2.02 ficou obrigatório.
                if (!string.IsNullOrWhiteSpace(r.DataCompetencia))
                    infoRps.Competencia = DateTime.Parse(r.DataCompetencia);

                infRps.Status = r.Status.GetSbyte();

                posicaoCodigo = "RpsSubstituida";
                // Substitution data is copied only when NumSubstituido is present.
                if (!string.IsNullOrEmpty(r.NumSubstituido))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps()
                    {
                        Numero = r.NumSubstituido,
                        Serie = r.SerieSubstituido,
                        Tipo = r.TipoSubstituido.GetSbyte()
                    };
                }

                // Dados do Serviço
                infoRps.Servico = new tcDadosServico();
                infoRps.Servico.Valores = new tcValoresDeclaracaoServico();

                // Dados de serviço com lógica.
                posicaoCodigo = "Valor Serviços";
                // r.Valores is dereferenced without a null check, so the generic model must carry
                // a Valores object. A null one throws NullReferenceException, reported under
                // 'Valor Serviços'.
                if (!string.IsNullOrEmpty(r.Valores.ValorServicos))
                    infoRps.Servico.Valores.ValorServicos = decimal.Parse(r.Valores.ValorServicos);

                if (!string.IsNullOrEmpty(r.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infoRps.Servico.Valores.ValorDeducoes = decimal.Parse(r.Valores.ValorDeducoes);
                    infoRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infoRps.Servico.Valores.ValorPis = decimal.Parse(r.Valores.ValorPis);
                    infoRps.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infoRps.Servico.Valores.ValorCofins = decimal.Parse(r.Valores.ValorCofins);
                    infoRps.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infoRps.Servico.Valores.ValorInss = decimal.Parse(r.Valores.ValorInss);
                    infoRps.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infoRps.Servico.Valores.ValorIr = decimal.Parse(r.Valores.ValorIr);
                    infoRps.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infoRps.Servico.Valores.ValorCsll = decimal.Parse(r.Valores.ValorCsll);
                    infoRps.Servico.Valores.ValorCsllSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infoRps.Servico.Valores.OutrasRetencoes = decimal.Parse(r.Valores.OutrasRetencoes);
                    infoRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    infoRps.Servico.Valores.Aliquota = decimal.Parse(r.Valores.Aliquota);
                    infoRps.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infoRps.Servico.Valores.ValorIss = decimal.Parse(r.Valores.ValorIss);
                    infoRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infoRps.Servico.Valores.DescontoCondicionado =
                        decimal.Parse(r.Valores.DescontoCondicionado);
                    infoRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infoRps.Servico.Valores.DescontoIncondicionado =
                        decimal.Parse(r.Valores.DescontoIncondicionado);
                    infoRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // Required as in the Abrasf mapping: sbyte.Parse throws on empty or non-numeric
                // text.
                infoRps.Servico.IssRetido = sbyte.Parse(r.IssRetido);

                if (!string.IsNullOrEmpty(r.ItemListaServico))
                    infoRps.Servico.ItemListaServico = r.ItemListaServico;

                if (!string.IsNullOrEmpty(r.ResponsavelRetencao))
                {
                    posicaoCodigo = "Responsável retenção";
                    infoRps.Servico.ResponsavelRetencao =
                        ConvertUtils.GetSbyte(r.ResponsavelRetencao);
                    infoRps.Servico.ResponsavelRetencaoSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infoRps.Servico.CodigoCnae = Convert.ToInt32(r.CodigoCnae);
                    infoRps.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.CodigoTributacaoMunicipio))
                {
                    infoRps.Servico.CodigoTributacaoMunicipio = r.CodigoTributacaoMunicipio;
                }

                if (!string.IsNullOrEmpty(r.Discriminacao))
                    infoRps.Servico.Discriminacao = r.Discriminacao;

                if (!string.IsNullOrEmpty(r.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infoRps.Servico.CodigoMunicipio = int.Parse(r.CodigoMunicipio);
                }

                if (!string.IsNullOrEmpty(r.CodigoPais))
                    infoRps.Servico.CodigoPais = r.CodigoPais;

                // ExigibilidadeISS comes from NaturezaOperacaoExigibilidadeIss here. It is
                // required and parsed with sbyte.Parse.
                infoRps.Servico.ExigibilidadeISS = sbyte.Parse(r.NaturezaOperacaoExigibilidadeIss);

                if (!string.IsNullOrEmpty(r.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência";
                    infoRps.Servico.MunicipioIncidencia = Convert.ToInt32(r.MunicipioIncidencia);
                    infoRps.Servico.MunicipioIncidenciaSpecified = true;
                }

                if (!string.IsNullOrEmpty(r.NumeroProcesso))
                    infoRps.Servico.NumeroProcesso = r.NumeroProcesso;

                // Dados do Remetente
                posicaoCodigo = "Dados do prestador";
                // Provider data comes from the lot's remetente fields, and a raw length over 11
                // selects Cnpj.
                infoRps.Prestador = new tcIdentificacaoPrestador()
                {
                    CpfCnpj = new tcCpfCnpj()
                    {
                        Item = loteRps.CpfCnpjRemetente,
                        ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf,
                    },
                    InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente
                };

                // Trata o tomador
                infoRps.Tomador = new tcDadosTomador();
                // r.Tomador is used without a null check, so the generic model must supply a
                // Tomador object even for an RPS without customer data. The same holds for
                // r.Intermediario further down.
                if (!string.IsNullOrEmpty(r.Tomador.RazaoSocialTomador))
                    infoRps.Tomador.RazaoSocial = r.Tomador.RazaoSocialTomador;
                if (!string.IsNullOrEmpty(r.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(r.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infoRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(r.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infoRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj()
                        {
                            Item = r.Tomador.CpfCnpjTomador,
                            ItemElementName = r.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }

                    if (!string.IsNullOrEmpty(r.Tomador.InscricaoMunicipalTomador))
                        infoRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = r.Tomador.InscricaoMunicipalTomador;
                }

                // The address block appears only with street text, and Uf is assigned inside it
                // regardless of its value.
                if (!string.IsNullOrEmpty(r.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infoRps.Tomador.Endereco = new tcEndereco()
                    {
                        Endereco = r.Tomador.EnderecoTomador,
                        Numero = r.Tomador.NumeroEnderecoTomador,
                    };
                    if (!string.IsNullOrEmpty(r.Tomador.ComplementoTomador))
                        infoRps.Tomador.Endereco.Complemento = r.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(r.Tomador.BairroTomador))
                        infoRps.Tomador.Endereco.Bairro = r.Tomador.BairroTomador;

                    if (!string.IsNullOrEmpty(r.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infoRps.Tomador.Endereco.CodigoMunicipio =
                            int.Parse(r.Tomador.CodigoMunicipioTomador);
                        infoRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infoRps.Tomador.Endereco.Uf = r.Tomador.UfTomador;

                    if (!string.IsNullOrEmpty(r.Tomador.CodigoPaisTomador))
                        infoRps.Tomador.Endereco.CodigoPais = r.Tomador.CodigoPaisTomador;

                    if (!string.IsNullOrEmpty(r.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infoRps.Tomador.Endereco.Cep = r.Tomador.CepTomador;
                    }
                }

                // The phone comes from TelefoneCompletoTomador, and the contact block follows the
                // either-or rule.
                if (!string.IsNullOrEmpty(r.Tomador.EmailTomador) ||
                    !string.IsNullOrEmpty(r.Tomador.TelefoneCompletoTomador))
                {
                    infoRps.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(r.Tomador.EmailTomador))
                        infoRps.Tomador.Contato.Email = r.Tomador.EmailTomador;
                    if (!string.IsNullOrEmpty(r.Tomador.TelefoneCompletoTomador))
                        infoRps.Tomador.Contato.Telefone = r.Tomador.TelefoneCompletoTomador;
                }

                // Trata o Intermediario
                if (!string.IsNullOrEmpty(r.Intermediario.RazaoSocial) ||
                    !string.IsNullOrEmpty(r.Intermediario.Inscricao) ||
                    !string.IsNullOrEmpty(r.Intermediario.CpfCnpj))
                {
                    // Any of name, registration or CPF/CNPJ triggers the intermediary block, and
                    // the identification object is always created inside it.
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infoRps.Intermediario = new tcDadosIntermediario();

                    if (!string.IsNullOrEmpty(r.Intermediario.RazaoSocial))
                        infoRps.Intermediario.RazaoSocial = r.Intermediario.RazaoSocial;

                    infoRps.Intermediario.IdentificacaoIntermediario =
                        new tcIdentificacaoIntermediario();

                    if (!string.IsNullOrEmpty(r.Intermediario.Inscricao))
                        infoRps.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal =
                            r.Intermediario.Inscricao;

                    if (!string.IsNullOrEmpty(r.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infoRps.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj()
                        {
                            Item = r.Intermediario.CpfCnpj,
                            ItemElementName = r.Intermediario.CpfCnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }
                }

                // Código de Obras
                if (!string.IsNullOrEmpty(r.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    // Construction data only when CcCodigoObra is present.
                    infoRps.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = r.CcArt,
                        CodigoObra = r.CcCodigoObra
                    };
                }

                // Adiciona o Rps no array
                arrayRps[i] = tmpRps;
                i++;
            }

            ProjetoBase.Log.Debug($"Criando registro do lote (RPS's já criados).");
            // Cria o lote
            posicaoCodigo = "Informações Prestador";
            // The lot is assembled after the loop, and 'Informações Prestador' is the last marker
            // set.
            var loteCompleto = new EnviarLoteRpsSincronoEnvio();
            var lote = new tcLoteRps();
            loteCompleto.LoteRps = lote;

            lote.CpfCnpj = new tcCpfCnpj()
            {
                Item = loteRps.CpfCnpjRemetente,
                ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
            };

            lote.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            lote.NumeroLote = loteRps.Numero;

            // Default lot Id: 'Lote' + remetente CPF/CNPJ + registration + lot number.
            if (!string.IsNullOrEmpty(loteRps.Id))
                lote.Id = loteRps.Id;
            else
                lote.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;

            lote.versao = VersaoSchema;

            // QuantidadeRps equals the list count and the array length.
            lote.QuantidadeRps = loteRps.ListaRps.Count;
            lote.ListaRps = arrayRps;

            return loteCompleto;
        }
    }
}
