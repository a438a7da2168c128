/*
 * Builds, signs and sends NFS-e requests to a municipal SOAP web service and hands back its
 * replies as strings. A text lot enters through EnviarLoteGenerico or RecepcionarLoteRpsTxt, is
 * parsed by TabelaDados into one of two lot models, and is mapped by InicializarAbrasf or
 * InicializarGenerico into an EnviarLoteRpsEnvio. That object is serialized and passed to
 * InternalRecepcionarLoteRps, which signs each RPS and then the lot before posting. The query and
 * cancel methods share one sequence: override SSL validation using the shared SetExpect100Continue
 * flag, load the certificate and stop on a bad status, build the request, call the proxy with the
 * certificate attached, then restore validation in a finally block. Failures become RetNfseEasy
 * replies that are kept in the thread-static retNfseEasy and returned as XML, except in
 * ConverterXml2Txt, which returns text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;
using log4net;
using log4net.Config;
using ProjetoBase = RenriDex.ProjetoBase;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.wsFisslexV100RecepcionarLoteRps;
using SharedUtils;

namespace RenriDex.FisslexV100
{
    /// <summary>
    /// Instances hold no fields of their own: the only state is in the two static fields below.
    /// Most members are overrides of Implementacao that either delegate to another member here or
    /// make exactly one web service call, so the behaviour of any instance also depends on the last
    /// constructor run in the process.
    /// </summary>
    internal class FisslexV100 : Implementacao
	{

        /// <summary>
        /// Each thread has its own copy, starting null. The error paths, and the lot parser when
        /// validation fails, store the reply they build here before returning its serialization.
        /// After a call it therefore holds the last error reply built on that thread, and calls
        /// running on other threads cannot overwrite it.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// Plain static, not thread-static, so one value is shared by all instances and threads.
        /// Each constructor overwrites it from the configuration of the municipality it was given.
        /// Every web call passes it to EasySslValidator.OverrideValidation, so the most recently
        /// constructed instance decides it for all later calls.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <summary>
        ///     Implementação dos métodos do Parâmetro responsável pela construção do WebService respectivo
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do Município</param>
        public FisslexV100(string codIbgeMunicipio)
        {
            // Pushes a name onto the log4net nested diagnostic context for the length of the using
            // block; disposing the returned scope pops it again. Every log line written inside is
            // tagged with this name, and the same pattern opens each logging member below.
            using (ThreadContext.Stacks["NDC"].Push("FisslexV100"))
            {
                // Sets the culture only on the thread that runs the constructor. The
                // Decimal.Parse, DateTime.Parse and int.Parse calls in the mappers use the current
                // culture. On this thread "10.5" parses as 10.5, but on a thread whose culture
                // uses '.' as a group separator the same text parses as 105. Calls made later on
                // other threads keep whatever culture those threads have.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                ProjetoBase.Log.Debug(String.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // TryParse writes straight into the static field. It accepts true or false in any
                // letter case, with surrounding whitespace allowed. A missing attribute or any
                // other text makes it return false and leaves the field false.
                bool ok = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100Continue),out SetExpect100Continue);

                // On a failed parse the flag stays false and an error is logged. The constructor
                // does not throw, so a bad attribute only changes how later web calls set up
                // validation.
                if (!ok)
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }

            
        }

        /// <summary>
        ///     Envia um lote genérico para a prefeitura, o método identificará o município e o modelo do arquivo a ser enviado.
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="conteudoLoteTxt"></param>
        /// <param name="certFileNameOrThumbPrint">Arquivo do certificado a ser carregado</param>
        /// <param name="senha">Senha do Certificado</param>
        /// <returns></returns>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método FisslexV100.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                
                // Generic submission goes through the text path. The content is expected in the
                // TXT layout, not XML, and is parsed and mapped before it is signed and sent.
                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }



        /// <summary>
        ///     Consulta o lote genérico na prefeitura, o método identificará o município e o modelo do arquivo a ser enviado.
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="cnpj"></param>
        /// <param name="inscricaoEmissor"></param>
        /// <param name="protocolo"></param>
        /// <param name="certFileNameOrThumbPrint"></param>
        /// <param name="senha"></param>
        /// <returns></returns>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
            string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                // Consulta a situação do lote
                ProjetoBase.Log.Debug(String.Format("Entrando no método FisslexV100.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                
                // Two web calls run in sequence: first the lot's situation, then, depending on it,
                // the lot itself. Each call loads the certificate and overrides validation on its
                // own, so a certificate problem can be reported by either step.
                var consulta = ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
                // A result of 2 or less returns the situation reply itself; this includes the -1
                // returned when no situation line is found. Only a value above 2 sends
                // ConsultarLoteRps with the same arguments. For example, a parsed situation of 4
                // makes the second request, while 2 returns the first reply unchanged.
                var consultaProcessada = ProcessarConsultaSituacao(consulta);

                // Consulta o lote
                return consultaProcessada <=2 ? consulta : ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Reads the numeric situation out of a situation-query reply by converting the reply to
        /// the TXT layout and scanning its lines. It returns -1 when no line starts with
        /// "Situacao". If the matching line has fewer than three pipe-separated fields, or a third
        /// field that is not an integer, the method throws instead of returning.
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            using (ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                // The empty municipality code only shows up in the log and message if conversion
                // fails. In that case the result is the TXT error text, which is then scanned like
                // any other reply.
                var retorno = ConverterXml2Txt("", consulta);
                // Splits on each character of the platform newline separately, so a CRLF line end
                // gives one entry per line. RemoveEmptyEntries drops the empty pieces that would
                // otherwise appear between CR and LF.
                var linhas = retorno.Split(Environment.NewLine.ToCharArray(),StringSplitOptions.RemoveEmptyEntries);
                // StartsWith with a single string argument compares case-sensitively under the
                // current culture. If several lines match, the first one wins.
                var linhaSituacao = linhas.FirstOrDefault(x => x.StartsWith("Situacao"));

                if (linhaSituacao == null)
                {
                    ProjetoBase.Log.Debug(String.Format("Erro no ConsultarSituacaoLoteRps {0}", consulta));
                    // Callers treat -1 like any value of 2 or less, so a reply with no situation
                    // line never triggers the lot query.
                    return - 1;
                }
                // The line is split on '|' and the third piece, index 2, is the situation. For the
                // line "Situacao|x|3|" the pieces are Situacao, x, 3 and an empty string, giving
                // 3.
                var dados = linhaSituacao.Split(@"|".ToCharArray());
                var situacao = int.Parse(dados[2]);
                return situacao;
            }
        }

        /// <summary>
        ///     Cancelar nfse de forma generica, o método identifica o município baseado no código IBGE do município.
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="cnpj"></param>
        /// <param name="inscricaoEmissor"></param>
        /// <param name="numNfse"></param>
        /// <param name="codCancelamento"></param>
        /// <param name="certFileNameOrThumbPrint"></param>
        /// <param name="senha"></param>
        /// <returns></returns>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método FisslexV100.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                
                // Plain delegation: the municipality code is not used here to choose anything and
                // is only passed on to CancelarNfse.
                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>  
        ///     ECHO - Método para teste do webservice 
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do Município</param>
        /// <param name="texto">Texto a ser repetido.</param>
        /// <returns></returns>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método FisslexV100.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // Answers locally without contacting any web service, so it only shows that the
                // call reached this implementation with the given arguments.
                return String.Format("Método chamado FisslexV100.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        /// <summary>
        ///     Converte o XML de retorno para texto no padrão TXT
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="xml"></param>
        /// <returns></returns>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método FisslexV100.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                try
                {
                    // ProtocoloFisslexV100.GetProtocolo does the whole conversion. Any exception
                    // it raises, including a parse error on malformed XML, is caught below instead
                    // of reaching the caller.
                    return ProtocoloFisslexV100.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    // The message embeds the full received XML after the municipality code, so a
                    // large reply produces an equally large log entry.
                    var msg = String.Format("[FisslexV100] Erro em ws.ConverterXml2Txt().{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}" +
                                            "Codigo Municipio: [{1}], {0}" +
                                            "XML Recebido: {2}",
                        Environment.NewLine,
                        codIbgeMunicipio,
                        xml);

                    ProjetoBase.Log.Error(msg, ex);

                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    // The reply is kept in the thread-static field and returned in TXT form
                    // through MsgErrToStringTxt. The other methods return XML, but callers of this
                    // one expect the TXT layout, so they receive the -1031 error as text.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| " +
                                                  "Falha na conversão do XML. " +
                                                  "O documento pode conter erros na sua formatação ou " +
                                                  "caracteres inválidos (parsing EntityName Error). " +
                                                  "Acione seu suporte caso persista a condição de erro.|", fullEx);

                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        #region Recepcionar Lote RPS - Gera um protocolo para consulta.
        /// <summary>
        /// Envia xml para criação de rps na prefeitura.
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="conteudoLoteXml"></param>
        /// <param name="certFileNameOrThumbPrint"></param>
        /// <param name="senha"></param>
        /// <returns></returns>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método FisslexV100.RecepcionarLoteRps(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                
                // Unlike RecepcionarLoteRpsTxt, the content is taken as XML that is already built.
                // It goes straight to signing and sending, with no parsing, validation or mapping.
                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Recepciona o lote e retorna o protocolo para consulta posterior.
        /// Recebe o lote no formato TXT seguindo o padrão do manual da Abrasf
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município no padrão do IBGE</param>
        /// <param name="conteudoLoteTxt">Lote no formato TXT seguindo o padrão Abrasf</param>
        /// <param name="certFileNameOrThumbPrint">Caminho do certificado ou ThumbPrint do certificado</param>
        /// <param name="senha">Senha do certificado A1</param>
        /// <returns></returns>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método FisslexV100.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                ProjetoBase.Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");

                // Records the last step reached. The catch block appends it to the exception text,
                // so a failure reports where in validation, mapping or sending it happened.
                string posicaoCodigo = "";

                try
                {
                    // Only one of these two models ends up being used. The parser call in the
                    // matching branch replaces it through its out argument, and the other keeps
                    // its empty default.
                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteGenerico = new Lote();

                    // determinar se é no formato generico Abrasf ou GenericoNfse
                    bool ehGenerico = conteudoLoteTxt.StartsWith("GN");

                    // This label is what the catch reports if the StartsWith check or either
                    // parser throws.
                    posicaoCodigo = "Iniciando validação de dados.";

                    // Content starting with "GN" is parsed as the generic layout; the check is
                    // case-sensitive and uses the current culture. Anything else, including an
                    // empty string, goes to the Abrasf parser. A null content throws at StartsWith
                    // and is reported as -1037 by the catch below.
                    if (ehGenerico)
                    {
                        // When validation fails, the parser supplies the error reply through its
                        // out argument, which writes straight into the thread-static field. That
                        // reply is returned as XML without any web call.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteGenerico, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        // Same contract for the Abrasf layout: a false result returns the parser's
                        // reply, and true leaves loteRpsAbrasf filled for the mapper.
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }

                    // Picks the mapper that matches the parsed layout. Each mapper writes its
                    // progress into posicaoCodigo directly, because an out argument aliases the
                    // caller's variable. If a mapper throws partway through, the catch block still
                    // sees the last step it reached.
                    EnviarLoteRpsEnvio enviarLoteRpsEnvio = ehGenerico
                                                                ? InicializarGenerico(out posicaoCodigo, loteGenerico)
                                                                : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    ProjetoBase.Log.Debug("Inicia serialização do lote.");

                    // Serializes the request object into an in-memory XML stream.
                    MemoryStream ms = XmlUtils.SerializeToXmlStream(enviarLoteRpsEnvio);
                    ms.Flush();
                    // The position is reset to zero so the reader starts at the beginning,
                    // whatever position the serializer left the stream at.
                    ms.Position = 0;
                    StreamReader sr = new StreamReader(ms);

                    string xmlLote = sr.ReadToEnd();
                    // Closing the reader also closes the stream underneath, so the next Close on
                    // the memory stream only repeats it.
                    sr.Close();
                    ms.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");

                    posicaoCodigo = "Executando chamada do método para envio do lote.";

                    // From here the serialized XML follows the same path as a lot passed to
                    // RecepcionarLoteRps. InternalRecepcionarLoteRps catches its own failures, so
                    // exceptions reaching the catch below come from parsing, mapping or
                    // serialization.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, xmlLote, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // A FormatException from a bad amount or date in the mappers ends here, as
                    // does any other exception raised before sending. The step label is appended
                    // so the reply names the field being processed.
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    fullEx += "Erro em RecepcionarLoteRpsTxt: " + posicaoCodigo;

                    ProjetoBase.Log.Error(fullEx, ex);
                    
                    // Code -1037 is also what the sending method uses for its own generic
                    // failures, so the appended step text is what tells a mapping failure apart.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", fullEx);
                    
                    return retNfseEasy.SerializeToXml();
                }
            }
        }
        #endregion

        #region Comunicação com WebServices - Recepcionar Lote RPS

        /// <summary>
        /// Envia arquivo de lote de rps na prefeitura
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="conteudoLoteXml"></param>
        /// <param name="certFileNameOrThumbPrint"></param>
        /// <param name="senha"></param>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método FisslexV100.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    // Changes validation before any network work. The finally block restores it on
                    // every exit, including the early returns for certificate problems and each
                    // catch path.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // metodo is passed with the municipality code to WsHelper.GetWebService to
                    // pick the configured endpoint. tagAssinatura names the element signed as the
                    // whole lot.
                    const string metodo = "RecepcionarLoteRps";
                    const string tagAssinatura = "EnviarLoteRpsEnvio";

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");
                    CertificadoUtils.SituacaoCertificado situacaoCert;
                    // The third argument is true when the X509KeyStorageFlags application setting
                    // is non-blank. The load status comes back through situacaoCert.
                    X509Certificate2 cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCert);

                    // Only CertificadoCarregado continues. Each of the three listed problem states
                    // returns a fixed reply (-1058, -1059 or -1060) without signing or sending. A
                    // status not listed in the switch also falls out of it and continues.
                    switch (situacaoCert)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoCarregado:
                            break;
                        case CertificadoUtils.SituacaoCertificado.CertificadoCadeiaIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.ProblemaCarregarCertificado:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    ProjetoBase.Log.Debug("Certificado carregado.");

                    #region Assinando lote RPS

                    ProjetoBase.Log.Debug("Iniciando assinatura do lote");

                    // The lot XML is turned into UTF-8 bytes so the signing helpers can work on a
                    // stream. Each helper returns a new stream, which replaces ms.
                    var ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    const string tagAssinaturaListaRps = "ListaRps";
                    const string attAssinaturaListaRps = "Rps";

                    // Each Rps element inside ListaRps is signed first, and the whole lot is
                    // signed afterwards. The lot signature is therefore computed over a document
                    // that already contains the RPS signatures.
                    ms = AssinaDocs.AssinaListaRps(ms, tagAssinaturaListaRps, attAssinaturaListaRps, cert);

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    // Signs the content under EnviarLoteRpsEnvio with the same certificate as the
                    // RPS signatures.
                    ms = AssinaDocs.AssinaLote(ms, tagAssinatura, cert);

                    ProjetoBase.Log.Debug("Assinatura do lote terminada.");

                    // MsToString turns the signed stream back into the string that is both logged
                    // and posted.
                    var loteAssinado = XmlUtils.MsToString(ms);

                    ProjetoBase.Log.Debug(String.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(loteAssinado)));

                    #endregion

                    // The proxy for this municipality and operation comes from WsHelper. The
                    // certificate is added for client authentication on the HTTPS connection,
                    // separately from its use in the XML signatures.
                    var ws = WsHelper.GetWebService<WS_RecepcionarLoteRps>(codIbgeMunicipio, metodo);
                    ws.ClientCertificates.Add(cert);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (FisslexV100) ws.RecepcionarLoteRps().");

                    // The service reply string is returned unchanged, unlike the query methods
                    // below, which rebuild theirs inside a wrapper root.
                    var retorno = ws.Execute(loteAssinado);

                    ProjetoBase.Log.Debug(String.Format("Retorno do ws.RecepcionarLoteRps(): {0}{1}", Environment.NewLine, retorno));

                    return retorno;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    // CryptographicException and WebException are more specific than Exception, so
                    // the language requires them to come first. They map to -1028 and -1026;
                    // anything else becomes -1037. Each path also stores the reply in the
                    // thread-static field.
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);
                    
                    ProjetoBase.Log.Error("Erro em (FisslexV100) ws.InternalRecepcionarLoteRps().", ex);
                    
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", fullEx);
                    
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    // Network-level failures of the SOAP call land here, after the certificate and
                    // signatures have already been produced.
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);
                    
                    ProjetoBase.Log.Error("Erro em (FisslexV100) ws.InternalRecepcionarLoteRps().", ex);
                    
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", fullEx);
                    
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // Includes failures such as a null proxy or malformed XML during signing,
                    // since only the two types above are caught earlier.
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (FisslexV100) ws.InternalRecepcionarLoteRps().", ex);
                    
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", fullEx);
                    
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs after every return above and undoes the override made at the start of
                    // the try block.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #region Inicializar()


        /// <summary>
        /// Inicializador abrasf
        /// </summary>
        /// <param name="posicaoCodigo"></param>
        /// <param name="loteRpsAbrasf"></param>
        /// <returns></returns>
        private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            // Maps the parsed Abrasf-layout lot into the serializable request, one tcRps per
            // parsed RPS. Missing optional fields are simply left unset, while malformed numbers
            // or dates throw. posicaoCodigo is updated before each conversion that can fail, so
            // the caller's catch reports the field being converted.
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            // This label is reported if the lot has no RPS list and the Count access below throws.
            posicaoCodigo = "Inicia loop";

            // The array is sized from the parsed list and filled in enumeration order through
            // cont, so its length matches the QuantidadeRps set after the loop.
            var listaRps = new tcRps[loteRpsAbrasf.ListaRps.Count];

            int cont = 0;

            foreach (var rps in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (cont + 1) + ".");

                var infRps = new tcRps();

                var tcInfRps = new tcInfRps();

                // The tcRps wrapper holds the tcInfRps that receives all the data below.
                infRps.InfRps = tcInfRps;

                // Number and series are copied as strings. The type is converted in the next step,
                // where a failure is reported as TipoRps.
                tcInfRps.IdentificacaoRps = new tcIdentificacaoRps { Numero = rps.Num, Serie = rps.Serie };

                posicaoCodigo = "TipoRps";
                // GetSbyte turns the parsed RPS type into the sbyte the schema field expects.
                tcInfRps.IdentificacaoRps.Tipo = rps.Tipo.GetSbyte();

                // An explicit IdRps from the file wins. Otherwise the id is "Rps" + number +
                // series + the string form of the type object; for example, number 15 and series A
                // give "Rps15A" followed by that type text.
                if (!String.IsNullOrEmpty(rps.IdRps))
                    tcInfRps.id = rps.IdRps;
                else tcInfRps.id = "Rps" + rps.Num + rps.Serie + rps.Tipo;

                posicaoCodigo = "DataEmissao";
                // DateTime.Parse uses the current thread culture, so the date format the file must
                // use depends on the thread running this. A value that cannot be parsed throws and
                // is reported as DataEmissao.
                tcInfRps.DataEmissao = DateTime.Parse(rps.DataEmissao);

                posicaoCodigo = "NaturezaOperacao";
                // Parsed as an int first and then narrowed to sbyte: "1" becomes 1, and a value
                // outside -128..127 throws OverflowException. A null string converts to 0 instead
                // of failing, while an empty one throws FormatException.
                tcInfRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacao));

                posicaoCodigo = "RegimeEspecialTributacao";
                // RegimeEspecialTributacao is optional: only a non-empty value is converted and
                // flagged. XmlSerializer emits an optional value-type element only when its
                // Specified flag is true.
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    tcInfRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    tcInfRps.RegimeEspecialTributacaoSpecified = true;
                }

                var simplesNacional = rps.OptanteSimplesNacional;
                // Only the exact strings "S" and "1" map to 1. Everything else, including "s",
                // "N", an empty string or null, maps to 2.
                tcInfRps.OptanteSimplesNacional = (sbyte)(simplesNacional == "S" || simplesNacional == "1" ? 1 : 2);

                var incentivadorCulturalFiscal = rps.IncentivadorCultural;
                // Cultural-incentive flag with the same mapping: "S" or "1" gives 1, and any other
                // value gives 2.
                tcInfRps.IncentivadorCultural = (sbyte)(incentivadorCulturalFiscal == "S" || incentivadorCulturalFiscal == "1" ? 1 : 2);

                // Status is converted by the same GetSbyte helper as the RPS type.
                tcInfRps.Status = rps.Status.GetSbyte();


                posicaoCodigo = "RpsSubstituida";
                // The substituted-RPS block is written only when its number is present. Series and
                // type are then copied from the substitution fields, whatever they hold.
                if (!string.IsNullOrEmpty(rps.NumSubst))
                {
                    tcInfRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rps.NumSubst,
                        Serie = rps.SerieSubst,
                        Tipo = rps.TipoSubst.GetSbyte()
                    };
                }
                
                // The service block and its Valores container are always created, so every RPS
                // carries a service element even when no amounts are given.
                tcInfRps.Servico = new tcDadosServico
                {
                    Valores = new tcValores()
                };

                posicaoCodigo = "Valor Serviços";
                // ValorServicos is assigned only when present and gets no Specified flag here.
                // When absent, the decimal keeps its default of 0.
                if (!string.IsNullOrEmpty(rps.ValorServicos))
                    tcInfRps.Servico.Valores.ValorServicos = Decimal.Parse(rps.ValorServicos);

                // The optional amounts below follow one rule: parse only when non-empty, using the
                // current culture's number format, and raise the matching Specified flag so
                // XmlSerializer writes the element. An empty field leaves both untouched, and the
                // element is left out.
                if (!string.IsNullOrEmpty(rps.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    tcInfRps.Servico.Valores.ValorDeducoes = Decimal.Parse(rps.ValorDeducoes);
                    tcInfRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    tcInfRps.Servico.Valores.ValorPis = Decimal.Parse(rps.ValorPis);
                    tcInfRps.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    tcInfRps.Servico.Valores.ValorCofins = Decimal.Parse(rps.ValorCofins);
                    tcInfRps.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    tcInfRps.Servico.Valores.ValorInss = Decimal.Parse(rps.ValorInss);
                    tcInfRps.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    tcInfRps.Servico.Valores.ValorIr = Decimal.Parse(rps.ValorIr);
                    tcInfRps.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    tcInfRps.Servico.Valores.ValorCsll = Decimal.Parse(rps.ValorCsll);
                    tcInfRps.Servico.Valores.ValorCsllSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.IssRetido))
                {
                    posicaoCodigo = "IssRetido";
                    // IssRetido is parsed with sbyte.Parse, so "1" gives 1 and "1.0" throws
                    // FormatException. No Specified flag is set for it.
                    tcInfRps.Servico.Valores.IssRetido = sbyte.Parse(rps.IssRetido);
                }
                if (!string.IsNullOrEmpty(rps.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    tcInfRps.Servico.Valores.OutrasRetencoes = Decimal.Parse(rps.OutrasRetencoes);
                    tcInfRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    // BaseCalculo is assigned without a Specified flag, like ValorServicos.
                    tcInfRps.Servico.Valores.BaseCalculo = Decimal.Parse(rps.BaseCalculo);
                }

                if (!string.IsNullOrEmpty(rps.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The rate is scaled by 0.01, so "5" becomes 0.05 and "2.5" becomes 0.025. Its
                    // Specified flag is raised only when a rate is given.
                    tcInfRps.Servico.Valores.Aliquota = Decimal.Parse(rps.Aliquota) * 0.01m;
                    tcInfRps.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    tcInfRps.Servico.Valores.ValorLiquidoNfse = Decimal.Parse(rps.ValorLiquidoNfse);
                    tcInfRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    tcInfRps.Servico.Valores.ValorIssRetido = Decimal.Parse(rps.ValorIssRetido);
                    tcInfRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    tcInfRps.Servico.Valores.ValorIss = Decimal.Parse(rps.ValorIss);
                    tcInfRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    tcInfRps.Servico.Valores.DescontoCondicionado = Decimal.Parse(rps.DescontoCondicionado);
                    tcInfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    tcInfRps.Servico.Valores.DescontoIncondicionado = Decimal.Parse(rps.DescontoIncondicionado);
                    tcInfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // ItemListaServico is copied as it is, empty or not. Discriminacao below gets the
                // same treatment.
                tcInfRps.Servico.ItemListaServico = rps.ItemListaServico;

                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // Convert.ToInt32 accepts only an integer string in the current culture, so a
                    // CNAE containing a dash or slash throws FormatException and is reported as
                    // Código CNAE.
                    tcInfRps.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    tcInfRps.Servico.CodigoCnaeSpecified = true;
                }

                // The municipal taxation code stays a string and is set only when non-empty.
                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    tcInfRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;

                tcInfRps.Servico.Discriminacao = rps.Discriminacao;

                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // The service municipality code is parsed with int.Parse, and no Specified
                    // flag is raised for it.
                    tcInfRps.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }

                // The provider identity is taken from each RPS line, separately from the lot-level
                // provider that is set after the loop.
                tcInfRps.Prestador = new tcIdentificacaoPrestador
                {
                    Cnpj = rps.CpfCnpjPrestador,
                    InscricaoMunicipal = rps.InscricaoPrestador
                };

                // The service taker is always created. Its identification, address and contact
                // sub-blocks appear only when their source fields are filled.
                tcInfRps.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(rps.RazaoSocialTomador))
                    tcInfRps.Tomador.RazaoSocial = rps.RazaoSocialTomador;

                // Identification is created if either the CPF/CNPJ or the municipal registration
                // is present. Each part is then set only if it is itself non-empty.
                if (!(string.IsNullOrEmpty(rps.CpfCnpjTomador) && string.IsNullOrEmpty(rps.InscricaoTomador)))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";

                    tcInfRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!String.IsNullOrEmpty(rps.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CNPJ/CPF tomador";


                        // The document kind is chosen by length alone: more than 11 characters is
                        // sent as Cnpj, and 11 or fewer as Cpf. Formatting is not stripped, so an
                        // 11-digit CPF becomes Cpf but the same CPF written with dots and a dash
                        // (14 characters) becomes Cnpj.
                        tcInfRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.CpfCnpjTomador,
                            ItemElementName = rps.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }
                    if (!String.IsNullOrEmpty(rps.InscricaoTomador))
                        tcInfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.InscricaoTomador;
                }


                // The address block exists only when a street is given. Without a street, the
                // number, complement, district, municipality code, state and postcode are all
                // ignored.
                if (!String.IsNullOrEmpty(rps.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";

                    tcInfRps.Tomador.Endereco = new tcEndereco()
                    {
                        Endereco = rps.EnderecoTomador,
                        Numero = rps.NumeroEnderecoTomador,
                    };

                    // Complement and district are copied only when non-empty. The number and state
                    // are copied even when empty.
                    if (!String.IsNullOrEmpty(rps.ComplementoTomador))
                        tcInfRps.Tomador.Endereco.Complemento = rps.ComplementoTomador;

                    if (!String.IsNullOrEmpty(rps.BairroTomador))
                        tcInfRps.Tomador.Endereco.Bairro = rps.BairroTomador;

                    if (!String.IsNullOrEmpty(rps.CodigoMunicipioTomador))
                    {

                        posicaoCodigo = "Código do município do Tomador";
                        // The municipality code is parsed as an int, and its Specified flag is
                        // raised so XmlSerializer emits it. A non-numeric value throws and is
                        // reported under this step.
                        tcInfRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.CodigoMunicipioTomador);
                        tcInfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    tcInfRps.Tomador.Endereco.Uf = rps.UfTomador;

                    if (!String.IsNullOrEmpty(rps.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        // The postcode is stored as an int, so a hyphen in it makes int.Parse
                        // throw, and a leading zero disappears from the value: "01234567" is
                        // stored as 1234567.
                        tcInfRps.Tomador.Endereco.Cep = int.Parse(rps.CepTomador);
                        tcInfRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                // Contact is created when either email or phone is present. Each of the two is
                // copied only if it is non-empty.
                if (!String.IsNullOrEmpty(rps.EmailTomador) || !String.IsNullOrEmpty(rps.TelefoneTomador))
                {
                    tcInfRps.Tomador.Contato = new tcContato();
                    if (!String.IsNullOrEmpty(rps.EmailTomador))
                        tcInfRps.Tomador.Contato.Email = rps.EmailTomador;
                    if (!String.IsNullOrEmpty(rps.TelefoneTomador))
                        tcInfRps.Tomador.Contato.Telefone = rps.TelefoneTomador;
                }

                // The condition is true when any of the three intermediary fields (name,
                // registration, CPF/CNPJ) is non-empty. Only then is the intermediary block
                // created.
                if (!(string.IsNullOrEmpty(rps.RazaoSocialIntermediario) && string.IsNullOrEmpty(rps.InscricaoIntermediario)) || !string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "Razão Social / Inscrição Intermediário";
                    tcInfRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();

                    if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario))
                        tcInfRps.IntermediarioServico.RazaoSocial = rps.RazaoSocialIntermediario;

                    if (!string.IsNullOrEmpty(rps.InscricaoIntermediario))
                        tcInfRps.IntermediarioServico.InscricaoMunicipal = rps.InscricaoIntermediario;

                    if (!string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF / CNPJ Intermediário";

                        // Same length rule as for the service taker: more than 11 characters is
                        // Cnpj, otherwise Cpf.
                        tcInfRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.CpfCnpjIntermediario,
                            ItemElementName = (rps.CpfCnpjIntermediario.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };

                    }
                }


                // Construction data is added only when there is a work code. The ART value is
                // copied with it even when empty.
                if (!string.IsNullOrEmpty(rps.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    tcInfRps.ContrucaoCivil = new tcDadosConstrucaoCivil()
                    {
                        Art = rps.CCArt,
                        CodigoObra = rps.CCCodigoObra
                    };
                }

                // cont advances in step with the enumeration, so the array has no gaps once the
                // loop ends.
                listaRps[cont] = infRps;
                cont++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            // Rps's criados
            posicaoCodigo = "Informações Prestador";

            // The lot wrapper is built only after every RPS has been mapped, so a failure inside
            // the loop never yields a partly filled lot.
            var enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();

            var loteRps = new tcLoteRps();

            enviarLoteRpsEnvio.LoteRps = loteRps;

            // Lot-level provider data comes from the lot header, not from the RPS lines.
            loteRps.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            loteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;

            posicaoCodigo = "Número Lote";
            // The lot number is set only when present; an empty number leaves NumeroLote at its
            // default.
            if (!String.IsNullOrEmpty(loteRpsAbrasf.NumLote))
                loteRps.NumeroLote = loteRpsAbrasf.NumLote;

            // Explicit lot id first; otherwise "Lote" + provider CPF/CNPJ + municipal registration
            // + lot number. With an empty lot number, the id ends right after the registration.
            if (!String.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                loteRps.id = loteRpsAbrasf.IdLote;
            else loteRps.id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;

            // The count comes from the same parsed list, so it matches the array length filled
            // above.
            loteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;

            loteRps.ListaRps = listaRps;
            return enviarLoteRpsEnvio;
        }

        /// <summary>
        /// Inicializador genérico
        /// </summary>
        /// <param name="posicaoCodigo"></param>
        /// <param name="loteRps"></param>
        /// <returns></returns>
        private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            // Generic-layout counterpart of InicializarAbrasf, with the same conversion rules and
            // defaults. The difference is where values come from: amounts sit under rps.Valores;
            // provider, taker and intermediary data sit under nested objects; and the lot header
            // uses the remittance fields. posicaoCodigo is updated the same way, so the caller's
            // catch names the failing field.
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";

            // Same sizing as in the Abrasf mapper: the array length equals the list count and the
            // array is filled in order.
            var listaRps = new tcRps[loteRps.ListaRps.Count];

            int cont = 0;

            foreach (var rps in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (cont + 1) + ".");

                var infRps = new tcRps();

                var tcInfRps = new tcInfRps();

                infRps.InfRps = tcInfRps;

                tcInfRps.IdentificacaoRps = new tcIdentificacaoRps { Numero = rps.Numero, Serie = rps.Serie };

                posicaoCodigo = "TipoRps";
                tcInfRps.IdentificacaoRps.Tipo = rps.Tipo.GetSbyte();

                // The id rule matches the Abrasf mapper but reads Id and Numero: an explicit id
                // wins, otherwise "Rps" + number + series + the type text.
                if (!String.IsNullOrEmpty(rps.Id))
                    tcInfRps.id = rps.Id;
                else tcInfRps.id = "Rps" + rps.Numero + rps.Serie + rps.Tipo;

                posicaoCodigo = "DataEmissao";
                tcInfRps.DataEmissao = DateTime.Parse(rps.DataEmissao);

                posicaoCodigo = "NaturezaOperacao";
                // The nature-of-operation value comes from NaturezaOperacaoExigibilidadeIss and is
                // narrowed through int to sbyte, so "1" becomes 1 and "200" throws
                // OverflowException.
                tcInfRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacaoExigibilidadeIss));

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    tcInfRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    tcInfRps.RegimeEspecialTributacaoSpecified = true;
                }

                var simplesNacional = rps.OptanteSimplesNacional;
                // Only "S" or "1" gives 1; any other value, including null, gives 2. The
                // cultural-incentive flag on the next line reads IncentivadorCulturalFiscal with
                // the same mapping.
                tcInfRps.OptanteSimplesNacional = (sbyte)(simplesNacional == "S" || simplesNacional == "1" ? 1 : 2);

                var incentivadorCulturalFiscal = rps.IncentivadorCulturalFiscal;
                tcInfRps.IncentivadorCultural = (sbyte)(incentivadorCulturalFiscal == "S" || incentivadorCulturalFiscal == "1" ? 1 : 2);

                tcInfRps.Status = rps.Status.GetSbyte();


                posicaoCodigo = "RpsSubstituida";
                // The substitution block depends on NumSubstituido alone. Series and type are
                // copied from their fields without checks.
                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    tcInfRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rps.NumSubstituido,
                        Serie = rps.SerieSubstituido,
                        Tipo = rps.TipoSubstituido.GetSbyte()
                    };
                }

                
                // As in the Abrasf mapper, the service block and Valores are always created.
                tcInfRps.Servico = new tcDadosServico
                {
                    Valores = new tcValores()
                };

                posicaoCodigo = "Valor Serviços";
                // Amounts are read from the nested Valores object, which is dereferenced without a
                // null check. A lot line without it throws NullReferenceException, which is
                // reported under the current step.
                if (!string.IsNullOrEmpty(rps.Valores.ValorServicos))
                    tcInfRps.Servico.Valores.ValorServicos = Decimal.Parse(rps.Valores.ValorServicos);

                if (!string.IsNullOrEmpty(rps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    tcInfRps.Servico.Valores.ValorDeducoes = Decimal.Parse(rps.Valores.ValorDeducoes);
                    tcInfRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    tcInfRps.Servico.Valores.ValorPis = Decimal.Parse(rps.Valores.ValorPis);
                    tcInfRps.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    tcInfRps.Servico.Valores.ValorCofins = Decimal.Parse(rps.Valores.ValorCofins);
                    tcInfRps.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    tcInfRps.Servico.Valores.ValorInss = Decimal.Parse(rps.Valores.ValorInss);
                    tcInfRps.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    tcInfRps.Servico.Valores.ValorIr = Decimal.Parse(rps.Valores.ValorIr);
                    tcInfRps.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    tcInfRps.Servico.Valores.ValorCsll = Decimal.Parse(rps.Valores.ValorCsll);
                    tcInfRps.Servico.Valores.ValorCsllSpecified = true;
                }

                // IssRetido is read from the RPS itself, not from Valores, and is parsed as an
                // sbyte without a Specified flag.
                if (!string.IsNullOrEmpty(rps.IssRetido))
                {
                    posicaoCodigo = "IssRetido";
                    tcInfRps.Servico.Valores.IssRetido = sbyte.Parse(rps.IssRetido);
                }
                if (!string.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    tcInfRps.Servico.Valores.OutrasRetencoes = Decimal.Parse(rps.Valores.OutrasRetencoes);
                    tcInfRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    tcInfRps.Servico.Valores.BaseCalculo = Decimal.Parse(rps.Valores.BaseCalculo);
                }

                if (!string.IsNullOrEmpty(rps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The rate is scaled by 0.01 here too, so "3" becomes 0.03.
                    tcInfRps.Servico.Valores.Aliquota = Decimal.Parse(rps.Valores.Aliquota) * 0.01m;
                    tcInfRps.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    tcInfRps.Servico.Valores.ValorLiquidoNfse = Decimal.Parse(rps.Valores.ValorLiquidoNfse);
                    tcInfRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    tcInfRps.Servico.Valores.ValorIssRetido = Decimal.Parse(rps.Valores.ValorIssRetido);
                    tcInfRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    tcInfRps.Servico.Valores.ValorIss = Decimal.Parse(rps.Valores.ValorIss);
                    tcInfRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    tcInfRps.Servico.Valores.DescontoCondicionado = Decimal.Parse(rps.Valores.DescontoCondicionado);
                    tcInfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    tcInfRps.Servico.Valores.DescontoIncondicionado = Decimal.Parse(rps.Valores.DescontoIncondicionado);
                    tcInfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // The service item and description are copied as they are, whether empty or not.
                tcInfRps.Servico.ItemListaServico = rps.ItemListaServico;

                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    tcInfRps.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    tcInfRps.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    tcInfRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;

                tcInfRps.Servico.Discriminacao = rps.Discriminacao;

                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    tcInfRps.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }

                // Provider, taker and intermediary data are read from nested objects that are
                // dereferenced without null checks. Each of them must be present on every RPS.
                tcInfRps.Prestador = new tcIdentificacaoPrestador
                {
                    Cnpj = rps.Prestador.CpfCnpjPrestador,
                    InscricaoMunicipal = rps.Prestador.InscricaoMunicipalPrestador
                };

                tcInfRps.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
                    tcInfRps.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;

                // Taker identification is created if either CPF/CNPJ or registration is present,
                // as in the Abrasf mapper.
                if (!(string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) && string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador)))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";

                    tcInfRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!String.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CNPJ/CPF tomador";


                        // Length rule: more than 11 characters gives Cnpj, otherwise Cpf, with no
                        // formatting removed first.
                        tcInfRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.Tomador.CpfCnpjTomador,
                            ItemElementName = rps.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }
                    if (!String.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                        tcInfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
                }


                // The street gates the whole address block. The number, complement, district,
                // municipality code, state and postcode are used only when a street exists.
                if (!String.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";

                    tcInfRps.Tomador.Endereco = new tcEndereco()
                    {
                        Endereco = rps.Tomador.EnderecoTomador,
                        Numero = rps.Tomador.NumeroEnderecoTomador,
                    };

                    if (!String.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
                        tcInfRps.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;

                    if (!String.IsNullOrEmpty(rps.Tomador.BairroTomador))
                        tcInfRps.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;

                    if (!String.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        tcInfRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.Tomador.CodigoMunicipioTomador);
                        tcInfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    tcInfRps.Tomador.Endereco.Uf = rps.Tomador.UfTomador;

                    if (!String.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        // The postcode becomes an int: "01234567" is stored as 1234567, and a
                        // hyphen makes it throw.
                        tcInfRps.Tomador.Endereco.Cep = int.Parse(rps.Tomador.CepTomador);
                        tcInfRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                // The phone copied is TelefoneCompletoTomador, and contact is created if it or the
                // email is present.
                if (!String.IsNullOrEmpty(rps.Tomador.EmailTomador) || !String.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                {
                    tcInfRps.Tomador.Contato = new tcContato();
                    if (!String.IsNullOrEmpty(rps.Tomador.EmailTomador))
                        tcInfRps.Tomador.Contato.Email = rps.Tomador.EmailTomador;
                    if (!String.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                        tcInfRps.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                }

                // True when any of the three intermediary fields is non-empty, as in the Abrasf
                // mapper.
                if (!(string.IsNullOrEmpty(rps.Intermediario.RazaoSocial) && string.IsNullOrEmpty(rps.Intermediario.Inscricao)) || !string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "Razão Social / Inscrição Intermediário";
                    tcInfRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();

                    if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
                        tcInfRps.IntermediarioServico.RazaoSocial = rps.Intermediario.RazaoSocial;

                    if (!string.IsNullOrEmpty(rps.Intermediario.Inscricao))
                        tcInfRps.IntermediarioServico.InscricaoMunicipal = rps.Intermediario.Inscricao;

                    if (!string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF / CNPJ Intermediário";

                        // Same length rule as for the taker: over 11 characters is Cnpj.
                        tcInfRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.Intermediario.CpfCnpj,
                            ItemElementName = (rps.Intermediario.CpfCnpj.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };

                    }
                }


                // Construction data depends on CcCodigoObra; CcArt is copied alongside it whatever
                // it holds.
                if (!String.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    tcInfRps.ContrucaoCivil = new tcDadosConstrucaoCivil()
                    {
                        Art = rps.CcArt,
                        CodigoObra = rps.CcCodigoObra
                    };
                }

                // cont keeps the array index aligned with the enumeration.
                listaRps[cont] = infRps;
                cont++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            // Rps's criados
            posicaoCodigo = "Informações Prestador";

            var enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();

            var loteRpsEnvio = new tcLoteRps();

            enviarLoteRpsEnvio.LoteRps = loteRpsEnvio;

            // The lot header uses the remittance CPF/CNPJ and registration of the generic model.
            loteRpsEnvio.Cnpj = loteRps.CpfCnpjRemetente;
            loteRpsEnvio.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;

            posicaoCodigo = "Número Lote";
            // The lot number is set only when present.
            if (!String.IsNullOrEmpty(loteRps.Numero))
                loteRpsEnvio.NumeroLote = loteRps.Numero;

            // Explicit lot id first; otherwise "Lote" + remittance CPF/CNPJ + registration + lot
            // number.
            if (!String.IsNullOrEmpty(loteRps.Id))
                loteRpsEnvio.id = loteRps.Id;
            else loteRpsEnvio.id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;

            // QuantidadeRps and the array length come from the same list count.
            loteRpsEnvio.QuantidadeRps = loteRps.ListaRps.Count;

            loteRpsEnvio.ListaRps = listaRps;
            return enviarLoteRpsEnvio;
        }

        #endregion

        #region Métodos Consultar Situação do Rps - Uso interno

        /// <summary>
        /// Asks for a lot's processing situation by its protocol. The request is built as a typed
        /// object and passed to the proxy unsigned, and the typed reply is serialized back into the
        /// XML string handed to callers such as ConsultarLoteGenerico.
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método FisslexV100.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    // Same validation override and restore pattern as the sending method, with the
                    // restore in the finally block.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    const string metodo = "ConsultarSituacaoLoteRps";

                    CertificadoUtils.SituacaoCertificado situacaoCert;
                    // The request is not signed, so the certificate only serves for client
                    // authentication on the connection. A bad certificate status still stops the
                    // call early.
                    X509Certificate2 cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCert);

                    switch (situacaoCert)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoCarregado:
                            break;
                        case CertificadoUtils.SituacaoCertificado.CertificadoCadeiaIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.ProblemaCarregarCertificado:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    // Provider CNPJ and registration, plus the protocol, identify the lot. The
                    // values are copied exactly as given, with no formatting removed.
                    var consultarSituacaoLoteRpsEnvio = new wsFisslexV100ConsultarSituacaoLoteRps.ConsultarSituacaoLoteRpsEnvio();

                    consultarSituacaoLoteRpsEnvio.Prestador = new wsFisslexV100ConsultarSituacaoLoteRps.tcIdentificacaoPrestador();

                    consultarSituacaoLoteRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarSituacaoLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarSituacaoLoteRpsEnvio.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");

                    // Serialized only for the debug log; the proxy receives the object itself.
                    var xmlEnvio = SharedUtils.XmlUtils.Serialize(consultarSituacaoLoteRpsEnvio);

                    ProjetoBase.Log.Debug(String.Format("Documento XML do pedido de Consulta Situacao Lote sem Assinatura:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlEnvio)));

                    // The proxy type comes from the situation-query reference, and the endpoint
                    // from WsHelper for this municipality and operation.
                    var ws = WsHelper.GetWebService<wsFisslexV100ConsultarSituacaoLoteRps.WS_ConsultarSituacaoLoteRps>(codIbgeMunicipio, metodo);
                    ws.ClientCertificates.Add(cert);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (FisslexV100) ws.ConsultarSituacaoLoteRpsEnvio().");

                    // Execute takes the typed request and returns a typed reply, which is
                    // serialized to XML here so callers get a string.
                    var retornoWs = ws.Execute(consultarSituacaoLoteRpsEnvio);

                    var retorno = SharedUtils.XmlUtils.Serialize(retornoWs);

                    ProjetoBase.Log.Debug(String.Format("Retorno do ws.ConsultarSituacaoLoteRps(): {0}{1}", Environment.NewLine, retorno));

                    return retorno;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    // Same three catch levels as the other web calls. Only the generic code
                    // differs here (-1032), and each path also stores the reply in the
                    // thread-static field.
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (wsBethaConsultarSituacaoV10) ws.ConsultarSituacaoLoteRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", fullEx);

                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (wsBethaConsultarSituacaoV10) ws.ConsultarSituacaoLoteRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", fullEx);

                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (wsBethaConsultarSituacaoV10) ws.ConsultarSituacaoLoteRps().", ex);

                    // Any other failure, including an XmlSerializer error when serializing the
                    // reply, is reported with -1032.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", fullEx);

                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restores the validation changed at the start of the try block.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #region Consultar NFS-e por RPS - Consultar o número de NFSe.

        /// <summary>
        /// Looks up the NFS-e generated for one RPS, identified by provider, RPS number, series and
        /// type. On success the service reply is returned inside a ConsultarNfseRpsResposta root
        /// built here.
        /// </summary>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método FisslexV100.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
        
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    const string metodo = "ConsultarNfsePorRps";

                    CertificadoUtils.SituacaoCertificado situacaoCert;
                    // The certificate is attached for client authentication only; this request is
                    // not signed.
                    X509Certificate2 cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCert);

                    switch (situacaoCert)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoCarregado:
                            break;
                        case CertificadoUtils.SituacaoCertificado.CertificadoCadeiaIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.ProblemaCarregarCertificado:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    // The request object comes from the proxy namespace for this query, so its
                    // tcIdentificacaoPrestador differs from the type used by the sending code.
                    var consultarNfseRpsEnvio = new wsFisslexV100ConsultarNfsePorRps.ConsultarNfseRpsEnvio();

                    consultarNfseRpsEnvio.Prestador = new wsFisslexV100ConsultarNfsePorRps.tcIdentificacaoPrestador();

                    consultarNfseRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarNfseRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    consultarNfseRpsEnvio.IdentificacaoRps = new wsFisslexV100ConsultarNfsePorRps.tcIdentificacaoRps();
                    // numRps must be an integer string. A non-numeric value throws FormatException
                    // outside the inner try and is answered by the generic catch with -1033.
                    consultarNfseRpsEnvio.IdentificacaoRps.Numero = int.Parse(numRps);
                    consultarNfseRpsEnvio.IdentificacaoRps.Serie = serieRps;

                    // A failed type conversion is handled locally and returns plain text instead
                    // of an XML reply, without touching retNfseEasy. A null tipoRps converts to 0
                    // without error, while "A" or "300" fails.
                    try
                    {
                      consultarNfseRpsEnvio.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");

                    // Serialized only for the debug log, as in the other queries.
                    var xmlEnvio = SharedUtils.XmlUtils.Serialize(consultarNfseRpsEnvio);

                    ProjetoBase.Log.Debug(String.Format("Documento XML do pedido de Consulta NFS-e por RPS sem Assinatura:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlEnvio)));

                    // Note the proxy class name WS_ConsultaNfsePorRps, which differs from the
                    // operation name in metodo.
                    var ws = WsHelper.GetWebService<wsFisslexV100ConsultarNfsePorRps.WS_ConsultaNfsePorRps>(codIbgeMunicipio, metodo);
                    ws.ClientCertificates.Add(cert);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (FisslexV100) ws.ConsultarNfsePorRps().");

                    wsFisslexV100ConsultarNfsePorRps.tcMensagemRetorno[] listaMensagemRetortno;

                    // The proxy returns the reply body as a string and, separately, an array of
                    // return messages through the out parameter.
                    var retorno = ws.Execute(consultarNfseRpsEnvio, out listaMensagemRetortno);

                    // The messages are rendered as text for the debug log only. The returned XML
                    // is built from the raw array further down.
                    var listaMensagemRetornoTxt = ProtocoloFisslexV100.ProcessarMensagemRetorno(listaMensagemRetortno);

                    ProjetoBase.Log.Debug(String.Format("Retorno Mensagem Retorno do ws.ConsultarNfsePorRps (): {0}{1}", Environment.NewLine, listaMensagemRetornoTxt));
                    ProjetoBase.Log.Debug(String.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, retorno));

                    // Builds a new document whose root is ConsultarNfseRpsResposta, so a
                    // successful call returns that root whatever root the service used.
                    var xmlReturn = new XmlDocument();
                    var element = xmlReturn.CreateElement(string.Empty, "ConsultarNfseRpsResposta", string.Empty);
                    xmlReturn.AppendChild(element);

                    var root = xmlReturn.DocumentElement;
                    // The declaration is inserted before the root, as a document's first node must
                    // be the declaration. OuterXml then includes it.
                    var xmldecl = xmlReturn.CreateXmlDeclaration("1.0", "UTF-8", null);
                    xmlReturn.InsertBefore(xmldecl, root);


                    var xmlDocRetorno = new XmlDocument();
                    // LoadXml throws XmlException on a reply that is not well-formed, and the
                    // generic catch turns it into -1033.
                    xmlDocRetorno.LoadXml(retorno);
                    XmlElement elemRoot = xmlDocRetorno.DocumentElement;

                    // When the service root has children, the whole root is copied, deep, under
                    // the new root. ImportNode is required because a node belonging to another
                    // XmlDocument cannot be appended directly. HasChildNodes also counts text, so
                    // a root holding only text takes this branch.
                    if (elemRoot.HasChildNodes)
                    {
                        XmlNode xmlNodo = element.OwnerDocument.ImportNode(elemRoot, true);
                        element.AppendChild(xmlNodo);

                    }
                    else
                    {
                        // With an empty service root, the out messages are written instead as
                        // ListaMensagemRetorno, one MensagemRetorno per entry with Codigo,
                        // Mensagem and Correcao children. Setting InnerText escapes any markup
                        // characters in the message text.
                        var elementListaMsgRetorno = xmlReturn.CreateElement(string.Empty, "ListaMensagemRetorno", string.Empty);

                        foreach (var mensagemRetorno in listaMensagemRetortno)
                        {
                            var tagMensagemRetorno = xmlReturn.CreateElement(string.Empty, "MensagemRetorno", string.Empty);

                            var tagMensagemRetCodigo = xmlReturn.CreateElement(string.Empty, "Codigo", string.Empty);
                            tagMensagemRetCodigo.InnerText = mensagemRetorno.Codigo;
                            tagMensagemRetorno.AppendChild(tagMensagemRetCodigo);

                            var tagMensagemRetMensagem = xmlReturn.CreateElement(string.Empty, "Mensagem", string.Empty);
                            tagMensagemRetMensagem.InnerText = mensagemRetorno.Mensagem;
                            tagMensagemRetorno.AppendChild(tagMensagemRetMensagem);

                            var tagMensagemRetCorrecao = xmlReturn.CreateElement(string.Empty, "Correcao", string.Empty);
                            tagMensagemRetCorrecao.InnerText = mensagemRetorno.Correcao;
                            tagMensagemRetorno.AppendChild(tagMensagemRetCorrecao);

                            elementListaMsgRetorno.AppendChild(tagMensagemRetorno);
                        }

                        element.AppendChild(elementListaMsgRetorno);
                    }


                    // OuterXml gives the whole wrapper, declaration included, as an unindented
                    // string.
                    retorno = xmlReturn.OuterXml;

                    return retorno;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (wsBethaConsultarNfsePorRpsV10) ws.ConsultarNfsePorRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", fullEx);

                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (wsBethaConsultarNfsePorRpsV10) ws.ConsultarNfsePorRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", fullEx);

                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (wsBethaConsultarNfsePorRpsV10) ws.ConsultarNfsePorRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", fullEx);

                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #region Consultar Lote de RPS  -   Consulta o lote e retorna a NFS-e

        /// <summary>
        /// Fetches a received lot by protocol and wraps the reply in a ConsultarLoteRpsResposta
        /// root, using the same rebuilding steps as ConsultarNfsePorRps. ConsultarLoteGenerico
        /// calls it only when the situation query reported a value above 2.
        /// </summary>
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método FisslexV100.ConsultarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    const string metodo = "ConsultarLoteRps";

                    CertificadoUtils.SituacaoCertificado situacaoCert;
                    X509Certificate2 cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCert);

                    switch (situacaoCert)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoCarregado:
                            break;
                        case CertificadoUtils.SituacaoCertificado.CertificadoCadeiaIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.ProblemaCarregarCertificado:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    // Only provider identity and protocol are sent; the request is not signed.
                    var consultarLoteRpsEnvio = new wsFisslexV100ConsultarLoteRps.ConsultarLoteRpsEnvio();

                    consultarLoteRpsEnvio.Prestador = new wsFisslexV100ConsultarLoteRps.tcIdentificacaoPrestador();

                    consultarLoteRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    // The protocol is copied as given. An empty value is still sent, and the
                    // service decides what to answer.
                    consultarLoteRpsEnvio.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para debug");

                    // Serialized only so the request can be logged.
                    var xmlEnvio = SharedUtils.XmlUtils.Serialize(consultarLoteRpsEnvio);

                    ProjetoBase.Log.Debug(String.Format("Documento XML do pedido de Consulta Lote sem Assinatura:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlEnvio)));

                    var ws = WsHelper.GetWebService<wsFisslexV100ConsultarLoteRps.WS_ConsultaLoteRps>(codIbgeMunicipio, metodo);
                    ws.ClientCertificates.Add(cert);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (FisslexV100) ws.ConsultarLoteRps().");

                    wsFisslexV100ConsultarLoteRps.tcMensagemRetorno[] listaMensagemRetortno;

                    // Reply body and return messages come back separately, as in the per-RPS
                    // query.
                    var retorno = ws.Execute(consultarLoteRpsEnvio, out listaMensagemRetortno);

                    // Text form of the messages, used only in the log line below.
                    var listaMensagemRetornoTxt = ProtocoloFisslexV100.ProcessarMensagemRetorno(listaMensagemRetortno);

                    ProjetoBase.Log.Debug(String.Format("Retorno Mensagem Retorno do ws.ConsultarLoteRps(): {0}{1}", Environment.NewLine, listaMensagemRetornoTxt));
                    ProjetoBase.Log.Debug(String.Format("Retorno do ws.ConsultarLoteRps(): {0}{1}", Environment.NewLine, retorno));

                    // New document rooted at ConsultarLoteRpsResposta, with a UTF-8 declaration
                    // inserted before the root.
                    var xmlReturn = new XmlDocument();
                    var element = xmlReturn.CreateElement(string.Empty, "ConsultarLoteRpsResposta", string.Empty);
                    xmlReturn.AppendChild(element);

                    var root = xmlReturn.DocumentElement;
                    var xmldecl = xmlReturn.CreateXmlDeclaration("1.0", "UTF-8", null);
                    xmlReturn.InsertBefore(xmldecl, root);


                    var xmlDocRetorno = new XmlDocument();
                    // A reply that is not well-formed XML throws here and becomes -1034 in the
                    // generic catch.
                    xmlDocRetorno.LoadXml(retorno);
                    XmlElement elemRoot = xmlDocRetorno.DocumentElement;

                    // A non-empty service root is deep-imported under the wrapper; an empty one
                    // falls back to the message list.
                    if (elemRoot.HasChildNodes)
                    {
                        XmlNode xmlNodo = element.OwnerDocument.ImportNode(elemRoot, true);
                        element.AppendChild(xmlNodo);

                    }
                    else
                    {
                        // Each return message becomes a MensagemRetorno with Codigo, Mensagem and
                        // Correcao, in array order.
                        var elementListaMsgRetorno = xmlReturn.CreateElement(string.Empty, "ListaMensagemRetorno", string.Empty);

                        foreach (var mensagemRetorno in listaMensagemRetortno)
                        {
                            var tagMensagemRetorno = xmlReturn.CreateElement(string.Empty, "MensagemRetorno", string.Empty);

                            var tagMensagemRetCodigo = xmlReturn.CreateElement(string.Empty, "Codigo", string.Empty);
                            tagMensagemRetCodigo.InnerText = mensagemRetorno.Codigo;
                            tagMensagemRetorno.AppendChild(tagMensagemRetCodigo);

                            var tagMensagemRetMensagem = xmlReturn.CreateElement(string.Empty, "Mensagem", string.Empty);
                            tagMensagemRetMensagem.InnerText = mensagemRetorno.Mensagem;
                            tagMensagemRetorno.AppendChild(tagMensagemRetMensagem);

                            var tagMensagemRetCorrecao = xmlReturn.CreateElement(string.Empty, "Correcao", string.Empty);
                            tagMensagemRetCorrecao.InnerText = mensagemRetorno.Correcao;
                            tagMensagemRetorno.AppendChild(tagMensagemRetCorrecao);

                            elementListaMsgRetorno.AppendChild(tagMensagemRetorno);
                        }

                        element.AppendChild(elementListaMsgRetorno);
                    }

                    // The serialized wrapper replaces the raw reply as the return value.
                    retorno = xmlReturn.OuterXml;

                  
                    return retorno;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em FisslexV100 ws.ConsultarLoteRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", fullEx);

                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em FisslexV100 ws.ConsultarLoteRps().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", fullEx);

                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em FisslexV100 ws.ConsultarLoteRps().", ex);

                    // Generic failures in this query use -1034 and are stored in the thread-static
                    // field.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", fullEx);

                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #region ConsultarNfse

        /// <summary>
        /// Generic entry point that passes every argument unchanged to ConsultarNfse.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal,
            string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método FisslexV100.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                
                // No translation happens here: empty filter arguments reach ConsultarNfse as they
                // are and are handled there.
                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal,
                    cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Searches issued NFS-e for a provider, with optional filters for number, emission period,
        /// service taker and intermediary. Only the filters that are given are set on the request,
        /// and the reply is wrapped in a ConsultarNfseResposta root like the other queries.
        /// </summary>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfSe, string dataInicial, string dataFinal,
            string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método FisslexV100.ConsultarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    const string metodo = "ConsultarNfse";

                    CertificadoUtils.SituacaoCertificado situacaoCert;
                    // The certificate is attached for client authentication; this query is not
                    // signed either.
                    X509Certificate2 cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCert);

                    switch (situacaoCert)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoCarregado:
                            break;
                        case CertificadoUtils.SituacaoCertificado.CertificadoCadeiaIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.ProblemaCarregarCertificado:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    // Provider CNPJ and registration are always set; the rest of the request
                    // depends on which filters were supplied.
                    var consultarNfseEnvio = new wsFisslexV100ConsultarNfse.ConsultarNfseEnvio();

                    consultarNfseEnvio.Prestador = new wsFisslexV100ConsultarNfse.tcIdentificacaoPrestador();

                    consultarNfseEnvio.Prestador.Cnpj = cnpjEmissor;
                    consultarNfseEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    // The number filter is applied only when non-empty. int.Parse rejects a number
                    // with formatting, and the generic catch answers with -1035.
                    if (!String.IsNullOrEmpty(numNfSe))
                        consultarNfseEnvio.NumeroNfse = int.Parse(numNfSe);

                    // The emission period is sent only when both dates are given, so a single date
                    // is ignored.
                    if (!String.IsNullOrEmpty(dataInicial) && !String.IsNullOrEmpty(dataFinal))
                    {
                        consultarNfseEnvio.PeriodoEmissao = new wsFisslexV100ConsultarNfse.ABRASFConsultarNfseEnvioPeriodoEmissao();
                        // Both dates go through ConvertUtils.StringToDate, and the two conversions
                        // are independent.
                        consultarNfseEnvio.PeriodoEmissao.DataInicial = SharedUtils.ConvertUtils.StringToDate(dataInicial);
                        consultarNfseEnvio.PeriodoEmissao.DataFinal = SharedUtils.ConvertUtils.StringToDate(dataFinal);
                    }

                    if (!String.IsNullOrEmpty(cnpjTomador))
                    {
                        consultarNfseEnvio.Tomador = new wsFisslexV100ConsultarNfse.tcIdentificacaoTomador();
                        consultarNfseEnvio.Tomador.CpfCnpj = new wsFisslexV100ConsultarNfse.tcCpfCnpj();
                        // The characters '.', '-' and '/' are removed before deciding. More than
                        // 12 characters after removal is sent as Cnpj, otherwise Cpf: a 14-digit
                        // CNPJ becomes Cnpj and an 11-digit CPF becomes Cpf. The threshold is 12
                        // here, whereas the lot mappers use 11.
                        if (FormatarUtils.RemoveFormat(cnpjTomador, ".-/").Length > 12)
                            consultarNfseEnvio.Tomador.CpfCnpj.Cnpj = FormatarUtils.RemoveFormat(cnpjTomador, ".-/");
                        else consultarNfseEnvio.Tomador.CpfCnpj.Cpf = FormatarUtils.RemoveFormat(cnpjTomador, ".-/");

                        // The taker's registration is sent only together with a CPF/CNPJ, so
                        // inscricaoTomador on its own is dropped.
                        consultarNfseEnvio.Tomador.InscricaoMunicipal = inscricaoTomador;

                    }

                    // The intermediary filter follows the same pattern: its CPF/CNPJ decides
                    // whether the block exists and which element receives the stripped value.
                    if (!String.IsNullOrEmpty(cnpjIntermediario))
                    {
                        consultarNfseEnvio.IntermediarioServico = new wsFisslexV100ConsultarNfse.tcIdentificacaoIntermediarioServico();
                        consultarNfseEnvio.IntermediarioServico.CpfCnpj = new wsFisslexV100ConsultarNfse.tcCpfCnpj();
                        if (FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/").Length > 12)
                            consultarNfseEnvio.IntermediarioServico.CpfCnpj.Cnpj = FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/");
                        else consultarNfseEnvio.IntermediarioServico.CpfCnpj.Cpf = FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/");

                        // Registration and name are set only inside this block, so they are
                        // ignored without an intermediary CPF/CNPJ.
                        consultarNfseEnvio.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                        consultarNfseEnvio.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
                    }
                    ProjetoBase.Log.Debug("Serializando o objeto para debug");

                    var xmlEnvio = SharedUtils.XmlUtils.Serialize(consultarNfseEnvio);

                    ProjetoBase.Log.Debug(String.Format("Documento XML do pedido de Consulta NFS-e sem Assinatura:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlEnvio)));

                    // The proxy class is WS_ConsultaNfse, paired with the ConsultarNfse endpoint
                    // from WsHelper.
                    var ws = WsHelper.GetWebService<wsFisslexV100ConsultarNfse.WS_ConsultaNfse>(codIbgeMunicipio, metodo);
                    ws.ClientCertificates.Add(cert);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (FisslexV100) ws.ConsultarNfse().");

                    wsFisslexV100ConsultarNfse.tcMensagemRetorno[] listaMensagemRetortno;

                    // The reply body string and the return-message array come back separately.
                    var retorno = ws.Execute(consultarNfseEnvio, out listaMensagemRetortno);

                    var listaMensagemRetornoTxt = ProtocoloFisslexV100.ProcessarMensagemRetorno(listaMensagemRetortno);

                    ProjetoBase.Log.Debug(String.Format("Retorno Mensagem Retorno do ws.ConsultarNfse(): {0}{1}", Environment.NewLine, listaMensagemRetornoTxt));
                    ProjetoBase.Log.Debug(String.Format("Retorno do ws.ConsultarNfse(): {0}{1}", Environment.NewLine, retorno));

                    // Wrapper root ConsultarNfseResposta with a UTF-8 declaration, built the same
                    // way as in the other two queries.
                    var xmlReturn = new XmlDocument();
                    var element = xmlReturn.CreateElement(string.Empty, "ConsultarNfseResposta", string.Empty);
                    xmlReturn.AppendChild(element);

                    var root = xmlReturn.DocumentElement;
                    var xmldecl = xmlReturn.CreateXmlDeclaration("1.0", "UTF-8", null);
                    xmlReturn.InsertBefore(xmldecl, root);

                    var xmlDocRetorno = new XmlDocument();
                    // A reply that is not well-formed throws here and is reported as -1035.
                    xmlDocRetorno.LoadXml(retorno);
                    XmlElement elemRoot = xmlDocRetorno.DocumentElement;

                    // A non-empty service root is deep-imported; otherwise the return messages are
                    // written as ListaMensagemRetorno.
                    if (elemRoot.HasChildNodes)
                    {
                        XmlNode xmlNodo = element.OwnerDocument.ImportNode(elemRoot, true);
                        element.AppendChild(xmlNodo);
              
                    }
                    else
                    {
                        // Each message keeps its Codigo, Mensagem and Correcao as separate child
                        // elements.
                        var elementListaMsgRetorno = xmlReturn.CreateElement(string.Empty, "ListaMensagemRetorno", string.Empty);

                        foreach (var mensagemRetorno in listaMensagemRetortno)
                        {
                            var tagMensagemRetorno = xmlReturn.CreateElement(string.Empty, "MensagemRetorno", string.Empty);

                            var tagMensagemRetCodigo = xmlReturn.CreateElement(string.Empty, "Codigo", string.Empty);
                            tagMensagemRetCodigo.InnerText = mensagemRetorno.Codigo;
                            tagMensagemRetorno.AppendChild(tagMensagemRetCodigo);

                            var tagMensagemRetMensagem = xmlReturn.CreateElement(string.Empty, "Mensagem", string.Empty);
                            tagMensagemRetMensagem.InnerText = mensagemRetorno.Mensagem;
                            tagMensagemRetorno.AppendChild(tagMensagemRetMensagem);

                            var tagMensagemRetCorrecao = xmlReturn.CreateElement(string.Empty, "Correcao", string.Empty);
                            tagMensagemRetCorrecao.InnerText = mensagemRetorno.Correcao;
                            tagMensagemRetorno.AppendChild(tagMensagemRetCorrecao);

                            elementListaMsgRetorno.AppendChild(tagMensagemRetorno);
                        }

                        element.AppendChild(elementListaMsgRetorno);
                    }

                    // The wrapper, declaration included, becomes the returned string.
                    retorno = xmlReturn.OuterXml;                    

                    return retorno;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (wsBethaConsultarNfseV10) ws.ConsultarNfse().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", fullEx);

                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (wsBethaConsultarNfseV10) ws.ConsultarNfse().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", fullEx);

                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (wsBethaConsultarNfseV10) ws.ConsultarNfse().", ex);

                    // Any other failure in this query uses -1035.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", fullEx);

                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        #endregion

        #region Cancelar NFS-e

        /// <summary>
        /// Cancels one NFS-e. Unlike the queries, the request is serialized and signed before
        /// sending, and the service reply is returned unchanged.
        /// </summary>
        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método FisslexV100.CancelarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    const string metodo = "CancelarNfse";

                    CertificadoUtils.SituacaoCertificado situacaoCert;
                    // The certificate is used twice here: it signs the cancellation request and
                    // authenticates the client on the connection.
                    X509Certificate2 cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCert);

                    switch (situacaoCert)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoCarregado:
                            break;
                        case CertificadoUtils.SituacaoCertificado.CertificadoCadeiaIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.ProblemaCarregarCertificado:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                 
                    // Builds the nested request Pedido, InfPedidoCancelamento, IdentificacaoNfse
                    // from the arguments.
                    var objeto = new wsFisslexV100CancelarNfse.CancelarNfseEnvio();

                    objeto.Pedido = new wsFisslexV100CancelarNfse.tcPedidoCancelamento();
                    objeto.Pedido.InfPedidoCancelamento = new wsFisslexV100CancelarNfse.tcInfPedidoCancelamento();
                    objeto.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new wsFisslexV100CancelarNfse.tcIdentificacaoNfse();
                    objeto.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = cnpj;
                    objeto.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    objeto.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The municipality code is also parsed into the request as an int. A
                    // non-numeric code throws FormatException and returns -1036.
                    objeto.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = int.Parse(codIbgeMunicipio);
                    objeto.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;

                    // The element id is "Canc" + CNPJ + NFS-e number, with the CNPJ copied as
                    // given; for example, NFS-e 123 gives "Canc", then the CNPJ, then 123.
                    objeto.Pedido.InfPedidoCancelamento.id = "Canc" + cnpj + numNFSe;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");

                    // This serialized text is what gets signed, not only logged.
                    var xmlEnvio = SharedUtils.XmlUtils.Serialize(objeto);

                    ProjetoBase.Log.Debug("Convertendo string para array de bytes");

                    // UTF-8 bytes in a stream, the form the signing helper takes.
                    var ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(xmlEnvio));

                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");

                    // Signs the Pedido element found under CancelarNfseEnvio. The signed string,
                    // not the typed object, is what the proxy receives.
                    ms = AssinaDocs.AssinaLote(ms, "CancelarNfseEnvio/Pedido", cert);
                    
                    var nfseCancelada = XmlUtils.MsToString(ms);

                    ProjetoBase.Log.Debug(String.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(nfseCancelada)));

                    var ws = WsHelper.GetWebService<wsFisslexV100CancelarNfse.WS_CancelarNfse>(codIbgeMunicipio, metodo);
                    ws.ClientCertificates.Add(cert);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (FisslexV100) ws.CancelarNfse().");

                    // The raw reply is returned without wrapping, like the lot submission.
                    var retorno = ws.Execute(nfseCancelada);

                    ProjetoBase.Log.Debug(String.Format("Retorno do ws.CancelarNfse(): {0}{1}", Environment.NewLine, retorno));

                    return retorno;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (FisslexV100) ws.CancelarNfse().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", fullEx);

                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (FisslexV100) ws.CancelarNfse().", ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", fullEx);

                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var fullEx = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em (FisslexV100) ws.CancelarNfse().", ex);

                    // Generic failures during cancellation use -1036 and are stored in the
                    // thread-static field.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", fullEx);

                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restores validation on every exit from the try block, including the early
                    // certificate returns.
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        #endregion

      
    }
}
