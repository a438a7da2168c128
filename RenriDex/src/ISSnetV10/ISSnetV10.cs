/*
 * Issues, queries and cancels service invoices against one municipal web service, chosen by the
 * municipality's IBGE code. A lot submitted as text goes to RecepcionarLoteRpsTxt, which parses it
 * as a generic lot (text starting with GN) or as an ABRASF lot. It then maps the lot into the
 * EnviarLoteRpsEnvio object tree through InicializarGenerico or InicializarAbrasf, serializes it
 * to XML and hands it to InternalRecepcionarLoteRps, which signs every RPS, then the lot, and
 * posts it. Queries and cancellation each load the client certificate, build and serialize a
 * request object, and call the matching Servicos operation; cancellation also rewrites prefixes
 * and signs. Failures become numbered RetNfseEasy messages, kept in a per-thread static field,
 * while the Expect100 setting is one static shared by all instances.
 */
#region .NET v4 || namespaces
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.nsISSnetV10;
using RenriDex.wsISSnetV10;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Schema;
using log4net;
using SharedUtils;
using RenriDex.FrameWork; 
#endregion
namespace RenriDex.ISSnetV10
{
    /// <summary>
    /// Implementacao subclass whose overrides are the entry points, with the Generico methods
    /// forwarding to the specific ones. Behaviour depends on the two static fields rather than on
    /// instance state, so instances built for different municipalities share SetExpect100Continue.
    /// </summary>
    class ISSnetV10 : Implementacao
    {
        /// <summary>
        /// Per-thread holder of the last error built by a failing method: each catch block assigns
        /// it before serializing it, and the text parsers in RecepcionarLoteRpsTxt fill it through
        /// an out argument. Because the field is ThreadStatic, the null initializer runs only on
        /// the thread that initializes the type, but every other thread also starts at null, the
        /// default, so the result is the same.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;

        /// <summary>
        /// Passed to EasySslValidator.OverrideValidation before each web call. It is a plain static
        /// rather than a per-thread one, so every construction of this class rewrites it for all
        /// instances, and the value read for the most recently constructed municipality wins.
        /// </summary>
        internal static bool SetExpect100Continue = false;
        
        #region ENVIO ASSINCRONO
        /// <summary>
        /// Apart from reading configuration, this switches the calling thread's culture to en-US.
        /// The later DateTime.Parse and Decimal.Parse calls in the Inicializar methods use the
        /// current culture, so on that thread a text such as 10.50 parses as ten and a half.
        /// Threads that never construct an instance keep their own culture.
        /// </summary>
        public ISSnetV10(string codIbgeMunicipio)
        {
            // log4net's Push returns a disposable, so the using block adds ISSnetV10 to the nested
            // diagnostic context only while the constructor runs and pops it on exit. Every method
            // below follows the same pattern with its own name, so log lines show the call chain.
            using (ThreadContext.Stacks["NDC"].Push("ISSnetV10"))
            {
                // Muda a cultura para a cultura invariante.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                ProjetoBase.Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                // TryParse writes straight into the static field. It accepts true or false in any
                // letter case, with surrounding white space, and fails for anything else,
                // including null when the attribute is absent.
                bool bResult = Boolean.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.expect100), out SetExpect100Continue);
                // On a parse failure the field is left false and an error is logged, so an
                // unreadable setting never stops construction.
                if (!bResult)
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }
        #endregion
        #region OVERRIDES

        #region ENVIO ESPECIFICO
        /// <summary>
        /// Entry point for sending a lot in text form: it goes straight to RecepcionarLoteRpsTxt,
        /// so conteudoLoteTxt must be in the text layout (GN-prefixed generic or ABRASF), not XML.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método ISSnetV10.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha); ;
            }
        }
        #endregion

        #region CONSULTA ESPECIFICA
        /// <summary>
        /// Queries a lot in two steps: first the situation query, then the full lot query only when
        /// the situation number is above 2. For 1 or 2, and for -1 when no Situacao line is found,
        /// the caller gets the situation XML itself. For 3 or more, the caller gets only the reply
        /// of ConsultarLoteRps, which means two requests went to the service.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método ISSnetV10.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                // A failure inside ConsultarSituacaoLoteRps comes back as RetNfseEasy XML, not as
                // an exception, and is then parsed like any normal reply.
                var xmlSituacao = ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
                // Exceptions thrown by ProcessarConsultaSituacao, for a missing or non-numeric
                // third field, are not caught here and reach the caller.
                var situacao = ProcessarConsultaSituacao(xmlSituacao);

                // Example: a situation of 4 is greater than 2, so the lot is queried again with
                // the same protocol and certificate, and the situation XML is discarded.
                return situacao <= 2 ? xmlSituacao : ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Reads the lot situation number from a situation-query reply. It converts the reply to
        /// the pipe-separated text form with ConverterXml2Txt and reads the third field of the
        /// first line that begins with Situacao, returning -1 when no such line exists.
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            using (ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                // An empty municipality code is passed because ConverterXml2Txt uses the code only
                // in its log and error text. If the conversion throws, ConverterXml2Txt returns an
                // error text instead, and the result is -1 unless that text has a line starting
                // with Situacao.
                var txt = ConverterXml2Txt("", consulta);
                // Splitting on both characters of Environment.NewLine (CR and LF on Windows)
                // leaves an empty entry between them, which RemoveEmptyEntries drops, so each
                // element is one non-blank line.
                var split = txt.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // StartsWith here is case-sensitive, and only the first matching line counts if
                // several exist.
                var sitLote = split.FirstOrDefault(x => x.StartsWith("Situacao"));
                if (sitLote == null)
                {
                    ProjetoBase.Log.Debug(string.Format("Erro no ConsultarSituacaoLoteRps {0}", consulta));
                    return -1;
                }
                var campos = sitLote.Split("|".ToCharArray());
                // Example: the line Situacao|x|3| splits into Situacao, x, 3 and an empty field,
                // so 3 is returned. A line with fewer than three fields throws
                // IndexOutOfRangeException, and a non-numeric third field throws FormatException.
                return Int32.Parse(campos[2]);
            }
        }
        #endregion

        #region CANCELAMENTO ESPECIFICO
        /// <summary>
        /// Forwards all arguments unchanged to CancelarNfse, including codCancelamento as given.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método ISSnetV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }
        #endregion
        /// <summary>
        /// Connectivity check that never calls the web service: it only logs and returns the
        /// municipality code and text inside a formatted message.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método ISSnetV10.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                return string.Format("Método chamado ISSnetV10.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }
        #endregion
        #region INTERNALS

        /// <summary>
        /// Converts a service reply from XML into this program's text form through
        /// ProtocoloISSnetV10.GetProtocolo. On failure it builds the error with MsgErrToStringTxt,
        /// not with the SerializeToXml that the web methods use.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método ISSnetV10.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try
                {
                    return ProtocoloISSnetV10.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    // Any exception from the conversion is reported under code -1031, and the
                    // whole input XML is written to the error log with it.
                    ProjetoBase.Log.Error(string.Format("[ISSnetV10] Erro em ws.InternalRecepcionarLoteRps()." +
                                           "{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. " +
                                           "{0}Codigo Municipio: [{1}], {0}XML Recebido: {2}",
                                           Environment.NewLine, codIbgeMunicipio, xml), ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|",ex.Message);
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        // Envio Assincrono
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método ISSnetV10.RecepcionarLoteRps(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // XML input skips the text parsing and mapping of RecepcionarLoteRpsTxt and goes
                // straight to the signing step, which looks for ListaRps and Rps elements in
                // conteudoLoteXml.
                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        // Envio Assincrono TXT
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método ISSnetV10.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                ProjetoBase.Log.Debug("Entrando no método Webiss.Echo. Município: " + codIbgeMunicipio);

                ProjetoBase.Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");

                // Holds the last step reached, and the catch block puts it into the error message.
                // The Inicializar methods update it through their out parameter, which writes to
                // this variable at once, so a failure halfway through the mapping still reports
                // the field being read, for example Valor PIS.
                String posicaoCodigo = String.Empty;

                try
                {

                    LoteRpsAbrasf loteRps = new LoteRpsAbrasf();
                    RenriDex.Entidades.Generico.Lote loteGenerico = new Entidades.Generico.Lote();
                    // Text that begins with GN is read with the generic layout and any other text
                    // with the ABRASF layout. A null input throws here, before posicaoCodigo is
                    // set, so the -1037 message then names no step.
                    bool isGenerico = conteudoLoteTxt.StartsWith("GN");

                    posicaoCodigo = "Iniciando validação de dados.";
                    if (isGenerico)
                    {
                        // On a parse failure the parser supplies the error through retNfseEasy,
                        // which is returned as XML before any certificate is loaded or the service
                        // is called.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteGenerico, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRps, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }

                    // Serializando objeto para XML
                    
                    EnviarLoteRpsEnvio request = isGenerico
                                                     ? InicializarGenerico(out posicaoCodigo, loteGenerico)
                                                     : InicializarAbrasf(out posicaoCodigo, loteRps);
                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    // The request object is serialized into a stream so it can be read back as the
                    // XML text that InternalRecepcionarLoteRps expects.
                    var byteString = SharedUtils.XmlUtils.SerializeToXmlStream(request);

                    byteString.Flush();
                    // The position is reset to 0 after Flush because writing leaves it at the end,
                    // and reading from there would give an empty string.
                    byteString.Position = 0;

                    StreamReader sr = new StreamReader(byteString);
                    var conteudoXmlRps = sr.ReadToEnd();
                    sr.Close();
                    byteString.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";
                    // From here on, errors are handled inside InternalRecepcionarLoteRps, which
                    // returns them as RetNfseEasy XML instead of throwing, so this catch sees only
                    // failures from parsing, mapping and serialization.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoXmlRps, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // Example: if DateTime.Parse fails on the first RPS, posicaoCodigo is
                    // DataEmissao, so the message ends with ": DataEmissao. Erro: " followed by
                    // the exception text, under code -1037.
                    string msg = "(ISSnetV10) Erro em RecepcionarLoteRpsTxt: " + posicaoCodigo + ". Erro: " + ex.Message;
                    ProjetoBase.Log.Error(msg, ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        // Comando de consultar a situação de um lote de RPS
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            // Asks the service for the situation of a lot given its protocol. Like the other
            // queries, it checks the certificate, builds and serializes an unsigned request and
            // returns the raw reply, or a RetNfseEasy XML on failure.
            using (ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método ISSnetV10.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    // Paired with RestoreValidation in the finally block, which runs on every
                    // exit, including the early certificate returns and each caught exception, so
                    // the override never outlasts this call.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The third argument is true whenever the X509KeyStorageFlags app setting
                    // holds any non-blank text; the setting's value itself is not passed. As the
                    // -1060 text shows, certFileNameOrThumbPrint may point to a PFX file, a store
                    // thumbprint or a Base64 form, with senha as its password.
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    // Three certificate states end the call before anything is sent, each with its
                    // own code: -1058 for an incomplete chain, -1059 for expired or unavailable,
                    // -1060 for missing or null. Any other state goes on to build the request.
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.SemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.VencidoOuIndisponivel:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.NaoEncontradoOuNulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        default:
                            break;
                    }

                    ConsultarSituacaoLoteRpsEnvio pedido = new ConsultarSituacaoLoteRpsEnvio();
                    pedido.Prestador = new tcIdentificacaoPrestador();
                    pedido.Prestador.CpfCnpj = new tcCpfCnpj();
                    pedido.Prestador.CpfCnpj.Item = cnpj;
                    // RemoveFormat is given the characters dot, dash and slash, and the Cnpj
                    // element is chosen when the remaining length exceeds 11, else Cpf. A 14-digit
                    // CNPJ with its punctuation gone exceeds 11, while an 11-digit CPF does not.
                    // Item still receives cnpj exactly as passed, punctuation included.
                    if (cnpj.RemoveFormat(".-/").Length > 11)
                        pedido.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        pedido.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                    pedido.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    pedido.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // Queries are sent unsigned: the serialized XML goes directly to the service
                    // as a string argument.
                    string cabecalho = XmlUtils.Serialize(pedido);

                    // The client is obtained for this municipality code, and the certificate is
                    // added to its ClientCertificates so the HTTPS request can present it.
                    Servicos ws = WsHelper.GetWebService<Servicos>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (ISSnetV10) ws.ConsultarSituacaoLoteRps().");
                    // The reply is returned as received; reading it, as ProcessarConsultaSituacao
                    // does, is left to callers.
                    string retorno = ws.ConsultaSituacaoLoteRPS(cabecalho);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarSituacaoLoteRps(): {0}{1}", Environment.NewLine, retorno));
                    return retorno;
                }
                catch (CryptographicException cex)
                {
                    // CryptographicException and WebException get the shared codes -1028 and -1026
                    // in every web method here, while any other exception gets the method's own
                    // code, -1032 for this query. The specific catches must stay above catch
                    // (Exception) to be reached.
                    string msgInterna = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(cex);
                    ProjetoBase.Log.Error("Erro em (wsISSnetV10) ws.ConsultarSituacaoLoteRps().", cex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgInterna);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException wex)
                {
                    string __mensagem = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(wex);
                    ProjetoBase.Log.Error("Erro em (wsISSnetV10) ws.ConsultarSituacaoLoteRps().", wex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", __mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string __mensagem = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsISSnetV10) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", __mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        // Comando de consulta de NFS-e por RPS
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            // Looks up the NFS-e produced from one RPS, identified by number, series and type
            // together with the provider. It uses the same certificate gate, CPF/CNPJ rule and
            // validation override as ConsultarSituacaoLoteRps.
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método ISSnetV10.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.SemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.VencidoOuIndisponivel:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.NaoEncontradoOuNulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        default:
                            break;
                    }

                    // The request carries the provider and the RPS identification; the number and
                    // series are copied as text without checks.
                    ConsultarNfseRpsEnvio pedido = new ConsultarNfseRpsEnvio();
                    pedido.Prestador = new tcIdentificacaoPrestador();
                    pedido.Prestador.CpfCnpj = new tcCpfCnpj();
                    pedido.Prestador.CpfCnpj.Item = cnpj;
                    if (cnpj.RemoveFormat(".-/").Length > 11)
                        pedido.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        pedido.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                    pedido.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    pedido.IdentificacaoRps = new tcIdentificacaoRps();
                    pedido.IdentificacaoRps.Numero = numRps;
                    pedido.IdentificacaoRps.Serie = serieRps;
                    try
                    {
                        // Convert.ToSByte accepts integers from -128 to 127, and a null string
                        // converts to 0 without error. A non-numeric or out-of-range tipoRps ends
                        // the call with a plain text message rather than RetNfseEasy XML, though
                        // the finally block still restores validation.
                        pedido.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    string cabecalho = XmlUtils.Serialize(pedido);

                    Servicos ws = WsHelper.GetWebService<Servicos>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (ISSnetV10) ws.ConsultarNfsePorRps().");
                    string retorno = ws.ConsultarNFSePorRPS(cabecalho);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, retorno));
                    return retorno;
                }
                catch (CryptographicException cex)
                {
                    ProjetoBase.Log.Error("Erro em (ISSnetV10) ws.ConsultarNfsePorRps().", cex);
                    string msgInterna = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(cex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgInterna);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException wex)
                {
                    ProjetoBase.Log.Error("Erro em (ISSnetV10) ws.ConsultarNfsePorRps().", wex);
                    string __mensagem = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(wex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", __mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (ISSnetV10) ws.ConsultarNfsePorRps().", ex);
                    string __mensagem = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    // -1033 is this method's code for any failure other than cryptographic or
                    // network errors.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", __mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        // Comando de consulta de lote de RPS
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                // Same shape as ConsultarSituacaoLoteRps but calls the service's ConsultarLoteRps
                // operation with the protocol; ConsultarLoteGenerico reaches it only after the
                // situation step returns a value above 2.
                ProjetoBase.Log.Debug(string.Format("Entrando no método ISSnetV10.ConsultarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.SemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.VencidoOuIndisponivel:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.NaoEncontradoOuNulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        default:
                            break;
                    }

                    ConsultarLoteRpsEnvio pedido = new ConsultarLoteRpsEnvio();
                    pedido.Prestador = new tcIdentificacaoPrestador();
                    pedido.Prestador.CpfCnpj = new tcCpfCnpj();
                    pedido.Prestador.CpfCnpj.Item = cnpj;
                    if (cnpj.RemoveFormat(".-/").Length > 11)
                        pedido.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        pedido.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                    pedido.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    pedido.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    string cabecalho = XmlUtils.Serialize(pedido);

                    Servicos ws = WsHelper.GetWebService<Servicos>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (ISSnetV10) ws.ConsultarLoteRps().");
                    string retorno = ws.ConsultarLoteRps(cabecalho);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, retorno));
                    return retorno;
                }
                catch (CryptographicException cex)
                {
                    ProjetoBase.Log.Error("Erro em (ISSnetV10) ws.ConsultarLoteRps().", cex);
                    string msgInterna = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(cex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgInterna);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException wex)
                {
                    ProjetoBase.Log.Error("Erro em (ISSnetV10) ws.ConsultarLoteRps().", wex);
                    string __mensagem = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(wex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", __mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (ISSnetV10) ws.ConsultarLoteRps().", ex);
                    string __mensagem = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    // -1034 is this method's code for failures other than cryptographic or network
                    // errors.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", __mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método ISSnetV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // Forwards every filter unchanged to ConsultarNfse, whose own rules decide which
                // filters are sent.
                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }
        }

        // Comando de consulta de NFS-e
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfSe, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            // Searches NFS-e by a combination of filters. The provider is always sent, and each
            // other filter is added only when its key input is present. The request goes unsigned,
            // and the raw reply or a RetNfseEasy XML is returned.
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método ISSnetV10.ConsultarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.SemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.VencidoOuIndisponivel:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.NaoEncontradoOuNulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        default:
                            break;
                    }

                    ConsultarNfseEnvio cabecalho = new ConsultarNfseEnvio();
                    cabecalho.Prestador = new tcIdentificacaoPrestador();
                    cabecalho.Prestador.CpfCnpj = new tcCpfCnpj();
                    cabecalho.Prestador.CpfCnpj.Item = cnpjEmissor;
                    if (cnpjEmissor.RemoveFormat(".-/").Length > 11)
                        cabecalho.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        cabecalho.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                    cabecalho.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    // An empty number leaves NumeroNfse unset rather than sending an empty value.
                    if (!String.IsNullOrEmpty(numNfSe))
                        cabecalho.NumeroNfse = numNfSe;
                    // The period is added only when both dates are given, so a single date is
                    // ignored. Both are converted by ConvertUtils.StringToDate, and a conversion
                    // failure would fall to the general catch with code -1035.
                    if ((!String.IsNullOrEmpty(dataInicial) && (!String.IsNullOrEmpty(dataFinal))))
                    {
                        cabecalho.PeriodoEmissao = new ConsultarNfseEnvioPeriodoEmissao();
                        cabecalho.PeriodoEmissao.DataInicial = ConvertUtils.StringToDate(dataInicial);
                        cabecalho.PeriodoEmissao.DataFinal = ConvertUtils.StringToDate(dataFinal);
                    }
                    // The tomador block depends only on cnpjTomador: without it, inscricaoTomador
                    // is not sent.
                    if (!String.IsNullOrEmpty(cnpjTomador))
                    {
                        cabecalho.Tomador = new tcIdentificacaoTomador();
                        cabecalho.Tomador.CpfCnpj = new tcCpfCnpj();
                        cabecalho.Tomador.CpfCnpj.Item = cnpjTomador;
                        // For tomador and intermediary the split is at 12: a stripped length above
                        // 12 gives Cnpj, and 12 or fewer gives Cpf. So 14 characters still give
                        // Cnpj and 11 give Cpf.
                        if (cnpjTomador.RemoveFormat(".-/").Length > 12)
                            cabecalho.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            cabecalho.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                        cabecalho.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }
                    // Same rule for the intermediary: without cnpjIntermediario, its inscription
                    // and company name are not sent.
                    if (!String.IsNullOrEmpty(cnpjIntermediario))
                    {
                        cabecalho.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                        cabecalho.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        cabecalho.IntermediarioServico.CpfCnpj.Item = cnpjIntermediario;
                        if (cnpjIntermediario.RemoveFormat(".-/").Length > 12)
                            cabecalho.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            cabecalho.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                        cabecalho.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                        cabecalho.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    string cabecalhoStr = XmlUtils.Serialize(cabecalho);
                    // The request is logged in indented form before sending, so debug logs show
                    // the exact filters used.
                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Consulta NFS-e sem Assinatura:{0}{1}", Environment.NewLine, cabecalhoStr.GetFormatXml()));

                    Servicos ws = WsHelper.GetWebService<Servicos>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (ISSnetV10) ws.ConsultarNfse().");
                    string retorno = ws.ConsultarNfse(cabecalhoStr);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfse(): {0}{1}", Environment.NewLine, retorno));
                    return retorno;
                }
                catch (CryptographicException cex)
                {
                    ProjetoBase.Log.Error("Erro em (ISSnetV10) ws.ConsultarNfse().", cex);
                    string msgInterna = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(cex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgInterna);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException wex)
                {
                    ProjetoBase.Log.Error("Erro em (ISSnetV10) ws.ConsultarNfse().", wex);
                    string __mensagem = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(wex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", __mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (ISSnetV10) ws.ConsultarNfse().", ex);
                    string __mensagem = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", __mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        // Comando de cancelamento de NFS-e
        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método ISSnetV10.CancelarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.SemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.VencidoOuIndisponivel:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.NaoEncontradoOuNulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        default:
                            break;
                    }

                    // Builds the cancellation request from the NFS-e number, the issuer's CNPJ and
                    // inscription, the municipality code and the cancellation code. The CNPJ goes
                    // into a Cnpj field directly, with no Cpf alternative.
                    CancelarNfseEnvio cabecalho = new CancelarNfseEnvio();
                    cabecalho.Pedido = new tcPedidoCancelamento();
                    cabecalho.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    cabecalho.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                    cabecalho.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = cnpj;
                    cabecalho.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    cabecalho.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The IBGE code is trimmed and converted to Int32, so a non-numeric code
                    // throws FormatException, which falls to the general catch and returns -1036.
                    cabecalho.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());
                    cabecalho.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;

                    string idAssinatura = string.Format("Canc{0}{1}", cnpj, numNFSe);

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    string xmlCancelamento = SharedUtils.XmlUtils.Serialize(cabecalho);
                    // RemoverNamespaceW3C is applied to the CancelarNfseEnvio element, and the
                    // prefix rewriting below then works on the resulting text.
                    xmlCancelamento = XmlUtils.RemoverNamespaceW3C(xmlCancelamento, "CancelarNfseEnvio");

                    // The root moves from a default namespace to the p1 prefix: the opening tag's
                    // xmlns becomes xmlns:p1, and the closing tag becomes /p1:CancelarNfseEnvio.
                    xmlCancelamento = xmlCancelamento.Replace("CancelarNfseEnvio xmlns", "p1:CancelarNfseEnvio xmlns:p1");
                    xmlCancelamento = xmlCancelamento.Replace("/CancelarNfseEnvio", "/p1:CancelarNfseEnvio");
                    // Adds a tc namespace declaration right after the closing quote of the
                    // cancellation schema URI. That URI must appear in the serialized text exactly
                    // as written for the replacement to take place; otherwise no tc declaration is
                    // added while the tc: prefixes below still are.
                    xmlCancelamento = xmlCancelamento.Replace("http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_cancelar_nfse_envio.xsd\""
                                                              , "http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_cancelar_nfse_envio.xsd\" xmlns:tc=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd\"");

                    // Each element name is prefixed by plain text replacement, which changes
                    // opening and closing tags alike and any other occurrence of the same text. A
                    // new name must not be a substring of names already handled, or prefixes
                    // double: adding Nfse would turn tc:IdentificacaoNfse into
                    // tc:Identificacaotc:Nfse and p1:CancelarNfseEnvio into
                    // p1:Cancelartc:NfseEnvio.
                    xmlCancelamento = xmlCancelamento.Replace("InfPedidoCancelamento", "tc:InfPedidoCancelamento");
                    xmlCancelamento = xmlCancelamento.Replace("IdentificacaoNfse", "tc:IdentificacaoNfse");
                    xmlCancelamento = xmlCancelamento.Replace("Numero", "tc:Numero");
                    xmlCancelamento = xmlCancelamento.Replace("Cnpj", "tc:Cnpj");
                    xmlCancelamento = xmlCancelamento.Replace("InscricaoMunicipal", "tc:InscricaoMunicipal");
                    xmlCancelamento = xmlCancelamento.Replace("CodigoMunicipio", "tc:CodigoMunicipio");
                    xmlCancelamento = xmlCancelamento.Replace("CodigoCancelamento", "tc:CodigoCancelamento");

                    ProjetoBase.Log.Debug("Convertendo string para array de bytes");
                    // The rewritten text is turned into UTF-8 bytes because AssinaLote takes a
                    // stream.
                    MemoryStream xmlAssinado = new MemoryStream(xmlCancelamento.StringToUTF8ByteArray());

                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                    // The signing target here is the path p1:CancelarNfseEnvio/Pedido, written
                    // with the prefix added above, so renaming the prefix means changing this path
                    // too. InternalRecepcionarLoteRps passes EnviarLoteRpsEnvio in this position
                    // instead.
                    xmlAssinado = AssinaDocs.AssinaLote(xmlAssinado, "p1:CancelarNfseEnvio/Pedido", certificado);                    
                    // The signed stream is read back into a string, and that signed text is what
                    // gets logged and sent.
                    string xmlStringCancelamento = XmlUtils.MsToString(xmlAssinado);                                        
                    ProjetoBase.Log.Debug(string.Format("Documento XML de pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, xmlStringCancelamento.GetFormatXml()));

                    Servicos ws = WsHelper.GetWebService<Servicos>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (ISSnetV10) ws.CancelarNfse().");
                    // The cancellation is posted once, and the reply is returned as received.
                    string retorno = ws.CancelarNfse(xmlStringCancelamento);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.CancelarNfse(): {0}{1}", Environment.NewLine, retorno));
                    return retorno;
                }
                catch (CryptographicException cex)
                {
                    ProjetoBase.Log.Error("Erro em (ISSnetV10) ws.CancelarNfse().", cex);
                    string msgInterna = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(cex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgInterna);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException wex)
                {
                    ProjetoBase.Log.Error("Erro em (ISSnetV10) ws.CancelarNfse().", wex);
                    string __mensagem = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(wex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", __mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (ISSnetV10) ws.CancelarNfse().", ex);
                    string __mensagem = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", __mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        #endregion

        #region SUPPORTS
        // Envio Assincrono
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            // Signs and posts a lot already in XML form. Both RecepcionarLoteRps, with XML input,
            // and RecepcionarLoteRpsTxt, with XML built from text, end here. It is static and uses
            // only the static fields, and any failure is returned as RetNfseEasy XML instead of
            // thrown.
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método ISSnetV10.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Passed to AssinaLote as the target for the lot signature, which is applied
                    // after the RPS signatures are in place.
                    string idAssinatura = "EnviarLoteRpsEnvio";

                    // Valida xml (no momento do envio assincrono não será validado.)
                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");
                    // The certificate is checked before the document is touched, so a bad
                    // certificate returns -1058 to -1060 with nothing signed.
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.SemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.VencidoOuIndisponivel:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.NaoEncontradoOuNulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        default:
                            break;
                    }

                    ProjetoBase.Log.Debug("Certificado carregado.");
                    // Signing works on a UTF-8 byte stream of the input XML.
                    MemoryStream xmlAssinado = new MemoryStream(conteudoLoteXml.StringToUTF8ByteArray());
                    // Assina cada nó Rps da ListaRps antes de assinar o lote:
                    string msAssinaListaRps = "ListaRps";
                    string msTagAssinaRps = "Rps";
                    // ListaRps names the container and Rps the repeated element, so each Rps
                    // inside ListaRps gets its own signature. Because this runs before AssinaLote,
                    // the lot signature is computed over content that already holds the RPS
                    // signatures, whereas signing in the opposite order would change the content
                    // after the lot was signed.
                    xmlAssinado = AssinaDocs.AssinaListaRps(xmlAssinado, msAssinaListaRps, msTagAssinaRps, certificado);
                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");
                    // AssinaLote takes the stream returned by the RPS step, and MsToString turns
                    // its result back into the text that is logged and posted.
                    string var_xmlStringAssinada = XmlUtils.MsToString(AssinaDocs.AssinaLote(xmlAssinado, idAssinatura, certificado));
                    ProjetoBase.Log.Debug("Assinatura do lote terminada.");
                    ProjetoBase.Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine, var_xmlStringAssinada.GetFormatXml()));

                    Servicos ws = WsHelper.GetWebService<Servicos>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(certificado);

                    // Chamada ao Web Service (assincrono)
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (ISSnetV10) ws.RecepcionarLoteRps().");
                    // The signed lot is posted once, with no retry, and the reply is returned as
                    // received.
                    string var_retorno = ws.RecepcionarLoteRps(var_xmlStringAssinada);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.RecepcionarLoteRps(): {0}{1}", Environment.NewLine, var_retorno));
                    return var_retorno;
                }
                catch (CryptographicException cex)
                {
                    ProjetoBase.Log.Error("Erro em (ISSnetV10) ws.InternalRecepcionarLoteRps().", cex);
                    string msgInterna = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(cex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgInterna);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException wex)
                {
                    ProjetoBase.Log.Error("Erro em (ISSnetV10) ws.InternalRecepcionarLoteRps().", wex);
                    string __mensagem = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(wex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", __mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (ISSnetV10) ws.InternalRecepcionarLoteRps().", ex);
                    string __mensagem = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    // -1037 is also the code used by RecepcionarLoteRpsTxt's own catch, so the
                    // code alone does not show whether mapping or sending failed; the message text
                    // does.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", __mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        // Envio Assincrono - Método que carrega a estrutura de dados para envio de um lote de RPS.
        private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            // Maps a parsed ABRASF lot onto the request tree, one RPS at a time. Strings are
            // parsed with the thread's current culture. Each optional field is written, together
            // with its XmlSerializer Specified flag, only when its source text is non-empty, and
            // posicaoCodigo is set before each conversion that can throw, so a failure can be
            // traced to its field.
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            #region Dados do Rps
            posicaoCodigo = "Inicia loop";
            // The array is sized from the list and filled in the same foreach order, so rpsId runs
            // from 0 to Count-1 and every slot is filled.
            tcRps[] listaRps = new tcRps[loteRpsAbrasf.ListaRps.Count];
            int rpsId = 0;

            foreach (RpsAbrasf rpsAbrasf in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (rpsId + 1) + ".");
                tcRps rps = new tcRps();
                tcInfRps rpsInf = new tcInfRps();
                rps.InfRps = rpsInf;

                rpsInf.IdentificacaoRps = new tcIdentificacaoRps
                    {
                        Numero = rpsAbrasf.Num,
                        Serie = rpsAbrasf.Serie,
                        Tipo = rpsAbrasf.Tipo.GetSbyte()
                    };

                // Without an explicit IdRps, the id is built from number, series and type with no
                // separators: number 15, series A and a type whose text is 1 give Rps15A1. Two RPS
                // with the same three values in one lot would get the same id.
                if (!string.IsNullOrEmpty(rpsAbrasf.IdRps))
                    rpsInf.id = rpsAbrasf.IdRps;
                else
                    rpsInf.id = "Rps" + rpsAbrasf.Num + rpsAbrasf.Serie + rpsAbrasf.Tipo;


                posicaoCodigo = "DataEmissao";
                // Parsed with the current culture, so an unparseable date throws FormatException,
                // reported as DataEmissao.
                rpsInf.DataEmissao = DateTime.Parse(rpsAbrasf.DataEmissao);

                posicaoCodigo = "NaturezaOperacao";
                // The text is parsed to Int32 first and then narrowed to sbyte, so values outside
                // -128 to 127 throw OverflowException.
                rpsInf.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rpsAbrasf.NaturezaOperacao));
                
                posicaoCodigo = "RegimeEspecialTributacao";
                // When the regime is empty, neither the value nor
                // RegimeEspecialTributacaoSpecified is set, so XmlSerializer leaves the element
                // out.
                if (!String.IsNullOrEmpty(rpsAbrasf.RegimeEspecialTributacao))
                {
                    rpsInf.RegimeEspecialTributacao = Convert.ToSByte(rpsAbrasf.RegimeEspecialTributacao);
                    rpsInf.RegimeEspecialTributacaoSpecified = true;
                }
                
                // Only S or 1 count as yes and become 1; N, 2, a lower-case s, empty or null all
                // become 2. The same mapping is applied to IncentivadorCultural just below.
                string varOpcSN = rpsAbrasf.OptanteSimplesNacional;
                // Converte opcoes Sim/Não para o layout v10.
                rpsInf.OptanteSimplesNacional = (sbyte)((varOpcSN == "S" || varOpcSN == "1") ? 1 : 2); //sbyte

                string varOpcIncCultural = rpsAbrasf.IncentivadorCultural;
                // Converte opcoes Sim/Não para o layout v10.
                rpsInf.IncentivadorCultural = (sbyte)((varOpcIncCultural == "S" || varOpcIncCultural == "1") ? 1 : 2); //sbyte
                rpsInf.Status = rpsAbrasf.Status.GetSbyte();
                //Itens somente informar caso se aplique
                posicaoCodigo = "RpsSubstituida";
                // A substituted RPS is sent only when NumSubst is filled, and its series and type
                // are then copied even if empty.
                if (!String.IsNullOrEmpty(rpsAbrasf.NumSubst))
                {
                    rpsInf.RpsSubstituido = new tcIdentificacaoRps
                        {
                            Numero = rpsAbrasf.NumSubst,
                            Serie = rpsAbrasf.SerieSubst,
                            Tipo = rpsAbrasf.TipoSubst.GetSbyte()
                        };
                }

                // Servico and Valores are always created, so the service block is present even
                // when every amount is empty.
                rpsInf.Servico = new tcDadosServico();
                rpsInf.Servico.Valores = new tcValores();

                posicaoCodigo = "Valor Serviços";
                // ValorServicos is assigned without any Specified flag, so when its text is empty
                // it keeps its default value instead of being left out.
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorServicos))
                    rpsInf.Servico.Valores.ValorServicos = Decimal.Parse(rpsAbrasf.ValorServicos);

                // Each optional amount below follows one pattern: set posicaoCodigo, run
                // Decimal.Parse with the current culture, then set the matching Specified flag. A
                // non-numeric amount throws FormatException, and the error message names that
                // step.
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    rpsInf.Servico.Valores.ValorDeducoes = Decimal.Parse(rpsAbrasf.ValorDeducoes);
                    rpsInf.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    rpsInf.Servico.Valores.ValorPis = Decimal.Parse(rpsAbrasf.ValorPis);
                    rpsInf.Servico.Valores.ValorPisSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    rpsInf.Servico.Valores.ValorCofins = Decimal.Parse(rpsAbrasf.ValorCofins);
                    rpsInf.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    rpsInf.Servico.Valores.ValorInss = Decimal.Parse(rpsAbrasf.ValorInss);
                    rpsInf.Servico.Valores.ValorInssSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    rpsInf.Servico.Valores.ValorIr = Decimal.Parse(rpsAbrasf.ValorIr);
                    rpsInf.Servico.Valores.ValorIrSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    rpsInf.Servico.Valores.ValorCsll = Decimal.Parse(rpsAbrasf.ValorCsll);
                    rpsInf.Servico.Valores.ValorCsllSpecified = true;
                }
                string var_IssRetido = rpsAbrasf.IssRetido;
                // IssRetido is always written: S or 1 becomes 1 and any other text 2, so a missing
                // value gives 2.
                rpsInf.Servico.Valores.IssRetido = (sbyte)((var_IssRetido == "S" || var_IssRetido == "1") ? 1 : 2); //sbyte

                if (!String.IsNullOrEmpty(rpsAbrasf.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    rpsInf.Servico.Valores.OutrasRetencoes = Decimal.Parse(rpsAbrasf.OutrasRetencoes);
                    rpsInf.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    rpsInf.Servico.Valores.BaseCalculo = Decimal.Parse(rpsAbrasf.BaseCalculo);
                    rpsInf.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    rpsInf.Servico.Valores.Aliquota = Decimal.Parse(rpsAbrasf.Aliquota);
                    rpsInf.Servico.Valores.AliquotaSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    rpsInf.Servico.Valores.ValorLiquidoNfse = Decimal.Parse(rpsAbrasf.ValorLiquidoNfse);
                    rpsInf.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    rpsInf.Servico.Valores.ValorIssRetido = Decimal.Parse(rpsAbrasf.ValorIssRetido);
                    rpsInf.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    rpsInf.Servico.Valores.ValorIss = Decimal.Parse(rpsAbrasf.ValorIss);
                    rpsInf.Servico.Valores.ValorIssSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsAbrasf.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    rpsInf.Servico.Valores.DescontoCondicionado = Decimal.Parse(rpsAbrasf.DescontoCondicionado);
                    rpsInf.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    rpsInf.Servico.Valores.DescontoIncondicionado = Decimal.Parse(rpsAbrasf.DescontoIncondicionado);
                    rpsInf.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // ItemListaServico, and Discriminacao further down, are copied without checks,
                // whether empty or not.
                rpsInf.Servico.ItemListaServico = rpsAbrasf.ItemListaServico;

                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // Convert.ToInt32 throws on non-numeric CNAE text or on values beyond the
                    // Int32 range.
                    rpsInf.Servico.CodigoCnae = Convert.ToInt32(rpsAbrasf.CodigoCnae);
                    rpsInf.Servico.CodigoCnaeSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsAbrasf.CodigoTributacaoMunicipio))
                    rpsInf.Servico.CodigoTributacaoMunicipio = rpsAbrasf.CodigoTributacaoMunicipio;
                rpsInf.Servico.Discriminacao = rpsAbrasf.Discriminacao;
                if (!String.IsNullOrEmpty(rpsAbrasf.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // The municipality of service is parsed with Int32.Parse and has no Specified
                    // flag, so when left empty it keeps its default.
                    rpsInf.Servico.MunicipioPrestacaoServico = Int32.Parse(rpsAbrasf.CodigoMunicipio);
                }

                // The choice between CPF and CNPJ uses the raw length, since nothing is removed
                // first: more than 11 characters means Cnpj. Fourteen plain digits give Cnpj and
                // eleven give Cpf, and any punctuation counts toward the length.
                rpsInf.Prestador = new tcIdentificacaoPrestador
                    {
                        CpfCnpj = new tcCpfCnpj
                            {
                                Item = rpsAbrasf.CpfCnpjPrestador,
                                ItemElementName = rpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                            },
                        InscricaoMunicipal = rpsAbrasf.InscricaoPrestador
                    };

                // Tomador is always created, and its sub-blocks are added only when their inputs
                // exist.
                rpsInf.Tomador = new tcDadosTomador();

                if (!String.IsNullOrEmpty(rpsAbrasf.RazaoSocialTomador))
                    rpsInf.Tomador.RazaoSocial = rpsAbrasf.RazaoSocialTomador;

                // IdentificacaoTomador is created when either the CPF/CNPJ or the inscription is
                // present, and each is then filled on its own, so an inscription alone yields the
                // block without CpfCnpj.
                if (!String.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador) || (!String.IsNullOrEmpty(rpsAbrasf.InscricaoTomador)))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    rpsInf.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!String.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        rpsInf.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                            {
                                Item = rpsAbrasf.CpfCnpjTomador,
                                ItemElementName = rpsAbrasf.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                            };
                    }
                    if (!String.IsNullOrEmpty(rpsAbrasf.InscricaoTomador))
                        rpsInf.Tomador.IdentificacaoTomador.InscricaoMunicipal = rpsAbrasf.InscricaoTomador;
                }
                // The address block depends on EnderecoTomador: without a street, the number,
                // complement, district, city, state and postal code are all dropped. Inside the
                // block, Estado is copied even when empty.
                if (!String.IsNullOrEmpty(rpsAbrasf.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    rpsInf.Tomador.Endereco = new tcEndereco
                        {
                            Endereco = rpsAbrasf.EnderecoTomador,
                            Numero = rpsAbrasf.NumeroEnderecoTomador
                        };
                    if (!String.IsNullOrEmpty(rpsAbrasf.ComplementoTomador))
                        rpsInf.Tomador.Endereco.Complemento = rpsAbrasf.ComplementoTomador;
                    if (!String.IsNullOrEmpty(rpsAbrasf.BairroTomador))
                        rpsInf.Tomador.Endereco.Bairro = rpsAbrasf.BairroTomador;
                    if (!String.IsNullOrEmpty(rpsAbrasf.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        rpsInf.Tomador.Endereco.Cidade = Int32.Parse(rpsAbrasf.CodigoMunicipioTomador);
                        rpsInf.Tomador.Endereco.CidadeSpecified = true;
                    }
                    rpsInf.Tomador.Endereco.Estado = rpsAbrasf.UfTomador;
                    
                    if (!String.IsNullOrEmpty(rpsAbrasf.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        // The postal code is parsed as Int32, so a dash or other separator throws
                        // FormatException with the step Cep do Tomador, and leading zeros are
                        // lost: 01234567 becomes 1234567.
                        rpsInf.Tomador.Endereco.Cep = Int32.Parse(rpsAbrasf.CepTomador);
                        rpsInf.Tomador.Endereco.CepSpecified = true;
                    }

                }

                // Contato is created when an e-mail or a phone is present, and each is copied only
                // when non-empty.
                if (!String.IsNullOrEmpty(rpsAbrasf.EmailTomador) || !String.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                {
                    rpsInf.Tomador.Contato = new tcContato();
                    if (!String.IsNullOrEmpty(rpsAbrasf.EmailTomador))
                        rpsInf.Tomador.Contato.Email = rpsAbrasf.EmailTomador;
                    if (!String.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                        rpsInf.Tomador.Contato.Telefone = rpsAbrasf.TelefoneTomador;
                }
                // The intermediary block appears when any of company name, inscription or CPF/CNPJ
                // is present; the test reads as not (name and inscription both empty), or CPF/CNPJ
                // filled.
                if (!(String.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario) && String.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario)) || !String.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    rpsInf.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                    if (!String.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario))
                        rpsInf.IntermediarioServico.RazaoSocial = rpsAbrasf.RazaoSocialIntermediario;
                    if (!String.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario))
                        rpsInf.IntermediarioServico.InscricaoMunicipal = rpsAbrasf.InscricaoIntermediario;
                    if (!String.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        rpsInf.IntermediarioServico.CpfCnpj = new tcCpfCnpj
                            {
                                Item = rpsAbrasf.CpfCnpjIntermediario,
                                ItemElementName = rpsAbrasf.CpfCnpjIntermediario.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                            };
                    }
                }
                // Civil construction data is sent only with a CCCodigoObra, and CCArt is copied
                // alongside it as it stands.
                if (!String.IsNullOrEmpty(rpsAbrasf.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    rpsInf.ContrucaoCivil = new tcDadosConstrucaoCivil
                        {
                            Art = rpsAbrasf.CCArt,
                            CodigoObra = rpsAbrasf.CCCodigoObra
                        };
                }
                listaRps[rpsId] = rps;
                rpsId++; // conta o numero do RPS
            }
            #endregion

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            EnviarLoteRpsEnvio var_enviarLote = new EnviarLoteRpsEnvio();

            // Lot header: the CPF/CNPJ type follows the same raw-length rule as each RPS, and the
            // inscription and lot number are copied as given.
            tcLoteRps var_tcLoteRps = new tcLoteRps
                {
                    CpfCnpj =
                        new tcCpfCnpj
                            {
                                Item = loteRpsAbrasf.CpfCnpjPrestador,
                                ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                            },
                    InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador,
                    NumeroLote = loteRpsAbrasf.NumLote
                };
            var_enviarLote.LoteRps = var_tcLoteRps;

            // The default lot id joins Lote, CPF/CNPJ, inscription and lot number with no
            // separators: 22222222222222, 123 and 7 give Lote222222222222221237.
            if (!String.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                var_tcLoteRps.id = loteRpsAbrasf.IdLote;
            else
                var_tcLoteRps.id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;

            // QuantidadeRps comes from the list count, which equals the length of the array filled
            // above.
            var_tcLoteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            var_tcLoteRps.ListaRps = listaRps;

            return var_enviarLote;
        }

        // Envio Assincrono - Método que carrega a estrutura de dados para envio de um lote de RPS.
        private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, RenriDex.Entidades.Generico.Lote loteRps)
        {
            // Same mapping as InicializarAbrasf, but read from the generic entity, where amounts,
            // provider, tomador and intermediary sit in nested objects. If Valores, Prestador,
            // Tomador or Intermediario is null, reading it throws NullReferenceException, and the
            // error is reported under the last posicaoCodigo step.
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            #region Dados do Rps
            posicaoCodigo = "Inicia loop";
            tcRps[] listaRps = new tcRps[loteRps.ListaRps.Count];
            int rpsId = 0;

            foreach (Rps rpsGenerico in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (rpsId + 1) + ".");
                tcRps rps = new tcRps();
                tcInfRps rpsInf = new tcInfRps();
                rps.InfRps = rpsInf;

                rpsInf.IdentificacaoRps = new tcIdentificacaoRps
                    {
                        Numero = rpsGenerico.Numero,
                        Serie = rpsGenerico.Serie,
                        Tipo = rpsGenerico.Tipo.GetSbyte()
                    };

                // The default id is built as in the ABRASF path, from Numero, Serie and Tipo with
                // no separators.
                if (!string.IsNullOrEmpty(rpsGenerico.Id))
                    rpsInf.id = rpsGenerico.Id;
                else
                    rpsInf.id = "Rps" + rpsGenerico.Numero + rpsGenerico.Serie + rpsGenerico.Tipo;


                posicaoCodigo = "DataEmissao";
                rpsInf.DataEmissao = DateTime.Parse(rpsGenerico.DataEmissao);

                // NaturezaOperacao is filled from the generic NaturezaOperacaoExigibilidadeIss
                // field, with the same Int32-then-sbyte narrowing and the same overflow outside
                // -128 to 127.
                posicaoCodigo = "NaturezaOperacao";
                // Correção para layout v10:
                rpsInf.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rpsGenerico.NaturezaOperacaoExigibilidadeIss));
                
                posicaoCodigo = "RegimeEspecialTributacao";
                if (!String.IsNullOrEmpty(rpsGenerico.RegimeEspecialTributacao))
                {
                    rpsInf.RegimeEspecialTributacao = Convert.ToSByte(rpsGenerico.RegimeEspecialTributacao);
                    rpsInf.RegimeEspecialTributacaoSpecified = true;
                }

                // Correção para layout v10:
                string varOpcSN = rpsGenerico.OptanteSimplesNacional;
                // Same mapping as the ABRASF path, S or 1 to 1 and anything else to 2, applied to
                // OptanteSimplesNacional and to IncentivadorCulturalFiscal.
                rpsInf.OptanteSimplesNacional = (sbyte)((varOpcSN == "S" || varOpcSN == "1") ? 1 : 2);
                string varOpcIncCultFiscal = rpsGenerico.IncentivadorCulturalFiscal;
                rpsInf.IncentivadorCultural = (sbyte)((varOpcIncCultFiscal == "S" || varOpcIncCultFiscal == "1") ? 1 : 2);
                rpsInf.Status = rpsGenerico.Status.GetSbyte();

                //Itens somente informar caso se aplique
                posicaoCodigo = "RpsSubstituida";
                if (!String.IsNullOrEmpty(rpsGenerico.NumSubstituido))
                {
                    rpsInf.RpsSubstituido = new tcIdentificacaoRps
                        {
                            Numero = rpsGenerico.NumSubstituido,
                            Serie = rpsGenerico.SerieSubstituido,
                            Tipo = rpsGenerico.TipoSubstituido.GetSbyte()
                        };
                }

                // Valores is created together with Servico so that the amount fields below always
                // have a target.
                rpsInf.Servico = new tcDadosServico() {Valores = new tcValores()};

                posicaoCodigo = "Valor Serviços";
                // As in the ABRASF path, ValorServicos is set without a Specified flag, while
                // every other amount sets one.
                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorServicos))
                    rpsInf.Servico.Valores.ValorServicos = Decimal.Parse(rpsGenerico.Valores.ValorServicos);

                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    rpsInf.Servico.Valores.ValorDeducoes = Decimal.Parse(rpsGenerico.Valores.ValorDeducoes);
                    rpsInf.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    rpsInf.Servico.Valores.ValorPis = Decimal.Parse(rpsGenerico.Valores.ValorPis);
                    rpsInf.Servico.Valores.ValorPisSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    rpsInf.Servico.Valores.ValorCofins = Decimal.Parse(rpsGenerico.Valores.ValorCofins);
                    rpsInf.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    rpsInf.Servico.Valores.ValorInss = Decimal.Parse(rpsGenerico.Valores.ValorInss);
                    rpsInf.Servico.Valores.ValorInssSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    rpsInf.Servico.Valores.ValorIr = Decimal.Parse(rpsGenerico.Valores.ValorIr);
                    rpsInf.Servico.Valores.ValorIrSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    rpsInf.Servico.Valores.ValorCsll = Decimal.Parse(rpsGenerico.Valores.ValorCsll);
                    rpsInf.Servico.Valores.ValorCsllSpecified = true;
                }
                // IssRetido is read from the RPS itself, not from its Valores object, and is
                // always written.
                string var_IssRetido = rpsGenerico.IssRetido;
                rpsInf.Servico.Valores.IssRetido = (sbyte)((var_IssRetido == "S" || var_IssRetido == "1") ? 1 : 2); // campo Sbyte exigido pelo layout v10.

                if (!String.IsNullOrEmpty(rpsGenerico.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    rpsInf.Servico.Valores.OutrasRetencoes = Decimal.Parse(rpsGenerico.Valores.OutrasRetencoes);
                    rpsInf.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsGenerico.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    rpsInf.Servico.Valores.BaseCalculo = Decimal.Parse(rpsGenerico.Valores.BaseCalculo);
                    rpsInf.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsGenerico.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    rpsInf.Servico.Valores.Aliquota = Decimal.Parse(rpsGenerico.Valores.Aliquota);
                    rpsInf.Servico.Valores.AliquotaSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    rpsInf.Servico.Valores.ValorLiquidoNfse = Decimal.Parse(rpsGenerico.Valores.ValorLiquidoNfse);
                    rpsInf.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsGenerico.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    rpsInf.Servico.Valores.ValorIssRetido = Decimal.Parse(rpsGenerico.Valores.ValorIssRetido);
                    rpsInf.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    rpsInf.Servico.Valores.ValorIss = Decimal.Parse(rpsGenerico.Valores.ValorIss);
                    rpsInf.Servico.Valores.ValorIssSpecified = true;
                }

                if (!String.IsNullOrEmpty(rpsGenerico.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    rpsInf.Servico.Valores.DescontoCondicionado = Decimal.Parse(rpsGenerico.Valores.DescontoCondicionado);
                    rpsInf.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsGenerico.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    rpsInf.Servico.Valores.DescontoIncondicionado = Decimal.Parse(rpsGenerico.Valores.DescontoIncondicionado);
                    rpsInf.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                rpsInf.Servico.ItemListaServico = rpsGenerico.ItemListaServico;

                if (!String.IsNullOrEmpty(rpsGenerico.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    rpsInf.Servico.CodigoCnae = Convert.ToInt32(rpsGenerico.CodigoCnae);
                    rpsInf.Servico.CodigoCnaeSpecified = true;
                }
                if (!String.IsNullOrEmpty(rpsGenerico.CodigoTributacaoMunicipio))
                    rpsInf.Servico.CodigoTributacaoMunicipio = rpsGenerico.CodigoTributacaoMunicipio;
                rpsInf.Servico.Discriminacao = rpsGenerico.Discriminacao;
                if (!String.IsNullOrEmpty(rpsGenerico.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    rpsInf.Servico.MunicipioPrestacaoServico = Int32.Parse(rpsGenerico.CodigoMunicipio);
                }

                // Provider data comes from each RPS's own Prestador object, while the lot header
                // further down uses the lot's remetente fields.
                rpsInf.Prestador = new tcIdentificacaoPrestador
                    {
                        CpfCnpj = new tcCpfCnpj
                            {
                                Item = rpsGenerico.Prestador.CpfCnpjPrestador,
                                ItemElementName = rpsGenerico.Prestador.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                            },
                        InscricaoMunicipal = rpsGenerico.Prestador.InscricaoMunicipalPrestador
                    };

                rpsInf.Tomador = new tcDadosTomador();

                if (!String.IsNullOrEmpty(rpsGenerico.Tomador.RazaoSocialTomador))
                    rpsInf.Tomador.RazaoSocial = rpsGenerico.Tomador.RazaoSocialTomador;

                // IdentificacaoTomador is created when either the CPF/CNPJ or the inscription is
                // present, and each is then filled on its own.
                if (!String.IsNullOrEmpty(rpsGenerico.Tomador.CpfCnpjTomador) || (!String.IsNullOrEmpty(rpsGenerico.Tomador.InscricaoMunicipalTomador)))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    rpsInf.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!String.IsNullOrEmpty(rpsGenerico.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        rpsInf.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                            {
                                Item = rpsGenerico.Tomador.CpfCnpjTomador,
                                ItemElementName = rpsGenerico.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                            };
                    }
                    if (!String.IsNullOrEmpty(rpsGenerico.Tomador.InscricaoMunicipalTomador))
                        rpsInf.Tomador.IdentificacaoTomador.InscricaoMunicipal = rpsGenerico.Tomador.InscricaoMunicipalTomador;
                }
                // As in the ABRASF path, every address part depends on EnderecoTomador being
                // present, and the postal code and city code must be plain integers.
                if (!String.IsNullOrEmpty(rpsGenerico.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    rpsInf.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = rpsGenerico.Tomador.EnderecoTomador,
                        Numero = rpsGenerico.Tomador.NumeroEnderecoTomador
                    };
                    if (!String.IsNullOrEmpty(rpsGenerico.Tomador.ComplementoTomador))
                        rpsInf.Tomador.Endereco.Complemento = rpsGenerico.Tomador.ComplementoTomador;
                    if (!String.IsNullOrEmpty(rpsGenerico.Tomador.BairroTomador))
                        rpsInf.Tomador.Endereco.Bairro = rpsGenerico.Tomador.BairroTomador;
                    if (!String.IsNullOrEmpty(rpsGenerico.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        rpsInf.Tomador.Endereco.Cidade = Int32.Parse(rpsGenerico.Tomador.CodigoMunicipioTomador);
                        rpsInf.Tomador.Endereco.CidadeSpecified = true;
                    }
                    rpsInf.Tomador.Endereco.Estado = rpsGenerico.Tomador.UfTomador;

                    if (!String.IsNullOrEmpty(rpsGenerico.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        rpsInf.Tomador.Endereco.Cep = Int32.Parse(rpsGenerico.Tomador.CepTomador);
                        rpsInf.Tomador.Endereco.CepSpecified = true;
                    }

                }

                if (!String.IsNullOrEmpty(rpsGenerico.Tomador.EmailTomador) || !String.IsNullOrEmpty(rpsGenerico.Tomador.TelefoneCompletoTomador))
                {
                    rpsInf.Tomador.Contato = new tcContato();
                    if (!String.IsNullOrEmpty(rpsGenerico.Tomador.EmailTomador))
                        rpsInf.Tomador.Contato.Email = rpsGenerico.Tomador.EmailTomador;
                    if (!String.IsNullOrEmpty(rpsGenerico.Tomador.TelefoneCompletoTomador))
                        rpsInf.Tomador.Contato.Telefone = rpsGenerico.Tomador.TelefoneTomador;
                }
                // The intermediary block appears when any of company name, inscription or CPF/CNPJ
                // is present in the nested Intermediario object.
                if (!(String.IsNullOrEmpty(rpsGenerico.Intermediario.RazaoSocial) && String.IsNullOrEmpty(rpsGenerico.Intermediario.Inscricao)) || !String.IsNullOrEmpty(rpsGenerico.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    rpsInf.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                    if (!String.IsNullOrEmpty(rpsGenerico.Intermediario.RazaoSocial))
                        rpsInf.IntermediarioServico.RazaoSocial = rpsGenerico.Intermediario.RazaoSocial;
                    if (!String.IsNullOrEmpty(rpsGenerico.Intermediario.Inscricao))
                        rpsInf.IntermediarioServico.InscricaoMunicipal = rpsGenerico.Intermediario.Inscricao;
                    if (!String.IsNullOrEmpty(rpsGenerico.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        rpsInf.IntermediarioServico.CpfCnpj = new tcCpfCnpj
                            {
                                Item = rpsGenerico.Intermediario.CpfCnpj,
                                ItemElementName = rpsGenerico.Intermediario.CpfCnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                            };
                    }
                }
                // Civil construction data is sent only with a CcCodigoObra, and CcArt is copied
                // alongside it.
                if (!String.IsNullOrEmpty(rpsGenerico.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    rpsInf.ContrucaoCivil = new tcDadosConstrucaoCivil
                        {
                            Art = rpsGenerico.CcArt,
                            CodigoObra = rpsGenerico.CcCodigoObra
                        };
                }
                listaRps[rpsId] = rps;
                rpsId++; //conta o numero do RPS
            }
            #endregion

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            EnviarLoteRpsEnvio var_enviarLote = new EnviarLoteRpsEnvio();

            // The header uses the generic lot's remetente CPF/CNPJ and inscription, with the same
            // raw-length rule for the CPF/CNPJ type.
            tcLoteRps var_tcLoteRps = new tcLoteRps
                {
                    CpfCnpj =
                        new tcCpfCnpj
                            {
                                Item = loteRps.CpfCnpjRemetente,
                                ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                            },
                    InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente,
                    NumeroLote = loteRps.Numero
                };
            var_enviarLote.LoteRps = var_tcLoteRps;

            // Without an explicit Id, the lot id joins Lote, remetente CPF/CNPJ, inscription and
            // lot number, as in the ABRASF path.
            if (!String.IsNullOrEmpty(loteRps.Id))
                var_tcLoteRps.id = loteRps.Id;
            else
                var_tcLoteRps.id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;

            // QuantidadeRps equals the number of RPS mapped, since the array was sized from the
            // same list.
            var_tcLoteRps.QuantidadeRps = loteRps.ListaRps.Count;
            var_tcLoteRps.ListaRps = listaRps;

            return var_enviarLote;
        }
        #endregion SUPPORTs
    }
}
