/*
 * Adapts one municipal NFS-e web service to the common Implementacao contract, using schema 2.02
 * messages for sending and querying lots. A text lot comes in through EnviarLoteGenerico or
 * RecepcionarLoteRpsTxtV2. TabelaDados parses it into a generic Lote (text starting with "GN") or
 * a LoteRpsAbrasf, and InicializarGenerico or InicializarAbrasf maps that into an
 * EnviarLoteRpsSincronoEnvio. The result is serialized to XML and passed to
 * InternalRecepcionarLoteRpsV2, which signs each RPS, then the lot, and posts it synchronously.
 * ConsultarLoteRpsV2 sends an unsigned protocol query. The send, query and conversion methods
 * catch exceptions and return RetNfseEasy messages instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Globalization;

using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using log4net;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.srSIAMV202;
using SharedUtils;
using RenriDex.FrameWork;

namespace RenriDex.SIAMV202
{
    /// <summary>
    /// Each operation pushes its own name onto the log4net NDC stack inside a using block, so log
    /// lines carry the method name and the name is popped again on return or on an exception.
    /// </summary>
    internal class SIAMV202 : Implementacao
    {
        /// <summary>
        /// Thread-static, so each thread keeps its own last result object and threads calling in
        /// parallel don't replace each other's value; every thread starts with null. Several catch
        /// blocks and ConsultarNfseGenerico assign it before serializing, while
        /// RecepcionarLoteRpsTxtV2 declares a local with the same name that hides it.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;  // Classe de retorno padrão.

        /// <summary>
        /// Written into the versao attribute of every lot built by InicializarAbrasf and
        /// InicializarGenerico.
        /// </summary>
        internal static String VersaoSchema { get { return "2.02"; } }

        /// <summary>
        /// Static, so one value is shared by all instances and threads. Each construction
        /// overwrites it with the setting of the municipality it was built for, and later calls
        /// pass whichever value was written last to EasySslValidator.OverrideValidation.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <summary>
        /// Reads the expect100Continue attribute of the given municipality code through
        /// MunicipioSettings and stores the result in the static SetExpect100Continue flag.
        /// </summary>
        public SIAMV202(string codIbgeMunicipio)
        {
            using (ThreadContext.Stacks["NDC"].Push("SIAMV202"))
            {
                // DateTime.Parse and decimal.Parse later in this class use the current thread's
                // culture. Under en-US, "10.50" parses as ten and a half, while "10,50" gives 1050
                // because the comma is read as a group separator. The setting stays on this thread
                // after the constructor returns.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                //expect100Continue
                var expect100 = false;
                // bool.TryParse accepts "true" or "false" in any letter case, ignoring surrounding
                // whitespace. A missing attribute, null, or any other text such as "1" or "sim"
                // makes it return false.
                bool parse = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.expect100Continue), out expect100);
                if (!parse)
                {
                    expect100 = false;
                    // A bad or missing value is only logged and does not stop construction; the
                    // flag falls back to false.
                    Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
                SetExpect100Continue = expect100;
            }
        }

        #region Implementacao

        /// <summary>
        /// The content is treated as a text lot, not XML, and goes through RecepcionarLoteRpsTxtV2,
        /// which parses, maps, serializes, signs and sends it. The result is the service's reply
        /// XML or a serialized RetNfseEasy.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                Log.Debug(string.Format("Entrando no método SIAMV202.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Forwards every argument unchanged to ConsultarLoteRpsV2, which queries a lot by its
        /// protocol number.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
            string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                Log.Debug(string.Format("Entrando no método SIAMV202.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Makes no service call and ignores every argument: it always returns the serialized -1038
        /// "not implemented" message, and leaves that object in the thread-static retNfseEasy.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial,
            string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario,
            string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", "Caso necessite, acione o suporte da Mivilia, Abrasf V2.XX não possui este método, somente ConsultarLoteRps ou ConsultarNfsePorRps");
                return retNfseEasy.SerializeToXml();
            }
        }

        /// <summary>
        /// Diagnostic round trip with no network access; the municipality code and the text are
        /// returned inside a fixed sentence.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                Log.Debug(string.Format("Entrando no método SIAMV202.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                return string.Format("Método chamado SIAMV202.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        /// <summary>
        /// Conversion is done entirely by ProtocoloSIAMV202.GetProtocolo. On any exception the
        /// received XML is logged with the municipality code. The -1999 message is then returned
        /// through MsgErrToStringTxt, a text rendering, unlike the SerializeToXml output the other
        /// methods here return.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                Log.Debug(string.Format("Entrando no método SIAMV202.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                try
                {
                    return ProtocoloSIAMV202.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    // The whole received XML is written to the error log so the document that
                    // failed to parse can be inspected afterwards.
                    Log.Error(string.Format("[SIAMV202] Erro em ws.ConverterXml2Txt()." +
                           "{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}" +
                           "Codigo Municipio: [{1}], {0}" +
                           "XML Recebido: {2}",
                           Environment.NewLine, codIbgeMunicipio, xml), ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        #endregion Implementacao

        #region MetodosPublicos
        /// <summary>
        /// The caller already holds the lot XML, so parsing and mapping are skipped and the content
        /// goes straight to signing and sending.
        /// </summary>
        internal override string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                Log.Debug(String.Format("Entrando no método SIAMV202.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Parses the text into a lot object, maps it into the request type, serializes that to
        /// XML, then signs and sends it through InternalRecepcionarLoteRpsV2. A parser rejection
        /// returns the parser's own RetNfseEasy. Exceptions during parsing, mapping or
        /// serialization return -1020, with the last recorded step appended.
        /// </summary>
        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {
                Log.Debug(String.Format("Entrando no método SIAMV202.RecepcionarLoteRpsTxtV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));

                // This local hides the thread-static field, so the parsers' out results and the
                // -1020 message built below belong to this call only.
                RetNfseEasy retNfseEasy = null;
                // Short label of the step in progress. InicializarAbrasf and InicializarGenerico
                // write it through their out parameter, which in C# refers to this same variable.
                // When they throw, the catch block still sees the last label they set, e.g. "Valor
                // PIS" if decimal.Parse fails on that amount.
                string posicao = "";

                try
                {
                    // Both lot variables need a value before the ternary below, which names both.
                    // Only one parser runs, and its out argument replaces the object it fills; the
                    // other object stays unused.
                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteRpsGenerico = new Lote();
                    // Only text that begins with upper-case "GN" uses the generic layout. Any
                    // other text, including an empty string, is parsed as the Abrasf layout. A
                    // null content throws here and is reported as -1020.
                    var isGenerico = conteudoLoteTxt.StartsWith("GN");

                    posicao = "Iniciando validação de dados.";
                    if (isGenerico)
                    {
                        // On false the parser supplies its own RetNfseEasy describing the problem.
                        // That message is returned as XML, and nothing is built or sent.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRpsGenerico, out retNfseEasy))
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

                    // Builds the request from whichever lot was parsed; posicao is overwritten
                    // step by step inside the builder.
                    var envio = isGenerico ? InicializarGenerico(out posicao, loteRpsGenerico) : InicializarAbrasf(out posicao, loteRpsAbrasf);

                    Log.Debug("Inicia serialização do lote.");

                    #region Serializa o lote

                    // Cria um fluxo para escrever.
                    var streamSerializeToXml = new MemoryStream();

                    // The stream returned by XmlUtils.SerializeToXmlStream is the one read below.
                    // The reader has to start at position 0 to see the whole document.
                    streamSerializeToXml = XmlUtils.SerializeToXmlStream(envio);

                    // Garante que o fluxo será copiado para o MemoryStream e que eles estarão sincronizados.
                    streamSerializeToXml.Flush();

                    // Após serializar, provavelmente o fluxo estará posicionado no fim do mesmo. Primeiro posiciona ele no início.
                    streamSerializeToXml.Position = 0;

                    // Lê o XML serializado.
                    StreamReader readStreamSerializeToXml = new StreamReader(streamSerializeToXml);
                    // StreamReader decodes the bytes, skipping a byte order mark if the serializer
                    // wrote one. ReadToEnd yields the complete XML text that is signed and sent
                    // next.
                    String xmlText = readStreamSerializeToXml.ReadToEnd();

                    // Libera a memória utilizada por fluxos.
                    readStreamSerializeToXml.Close();
                    streamSerializeToXml.Close();

                    #endregion Serializa o lote

                    Log.Debug("Executando chamada do método para envio do lote.");
                    // From here on the label names the send step, though exceptions inside that
                    // step are handled by InternalRecepcionarLoteRpsV2 itself.
                    posicao = "Executando chamada do método para envio do lote.";

                    // InternalRecepcionarLoteRpsV2 catches its own exceptions, so failures while
                    // loading the certificate, signing or sending come back as its -1037 message,
                    // not as -1020.
                    return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, xmlText, certFileNameOrThumbPrint, senha);
                }
                catch (Exception e)
                {
                    var ms = MessageUtils.ExtractMessageAndStackTrace(e);
                    // The message and stack trace are followed by the step label, e.g. "Erro em
                    // RecepcionarLoteRpsTxtV2: Valor ISS", so the response names the field being
                    // converted when the failure happened.
                    ms = ms + "" + Environment.NewLine + "Erro em RecepcionarLoteRpsTxtV2: " + posicao;
                    Log.Error("Erro em (SIAMV202) ws.RecepcionarLoteRpsTxtV2().", e);
                    // The -1020 message covers every exception raised while reading or converting
                    // the text, whatever the underlying exception type.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", ms);

                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Queries a previously sent lot by its protocol number. The certificate is loaded and its
        /// state checked before the request is built, so an incomplete chain, an expired
        /// certificate or one that can't be loaded returns -1058, -1059 or -1060 without contacting
        /// the service. The request is not signed.
        /// </summary>
        internal override string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                Log.Debug(String.Format("Entrando no método SIAMV202.ConsultarLoteRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    #region Valida certificado digital

                    //Valida certificado
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Carrega objeto certificado
                    CertificadoUtils.SituacaoCertificado situacao;
                    // GetCertificate takes either a file name or a thumbprint, plus the password.
                    // The third argument is true only when the X509KeyStorageFlags app setting is
                    // present and not blank.
                    X509Certificate2 certificadoDigital = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                        !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags),
                        out situacao);

                    if (situacao != CertificadoUtils.SituacaoCertificado.Valido)
                    {
                        // Only these three states return early. A state that is neither Valido nor
                        // one of those listed goes on past the switch, and the query proceeds.
                        switch (situacao)
                        {
                            case CertificadoUtils.SituacaoCertificado.NaoPossuiCadeiaCompleta:
                                return (new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")).SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return (new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")).SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return (new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")).SerializeToXml();
                        }
                    }

                    #endregion Valida certificado digital

                    #region Monta o XML em em forma de Classes

                    var consultaLote = new ConsultarLoteRpsEnvio();

                    // The prestador is identified by CPF or CNPJ plus municipal registration; no
                    // tomador or other filter is sent.
                    consultaLote.Prestador = new tcIdentificacaoPrestador();
                    consultaLote.Prestador.CpfCnpj = new tcCpfCnpj();
                    consultaLote.Prestador.CpfCnpj.Item = cnpj;
                    // The CPF/CNPJ choice is made on digits only, after removing '.', '-' and '/'.
                    // A formatted company number of 18 characters becomes 14 digits and picks
                    // Cnpj, while an 11-digit personal number picks Cpf. The string sent in Item
                    // is still the one received, formatting included.
                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        consultaLote.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        consultaLote.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                    consultaLote.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultaLote.Protocolo = protocolo;

                    //Serializa o objeto para iniciar a consulta
                    Log.Debug("Serializando o objeto para consulta");
                    // The request body sent to the service is this serialized
                    // ConsultarLoteRpsEnvio, passed as a plain string.
                    string entrada = XmlUtils.Serialize(consultaLote);
                    Log.Debug(String.Format("Objeto ConsultaLote serializado: {0}", entrada));

                    var cabec = new cabecalho();
                    cabec.versao = "2.02";
                    cabec.versaoDados = "2.02";
                    string cabecString = XmlUtils.Serialize(cabec);

                    #endregion Monta o XML em em forma de Classes

                    #region Chamada do Web Service

                    Log.Debug("Iniciando chamada ao Web Service (SIAMV202) ws.ConsultarLoteRpsV2().");
                    // A new client is built for each call, and WsHelper.GetService is called with
                    // it and the municipality code before the operation runs.
                    var ws = GetWsClient();
                    WsHelper.GetService<NfseClient, INfse>(ws, codIbgeMunicipio);
                    // The reply's xmlString is returned as received, without parsing. Rejections
                    // by the service therefore reach the caller in the service's own XML, not as a
                    // RetNfseEasy.
                    XMLMessage retorno = ws.ConsultarLoteRpsEnvio(entrada);
                    var msgRetorno = retorno.xmlString;
                    Log.Debug(String.Format("Retorno do ws.ConsultarLoteRpsV2(): {0}{1}", Environment.NewLine, msgRetorno));
                    return msgRetorno;

                    #endregion Chamada do Web Service
                }
                catch (Exception e)
                {
                    // Any exception, including connection failures and serialization errors,
                    // becomes the -1034 message carrying the message and stack trace.
                    Log.Error("Erro em (SIAMV202) ws.ConsultarLoteRpsV2().", e);
                    var ms = MessageUtils.ExtractMessageAndStackTrace(e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", ms);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs on every exit, including the early certificate returns, so each
                    // OverrideValidation call above is matched by RestoreValidation.
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        #endregion MetodosPublicos

        #region MetodosPrivados

        /// <summary>
        /// Signing and sending step shared by both entry points. It expects complete
        /// EnviarLoteRpsSincronoEnvio XML whose ListaRps holds Rps elements. It loads the
        /// certificate, signs each RPS and then the lot, posts the result synchronously, and
        /// returns the service's reply XML or a serialized RetNfseEasy.
        /// </summary>
        private static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2"))
            {
                Log.Debug(String.Format("Entrando no método SIAMV202.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    #region Valida e carrega certificado digital

                    //Valida certificado
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    
                    Log.Debug("XML recebido foi validado corretamente.");

                    // Carrega objeto certificado
                    CertificadoUtils.SituacaoCertificado situacao;
                    // Same loading and state check as in ConsultarLoteRpsV2. The certificate
                    // obtained here is used for both signatures below.
                    X509Certificate2 certificadoDigital = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                        !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags),
                        out situacao);

                    if (situacao != CertificadoUtils.SituacaoCertificado.Valido)
                    {
                        // As in the query, only the three listed states return early; any other
                        // non-valid state goes on to signing.
                        switch (situacao)
                        {
                            case CertificadoUtils.SituacaoCertificado.NaoPossuiCadeiaCompleta:
                                return (new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")).SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return (new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")).SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return (new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")).SerializeToXml();
                        }
                    }

                    Log.Debug("Certificado carregado.");

                    #endregion Valida e carrega certificado digital

                    #region Assina o documento XML

                    //A partir do XML do lote, cria o fluxo em memória
                    MemoryStream msXml = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    //Tag Assinada: ListaRps
                    string tagAssinatura = "ListaRps";

                    //Id da Tag que esta sendo assinada
                    string tagAtributoId = "Rps";

                    //Assina o Rps
                    msXml = AssinaDocs.AssinaListaRps(msXml, tagAssinatura, tagAtributoId, certificadoDigital);

                    Log.Debug("Assinatura dos Rps's terminados.");

                    //Assina o lote
                    var nomeTagLoteRps = "EnviarLoteRpsSincronoEnvio";
                    // The lot text has been encoded as UTF-8 bytes, and AssinaListaRps has signed
                    // the Rps entries under ListaRps. AssinaLote receives the stream that call
                    // returned, so the lot signature is made over content that already carries the
                    // RPS signatures. XmlUtils.MsToString turns the result back into the string
                    // that is sent.
                    string nfseAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(msXml, nomeTagLoteRps, certificadoDigital));

                    // GetFormatXml only reformats the text for the debug log; the unformatted
                    // nfseAssinado string is the one passed to the service.
                    Log.Debug(String.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine,
                     SharedUtils.FormatarUtils.GetFormatXml(nfseAssinado)));

                    #endregion Assina o documento XML

                    #region Monta o XML em em forma de Classes

                    var cabec = new cabecalho();
                    cabec.versao = "2.01";
                    cabec.versaoDados = "2.01";
                    string cabecString = XmlUtils.Serialize(cabec);

                    #endregion Monta o XML em em forma de Classes

                    #region Executa a sequancia de chamadas do Web Services

                    Log.Debug("Iniciando chamada ao Web Service (SIAMV202) ws.RecepcionarLoteRpsTxtV2().");
                    // A new client again, passed to WsHelper.GetService with the municipality code
                    // before the synchronous send operation.
                    var ws = GetWsClient();
                    WsHelper.GetService<NfseClient, INfse>(ws, codIbgeMunicipio);
                    // The signed lot goes out in a single synchronous call, and the reply's
                    // xmlString is returned unchanged to the caller.
                    XMLMessage retorno = ws.EnviarLoteRpsSincronoEnvio(nfseAssinado);
                    var msgRetorno = retorno.xmlString;
                    Log.Debug(String.Format("Retorno do RecepcionarLoteRpsTxtV2(): {0}{1}", Environment.NewLine, msgRetorno));
                    return msgRetorno;

                    #endregion Executa a sequancia de chamadas do Web Services
                }
                catch (Exception e)
                {
                    // Any exception while loading the certificate, reading the XML, signing or
                    // sending becomes the -1037 message with message and stack trace.
                    Log.Error("Erro em (SIAMV202) ws.RecepcionarLoteRpsTxtV2().", e);
                    var ms = MessageUtils.ExtractMessageAndStackTrace(e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", ms);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Always runs, so the validation override made at the start never outlives
                    // this call, whatever the exit path.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Builds a client on a default BasicHttpBinding named BasicHttpBinding_INfse with a fixed
        /// endpoint address and no security mode set here. Both callers pass it to
        /// WsHelper.GetService together with the municipality code before calling an operation.
        /// </summary>
        private static NfseClient GetWsClient()
        {
            var binding = new BasicHttpBinding();
            binding.Name = "BasicHttpBinding_INfse";
            return new NfseClient(
                        binding,
                        new EndpointAddress("http://tempuri.org")
                        );
        }

        #region metodos somente para compilar

        /// <summary>
        /// Maps a parsed Abrasf text lot into the request for the synchronous send, with one
        /// tcDeclaracaoPrestacaoServico per RPS in list order. Optional text fields are copied only
        /// when non-empty. Numeric ones are parsed with the current culture, and their ...Specified
        /// flag is set, because XmlSerializer writes such a value only when that flag is true.
        /// posicaoCodigo is updated before risky conversions so the caller can report where mapping
        /// stopped.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            Log.Debug("Dados do arquivo copiados para o Objeto.");

            //preenche definitivo
            posicaoCodigo = "Inicia loop";
            // Sized from ListaRps.Count and filled by index i, and QuantidadeRps below uses the
            // same count. An empty list gives a lot with zero RPS.
            var definitivo = new tcDeclaracaoPrestacaoServico[loteRpsAbrasf.ListaRps.Count];

            int i = 0;
            foreach (RpsAbrasf tRps in loteRpsAbrasf.ListaRps)
            {
                Log.Debug(String.Concat("Criando registro do RPS n. ", (i + 1), "."));

                var declaracao = new tcDeclaracaoPrestacaoServico();

                var infDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                var infRps = new tcInfRps();

                declaracao.InfDeclaracaoPrestacaoServico = infDeclaracaoPrestacaoServico;
                infDeclaracaoPrestacaoServico.Rps = infRps;

                //InfRps
                infRps.IdentificacaoRps = new tcIdentificacaoRps { Numero = tRps.Num, Serie = tRps.Serie, Tipo = ConvertUtils.GetSbyte(tRps.Tipo) };

                // An Id supplied by the text is reused for the Rps and prefixed with "Decl" for
                // the declaration. Otherwise both are built from number, series and type: number
                // 15, series A and type 1 give Rps15A1 and Decl15A1. Two RPS with the same three
                // values therefore get the same Id.
                if (!string.IsNullOrEmpty(tRps.IdRps))
                {
                    infRps.Id = tRps.IdRps;
                    infDeclaracaoPrestacaoServico.Id = "Decl" + tRps.IdRps;
                }
                else
                {
                    infRps.Id = "Rps" + tRps.Num + tRps.Serie + tRps.Tipo;
                    infDeclaracaoPrestacaoServico.Id = "Decl" + tRps.Num + tRps.Serie + tRps.Tipo;
                }

                // DateTime.Parse uses the current culture and throws on an empty or unreadable
                // date. At this point posicaoCodigo still holds "Inicia loop" for the first RPS,
                // or a label left over from the previous RPS.
                infRps.DataEmissao = DateTime.Parse(tRps.DataEmissao);
                infRps.Status = ConvertUtils.GetSbyte(tRps.Status);

                posicaoCodigo = "RegimeEspecialTributacao";
                // An empty value or "0" leaves the regime unset with its Specified flag false, so
                // no element is written. Any other value must fit a signed byte: "6" works, while
                // "200" throws OverflowException.
                if (!String.IsNullOrEmpty(tRps.RegimeEspecialTributacao) && tRps.RegimeEspecialTributacao != "0")
                {
                    infDeclaracaoPrestacaoServico.RegimeEspecialTributacao = System.Convert.ToSByte(tRps.RegimeEspecialTributacao);
                    infDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = true;
                }
                string optanteSimples = tRps.OptanteSimplesNacional;
                // Only exactly "S" or "1" map to 1. Every other value, including "s", "N", an
                // empty string and null, maps to 2.
                infDeclaracaoPrestacaoServico.OptanteSimplesNacional = (sbyte)((optanteSimples == "S" || optanteSimples == "1") ? 1 : 2);

                string incentivador = tRps.IncentivadorCultural;
                // Same rule for the incentive flag, taken from IncentivadorCultural.
                infDeclaracaoPrestacaoServico.IncentivoFiscal = (sbyte)((incentivador == "S" || incentivador == "1") ? 1 : 2);
                // Competência is optional: a blank or whitespace-only value leaves it unset, and
                // anything else must parse as a date.
                if (!string.IsNullOrWhiteSpace(tRps.CompetenciaV2))
                    infDeclaracaoPrestacaoServico.Competencia = DateTime.Parse(tRps.CompetenciaV2);

                infRps.Status = ConvertUtils.GetSbyte(tRps.Status);

                #region RPS' Substituido

                posicaoCodigo = "RpsSubstituida";
                // A replaced RPS is recorded only when its number is present. Its series and type
                // are then copied even if empty, and the type goes through ConvertUtils.GetSbyte.
                if (!String.IsNullOrEmpty(tRps.NumSubst))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps();
                    infRps.RpsSubstituido.Numero = tRps.NumSubst;
                    infRps.RpsSubstituido.Serie = tRps.SerieSubst;
                    infRps.RpsSubstituido.Tipo = ConvertUtils.GetSbyte(tRps.TipoSubst);
                }

                #endregion

                #region Serviço

                // Servico and its Valores are always created, so every declaration carries a
                // service block even when no amounts are given.
                infDeclaracaoPrestacaoServico.Servico = new tcDadosServico();
                infDeclaracaoPrestacaoServico.Servico.Valores = new tcValoresDeclaracaoServico();

                posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified flag here and is assigned only when the text has
                // a value.
                if (!string.IsNullOrEmpty(tRps.ValorServicos))
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = decimal.Parse(tRps.ValorServicos);

                // Every remaining amount follows one pattern: skipped when empty, otherwise parsed
                // with decimal.Parse under the current culture and flagged as specified. The label
                // is set inside the branch, so a failure names the amount that failed.
                if (!String.IsNullOrEmpty(tRps.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes = decimal.Parse(tRps.ValorDeducoes);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(tRps.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = decimal.Parse(tRps.ValorPis);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(tRps.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = decimal.Parse(tRps.ValorCofins);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(tRps.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = decimal.Parse(tRps.ValorInss);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(tRps.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = decimal.Parse(tRps.ValorIr);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(tRps.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = decimal.Parse(tRps.ValorCsll);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = true;
                }

                if (!string.IsNullOrEmpty(tRps.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes = decimal.Parse(tRps.OutrasRetencoes);
                    infDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(tRps.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    infDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = decimal.Parse(tRps.Aliquota);
                    infDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(tRps.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = decimal.Parse(tRps.ValorIss);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(tRps.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado = decimal.Parse(tRps.DescontoCondicionado);
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(tRps.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = decimal.Parse(tRps.DescontoIncondicionado);
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // IssRetido is required, and sbyte.Parse throws on null, empty or non-numeric
                // text. No label is set right before it, so a failure here reports the last
                // optional amount present, or "Valor Serviços" if none was.
                infDeclaracaoPrestacaoServico.Servico.IssRetido = sbyte.Parse(tRps.IssRetido);

                if (!String.IsNullOrEmpty(tRps.ItemListaServico))
                    infDeclaracaoPrestacaoServico.Servico.ItemListaServico = tRps.ItemListaServico;

                // Convert.ToSByte, like sbyte.Parse, throws on text that is not a whole number
                // from -128 to 127.
                if (!String.IsNullOrEmpty(tRps.ResponsavelRetencaoV2))
                {
                    posicaoCodigo = "Responsável retenção";
                    infDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = System.Convert.ToSByte(tRps.ResponsavelRetencaoV2);
                    infDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = true;
                }

                if (!String.IsNullOrEmpty(tRps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // Converted with Convert.ToInt32, so the CNAE code must be digits only; a
                    // value with punctuation throws and is reported as "Código CNAE".
                    infDeclaracaoPrestacaoServico.Servico.CodigoCnae = System.Convert.ToInt32(tRps.CodigoCnae);
                    infDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = true;
                }

                if (!String.IsNullOrEmpty(tRps.CodigoTributacaoMunicipio))
                {
                    infDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = tRps.CodigoTributacaoMunicipio;
                }

                if (!string.IsNullOrEmpty(tRps.Discriminacao))
                    infDeclaracaoPrestacaoServico.Servico.Discriminacao = tRps.Discriminacao;

                if (!string.IsNullOrEmpty(tRps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // The service municipality code is parsed with int.Parse when present; no
                    // Specified flag is set for it.
                    infDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = int.Parse(tRps.CodigoMunicipio);
                }

                posicaoCodigo = "código país";
                if (!String.IsNullOrEmpty(tRps.CodigoPaisV2)) infDeclaracaoPrestacaoServico.Servico.CodigoPais = tRps.CodigoPaisV2;
                posicaoCodigo = "exigibilidade iss";
                // ExigibilidadeISSV2 is required and must parse as a signed byte. The label is set
                // first, so a failure reports "exigibilidade iss".
                infDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = sbyte.Parse(tRps.ExigibilidadeISSV2);
                if (!String.IsNullOrEmpty(tRps.MunicipioIncidenciaV2))
                {
                    posicaoCodigo = "Município Incidência";
                    infDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = System.Convert.ToInt32(tRps.MunicipioIncidenciaV2);
                    infDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                }

                posicaoCodigo = "número processo";
                if (!String.IsNullOrEmpty(tRps.NumeroProcessoV2)) infDeclaracaoPrestacaoServico.Servico.NumeroProcesso = tRps.NumeroProcessoV2;

                #endregion Serviço

                #region Dados Prestador

                posicaoCodigo = "Dados do prestador";
                // Prestador comes from the lot header, not the RPS, so every declaration repeats
                // the same CPF/CNPJ and registration. Here the choice uses the raw string length:
                // more than 11 characters gives Cnpj, e.g. 14 digits, and 11 or fewer gives Cpf.
                infDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRpsAbrasf.CpfCnpjPrestador,
                        ItemElementName = (loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)
                    },
                    InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador
                };

                #endregion Dados Prestador

                #region Dados Tomador

                posicaoCodigo = "dados tomador";
                // Tomador is always created, even when the RPS has no buyer data. Its parts are
                // added only when their source fields are non-empty.
                infDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();
                if (!string.IsNullOrEmpty(tRps.RazaoSocialTomador))
                    infDeclaracaoPrestacaoServico.Tomador.RazaoSocial = tRps.RazaoSocialTomador;

                // IdentificacaoTomador exists when either a CPF/CNPJ or a municipal registration
                // is present, and it can hold just one of them.
                if (!string.IsNullOrEmpty(tRps.CpfCnpjTomador) || !string.IsNullOrEmpty(tRps.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(tRps.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj()
                        {
                            Item = tRps.CpfCnpjTomador,
                            ItemElementName = (tRps.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)
                        };
                    }

                    if (!string.IsNullOrEmpty(tRps.InscricaoTomador))
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = tRps.InscricaoTomador;
                }

                // The address block depends only on the street field. Without it, number,
                // district, city code, state, country and CEP are all dropped, even if present.
                // With it, Numero and Uf are copied as they are, even when empty.
                if (!string.IsNullOrEmpty(tRps.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infDeclaracaoPrestacaoServico.Tomador.Endereco = new tcEndereco()
                    {
                        Endereco = tRps.EnderecoTomador,
                        Numero = tRps.NumeroEnderecoTomador
                    };

                    if (!string.IsNullOrEmpty(tRps.ComplementoTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento = tRps.ComplementoTomador;

                    if (!string.IsNullOrEmpty(tRps.BairroTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro = tRps.BairroTomador;

                    if (!string.IsNullOrEmpty(tRps.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        // The buyer's city code is parsed with int.Parse, and its Specified flag
                        // is set so the element is written.
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = int.Parse(tRps.CodigoMunicipioTomador);
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = tRps.UfTomador;

                    if (!string.IsNullOrEmpty(tRps.CodigoPaisTomadorV2))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais = tRps.CodigoPaisTomadorV2;

                    if (!string.IsNullOrEmpty(tRps.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Cep = tRps.CepTomador;
                    }
                }

                // Contato is created when an e-mail or a phone is present, and holds only the ones
                // given.
                if (!string.IsNullOrEmpty(tRps.EmailTomador) || !string.IsNullOrEmpty(tRps.TelefoneTomador))
                {
                    infDeclaracaoPrestacaoServico.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(tRps.EmailTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Contato.Email = tRps.EmailTomador;

                    if (!string.IsNullOrEmpty(tRps.TelefoneTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = tRps.TelefoneTomador;
                }


                #endregion Dados Tomador

                #region Intermediario

                // An intermediary is written when any of name, registration or CPF/CNPJ is
                // present. Its identification object is then always created, left empty if only
                // the name was given.
                if (!string.IsNullOrEmpty(tRps.RazaoSocialIntermediario) || !string.IsNullOrEmpty(tRps.InscricaoIntermediario) ||
                    !string.IsNullOrEmpty(tRps.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infDeclaracaoPrestacaoServico.Intermediario = new tcDadosIntermediario();
                    if (!string.IsNullOrEmpty(tRps.RazaoSocialIntermediario))
                        infDeclaracaoPrestacaoServico.Intermediario.RazaoSocial = tRps.RazaoSocialIntermediario;

                    infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();

                    if (!string.IsNullOrEmpty(tRps.InscricaoIntermediario))
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = tRps.InscricaoIntermediario;

                    if (!string.IsNullOrEmpty(tRps.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj()
                        {
                            Item = tRps.CpfCnpjIntermediario,
                            ItemElementName = (tRps.CpfCnpjIntermediario.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)
                        };
                    }
                }

                #endregion Intermediario

                #region Construção civil

                // Construction data depends on the work code alone; the ART value is copied as it
                // is, empty or not.
                if (!String.IsNullOrEmpty(tRps.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";

                    infDeclaracaoPrestacaoServico.ConstrucaoCivil = new tcDadosConstrucaoCivil();

                    infDeclaracaoPrestacaoServico.ConstrucaoCivil.Art = tRps.CCArt;
                    infDeclaracaoPrestacaoServico.ConstrucaoCivil.CodigoObra = tRps.CCCodigoObra;
                }

                #endregion Construção civil

                // i advances only after the declaration is fully built. An exception inside the
                // loop leaves the method with no request returned.
                definitivo[i] = declaracao;
                i += 1;
            }

            Log.Debug("Criando registro do lote (RPS's já criados).");

            #region Cria Lote

            posicaoCodigo = "Informações Prestador";
            var enviar = new EnviarLoteRpsSincronoEnvio();

            var lote = new tcLoteRps();
            enviar.LoteRps = lote;

            lote.CpfCnpj = new tcCpfCnpj
            {
                Item = loteRpsAbrasf.CpfCnpjPrestador,
                ItemElementName = (loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)
            };
            lote.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            // Lot number and registration come from the header that TabelaDados parsed, not from
            // any RPS.
            lote.NumeroLote = loteRpsAbrasf.NumLote;

            // The lot Id is IdLote when given. Otherwise it is "Lote" followed by CPF/CNPJ,
            // municipal registration and lot number, concatenated with no separators.
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                lote.Id = loteRpsAbrasf.IdLote;
            else
                lote.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;

            // versao comes from VersaoSchema, "2.02", and QuantidadeRps equals the number of
            // declarations placed in ListaRps.
            lote.versao = VersaoSchema;
            lote.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            lote.ListaRps = definitivo;

            #endregion

            return enviar;
        }

        /// <summary>
        /// Same mapping as InicializarAbrasf for the generic text layout. Amounts come from
        /// rps.Valores, buyer data from rps.Tomador and the intermediary from rps.Intermediario.
        /// The provider and lot number come from the lot's remetente fields and Numero. Rules for
        /// optional fields, Specified flags, Id fallbacks and posicaoCodigo labels match the Abrasf
        /// builder step for step.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            Log.Debug("Dados do arquivo copiados para o Objeto.");

            //preenche definitivo
            posicaoCodigo = "Inicia loop";
            var definitivo = new tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];

            int i = 0;
            foreach (var rps in loteRps.ListaRps)
            {
                Log.Debug(String.Concat("Criando registro do RPS n. ", (i + 1), "."));

                var declaracao = new tcDeclaracaoPrestacaoServico();

                var infDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                var infRps = new tcInfRps();

                declaracao.InfDeclaracaoPrestacaoServico = infDeclaracaoPrestacaoServico;
                infDeclaracaoPrestacaoServico.Rps = infRps;

                //InfRps
                infRps.IdentificacaoRps = new tcIdentificacaoRps { Numero = rps.Numero, Serie = rps.Serie, Tipo = ConvertUtils.GetSbyte(rps.Tipo) };

                // Id fallback as in the Abrasf builder: rps.Id when present, else "Rps" or "Decl"
                // plus number, series and type.
                if (!string.IsNullOrEmpty(rps.Id))
                {
                    infRps.Id = rps.Id;
                    infDeclaracaoPrestacaoServico.Id = "Decl" + rps.Id;
                }
                else
                {
                    infRps.Id = "Rps" + rps.Numero + rps.Serie + rps.Tipo;
                    infDeclaracaoPrestacaoServico.Id = "Decl" + rps.Numero + rps.Serie + rps.Tipo;
                }

                // The issue date is required and parsed with the current culture.
                infRps.DataEmissao = DateTime.Parse(rps.DataEmissao);
                infRps.Status = ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RegimeEspecialTributacao";
                // An empty value or "0" leaves the special regime unwritten; other values must fit
                // a signed byte.
                if (!String.IsNullOrEmpty(rps.RegimeEspecialTributacao) && rps.RegimeEspecialTributacao != "0")
                {
                    infDeclaracaoPrestacaoServico.RegimeEspecialTributacao = System.Convert.ToSByte(rps.RegimeEspecialTributacao);
                    infDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = true;
                }
                string optanteSimples = rps.OptanteSimplesNacional;
                // Only "S" or "1" give 1, and anything else gives 2; the incentive flag below
                // reads IncentivadorCulturalFiscal under the same rule.
                infDeclaracaoPrestacaoServico.OptanteSimplesNacional = (sbyte)((optanteSimples == "S" || optanteSimples == "1") ? 1 : 2);

                string incentivador = rps.IncentivadorCulturalFiscal;
                infDeclaracaoPrestacaoServico.IncentivoFiscal = (sbyte)((incentivador == "S" || incentivador == "1") ? 1 : 2);
                // DataCompetencia is optional and is parsed only when it is not blank.
                if (!string.IsNullOrWhiteSpace(rps.DataCompetencia)) infDeclaracaoPrestacaoServico.Competencia = DateTime.Parse(rps.DataCompetencia);

                infRps.Status = ConvertUtils.GetSbyte(rps.Status);

                #region RPS' Substituido

                posicaoCodigo = "RpsSubstituida";
                // A replaced RPS is recorded only when its number is present.
                if (!String.IsNullOrEmpty(rps.NumSubstituido))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps();
                    infRps.RpsSubstituido.Numero = rps.NumSubstituido;
                    infRps.RpsSubstituido.Serie = rps.SerieSubstituido;
                    infRps.RpsSubstituido.Tipo = ConvertUtils.GetSbyte(rps.TipoSubstituido);
                }

                #endregion

                #region Serviço

                infDeclaracaoPrestacaoServico.Servico = new tcDadosServico();
                infDeclaracaoPrestacaoServico.Servico.Valores = new tcValoresDeclaracaoServico();

                posicaoCodigo = "Valor Serviços";
                // Each optional amount is read from the nested rps.Valores object, then parsed and
                // flagged only when present, as in the Abrasf builder.
                if (!string.IsNullOrEmpty(rps.Valores.ValorServicos))
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = decimal.Parse(rps.Valores.ValorServicos);

                if (!String.IsNullOrEmpty(rps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes = decimal.Parse(rps.Valores.ValorDeducoes);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = decimal.Parse(rps.Valores.ValorPis);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = decimal.Parse(rps.Valores.ValorCofins);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = decimal.Parse(rps.Valores.ValorInss);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = decimal.Parse(rps.Valores.ValorIr);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = decimal.Parse(rps.Valores.ValorCsll);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.Valores.OutrasRetencoes);
                    infDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    infDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = decimal.Parse(rps.Valores.Aliquota);
                    infDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = decimal.Parse(rps.Valores.ValorIss);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.Valores.DescontoCondicionado);
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.Valores.DescontoIncondicionado);
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // Required, as in the Abrasf builder. A failure reports the label of the last
                // amount that was present.
                infDeclaracaoPrestacaoServico.Servico.IssRetido = sbyte.Parse(rps.IssRetido);

                if (!String.IsNullOrEmpty(rps.ItemListaServico))
                    infDeclaracaoPrestacaoServico.Servico.ItemListaServico = rps.ItemListaServico;

                if (!String.IsNullOrEmpty(rps.ResponsavelRetencao))
                {
                    posicaoCodigo = "Responsável retenção";
                    infDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = System.Convert.ToSByte(rps.ResponsavelRetencao);
                    infDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infDeclaracaoPrestacaoServico.Servico.CodigoCnae = System.Convert.ToInt32(rps.CodigoCnae);
                    infDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                {
                    infDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                }

                if (!string.IsNullOrEmpty(rps.Discriminacao))
                    infDeclaracaoPrestacaoServico.Servico.Discriminacao = rps.Discriminacao;

                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }

                posicaoCodigo = "código país";
                if (!String.IsNullOrEmpty(rps.CodigoPais)) infDeclaracaoPrestacaoServico.Servico.CodigoPais = rps.CodigoPais;
                posicaoCodigo = "exigibilidade iss";
                // Required; in this layout the value comes from NaturezaOperacaoExigibilidadeIss
                // and must parse as a signed byte.
                infDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = sbyte.Parse(rps.NaturezaOperacaoExigibilidadeIss);
                if (!String.IsNullOrEmpty(rps.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência";
                    infDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = System.Convert.ToInt32(rps.MunicipioIncidencia);
                    infDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                }

                posicaoCodigo = "número processo";
                if (!String.IsNullOrEmpty(rps.NumeroProcesso)) infDeclaracaoPrestacaoServico.Servico.NumeroProcesso = rps.NumeroProcesso;

                #endregion Serviço

                #region Dados Prestador

                posicaoCodigo = "Dados do prestador";
                // Provider taken from the remetente fields of the lot header, the same for every
                // declaration; more than 11 characters selects Cnpj.
                infDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRps.CpfCnpjRemetente,
                        ItemElementName = (loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)
                    },
                    InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente
                };

                #endregion Dados Prestador

                #region Dados Tomador

                posicaoCodigo = "dados tomador";
                // Tomador is always created, with each part filled from rps.Tomador only when its
                // source field is non-empty.
                infDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();
                if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
                    infDeclaracaoPrestacaoServico.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;

                if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj()
                        {
                            Item = rps.Tomador.CpfCnpjTomador,
                            ItemElementName = (rps.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)
                        };
                    }

                    if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
                }

                // As in the Abrasf builder, the whole address is written only when the street is
                // present.
                if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infDeclaracaoPrestacaoServico.Tomador.Endereco = new tcEndereco()
                    {
                        Endereco = rps.Tomador.EnderecoTomador,
                        Numero = rps.Tomador.NumeroEnderecoTomador
                    };

                    if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.Tomador.CodigoMunicipioTomador);
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = rps.Tomador.UfTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoPaisTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais = rps.Tomador.CodigoPaisTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Cep = rps.Tomador.CepTomador;
                    }
                }

                // The phone comes from TelefoneCompletoTomador, and each contact value is written
                // only when given.
                if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) || !string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                {
                    infDeclaracaoPrestacaoServico.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Contato.Email = rps.Tomador.EmailTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                }


                #endregion Dados Tomador

                #region Intermediario

                // Written when any of name, registration or CPF/CNPJ is present in
                // rps.Intermediario.
                if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial) || !string.IsNullOrEmpty(rps.Intermediario.Inscricao) ||
                    !string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infDeclaracaoPrestacaoServico.Intermediario = new tcDadosIntermediario();
                    if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
                        infDeclaracaoPrestacaoServico.Intermediario.RazaoSocial = rps.Intermediario.RazaoSocial;

                    infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();

                    if (!string.IsNullOrEmpty(rps.Intermediario.Inscricao))
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rps.Intermediario.Inscricao;

                    if (!string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj()
                        {
                            Item = rps.Intermediario.CpfCnpj,
                            ItemElementName = (rps.Intermediario.CpfCnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)
                        };
                    }
                }

                #endregion Intermediario

                #region Construção civil

                // Construction data depends on the work code alone; the ART value is copied as it
                // is.
                if (!String.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";

                    infDeclaracaoPrestacaoServico.ConstrucaoCivil = new tcDadosConstrucaoCivil();

                    infDeclaracaoPrestacaoServico.ConstrucaoCivil.Art = rps.CcArt;
                    infDeclaracaoPrestacaoServico.ConstrucaoCivil.CodigoObra = rps.CcCodigoObra;
                }

                #endregion Construção civil

                // i advances only after the declaration is complete, matching the array slot for
                // this RPS.
                definitivo[i] = declaracao;
                i += 1;
            }

            Log.Debug("Criando registro do lote (RPS's já criados).");

            #region Cria Lote

            posicaoCodigo = "Informações Prestador";
            var enviar = new EnviarLoteRpsSincronoEnvio();

            var lote = new tcLoteRps();
            enviar.LoteRps = lote;

            lote.CpfCnpj = new tcCpfCnpj
            {
                Item = loteRps.CpfCnpjRemetente,
                ItemElementName = (loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)
            };
            lote.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            lote.NumeroLote = loteRps.Numero;

            // The lot Id is loteRps.Id when given, otherwise "Lote" plus remetente CPF/CNPJ,
            // registration and lot number.
            if (!string.IsNullOrEmpty(loteRps.Id))
                lote.Id = loteRps.Id;
            else
                lote.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;

            // versao is "2.02", and QuantidadeRps matches the number of declarations built.
            lote.versao = VersaoSchema;
            lote.QuantidadeRps = loteRps.ListaRps.Count;
            lote.ListaRps = definitivo;

            #endregion

            // RecepcionarLoteRpsTxtV2 serializes this object and passes the XML text to
            // InternalRecepcionarLoteRpsV2 for signing and sending.
            return enviar;
        }

        #endregion metodos somente para compilar
        #endregion MetodosPrivados

    }
}
