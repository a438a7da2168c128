/*
 * Implements the Implementacao operations for one municipal NFS-e web service. It turns flat TXT
 * batches or caller-built XML into request objects, signs them where the method requires it, sends
 * them with a client certificate and returns the service's reply string unchanged. TXT input is
 * parsed by TabelaDados into either a generic Lote (text starting with "GN") or a LoteRpsAbrasf,
 * and InicializarGenerico or InicializarAbrasf maps it into an EnviarLoteRpsEnvio. That object is
 * serialized and handed to InternalRecepcionarLoteRpsV2, or, for a single RPS, to
 * InternalGerarNfseV2. Each web call loads the certificate, picks a proxy from
 * WsHelper.GetAmbiente, and brackets its work with EasySslValidator.OverrideValidation and
 * RestoreValidation. Failures are not thrown to the caller; they come back as a serialized
 * RetNfseEasy carrying a numeric code such as -1030 or -1037 plus the exception text.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Globalization;

using log4net;

using ns = RenriDex.QuatroRSistemasV20.nsQuatroRSistemasV20;

using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;

using SharedUtils;
using Lote = RenriDex.Entidades.Generico.Lote;
using RenriDex.wsQuatroRSistemasV20CancelarNfseHomolog;
using RenriDex.wsQuatroRSistemasV20CancelarNfseProd;
using RenriDex.wsQuatroRSistemasV20ConsultarLoteRpsProd;
using RenriDex.wsQuatroRSistemasV20ConsultarNfsePorRpsHomolog;
using RenriDex.wsQuatroRSistemasV20ConsultarNfsePorRpsProd;
using RenriDex.wsQuatroRSistemasV20GerarNfseProd;
using RenriDex.wsQuatroRSistemasV20RecepcionarLoteRpsSincronoHomolog;
using RenriDex.wsQuatroRSistemasV20RecepcionarLoteRpsSincronoProd;

namespace RenriDex.QuatroRSistemasV20
{
    /// <summary>
    /// All instance methods route to static helpers, so construction affects later calls through
    /// the shared SetExpect100Continue flag and the culture of the constructing thread.
    /// </summary>
    internal class QuatroRSistemasV20 : Implementacao
    {
        /// <summary>
        /// This field is static and shared by all instances, with one value per thread. Each method overwrites it
        /// before serializing, so its value only matters within the call that just set it.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;

        /// <summary>
        /// Process-wide flag passed to EasySslValidator.OverrideValidation by every web call. It is
        /// static but not ThreadStatic, so each constructor call overwrites it for all instances
        /// and threads. The value from the most recently constructed instance is the one the next
        /// call uses.
        /// </summary>
        internal static bool SetExpect100Continue;

        #region Construtor

        /// <summary>
        /// Reads the SetExpect100Continue attribute for the given IBGE code into the shared static
        /// flag. It also switches the current thread to en-US. That culture governs the later
        /// DateTime.Parse, decimal.Parse and Convert calls made on the same thread: "1500.50" then
        /// reads as one thousand five hundred and fifty cents, instead of being read with a comma
        /// as decimal separator.
        /// </summary>
        public QuatroRSistemasV20(string codIbgeMunicipio)
        {
            // Pushes a name onto the log4net NDC stack so every log line inside the block carries
            // it. Disposing the returned scope pops it again, also when the block is left by a
            // return or an exception.
            using (ThreadContext.Stacks["NDC"].Push("QuatroRSistemasV20"))
            {
                // Only the calling thread's culture changes, and it is not restored afterwards;
                // work running on other threads keeps its own culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                ProjetoBase.Log.Debug($"Entrando no contrutor da classe, codIbgeMunicípio:[{codIbgeMunicipio}].");

                // bool.TryParse accepts "true" or "false" in any letter case, ignoring surrounding
                // whitespace. Anything else, including a null or empty attribute value, makes it
                // return false.
                var sucessoSetExpects =
                    bool.TryParse(
                        MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.SetExpect100Continue),
                        out SetExpect100Continue);
                // A failed parse leaves the flag false and is only logged, so the constructor
                // still completes and the calls run with the override disabled.
                if (!sucessoSetExpects)
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(
                        " Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");

                }
            }
        }
        #endregion Construtor

        #region Implementacao Quatro Sistemas

        #region EnviarLoteGenerico

        /// <summary>
        /// Generic entry point for sending a batch. The content is TXT, so it goes through
        /// RecepcionarLoteRpsTxtV2, which parses, maps, serializes, signs and sends it.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método QuatroRSistemasV20.EnviarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }
        #endregion EnviarLoteGenerico

        #region ConsultarLoteGenerico

        /// <summary>
        /// Generic batch query; it forwards the arguments unchanged to ConsultarLoteRpsV2, which
        /// reaches the service only when the environment is production.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(
                                $"Entrando no método QuatroRSistemasV20.ConsultarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }
        #endregion ConsultarLoteGenerico

        #region CancelarNfseGenerico

        /// <summary>
        /// Generic cancellation; forwards to CancelarNfseV2, where an empty codCancelamento leaves
        /// the cancellation code out of the request.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(
                                $"Entrando no método QuatroRSistemasV20.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return CancelarNfseV2(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }
        #endregion CancelarNfseGenerico

        #region Echo

        /// <summary>
        /// Diagnostic call that never reaches the web service; it only echoes the IBGE code and the
        /// given text back in a fixed message.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug($"Entrando no método QuatroRSistemasV20.Echo(). codIbgeMunicípio:[{codIbgeMunicipio}].");
                return $"Método chamado QuatroRSistemasV20.Echo(). Código IBGE:[{codIbgeMunicipio}]. Texto ECHO[{texto}].";
            }
        }
        #endregion Echo

        #region ConverterXml2Txt

        /// <summary>
        /// Turns a service XML reply into the text protocol form through
        /// ProtocoloQuatroRSistemasV20.GetProtocolo. Unlike the web methods, its error path returns
        /// the text form from MsgErrToStringTxt, with code -1999 and the exception message, instead
        /// of serialized XML.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método QuatroRSistemasV20.ConverterXml2Txt(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                try
                {
                    return ProtocoloQuatroRSistemasV20.GetProtocolo(xml);
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error($"[QuatroRSistemasV20] Erro em ws.ConverterXml2Txt()." +
                        $"{Environment.NewLine}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. " +
                        $"{Environment.NewLine}Codigo Municipio: [{codIbgeMunicipio}], " +
                        $"{Environment.NewLine}XML Recebido: {xml}", e);
                    retNfseEasy = new RetNfseEasy(string.Concat("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|"), e.Message);
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }
        #endregion ConverterXml2Txt

        #region RecepcionarLoteRpsV2

        /// <summary>
        /// Entry for callers that already have batch XML. Nothing is mapped here;
        /// InternalRecepcionarLoteRpsV2 signs and sends the text as given. It therefore has to be
        /// an EnviarLoteRpsEnvio document with Rps elements under ListaRps, or signing fails and
        /// the reply is -1037.
        /// </summary>
        internal override string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método QuatroRSistemasV20.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
                }
        }
        /// <summary>
        /// Layout version written into the versao attribute of every batch built by
        /// InicializarAbrasf and InicializarGenerico.
        /// </summary>
        internal static string m_versao { get { return "2.00"; } }

        #endregion RecepcionarLoteRpsV2

        #region RecepcionarLoteRpsTxtV2

        
        /// <summary>
        /// Converts a TXT batch into the XML request and sends it. The first two characters choose
        /// the parser: "GN..." goes to TabelaDados.GerarGenerico and any other text goes to
        /// GerarAbrasf. A parser that returns false supplies its own RetNfseEasy, which is returned
        /// serialized without contacting the service. posicaoCodigo tracks the current stage so
        /// that the -1020 error built in the catch can say where processing stopped.
        /// </summary>
        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método QuatroRSistemasV20.RecepcionarLoteRpsTxtV2(). codIbgeMunicípio:[{codIbgeMunicipio}]" +
                    $", certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                // Stage marker appended to the error text. It starts empty, so a failure before
                // the first stage (for example a null conteudoLoteTxt reaching StartsWith) reports
                // no stage.
                var posicaoCodigo = string.Empty;
                try
                {
                    // Both containers get an instance up front so the ternary below compiles: the
                    // compiler cannot tie each variable's out assignment to the generico test. On
                    // the branch taken, the parser's out argument replaces the instance.
                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteRps = new Lote();

                    // The prefix check is case-sensitive and anchored at the first character.
                    // "GN..." is generic, while "gn..." or " GN..." goes to the other parser.
                    var generico = conteudoLoteTxt.StartsWith("GN");
                    posicaoCodigo = "Iniciando validação de dados.";
                    if (generico)
                    {
                        // The out retNfseEasy is only read on failure. In that case it carries the
                        // parser's own validation message, which becomes the reply.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }

                    // Both builders write stage names into posicaoCodigo through the out
                    // parameter, which aliases this local. If a Parse inside them throws, the
                    // catch below still sees the stage that was reached, such as "Valor ISS".
                    var envioLote = generico ? InicializarGenerico(out posicaoCodigo, loteRps) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    
                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    // The request object is serialized to a stream and read back as a string; the
                    // sender later re-encodes that string as UTF-8 bytes for signing.
                    var ms = XmlUtils.SerializeToXmlStream(envioLote);
                    ms.Flush();
                    // Rewinding is required: after serialization the position is at the end of the
                    // stream, and ReadToEnd from there would return an empty string.
                    ms.Position = 0;
                    var sr = new StreamReader(ms);
                    var xmlString = sr.ReadToEnd();
                    sr.Close();
                    ms.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";
                    // Signing, the certificate checks and the environment choice all happen in the
                    // shared sender, so XML and TXT callers receive replies of the same shape.
                    return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, xmlString, certFileNameOrThumbPrint, senha);
                }
                catch (Exception e)
                {
                    // Parsing, mapping and serialization errors end here with code -1020. The
                    // detail joins the text from MessageUtils.ExtractMessageAndStackTrace with the
                    // last stage, e.g. "...Erro em RecepcionarLoteRpsTxtV2: DataEmissao" when an
                    // emission date cannot be parsed. Errors during the send itself are handled
                    // inside InternalRecepcionarLoteRpsV2 and do not reach this catch.
                    var strRetorno = MessageUtils.ExtractMessageAndStackTrace(e);
                    strRetorno += "Erro em RecepcionarLoteRpsTxtV2: " + posicaoCodigo;
                    ProjetoBase.Log.Error("Erro em ws.RecepcionarLoteRpsTxtV2().", e);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|",
                            strRetorno);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }
        #endregion RecepcionarLoteRpsTxtV2

        #region GerarNfseV2

        /// <summary>
        /// Sends a caller-supplied GerarNfseEnvio XML through InternalGerarNfseV2. No mapping or
        /// signing happens on this path, so the text is sent exactly as received.
        /// </summary>
        internal override string GerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método QuatroRSistemasV20.GerarNfseV2(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senha);
            }
        }
        #endregion GerarNfseV2

        #region GerarNfseTxtV2

        /// <summary>
        /// Reuses the batch pipeline for a single NFS-e. The TXT is parsed and mapped into a full
        /// EnviarLoteRpsEnvio, then only its first RPS is copied into a GerarNfseEnvio. Further RPS
        /// records in the input are built but not sent. An empty list makes First() throw
        /// InvalidOperationException, which the catch turns into -1020.
        /// </summary>
        internal override string GerarNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseTxtV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método QuatroRSistemasV20.GerarNfseV2Txt(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                string posicaoCodigo = string.Empty;
                try
                {
                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteRps = new Lote();

                    var generico = conteudoRpsTxt.StartsWith("GN");
                    posicaoCodigo = "Iniciando validação de dados.";
                    if (generico)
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

                    var envioLote = generico ? InicializarGenerico(out posicaoCodigo, loteRps) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);


                    ns.GerarNfseEnvio GerarNfse = new ns.GerarNfseEnvio();
                    // First() takes element 0 of the array the builder filled in input order,
                    // which is the RPS from the first record.
                    GerarNfse.Rps = envioLote.LoteRps.ListaRps.First();

                    ProjetoBase.Log.Debug("Inicia serialização do Rps.");

                    // Same serialize, rewind and read sequence as for batches. The Rps is not
                    // signed here, and InternalGerarNfseV2 sends the string unchanged.
                    var ms = XmlUtils.SerializeToXmlStream(GerarNfse);
                    ms.Flush();
                    ms.Position = 0;
                    var sr = new StreamReader(ms);
                    var xmlString = sr.ReadToEnd();
                    sr.Close();
                    ms.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do Rps.");
                    posicaoCodigo = "Executando chamada do método para envio do Rps.";

                    // Certificate loading and the environment check run inside
                    // InternalGerarNfseV2, which only has a production endpoint.
                    return InternalGerarNfseV2(codIbgeMunicipio, xmlString, certFileNameOrThumbPrint, senha);
                }
                catch (Exception e)
                {
                    // Failures before the send get the same -1020 code and text as the batch path,
                    // with the stage name appended after "Erro em GerarNfseTxtV2: ".
                    var strRetorno = MessageUtils.ExtractMessageAndStackTrace(e);
                    strRetorno += "Erro em GerarNfseTxtV2: " + posicaoCodigo;
                    ProjetoBase.Log.Error("Erro em (VitoriaESV21) ws.RecepcionarLoteRpsTxtV2().", e);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|",
                            strRetorno);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }
        #endregion GerarNfseTxtV2
        
        #region ConsultarNfseGenerico

        /// <summary>
        /// Always answers -1038 without logging an entry or calling the service, and every argument
        /// is ignored. The detail text points callers to ConsultarLoteRps or ConsultarNfsePorRps
        /// instead.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal,
            string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                retNfseEasy =
                    new RetNfseEasy(
                        "MensagemNfseEasy|-1038|Classe não implementada.|",
                        "Caso necessite, acione o suporte da Mivilia, Abrasf V2.XX não possui este método, somente ConsultarLoteRps ou ConsultarNfsePorRps");
                return retNfseEasy.SerializeToXml();

            }
        }
        #endregion ConsultarNfseGenerico
        
        #region ConsultarLoteRpsV2

        /// <summary>
        /// Queries a submitted batch by its protocol number. The request carries only the
        /// provider's CPF/CNPJ, the municipal registration and the protocol. It is serialized with
        /// XmlUtils.Serialize and sent unsigned; the client certificate is still attached to the
        /// proxy for the HTTPS connection.
        /// </summary>
        internal override string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método QuatroRSistemasV20.ConsultarLoteRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}]" +
                    $", certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    // The override is the first step inside the try, so every exit path, early
                    // returns included, passes through the matching RestoreValidation in the
                    // finally.
                    EasySslValidator.OverrideValidation(SetExpect100Continue); // < SetExpect100Continue Control

                    const string metodo = "ConsultarLoteRps";

                    // Getting certificate
                    var situacaoCertificado = SharedUtils.CertificadoUtils.SituacaoCertificado.Ok;

                    // Any non-blank X509KeyStorageFlags setting switches key-storage use on for
                    // loading; only blankness is tested here, the value itself is not read.
                    var usaKeyStorage = !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags);
                    var objCertificate = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, usaKeyStorage,
                        out situacaoCertificado);

                    // Three failure states get their own replies: -1058 incomplete chain, -1059
                    // expired and -1060 missing. Any other non-Ok state passes through the switch,
                    // and the call continues with whatever certificate GetCertificate returned.
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.IncompleteChain:
                                return
                                    new RetNfseEasy(
                                            "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                        .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Expired:
                                return
                                    new RetNfseEasy(
                                            "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                        .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Null:
                                return
                                    new RetNfseEasy(
                                            "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                        .SerializeToXml();
                        }
                    }
                    // Only the provider identity and the protocol are set; the protocol string is
                    // copied as given, with no format check.
                    var recCons = new nsQuatroRSistemasV20.ConsultarLoteRpsEnvio();
                    recCons.Prestador = new nsQuatroRSistemasV20.tcIdentificacaoPrestador();
                    recCons.Prestador.CpfCnpj = new nsQuatroRSistemasV20.tcCpfCnpj();
                    recCons.Prestador.CpfCnpj.Item=cnpj;
                    // Formatting characters are stripped before counting. A CNPJ written as 18
                    // characters with dots, slash and dash counts 14 digits and is tagged Cnpj. A
                    // CPF written with dots and dash counts 11 and is tagged Cpf. Item keeps the
                    // original text, formatting included.
                    if(FormatarUtils.RemoveFormat(cnpj, ".-/").Length>11)
                        recCons.Prestador.CpfCnpj.ItemElementName = nsQuatroRSistemasV20.ItemChoiceType.Cnpj;
                    else
                        recCons.Prestador.CpfCnpj.ItemElementName = nsQuatroRSistemasV20.ItemChoiceType.Cpf;
                    recCons.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    recCons.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xmlReq = XmlUtils.Serialize(recCons);

                    ProjetoBase.Log.Debug($"Iniciando chamada ao Web Service (QuatroRSistemasV20) ws.ConsultarLoteRpsV2().");

                    
                    // Only the first letter after trimming and upper-casing matters. "Producao"
                    // and " producao" select production and "Homologacao" selects homologation.
                    // Any other value, such as "Teste" or an empty string, ends with -1030.
                    var ambiente = WsHelper.GetAmbiente();

                    string retorno;

                    // Production is the only environment this method calls.
                    if (ambiente.Trim().ToUpper().StartsWith("P"))
                    {
                        var wsProxy = WsHelper.GetWebService<ConsultarLoteRps>(codIbgeMunicipio, metodo);

                        wsProxy.ClientCertificates.Add(objCertificate);

                        retorno = wsProxy.Execute(xmlReq);
                    }
                    else if (ambiente.Trim().ToUpper().StartsWith("H"))
                    {
                        ProjetoBase.Log.Error("Erro em (QuatroRSistemasV20) ConsultarLoteRpsV2().MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1051|Método WS não implementado na prefeitura, checar documentação dos métodos implementados para o município e ambiente em questão .|",
                            "Método ConsultarLoteRpsV2 não disponível, verifique o ambiente");
                        return retNfseEasy.SerializeToXml();

                    }
                    else
                    {
                        ProjetoBase.Log.Error("Erro em (QuatroRSistemasV20) ws.ConsultarLoteRpsV2().MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|",
                            "Verifique o parâmetro informado, erro em (QuatroRSistemasV20) ws.ConsultarLoteRpsV2().");
                        return retNfseEasy.SerializeToXml();
                    }

                    // The raw service reply is logged and returned as is; a successful call gets
                    // no parsing or error mapping.
                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarLoteRpsV2(): {Environment.NewLine}{retorno}");

                    return retorno;

                    
                }
                catch (Exception e)
                {
                    // Proxy creation, serialization and transport errors end here with -1034. The
                    // finally block below still runs after this return.
                    var strRetorno = MessageUtils.ExtractMessageAndStackTrace(e);

                    ProjetoBase.Log.Error($"Erro em ws.ConsultarLoteRpsV2().", e);

                    retNfseEasy =
                        new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|",
                            strRetorno);

                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs after every return inside the try, including the certificate and
                    // environment early returns, so the override is undone on each exit path.
                    EasySslValidator.RestoreValidation(); // <SetExpect100Continue Control
                }
            }
        }
        #endregion ConsultarLoteRpsV2

        #region ConsultarNfsePorRpsV2
        /// <summary>
        /// Looks up the NFS-e generated from one RPS, identified by number, series and type
        /// together with the provider. Unlike the batch query, this method has both production and
        /// homologation proxies. The request is sent unsigned.
        /// </summary>
        internal override string ConsultarNfsePorRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método QuatroRSistemasV20.ConsultarNfsePorRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}]" +
                    $", certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue); // < SetExpect100Control

                    const string metodo = "ConsultarNfsePorRps";

                    // Getting certificate
                    var situacaoCertificado = SharedUtils.CertificadoUtils.SituacaoCertificado.Ok;

                    var usaKeyStorage = !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags);
                    var objCertificate = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, usaKeyStorage,
                        out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.IncompleteChain:
                                return
                                    new RetNfseEasy(
                                            "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                        .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Expired:
                                return
                                    new RetNfseEasy(
                                            "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                        .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Null:
                                return
                                    new RetNfseEasy(
                                            "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                        .SerializeToXml();
                        }
                    }
                    // Carries the provider identity plus the RPS identification; number and series
                    // are copied as given.
                    var recCons = new nsQuatroRSistemasV20.ConsultarNfseRpsEnvio();
                    recCons.Prestador = new nsQuatroRSistemasV20.tcIdentificacaoPrestador();
                    recCons.Prestador.CpfCnpj = new nsQuatroRSistemasV20.tcCpfCnpj();
                    recCons.Prestador.CpfCnpj.Item = cnpj;

                    // Same digit-count rule as in the batch query: more than 11 digits after
                    // removing dots, dashes and slashes means Cnpj, otherwise Cpf.
                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        recCons.Prestador.CpfCnpj.ItemElementName = nsQuatroRSistemasV20.ItemChoiceType.Cnpj;
                    else
                        recCons.Prestador.CpfCnpj.ItemElementName = nsQuatroRSistemasV20.ItemChoiceType.Cpf;
                        
                    recCons.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    recCons.IdentificacaoRps = new nsQuatroRSistemasV20.tcIdentificacaoRps();
                    recCons.IdentificacaoRps.Numero = numRps;
                    recCons.IdentificacaoRps.Serie = serieRps;
                    // tipoRps must convert to an sbyte (-128 to 127): "1" gives 1, while "A" or
                    // "300" throws. Convert.ToSByte turns a null string into 0 without throwing.
                    // On a conversion failure the reply is the plain message text, not a
                    // serialized RetNfseEasy.
                    try
                    {
                        recCons.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xmlReq = XmlUtils.Serialize(recCons);

                    ProjetoBase.Log.Debug($"Iniciando chamada ao Web Service (QuatroRSistemasV20) wsClient.ConsultarNfsePorRps().");

                    string retorno;
                    var ambiente = WsHelper.GetAmbiente();

                    if (ambiente.Trim().ToUpper().StartsWith("P"))
                    {
                        // The proxy type decides the endpoint, ConsultarNfsePorRps for production
                        // and hConsultarNfsePorRps for homologation. Both are looked up by IBGE
                        // code and method name.
                        var wsProxy = WsHelper.GetWebService<ConsultarNfsePorRps>(codIbgeMunicipio, metodo);

                        wsProxy.ClientCertificates.Add(objCertificate);

                        retorno = wsProxy.Execute(xmlReq);
                    }
                    else if (ambiente.Trim().ToUpper().StartsWith("H"))
                    {
                        var wsProxy = WsHelper.GetWebService<hConsultarNfsePorRps>(codIbgeMunicipio, metodo);

                        wsProxy.ClientCertificates.Add(objCertificate);

                        retorno = wsProxy.Execute(xmlReq);
                    }
                    else
                    {
                        ProjetoBase.Log.Error("Erro em (QuatroRSistemasV20) ws.ConsultarNfsePorRpsV2().MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|",
                            "Verifique o parâmetro informado, erro em (QuatroRSistemasV20) ws.ConsultarNfsePorRpsV2().");
                        return retNfseEasy.SerializeToXml();
                    }
                    ProjetoBase.Log.Debug($"Retorno do wsClient.ConsultarNfsePorRpsV2(): {Environment.NewLine}{retorno}");
                    return retorno;
                }
                catch (Exception e)
                {
                    // Errors during build, serialization or the call end here with -1033, with the
                    // exception detail as the message body.
                    var strRetorno = MessageUtils.ExtractMessageAndStackTrace(e);
                    ProjetoBase.Log.Error($"Erro em ConsultarNfsePorRpsV2", e);
                    retNfseEasy =
                        new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", strRetorno);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation(); // <SetExpect100Control
                }
            }
        }
        #endregion ConsultarNfsePorRpsV2
        
        #region CancelarNfseV2
        /// <summary>
        /// Builds, signs and sends a cancellation request for one NFS-e. Unlike the queries, the
        /// XML is serialized before the certificate is loaded. The Pedido element is then signed
        /// with AssinaDocs.AssinaLote before sending. A certificate problem still returns -1058,
        /// -1059 or -1060, but only after the request has been built.
        /// </summary>
        internal override string CancelarNfseV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método QuatroRSistemasV20.CancelarNfseV2(). codIbgeMunicípio:[{codIbgeMunicipio}]" +
                    $", certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue); // < SetExpect100Control

                    const string metodo = "CancelarNfse";

                    var pedCan = new nsQuatroRSistemasV20.CancelarNfseEnvio();
                    pedCan.Pedido = new nsQuatroRSistemasV20.tcPedidoCancelamento();
                    pedCan.Pedido.InfPedidoCancelamento = new nsQuatroRSistemasV20.tcInfPedidoCancelamento();
                    pedCan.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nsQuatroRSistemasV20.tcIdentificacaoNfse();
                    pedCan.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nsQuatroRSistemasV20.tcCpfCnpj();
                    pedCan.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = cnpj;
                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        pedCan.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nsQuatroRSistemasV20.ItemChoiceType.Cnpj;
                    else
                        pedCan.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nsQuatroRSistemasV20.ItemChoiceType.Cpf;
                    pedCan.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    pedCan.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The municipality code comes from the IBGE code passed in. A value that is
                    // not an integer after trimming throws FormatException, and the call ends with
                    // -1036.
                    pedCan.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());
                    // A null or empty codCancelamento leaves CodigoCancelamentoSpecified false, so
                    // XmlSerializer omits the element. Otherwise ConvertUtils.GetUltimoSbyte
                    // supplies the value.
                    if (!string.IsNullOrEmpty(codCancelamento))
                    {
                        pedCan.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                        pedCan.Pedido.InfPedidoCancelamento.CodigoCancelamento = ConvertUtils.GetUltimoSbyte(codCancelamento);
                    }
                    // The Id joins the raw cnpj, the NFS-e number and the local clock time. For
                    // cnpj "12345678000199", number "15" at 14:05:09.123 it is
                    // "Canc_1234567800019915-14h05m9s123ms". Hours and minutes have two digits,
                    // seconds are not zero-padded, and milliseconds have three digits. Two
                    // requests for the same note in the same millisecond get equal Ids.
                    var id = string.Format("Canc_{0}{1}{2}", cnpj, numNFSe, DateTime.Now.ToString("-HH'h'mm'm's's'fff'ms'"));

                    pedCan.Pedido.InfPedidoCancelamento.Id = id;
                    
                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xmlReq = XmlUtils.Serialize(pedCan);


                    // Getting certificate
                    var situacaoCertificado = CertificadoUtils.SituacaoCertificado.Ok;

                    var usaKeyStorage = !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags);
                    var objCertificate = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, usaKeyStorage,
                        out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.IncompleteChain:
                                return
                                    new RetNfseEasy(
                                            "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                        .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Expired:
                                return
                                    new RetNfseEasy(
                                            "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                        .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Null:
                                return
                                    new RetNfseEasy(
                                            "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                        .SerializeToXml();
                        }
                    }

                    // The XML is re-encoded as UTF-8 bytes because the signer works on streams. It
                    // signs at the CancelarNfseEnvio/Pedido path and returns a new stream that
                    // replaces ms.
                    var ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(xmlReq));

                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                    ms = AssinaDocs.AssinaLote(ms, "CancelarNfseEnvio/Pedido", objCertificate);

                    // The signed document is what gets sent; the unsigned xmlReq is not used after
                    // this point.
                    var xmlString = XmlUtils.MsToString(ms);

                    ProjetoBase.Log.Debug($"Documento XML do pedido de Cancelamento Assinado:{Environment.NewLine}{FormatarUtils.GetFormatXml(xmlString)}");

                    ProjetoBase.Log.Debug($"Iniciando chamada ao Web Service (QuatroRSistemasV20) ws.CancelarNfseV2().");

                    var ambiente = WsHelper.GetAmbiente();
                    string retorno;

                    if (ambiente.Trim().ToUpper().StartsWith("P"))
                    {
                        var wsProxy = WsHelper.GetWebService<CancelarNfse>(codIbgeMunicipio, metodo);

                        wsProxy.ClientCertificates.Add(objCertificate);

                        retorno = wsProxy.Execute(xmlString);
                    }
                    else if (ambiente.Trim().ToUpper().StartsWith("H"))
                    {
                        // Unlike the batch query, cancellation has a homologation proxy,
                        // hCancelarNfse, which receives the same signed document.
                        var wsProxy = WsHelper.GetWebService<hCancelarNfse>(codIbgeMunicipio, metodo);

                        wsProxy.ClientCertificates.Add(objCertificate);

                        retorno = wsProxy.Execute(xmlString);
                    }
                    else
                    {
                        ProjetoBase.Log.Error("Erro em (QuatroRSistemasV20) CancelarNfseV2().MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|",
                            "Verifique o parâmetro informado, erro em (QuatroRSistemasV20) CancelarNfseV2().");
                        return retNfseEasy.SerializeToXml();
                    }
                    ProjetoBase.Log.Debug($"Retorno do CancelarNfseV2(): {Environment.NewLine}{retorno}");
                    return retorno;
                }
                catch (Exception e)
                {
                    // Failures while building, signing or sending the cancellation end here with
                    // -1036.
                    var strRetorno = MessageUtils.ExtractMessageAndStackTrace(e);
                    ProjetoBase.Log.Error($"Erro em CancelarNfseV2().", e);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|",
                            strRetorno);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation(); // <SetExpect100Control
                }
            }
        }

        #endregion CancelarNfseV2

        #endregion Implementacao Quatro Sistemas

        #region Métodos internos

        #region InternalRecepcionarLoteRpsV2

        /// <summary>
        /// Shared sender for batches coming from RecepcionarLoteRpsV2 and RecepcionarLoteRpsTxtV2.
        /// It loads the certificate, signs every Rps inside ListaRps, then signs the whole
        /// EnviarLoteRpsEnvio. The result is posted through the synchronous batch proxy for the
        /// configured environment. Exceptions return -1037, while certificate and environment
        /// problems return their own codes.
        /// </summary>
        private static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método QuatroRSistemasV20.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}]" +
                    $", certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    // The validation override is set before the certificate is loaded and undone
                    // in the finally, so it is active for the signing steps as well as the send.
                    EasySslValidator.OverrideValidation(SetExpect100Continue); // < SetExpect100Control

                    const string metodo = "RecepcionarLoteRps";

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    var situacaoCertificado = CertificadoUtils.SituacaoCertificado.Ok;
                    
                    var usaKeyStorage = !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags);
                    var objCertificate = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, usaKeyStorage, out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.IncompleteChain:
                                return
                                    new RetNfseEasy(
                                            "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                        .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Expired:
                                return
                                    new RetNfseEasy(
                                            "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                        .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Null:
                                return
                                    new RetNfseEasy(
                                            "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                        .SerializeToXml();
                        }
                    }

                    ProjetoBase.Log.Debug("Certificado carregado.");

                    // The text becomes a UTF-8 byte stream again for the signing helpers. Input
                    // that is not well-formed XML fails inside signing and is reported as -1037.
                    MemoryStream xmlStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    const string element = "ListaRps";
                    const string signObject = "Rps";

                    // Order matters. Each Rps is signed first, and the lot signature is added
                    // last, so it covers the RPS signatures too. Adding RPS signatures after the
                    // lot signature would change content the lot signature already covers.
                    xmlStream = AssinaDocs.AssinaListaRps(xmlStream, element, signObject, objCertificate);

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    const string signatureLocation = "EnviarLoteRpsEnvio";
                    // The signature is placed at EnviarLoteRpsEnvio, and the signed stream becomes
                    // the string passed to Execute.
                    var xml = XmlUtils.MsToString(AssinaDocs.AssinaLote(xmlStream, signatureLocation, objCertificate));

                    ProjetoBase.Log.Debug(
                        $"Assinatura do lote terminada. NFS-e assinada:{Environment.NewLine}{FormatarUtils.GetFormatXml(xml)}");

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (QuatroRSistemasV20) RecepcionarLoteRpsTxtV2()");
                    
                    string retorno;
                    var ambiente = WsHelper.GetAmbiente();

                    if (ambiente.Trim().ToUpper().StartsWith("P"))
                    {
                        // The proxy type decides the endpoint: RecepcionarLoteRpsSincrono for
                        // production, hRecepcionarLoteRpsSincrono for homologation, both looked up
                        // by IBGE code and method name.
                        var wsProxy = WsHelper.GetWebService<RecepcionarLoteRpsSincrono>(codIbgeMunicipio, metodo);

                        wsProxy.ClientCertificates.Add(objCertificate);

                        retorno = wsProxy.Execute(xml);
                    }
                    else if (ambiente.Trim().ToUpper().StartsWith("H"))
                    {
                        var wsProxy = WsHelper.GetWebService<hRecepcionarLoteRpsSincrono>(codIbgeMunicipio, metodo);

                        wsProxy.ClientCertificates.Add(objCertificate);

                        retorno = wsProxy.Execute(xml);
                    }
                    else
                    {
                        ProjetoBase.Log.Error("Erro em (QuatroRSistemasV20) RecepcionarLoteRpsTxtV2().MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|",
                            "Verifique o parâmetro informado, erro em (QuatroRSistemasV20) RecepcionarLoteRpsTxtV2().");
                        return retNfseEasy.SerializeToXml();
                    }
                    ProjetoBase.Log.Debug($"Retorno do RecepcionarLoteRpsTxtV2(): {Environment.NewLine}{retorno}");

                    // The service reply goes back unchanged to either entry point.
                    return retorno;
                }
                catch (Exception e)
                {
                    // Certificate loading, signing and transport errors all map to -1037 here,
                    // with the exception detail attached.
                    var strRetorno = MessageUtils.ExtractMessageAndStackTrace(e);
                    ProjetoBase.Log.Error("Erro em RecepcionarLoteRpsTxtV20().", e);
                    retNfseEasy =
                        new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|",
                            strRetorno);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation(); // <SetExpect100Control
                }
            }
        }
        #endregion InternalRecepcionarLoteRpsV2

        #region InternalGerarNfseV2

        /// <summary>
        /// Sends one GerarNfseEnvio document as received, without signing, through the production
        /// GerarNfse proxy. Errors during the call return -1053.
        /// </summary>
        private static string InternalGerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalGerarNfseV2"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método QuatroRSistemasV20.InternalGerarNfseV2(). codIbgeMunicípio:[{codIbgeMunicipio}]" +
                    $", certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue); // < SetExpect100Control

                    const string metodo = "GerarNfse";

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    var situacaoCertificado = CertificadoUtils.SituacaoCertificado.Ok;

                    var usaKeyStorage = !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags);
                    // The certificate is only attached to the proxy on this path; it is not used
                    // to sign the content.
                    var objCertificate = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, usaKeyStorage, out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.IncompleteChain:
                                return
                                    new RetNfseEasy(
                                            "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                        .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Expired:
                                return
                                    new RetNfseEasy(
                                            "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                        .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Null:
                                return
                                    new RetNfseEasy(
                                            "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                        .SerializeToXml();
                        }
                    }
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (QuatroRSistemasV20) GerarNfseV2.");
                    ProjetoBase.Log.Debug(
                        $"Cabeçalho e Documento XML do pedido de Cancelamento Sem Assinatura:{Environment.NewLine}Cabeçalho/GerarNfseV2:{Environment.NewLine}{FormatarUtils.GetFormatXml(conteudoRpsXml)}");

                    var ambiente = WsHelper.GetAmbiente();

                    string retorno;

                    if (ambiente.Trim().ToUpper().StartsWith("P"))
                    {
                        var wsProxy = WsHelper.GetWebService<GerarNfse>(codIbgeMunicipio, metodo);

                        wsProxy.ClientCertificates.Add(objCertificate);

                        retorno = wsProxy.Execute(conteudoRpsXml);
                    }
                    else
                    {
                        // Homologation has no GerarNfse proxy in this class. An H value returns
                        // -1051, and any other value continues to the -1030 reply below.
                        if (ambiente.Trim().ToUpper().StartsWith("H"))
                        {
                            ProjetoBase.Log.Error("Erro em (QuatroRSistemasV20) GerarNfseTxtV2().MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
                            retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1051|Método WS não implementado na prefeitura, checar documentação dos métodos implementados para o município e ambiente em questão .|",
                                "Método GerarNfseTxtV2 não disponível, verifique o ambiente");
                            return retNfseEasy.SerializeToXml();
                        }
                        ProjetoBase.Log.Error("Erro em (QuatroRSistemasV20) GerarNfseTxtV2().MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|",
                            "Verifique o parâmetro informado, erro em (QuatroRSistemasV20) GerarNfseTxtV2().");
                        return retNfseEasy.SerializeToXml();
                    }

                    ProjetoBase.Log.Debug($"Retorno do ws.GerarNfse(): {Environment.NewLine}{retorno}");

                    return retorno;
                }
                catch (Exception e)
                {
                    var strRetorno = MessageUtils.ExtractMessageAndStackTrace(e);
                    ProjetoBase.Log.Error($"Erro em InternalGerarNfseV2().", e);
                    retNfseEasy =
                        new RetNfseEasy("MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|",
                            strRetorno);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation(); // <SetExpect100Control
                }
            }
        }
        #endregion InternalGerarNfseV2

        #region Inicializar Abrasf
        /// <summary>
        /// Maps a parsed LoteRpsAbrasf onto the generated request types, one
        /// tcDeclaracaoPrestacaoServico per record in ListaRps, in list order. It does no
        /// validation of its own. Dates and numbers go through DateTime.Parse, decimal.Parse,
        /// sbyte.Parse and Convert, so a bad value throws, and the caller reports it with the
        /// current posicaoCodigo.
        /// </summary>
        private ns.EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";

            // The array is sized from ListaRps.Count and filled by count in loop order. An empty
            // list yields an empty ListaRps and QuantidadeRps 0.
            var Rps = new ns.tcDeclaracaoPrestacaoServico[loteRpsAbrasf.ListaRps.Count];

            var count = 0;
            foreach (var item in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug($"Criando registro do RPS n. {count + 1}.");

                var Rps1 = new ns.tcDeclaracaoPrestacaoServico();

                var nsInfRps = new ns.tcInfDeclaracaoPrestacaoServico();
                var nsInfRps1 = new ns.tcInfRps();
                // Each RPS has two layers. The declaration holds service, provider and taker data,
                // and its inner tcInfRps holds identification, emission date and status.
                Rps1.InfDeclaracaoPrestacaoServico = nsInfRps;
                nsInfRps.Rps = nsInfRps1;
            
                nsInfRps1.IdentificacaoRps = new ns.tcIdentificacaoRps() { Numero = item.Num, Serie = item.Serie, Tipo = ConvertUtils.GetSbyte(item.Tipo) };
                // Without an explicit IdRps, the Id is built by concatenation: number "10", series
                // "A" and type "1" give "Rps10A1". Records with equal number, series and type
                // therefore get equal Ids.
                if (!string.IsNullOrEmpty(item.IdRps))
                    nsInfRps1.Id = item.IdRps;
                else
                    nsInfRps1.Id = "Rps" + item.Num + item.Serie + item.Tipo;

                posicaoCodigo = "DataEmissao";
                // The emission date is required. A null value throws ArgumentNullException and an
                // unparseable one FormatException, both reported with stage "DataEmissao". Parsing
                // follows the current thread culture.
                nsInfRps1.DataEmissao = DateTime.Parse(item.DataEmissao);

                posicaoCodigo = "Status";
                nsInfRps1.Status = ConvertUtils.GetSbyte(item.Status);

                posicaoCodigo = "RegimeEspecialTributacao";
                // Empty or "0" means no special regime: the Specified flag stays false and the
                // element is left out. Any other value must convert to an sbyte, e.g. "3" gives 3.
                if (!string.IsNullOrEmpty(item.RegimeEspecialTributacao) && item.RegimeEspecialTributacao != "0")
                {
                    nsInfRps.RegimeEspecialTributacao = Convert.ToSByte(item.RegimeEspecialTributacao);
                    nsInfRps.RegimeEspecialTributacaoSpecified = true;
                }

                var sn = item.OptanteSimplesNacional;

                // Case-sensitive yes/no mapping: "S" or "1" gives 1. Every other value, including
                // "N", "s", "2", empty or null, gives 2.
                nsInfRps.OptanteSimplesNacional = (sbyte)(sn == "S" || sn == "1" ? 1 : 2);

                var IncFiscal = item.IncentivadorCultural;

                // The incentive flag uses the same yes/no rule and is read from
                // IncentivadorCultural in this layout.
                nsInfRps.IncentivoFiscal = (sbyte)(IncFiscal == "S" || IncFiscal == "1" ? 1 : 2);

                posicaoCodigo = "CompetenciaV2";
                // Competencia is optional and skipped when blank or whitespace; no Specified flag
                // is set for it here.
                if (!string.IsNullOrWhiteSpace(item.CompetenciaV2))
                    nsInfRps.Competencia = DateTime.Parse(item.CompetenciaV2);

                posicaoCodigo = "RpsSubstituida";
                // A substituted RPS is added only when its number is present. Series and type are
                // then taken as given, even if empty.
                if (!string.IsNullOrEmpty(item.NumSubst))
                {
                    nsInfRps1.RpsSubstituido = new ns.tcIdentificacaoRps()
                    {
                        Numero = item.NumSubst,
                        Serie = item.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(item.TipoSubst)
                    };
                }

                nsInfRps.Servico = new ns.tcDadosServico();
                nsInfRps.Servico.Valores = new ns.tcValoresDeclaracaoServico();

                posicaoCodigo = "Valor Serviços";
                // ValorServicos is parsed when present, but unlike the other amounts no Specified
                // flag is set for it; an empty value leaves the property at its default of zero.
                if (!string.IsNullOrEmpty(item.ValorServicos))
                    nsInfRps.Servico.Valores.ValorServicos = decimal.Parse(item.ValorServicos);
                
                // Each optional amount below follows one rule. An empty value skips the field and
                // leaves its Specified flag false, so XmlSerializer omits the element. A present
                // value must parse as a decimal in the thread culture, e.g. "12.50" under en-US,
                // and sets the flag. The stage name is set inside the branch, so a parse error
                // names that field.
                if (!string.IsNullOrEmpty(item.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    nsInfRps.Servico.Valores.ValorDeducoes = decimal.Parse(item.ValorDeducoes);
                    nsInfRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                
                if (!string.IsNullOrEmpty(item.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    nsInfRps.Servico.Valores.ValorPis = decimal.Parse(item.ValorPis);
                    nsInfRps.Servico.Valores.ValorPisSpecified = true;
                }
                
                if (!string.IsNullOrEmpty(item.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    nsInfRps.Servico.Valores.ValorCofins = decimal.Parse(item.ValorCofins);
                    nsInfRps.Servico.Valores.ValorCofinsSpecified = true;
                }

                
                if (!string.IsNullOrEmpty(item.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    nsInfRps.Servico.Valores.ValorInss = decimal.Parse(item.ValorInss);
                    nsInfRps.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    nsInfRps.Servico.Valores.ValorIr = decimal.Parse(item.ValorIr);
                    nsInfRps.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    nsInfRps.Servico.Valores.ValorCsll = decimal.Parse(item.ValorCsll);
                    nsInfRps.Servico.Valores.ValorCsllSpecified = true;
                }
                
                if (!string.IsNullOrEmpty(item.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    nsInfRps.Servico.Valores.OutrasRetencoes = decimal.Parse(item.OutrasRetencoes);
                    nsInfRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    nsInfRps.Servico.Valores.Aliquota = decimal.Parse(item.Aliquota);
                    nsInfRps.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    nsInfRps.Servico.Valores.ValorIss = decimal.Parse(item.ValorIss);
                    nsInfRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    nsInfRps.Servico.Valores.DescontoCondicionado = decimal.Parse(item.DescontoCondicionado);
                    nsInfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    nsInfRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(item.DescontoIncondicionado);
                    nsInfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                posicaoCodigo = "IssRetido";
                // IssRetido is required: sbyte.Parse throws on null, empty or non-numeric text,
                // and the error is reported with stage "IssRetido".
                nsInfRps.Servico.IssRetido = sbyte.Parse(item.IssRetido);

                if (!string.IsNullOrEmpty(item.ItemListaServico))
                    nsInfRps.Servico.ItemListaServico = item.ItemListaServico;

                if (!string.IsNullOrEmpty(item.ResponsavelRetencaoV2))
                {
                    posicaoCodigo = "Responsável retenção";
                    // ResponsavelRetencao is only written when given; ConvertUtils.GetSbyte
                    // produces the value and the Specified flag makes the element appear.
                    nsInfRps.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(item.ResponsavelRetencaoV2);
                    nsInfRps.Servico.ResponsavelRetencaoSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // Convert.ToInt32 throws on non-numeric text, reported as "Código CNAE".
                    nsInfRps.Servico.CodigoCnae = Convert.ToInt32(item.CodigoCnae);
                    nsInfRps.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.CodigoTributacaoMunicipio))
                    nsInfRps.Servico.CodigoTributacaoMunicipio = item.CodigoTributacaoMunicipio;

                if (!string.IsNullOrEmpty(item.Discriminacao))
                    nsInfRps.Servico.Discriminacao = item.Discriminacao;

                if (!string.IsNullOrEmpty(item.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // The service municipality code is parsed with int.Parse and, unlike
                    // MunicipioIncidencia, no Specified flag is set for it here.
                    nsInfRps.Servico.CodigoMunicipio = int.Parse(item.CodigoMunicipio);
                }

                if (!string.IsNullOrEmpty(item.CodigoPaisV2))
                    nsInfRps.Servico.CodigoPais = item.CodigoPaisV2;

                posicaoCodigo = "ExigibilidadeIss";
                // ExigibilidadeISS is required and parsed with sbyte.Parse; a missing value throws
                // and is reported as "ExigibilidadeIss".
                nsInfRps.Servico.ExigibilidadeISS = sbyte.Parse(item.ExigibilidadeISSV2);

                if (!string.IsNullOrEmpty(item.MunicipioIncidenciaV2))
                {
                    posicaoCodigo = "Município Incidência";
                    nsInfRps.Servico.MunicipioIncidencia = Convert.ToInt32(item.MunicipioIncidenciaV2);
                    nsInfRps.Servico.MunicipioIncidenciaSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.NumeroProcessoV2))
                    nsInfRps.Servico.NumeroProcesso = item.NumeroProcessoV2;

                posicaoCodigo = "Dados do prestador";

                // The provider block comes from the batch header, so every RPS gets the same
                // CPF/CNPJ and registration. The Cnpj/Cpf choice counts the raw string length, so
                // the value is expected without formatting: 14 digits is Cnpj, 11 is Cpf.
                nsInfRps.Prestador = new ns.tcIdentificacaoPrestador
                {
                    CpfCnpj = new ns.tcCpfCnpj()
                    {
                        Item = loteRpsAbrasf.CpfCnpjPrestador,
                        ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ns.ItemChoiceType.Cnpj : ns.ItemChoiceType.Cpf,
                    },
                    InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador,
                };

                // A Tomador element is created for every RPS, even when all taker fields are
                // empty.
                nsInfRps.Tomador = new ns.tcDadosTomador();

                if (!string.IsNullOrEmpty(item.RazaoSocialTomador))
                    nsInfRps.Tomador.RazaoSocial = item.RazaoSocialTomador;

                // IdentificacaoTomador is created when either the CPF/CNPJ or the registration is
                // present, and each sub-field is filled only if it has a value.
                if (!string.IsNullOrEmpty(item.CpfCnpjTomador) || !string.IsNullOrEmpty(item.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    nsInfRps.Tomador.IdentificacaoTomador = new ns.tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(item.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        nsInfRps.Tomador.IdentificacaoTomador.CpfCnpj = new ns.tcCpfCnpj()
                        {
                            Item = item.CpfCnpjTomador,
                            ItemElementName = item.CpfCnpjTomador.Length > 11 ? ns.ItemChoiceType.Cnpj : ns.ItemChoiceType.Cpf,
                        };
                    }
                    
                    if (!string.IsNullOrEmpty(item.InscricaoTomador))
                        nsInfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = item.InscricaoTomador;
                }


                // The address block depends only on EnderecoTomador. Without a street name, the
                // number, district, city code, UF, country and CEP are all dropped even if
                // supplied.
                if (!string.IsNullOrEmpty(item.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    nsInfRps.Tomador.Endereco = new ns.tcEndereco()
                    {
                        Endereco = item.EnderecoTomador,
                        Numero = item.NumeroEnderecoTomador,
                    };

                    if (!string.IsNullOrEmpty(item.ComplementoTomador))
                        nsInfRps.Tomador.Endereco.Complemento = item.ComplementoTomador;

                    if (!string.IsNullOrEmpty(item.BairroTomador))
                        nsInfRps.Tomador.Endereco.Bairro = item.BairroTomador;

                    if (!string.IsNullOrEmpty(item.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        nsInfRps.Tomador.Endereco.CodigoMunicipio = int.Parse(item.CodigoMunicipioTomador);
                        nsInfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    // Uf is copied inside the block without an emptiness check, unlike the
                    // neighbouring fields.
                    nsInfRps.Tomador.Endereco.Uf = item.UfTomador;

                    // The taker's country code is parsed as an integer here, whereas the service
                    // country code above is copied as text.
                    if (!string.IsNullOrEmpty(item.CodigoPaisTomadorV2))
                        nsInfRps.Tomador.Endereco.CodigoPais = int.Parse(item.CodigoPaisTomadorV2);

                    if (!string.IsNullOrEmpty(item.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        nsInfRps.Tomador.Endereco.Cep = item.CepTomador;
                    }

                }

                // Contato is created when either the email or the phone is present, and each is
                // set only if non-empty.
                if (!string.IsNullOrEmpty(item.EmailTomador) || !string.IsNullOrEmpty(item.TelefoneTomador))
                {
                    nsInfRps.Tomador.Contato = new ns.tcContato();
                    if (!string.IsNullOrEmpty(item.EmailTomador))
                        nsInfRps.Tomador.Contato.Email = item.EmailTomador;

                    if (!string.IsNullOrEmpty(item.TelefoneTomador))
                        nsInfRps.Tomador.Contato.Telefone = item.TelefoneTomador;
                }

                // Intermediario is created when any of name, registration or CPF/CNPJ is present.
                // IdentificacaoIntermediario is then created in every case, even when only the
                // name was given.
                if (!string.IsNullOrEmpty(item.RazaoSocialIntermediario) ||
                    !string.IsNullOrEmpty(item.InscricaoIntermediario) ||
                    !string.IsNullOrEmpty(item.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    nsInfRps.Intermediario = new ns.tcDadosIntermediario();

                    if (!string.IsNullOrEmpty(item.RazaoSocialIntermediario))
                        nsInfRps.Intermediario.RazaoSocial = item.RazaoSocialIntermediario;

                    nsInfRps.Intermediario.IdentificacaoIntermediario = new ns.tcIdentificacaoIntermediario();

                    if (!string.IsNullOrEmpty(item.InscricaoIntermediario))
                        nsInfRps.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = item.InscricaoIntermediario;

                    if (!string.IsNullOrEmpty(item.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        nsInfRps.Intermediario.IdentificacaoIntermediario.CpfCnpj = new ns.tcCpfCnpj()
                        {
                            Item = item.CpfCnpjIntermediario,
                            ItemElementName = item.CpfCnpjIntermediario.Length > 11 ? ns.ItemChoiceType.Cnpj : ns.ItemChoiceType.Cpf,
                        };
                    }

                }

                // Construction data is keyed on the work code; the ART value is copied with it
                // whether empty or not.
                if (!string.IsNullOrEmpty(item.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    nsInfRps.ConstrucaoCivil = new ns.tcDadosConstrucaoCivil()
                    {
                        Art = item.CCArt,
                        CodigoObra = item.CCCodigoObra
                    };
                }

                Rps[count] = Rps1;
                count++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            // The batch header repeats the provider identity from the source header, using the
            // same raw-length Cnpj/Cpf rule as the per-RPS block.
            posicaoCodigo = "Informações Prestador";
            var EnvLot = new ns.EnviarLoteRpsEnvio();
            var LoteRps = new ns.tcLoteRps();
            EnvLot.LoteRps = LoteRps;

            LoteRps.CpfCnpj = new ns.tcCpfCnpj()
            {
                Item = loteRpsAbrasf.CpfCnpjPrestador,
                ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ns.ItemChoiceType.Cnpj : ns.ItemChoiceType.Cpf,
            };

            LoteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            LoteRps.NumeroLote = loteRpsAbrasf.NumLote;

            // Without IdLote, the Id concatenates CPF/CNPJ, registration and batch number:
            // "12345678000199", "998877" and "5" give "Lote123456780001999988775".
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                LoteRps.Id = loteRpsAbrasf.IdLote;
            else
                LoteRps.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador +
                             loteRpsAbrasf.InscriaoPrestador +
                             loteRpsAbrasf.NumLote;

            LoteRps.versao = m_versao;
            // QuantidadeRps is the source list count, which equals the length of the array
            // assigned to ListaRps on the next line.
            LoteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            LoteRps.ListaRps = Rps;

            return EnvLot;
        }
        #endregion Inicializar Abrasf

        #region Inicializar Generico
        /// <summary>
        /// Same mapping as InicializarAbrasf for the generic Lote model, with the same field order,
        /// stage names and parse rules. Only the value sources differ: amounts sit under
        /// item.Valores, taker data under item.Tomador and intermediary data under
        /// item.Intermediario. The provider comes from CpfCnpjRemetente and
        /// InscriaoMunicipalRemetente, and ExigibilidadeISS from NaturezaOperacaoExigibilidadeIss.
        /// </summary>
        private ns.EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";

            var Rps = new ns.tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];

            var count = 0;
            foreach (var item in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug($"Criando registro do RPS n. {count + 1}.");

                var Rps1 = new ns.tcDeclaracaoPrestacaoServico();

                var nsInfRps = new ns.tcInfDeclaracaoPrestacaoServico();
                var nsInfRps1 = new ns.tcInfRps();
                Rps1.InfDeclaracaoPrestacaoServico = nsInfRps;
                nsInfRps.Rps = nsInfRps1;

                // The Id fallback is the same concatenation as in the ABRASF mapper, built from
                // Numero, Serie and Tipo.
                nsInfRps1.IdentificacaoRps = new ns.tcIdentificacaoRps() { Numero = item.Numero, Serie = item.Serie, Tipo = ConvertUtils.GetSbyte(item.Tipo) };
                if (!string.IsNullOrEmpty(item.Id))
                    nsInfRps1.Id = item.Id;
                else
                    nsInfRps1.Id = "Rps" + item.Numero + item.Serie + item.Tipo;

                posicaoCodigo = "DataEmissao";
                nsInfRps1.DataEmissao = DateTime.Parse(item.DataEmissao);

                posicaoCodigo = "Status";
                nsInfRps1.Status = ConvertUtils.GetSbyte(item.Status);

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(item.RegimeEspecialTributacao) && item.RegimeEspecialTributacao != "0")
                {
                    nsInfRps.RegimeEspecialTributacao = Convert.ToSByte(item.RegimeEspecialTributacao);
                    nsInfRps.RegimeEspecialTributacaoSpecified = true;
                }

                var sn = item.OptanteSimplesNacional;

                nsInfRps.OptanteSimplesNacional = (sbyte)(sn == "S" || sn == "1" ? 1 : 2);

                // The incentive flag reads IncentivadorCulturalFiscal here; the rule that "S" or
                // "1" gives 1 and anything else gives 2 is unchanged.
                var IncFiscal = item.IncentivadorCulturalFiscal;

                nsInfRps.IncentivoFiscal = (sbyte)(IncFiscal == "S" || IncFiscal == "1" ? 1 : 2);

                posicaoCodigo = "CompetenciaV2";
                // The generic model calls the competence date DataCompetencia; blank values are
                // skipped.
                if (!string.IsNullOrWhiteSpace(item.DataCompetencia))
                    nsInfRps.Competencia = DateTime.Parse(item.DataCompetencia);

                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(item.NumSubstituido))
                {
                    nsInfRps1.RpsSubstituido = new ns.tcIdentificacaoRps()
                    {
                        Numero = item.NumSubstituido,
                        Serie = item.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(item.TipoSubstituido)
                    };
                }

                nsInfRps.Servico = new ns.tcDadosServico();
                nsInfRps.Servico.Valores = new ns.tcValoresDeclaracaoServico();

                posicaoCodigo = "Valor Serviços";
                // item.Valores is dereferenced for every record, so the generic parser has to
                // supply it. A null one throws and is reported with stage "Valor Serviços".
                if (!string.IsNullOrEmpty(item.Valores.ValorServicos))
                    nsInfRps.Servico.Valores.ValorServicos = decimal.Parse(item.Valores.ValorServicos);

                if (!string.IsNullOrEmpty(item.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    nsInfRps.Servico.Valores.ValorDeducoes = decimal.Parse(item.Valores.ValorDeducoes);
                    nsInfRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    nsInfRps.Servico.Valores.ValorPis = decimal.Parse(item.Valores.ValorPis);
                    nsInfRps.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    nsInfRps.Servico.Valores.ValorCofins = decimal.Parse(item.Valores.ValorCofins);
                    nsInfRps.Servico.Valores.ValorCofinsSpecified = true;
                }


                if (!string.IsNullOrEmpty(item.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    nsInfRps.Servico.Valores.ValorInss = decimal.Parse(item.Valores.ValorInss);
                    nsInfRps.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    nsInfRps.Servico.Valores.ValorIr = decimal.Parse(item.Valores.ValorIr);
                    nsInfRps.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    nsInfRps.Servico.Valores.ValorCsll = decimal.Parse(item.Valores.ValorCsll);
                    nsInfRps.Servico.Valores.ValorCsllSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    nsInfRps.Servico.Valores.OutrasRetencoes = decimal.Parse(item.Valores.OutrasRetencoes);
                    nsInfRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    nsInfRps.Servico.Valores.Aliquota = decimal.Parse(item.Valores.Aliquota);
                    nsInfRps.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    nsInfRps.Servico.Valores.ValorIss = decimal.Parse(item.Valores.ValorIss);
                    nsInfRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    nsInfRps.Servico.Valores.DescontoCondicionado = decimal.Parse(item.Valores.DescontoCondicionado);
                    nsInfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    nsInfRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(item.Valores.DescontoIncondicionado);
                    nsInfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                posicaoCodigo = "IssRetido";
                nsInfRps.Servico.IssRetido = sbyte.Parse(item.IssRetido);

                if (!string.IsNullOrEmpty(item.ItemListaServico))
                    nsInfRps.Servico.ItemListaServico = item.ItemListaServico;

                if (!string.IsNullOrEmpty(item.ResponsavelRetencao))
                {
                    posicaoCodigo = "Responsável retenção";
                    nsInfRps.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(item.ResponsavelRetencao);
                    nsInfRps.Servico.ResponsavelRetencaoSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    nsInfRps.Servico.CodigoCnae = Convert.ToInt32(item.CodigoCnae);
                    nsInfRps.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.CodigoTributacaoMunicipio))
                    nsInfRps.Servico.CodigoTributacaoMunicipio = item.CodigoTributacaoMunicipio;

                if (!string.IsNullOrEmpty(item.Discriminacao))
                    nsInfRps.Servico.Discriminacao = item.Discriminacao;

                if (!string.IsNullOrEmpty(item.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    nsInfRps.Servico.CodigoMunicipio = int.Parse(item.CodigoMunicipio);
                }

                if (!string.IsNullOrEmpty(item.CodigoPais))
                    nsInfRps.Servico.CodigoPais = item.CodigoPais;

                posicaoCodigo = "ExigibilidadeIss";
                // ExigibilidadeISS is required and read from NaturezaOperacaoExigibilidadeIss; a
                // null or non-numeric value fails with stage "ExigibilidadeIss".
                nsInfRps.Servico.ExigibilidadeISS = sbyte.Parse(item.NaturezaOperacaoExigibilidadeIss);
                
                if (!string.IsNullOrEmpty(item.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência";
                    nsInfRps.Servico.MunicipioIncidencia = Convert.ToInt32(item.MunicipioIncidencia);
                    nsInfRps.Servico.MunicipioIncidenciaSpecified = true;
                }

                if (!string.IsNullOrEmpty(item.NumeroProcesso))
                    nsInfRps.Servico.NumeroProcesso = item.NumeroProcesso;

                posicaoCodigo = "Dados do prestador";

                nsInfRps.Prestador = new ns.tcIdentificacaoPrestador
                {
                    CpfCnpj = new ns.tcCpfCnpj()
                    {
                        Item = loteRps.CpfCnpjRemetente,
                        ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ns.ItemChoiceType.Cnpj : ns.ItemChoiceType.Cpf,
                    },
                    InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente,
                };

                // item.Tomador is dereferenced right after this, so it has to be present even for
                // records without taker data. A null one throws, and the reported stage is still
                // "Dados do prestador", the last stage set.
                nsInfRps.Tomador = new ns.tcDadosTomador();

                if (!string.IsNullOrEmpty(item.Tomador.RazaoSocialTomador))
                    nsInfRps.Tomador.RazaoSocial = item.Tomador.RazaoSocialTomador;

                if (!string.IsNullOrEmpty(item.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(item.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    nsInfRps.Tomador.IdentificacaoTomador = new ns.tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(item.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        nsInfRps.Tomador.IdentificacaoTomador.CpfCnpj = new ns.tcCpfCnpj()
                        {
                            Item = item.Tomador.CpfCnpjTomador,
                            ItemElementName = item.Tomador.CpfCnpjTomador.Length > 11 ? ns.ItemChoiceType.Cnpj : ns.ItemChoiceType.Cpf,
                        };
                    }

                    if (!string.IsNullOrEmpty(item.Tomador.InscricaoMunicipalTomador))
                        nsInfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = item.Tomador.InscricaoMunicipalTomador;
                }


                // As in the ABRASF mapper, every address field depends on EnderecoTomador being
                // present.
                if (!string.IsNullOrEmpty(item.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    nsInfRps.Tomador.Endereco = new ns.tcEndereco()
                    {
                        Endereco = item.Tomador.EnderecoTomador,
                        Numero = item.Tomador.NumeroEnderecoTomador,
                    };

                    if (!string.IsNullOrEmpty(item.Tomador.ComplementoTomador))
                        nsInfRps.Tomador.Endereco.Complemento = item.Tomador.ComplementoTomador;

                    if (!string.IsNullOrEmpty(item.Tomador.BairroTomador))
                        nsInfRps.Tomador.Endereco.Bairro = item.Tomador.BairroTomador;

                    if (!string.IsNullOrEmpty(item.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        nsInfRps.Tomador.Endereco.CodigoMunicipio = int.Parse(item.Tomador.CodigoMunicipioTomador);
                        nsInfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    nsInfRps.Tomador.Endereco.Uf = item.Tomador.UfTomador;

                    if (!string.IsNullOrEmpty(item.Tomador.CodigoPaisTomador))
                        nsInfRps.Tomador.Endereco.CodigoPais = int.Parse(item.Tomador.CodigoPaisTomador);

                    if (!string.IsNullOrEmpty(item.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        nsInfRps.Tomador.Endereco.Cep = item.Tomador.CepTomador;
                    }

                }

                if (!string.IsNullOrEmpty(item.Tomador.EmailTomador) || !string.IsNullOrEmpty(item.Tomador.TelefoneCompletoTomador))
                {
                    nsInfRps.Tomador.Contato = new ns.tcContato();
                    if (!string.IsNullOrEmpty(item.Tomador.EmailTomador))
                        nsInfRps.Tomador.Contato.Email = item.Tomador.EmailTomador;

                    if (!string.IsNullOrEmpty(item.Tomador.TelefoneCompletoTomador))
                        nsInfRps.Tomador.Contato.Telefone = item.Tomador.TelefoneCompletoTomador;
                }

                // item.Intermediario is dereferenced unconditionally, like item.Tomador. When all
                // three of its fields are empty, no Intermediario element is written.
                if (!string.IsNullOrEmpty(item.Intermediario.RazaoSocial) ||
                    !string.IsNullOrEmpty(item.Intermediario.Inscricao) ||
                    !string.IsNullOrEmpty(item.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    nsInfRps.Intermediario = new ns.tcDadosIntermediario();

                    if (!string.IsNullOrEmpty(item.Intermediario.RazaoSocial))
                        nsInfRps.Intermediario.RazaoSocial = item.Intermediario.RazaoSocial;

                    nsInfRps.Intermediario.IdentificacaoIntermediario = new ns.tcIdentificacaoIntermediario();

                    if (!string.IsNullOrEmpty(item.Intermediario.Inscricao))
                        nsInfRps.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = item.Intermediario.Inscricao;

                    if (!string.IsNullOrEmpty(item.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        nsInfRps.Intermediario.IdentificacaoIntermediario.CpfCnpj = new ns.tcCpfCnpj()
                        {
                            Item = item.Intermediario.CpfCnpj,
                            ItemElementName = item.Intermediario.CpfCnpj.Length > 11 ? ns.ItemChoiceType.Cnpj : ns.ItemChoiceType.Cpf,
                        };
                    }

                }

                // The work code is spelled CcCodigoObra in this model; the ART value is copied
                // alongside it.
                if (!string.IsNullOrEmpty(item.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    nsInfRps.ConstrucaoCivil = new ns.tcDadosConstrucaoCivil()
                    {
                        Art = item.CcArt,
                        CodigoObra = item.CcCodigoObra
                    };
                }

                Rps[count] = Rps1;
                count++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            posicaoCodigo = "Informações Prestador";
            var EnvLot = new ns.EnviarLoteRpsEnvio();
            var LoteRps = new ns.tcLoteRps();
            EnvLot.LoteRps = LoteRps;

            // The header uses the same raw-length Cnpj/Cpf rule on CpfCnpjRemetente as the per-RPS
            // provider block.
            LoteRps.CpfCnpj = new ns.tcCpfCnpj()
            {
                Item = loteRps.CpfCnpjRemetente,
                ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ns.ItemChoiceType.Cnpj : ns.ItemChoiceType.Cpf,
            };

            LoteRps.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            LoteRps.NumeroLote = loteRps.Numero;

            // The Id fallback concatenates CpfCnpjRemetente, InscriaoMunicipalRemetente and
            // Numero, in that order.
            if (!string.IsNullOrEmpty(loteRps.Id))
                LoteRps.Id = loteRps.Id;
            else
                LoteRps.Id = "Lote" + loteRps.CpfCnpjRemetente +
                             loteRps.InscriaoMunicipalRemetente +
                             loteRps.Numero;

            LoteRps.versao = m_versao;
            LoteRps.QuantidadeRps = loteRps.ListaRps.Count;
            LoteRps.ListaRps = Rps;

            return EnvLot;
        }
        #endregion Inicializar Generico

        #endregion Métodos internos

    }
}
