/*
 * Sends RPS batches to the municipal NFS-e web services and runs four queries against them: batch
 * status, batch content, notes by RPS and notes by filter. A text batch passes from
 * RecepcionarLoteRpsTxt to TabelaDados parsing, then to InicializarGenerico or InicializarAbrasf,
 * which build an EnviarLoteRpsEnvio object. That object is serialized to XML and handed to
 * InternalRecepcionarLoteRps, which strips a namespace, signs each Rps, signs the lot and posts
 * it. Every web call loads the client certificate, runs between
 * EasySslValidator.OverrideValidation and a RestoreValidation in finally, and turns caught
 * exceptions into RetNfseEasy messages instead of rethrowing. ConsultarLoteGenerico chains a
 * status query and a content query, reading the status through ProcessarConsultaSituacao and
 * ConverterXml2Txt. The only instance state is the expect-100 flag, read once in the constructor,
 * and the retNfseEasy field, which failure paths overwrite.
 */
using System;
using System.Linq;
using System.Web;
using System.IO;
using System.Linq.Expressions;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Globalization;
using System.Net;
using RenriDex.Entidades.Generico;
using RenriDex.Entidades;
using SharedUtils;
using RenriDex.FrameWork;
using RenriDex.wsSalvadorV10ConsultaLoteRPS;
using RenriDex.wsSalvadorV10ConsultaNfse;
using RenriDex.wsSalvadorV10ConsultaNfseRPS;
using RenriDex.wsSalvadorV10ConsultaSituacaoLoteRPS;
using RenriDex.wsSalvadorV10EnvioLoteRPS;
using RenriDex.srSalvadorV10EnvioLoteRPS;
using RenriDex.srSalvadorV10ConsultaSituacaoLoteRPS;
using RenriDex.srSalvadorV10ConsultaLoteRPS;
using RenriDex.srSalvadorV10ConsultaNfseRPS;
using RenriDex.srSalvadorV10ConsultaNfse;

namespace RenriDex.SalvadorBAV10
{
    /// <summary>
    /// Each public operation takes the municipality code, the identifiers and the certificate data
    /// as arguments and returns a string. That string is either the service's raw reply or a
    /// RetNfseEasy message, so callers must read the text to tell success from failure.
    /// </summary>
    class SalvadorBAV10 : Implementacao
    {
        // Versão Esquema Geração NFSe
        internal string VersaoSchema
        {
            get { return "1.00"; }
        }

        /// <summary>
        /// Holds the last failure object built by this instance. TabelaDados fills it through an
        /// out argument while parsing text, and every catch block below replaces it. Its content
        /// therefore reflects only the most recent failing call and is overwritten by the next one.
        /// </summary>
        internal RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// Read once in the constructor from the municipality configuration and passed to
        /// EasySslValidator.OverrideValidation at the start of every service call. It stays false
        /// when the setting is missing or is not a boolean.
        /// </summary>
        internal bool SetExpect100Continue = false;

        #region Construtor
        /// <summary>
        /// Sets the thread culture to en-US and loads the expect-100 flag for the given
        /// municipality code. The later decimal.Parse and DateTime.Parse calls in this class read
        /// the thread culture, so they depend on this setting. The setting only affects the thread
        /// that runs the constructor; a call made on another thread parses with that thread's own
        /// culture.
        /// </summary>
        public SalvadorBAV10(string codIbgeMunicipio)
        {
            //===============================================================================================

            using (log4net.ThreadContext.Stacks["NDC"].Push("SalvadorBAV10"))
            {
                //===============================================================================================
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                // The log4net NDC push in each method returns a disposable that pops the name
                // again when the using block ends. Every log line written inside a method is
                // therefore tagged with the method names on the stack.
                ProjetoBase.Log.Debug($"Entrando no contrutor da classe, codIbgeMunicípio:[{codIbgeMunicipio}].");
                //===============================================================================================

                bool success = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.SetExpect100Continue), out SetExpect100Continue);

                // bool.TryParse accepts True or False in any letter case and ignores surrounding
                // whitespace. A value such as 1 or yes, or a null setting, makes it fail, and this
                // branch then keeps the flag false and logs an error instead of stopping
                // construction.
                if (!success)
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(@" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }
        #endregion

        #region Metodos Genericos

        /// <summary>
        /// Generic entry point for sending. The content is treated as the text layout, not as XML,
        /// and goes straight to RecepcionarLoteRpsTxt, whose result string is returned unchanged.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            //===============================================================================================
            using (log4net.ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                //===============================================================================================
                ProjetoBase.Log.Debug($"Entrando no método SalvadorBAV10.EnviarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                //===============================================================================================
                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
                //===============================================================================================
            }
        }

        /// <summary>
        /// Runs a lot query in two steps. The status query runs first; if its parsed situation is 2
        /// or less, the status reply itself is returned, otherwise a second call fetches the lot
        /// content. Example: a situation of 4 triggers ConsultarLoteRps, while a situation of 1, or
        /// -1 when no Situacao line is found, returns the status reply as it is.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            //===============================================================================================
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                //===============================================================================================
                ProjetoBase.Log.Debug($"Entrando no método SalvadorBAV10.ConsultarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                //===============================================================================================
                string consulta = ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);

                // This line does not catch exceptions from ProcessarConsultaSituacao, such as a
                // non-numeric situation field, so they propagate to the caller of
                // ConsultarLoteGenerico instead of becoming a RetNfseEasy message.
                int situacao = ProcessarConsultaSituacao(consulta);

                // The second query reuses the same provider, protocol and certificate arguments,
                // so the certificate is loaded again and the validation override is applied and
                // restored a second time.
                return (situacao <= 2 ? consulta : ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha));
                //===============================================================================================
            }
        }

        /// <summary>
        /// Gets the numeric situation from a status reply. It converts the XML to the text layout,
        /// then reads the third pipe-separated field of the first line that starts with Situacao.
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            //===============================================================================================
            using (log4net.ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                //===============================================================================================

                string documento = ConverterXml2Txt("", consulta);

                // Splitting on both CR and LF with empty entries removed gives one entry per line,
                // whether the text uses CRLF or bare LF line breaks.
                string[] linhas = documento.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // Only the first matching line counts. StartsWith is case-sensitive here, so a
                // line that begins with situacao in lower case does not match and the method
                // returns -1.
                string linha = linhas.FirstOrDefault(x => x.StartsWith("Situacao"));

                // A null here covers two cases: a reply with no status line, and a conversion
                // failure, because ConverterXml2Txt then returns a MensagemNfseEasy error text. In
                // both cases -1 makes ConsultarLoteGenerico return the raw reply.
                if (linha == null)
                {
                    // Logs the raw XML reply so the case can be traced. No RetNfseEasy object is
                    // built and retNfseEasy is left as it was.
                    ProjetoBase.Log.Debug($"Erro no ConsultarSituacaoLoteRps {consulta}");
                    return -1;
                }

                // Example: the line Situacao|L|4 splits into three fields, and index 2 gives 4.
                string[] dados = linha.Split("|".ToCharArray());

                // A line with fewer than three fields throws IndexOutOfRangeException. A
                // non-numeric third field throws FormatException. Neither is caught in this
                // method.
                return int.Parse(dados[2]);
            }
        }

        /// <summary>
        /// Passes every argument to CancelarNfse unchanged. The reply format is whatever that
        /// method returns.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            //===============================================================================================
            using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                //===============================================================================================
                ProjetoBase.Log.Debug($"Entrando no método SalvadorBAV10.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                //===============================================================================================
                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
                //===============================================================================================
            }
        }

        /// <summary>
        /// Connectivity check that never reaches the web service. It returns the municipality code
        /// and the text inside a fixed message and touches no certificate or state.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            //===============================================================================================
            using (log4net.ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                //===============================================================================================
                ProjetoBase.Log.Debug($"Entrando no método SalvadorBAV10.Echo(). codIbgeMunicípio:[{codIbgeMunicipio}].");
                //===============================================================================================
                return string.Format("Método chamado SalvadorBAV10.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
                //===============================================================================================
            }
        }

        /// <summary>
        /// Converts a service XML reply into the text layout through
        /// ProtocoloSalvadorBAV10.GetProtocolo. Any parsing exception is logged together with the
        /// full XML and turned into a -1031 message in text form, so a parsing failure reaches the
        /// caller as a string, not as an exception.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            //===============================================================================================
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                //===============================================================================================
                ProjetoBase.Log.Debug($"Entrando no método SalvadorBAV10.ConverterXml2Txt(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                //===============================================================================================
                try
                {
                    // ProcessarConsultaSituacao calls this with an empty municipality code. Here
                    // that code only appears in log text, so the conversion result does not depend
                    // on it.
                    return ProtocoloSalvadorBAV10.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    //===============================================================================================
                    ProjetoBase.Log.Error(string.Format("[SalvadorBAV10] Erro em ws.InternalRecepcionarLoteRps().{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}Codigo Municipio: [{1}], {0}XML Recebido: {2}", Environment.NewLine, codIbgeMunicipio, xml), ex);
                    //===============================================================================================
                    RetNfseEasy retFalhaXML = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", ex.Message);
                    // MsgErrToStringTxt returns the text form of the error, the same form as a
                    // successful conversion. The other operations return RetNfseEasy through
                    // SerializeToXml or ToString instead.
                    return retFalhaXML.MsgErrToStringTxt();
                }
            }
        }

        #endregion

        #region Implementacao do metodos

        /// <summary>
        /// Metodo: RecepcionarLoteRps
        /// Retorno: Xml
        /// </summary>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            //===============================================================================================
            using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                //===============================================================================================
                ProjetoBase.Log.Debug($"Entrando no método SalvadorBAV10.RecepcionarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                //===============================================================================================
                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
                //===============================================================================================
            }
        }

        /// <summary>
        /// Metodo: RecepcionarLoteRpsTxt
        /// Retorno: Xml
        /// </summary>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            //===============================================================================================
            using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                //===============================================================================================
                ProjetoBase.Log.Debug($"Entrando no método SalvadorBAV10.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                //===============================================================================================
                ProjetoBase.Log.Debug("Entrando no método Betha.Echo. Município: " + codIbgeMunicipio);
                // Below, the raw text batch is not logged; only the XML built from it is logged,
                // after serialization.
                ProjetoBase.Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");
                //===============================================================================================
                string posicaoCodigo = string.Empty;
                // posicaoCodigo names the step in progress so the catch below can say where a
                // failure happened. It is passed to the Inicializar methods as an out argument,
                // which shares storage with this local, so a label set inside them before an
                // exception is the one reported. Example: an unparsable PIS amount gives a message
                // that contains Valor PIS.
                try
                {
                    //==============================================================================
                    LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
                    Entidades.Generico.Lote loteRps = new Entidades.Generico.Lote();
                    // Content that starts with GN selects the generic layout. Anything else,
                    // including a lowercase gn and an empty string, is parsed as the ABRASF
                    // layout. A null content throws NullReferenceException here, which the catch
                    // below reports as -1037.
                    bool isGenerico = conteudoLoteTxt.StartsWith("GN");
                    //==============================================================================
                    posicaoCodigo = "Iniciando validação de dados.";
                    if (isGenerico)
                    {
                        // On a parse failure TabelaDados returns false and supplies the error
                        // through retNfseEasy. That error is returned as XML, and the service is
                        // never contacted.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        // Same contract for the ABRASF layout: a false result ends the call with
                        // the parser's error serialized as XML.
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }

                    // The same flag picks the builder that matches the object just filled by
                    // parsing. Each builder also sets posicaoCodigo as it advances through the
                    // fields.
                    EnviarLoteRpsEnvio loteRps1 = (isGenerico) ? InicializarGenerico(out posicaoCodigo, loteRps) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    //================================================================================
                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    //================================================================================
                    var envioStream = XmlUtils.SerializeToXmlStream(loteRps1);

                    // Flushes the stream so all serialized bytes are present before the stream is
                    // read back.
                    envioStream.Flush();
                    // Moves the stream back to its start. Without this, ReadToEnd would begin at
                    // the end of the serialized data and return an empty string.
                    envioStream.Position = 0;

                    var envioReader = new StreamReader(envioStream);

                    var arquivoXml = envioReader.ReadToEnd();

                    // Closing the StreamReader also closes the MemoryStream under it, so the
                    // explicit stream close that follows has nothing left to release.
                    envioReader.Close();
                    envioStream.Close();

                    // Logs the unsigned XML in full. Signing only happens later, inside
                    // InternalRecepcionarLoteRps.
                    ProjetoBase.Log.Debug(arquivoXml);

                    //================================================================================
                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    //================================================================================
                    posicaoCodigo = "Executando chamada do método para envio do lote.";

                    // From here the text path joins the XML path: the certificate check, namespace
                    // removal, signing and the web call all happen in InternalRecepcionarLoteRps.
                    // That method's own catch blocks handle its failures, so the catch below only
                    // sees errors from parsing, building and serialization.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, arquivoXml, certFileNameOrThumbPrint, senha);

                }
                catch (Exception ex)
                {
                    // The composed message includes the last posicaoCodigo label and the exception
                    // text. It is returned through ToString under code -1037, while parser
                    // failures above use SerializeToXml, so the caller can receive either form.
                    string erroMsg = @"(SalvadorBAV10) Erro em RecepcionarLoteRpsTxt: " + posicaoCodigo + ". Erro: " + ex.Message;
                    //==============================================================================
                    ProjetoBase.Log.Error(erroMsg, ex);
                    //==============================================================================
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", erroMsg);
                    return retNfseEasy.ToString();
                }
            }
        }

        /// <summary>
        /// Metodo: ConsultarSituacaoLoteRps
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            //===============================================================================================
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                //===============================================================================================
                ProjetoBase.Log.Debug($"Entrando no método SalvadorBAV10.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                //===============================================================================================
                try
                {
                    // Applies the validation override with the configured expect-100 flag for the
                    // length of this call. The finally block calls RestoreValidation on every way
                    // out, including the certificate early returns and each catch.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    //===============================================================================================
                    string nomeMetodo = "ConsultarSituacaoLoteRps";
                    //===============================================================================================
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The third argument is true whenever the X509KeyStorageFlags application
                    // setting is not blank; only its presence is passed, not its value. Problems
                    // loading the certificate are reported through the out situation value.
                    X509Certificate2 certificado = SharedUtils.CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    // Three known certificate states end the call with a serialized -1058, -1059
                    // or -1060 message before any request is built.
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        //MODIFICADO 08/06/2018 //Retorno da falha de certificado.
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.ExisteCertificadoNaoPossuiChavePrivada:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.Nulo:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                        //MODIFICADO 08/06/2018
                    }

                    //===============================================================================================
                    ConsultarSituacaoLoteRpsEnvio pedidoConsultaSituacaoLoteRps = new ConsultarSituacaoLoteRpsEnvio();
                    // The request identifies the provider by CNPJ and municipal registration,
                    // together with the protocol argument. None of these values is checked or
                    // reformatted here; they are passed through exactly as given.
                    pedidoConsultaSituacaoLoteRps.Prestador = new tcIdentificacaoPrestador();
                    pedidoConsultaSituacaoLoteRps.Prestador.Cnpj = cnpj;
                    pedidoConsultaSituacaoLoteRps.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    pedidoConsultaSituacaoLoteRps.Protocolo = protocolo;
                    //===============================================================================================
                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    //===============================================================================================
                    string xmlGerado = XmlUtils.Serialize(pedidoConsultaSituacaoLoteRps);
                    //===============================================================================================
                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Consulta Situacao Lote sem Assinatura:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlGerado)));
                    //===============================================================================================
                    ConsultaSituacaoLoteRPS ws = new ConsultaSituacaoLoteRPS();
                    // The method name declared above is passed with the municipality code to
                    // WsHelper, which returns the client used for the call.
                    ws = WsHelper.GetWebService<ConsultaSituacaoLoteRPS>(codIbgeMunicipio, nomeMetodo);
                    // Attaches the loaded certificate to the client so it can be presented as the
                    // client certificate on the HTTPS request.
                    ws.ClientCertificates.Add(certificado);
                    //===============================================================================================
                    ProjetoBase.Log.Debug(@"Iniciando chamada ao Web Service (SalvadorBAV10) ws.ConsultarSituacaoLoteRpsEnvio().");
                    //===============================================================================================
                    string s = ws.ConsultarSituacaoLoteRPS(xmlGerado);
                    //====================================================================================
                    ProjetoBase.Log.Debug("Retorno do ws.ConsultarSituacaoLoteRps(): " + Environment.NewLine + s);
                    //====================================================================================
                    return s;
                    //===============================================================================================
                }
                catch (CryptographicException cExp)
                {
                    // The catch order matters: CryptographicException and WebException come before
                    // Exception so that each maps to its own code, -1028 and -1026. Any other
                    // failure maps to -1032, and each path returns the RetNfseEasy text from
                    // ToString.
                    ProjetoBase.Log.Error(@"Erro em(SalvadorBAV10) ws.ConsultarSituacaoLoteRps().", cExp);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", cExp.Message);
                    return retNfseEasy.ToString();
                }
                catch (WebException wExp)
                {
                    ProjetoBase.Log.Error(@"Erro em (SalvadorBAV10) ws.ConsultarSituacaoLoteRps().", wExp);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", wExp.Message);
                    return retNfseEasy.ToString();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error(@"Erro em (SalvadorBAV10) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", ex.Message);
                    return retNfseEasy.ToString();
                }
                finally
                {
                    // Runs after every return and every catch above, so the override never
                    // outlives this call.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Metodo: ConsultarNfsePorRps
        /// Retorno: Xml
        /// </summary>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            //===============================================================================================
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                //===============================================================================================
                ProjetoBase.Log.Debug($"Entrando no método SalvadorBAV10.ConsultarNfsePorRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                //===============================================================================================
                try
                {
                    // Follows the same sequence as the status query: apply the override, load and
                    // check the certificate, build and serialize the request, call the service,
                    // then restore the override in finally.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    //===============================================================================================
                    string nomeMetodo = "ConsultarNfsePorRps";
                    //===============================================================================================           
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = SharedUtils.CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        //MODIFICADO 08/06/2018 //Retorno da falha de certificado.
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.ExisteCertificadoNaoPossuiChavePrivada:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.Nulo:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                        //MODIFICADO 08/06/2018
                    }
                    //===============================================================================================
                    ConsultarNfseRpsEnvio pedidoConsultaNfseRps = new ConsultarNfseRpsEnvio();
                    pedidoConsultaNfseRps.Prestador = new tcIdentificacaoPrestador();
                    pedidoConsultaNfseRps.Prestador.Cnpj = cnpj;
                    pedidoConsultaNfseRps.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    // The RPS is identified by number, series and type. Number and series are
                    // copied unchanged as strings.
                    pedidoConsultaNfseRps.IdentificacaoRps = new tcIdentificacaoRps();
                    pedidoConsultaNfseRps.IdentificacaoRps.Numero = numRps;
                    pedidoConsultaNfseRps.IdentificacaoRps.Serie = serieRps;
                    try
                    {
                        // Convert.ToSByte accepts values from -128 to 127. Example: 1 gives 1, 200
                        // throws OverflowException and abc throws FormatException, and the nested
                        // catch handles both. A null tipoRps converts to 0 without any exception.
                        pedidoConsultaNfseRps.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This failure returns a plain sentence instead of a RetNfseEasy message.
                        // The outer finally still restores validation because the return happens
                        // inside the outer try.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }
                    //===============================================================================================
                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    //===============================================================================================
                    string xmlGerado = XmlUtils.Serialize(pedidoConsultaNfseRps);
                    //===============================================================================================
                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Consulta NFS-e por RPS sem Assinatura:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlGerado)));
                    //===============================================================================================
                    ConsultaNfseRPS ws = new ConsultaNfseRPS();
                    ws = WsHelper.GetWebService<ConsultaNfseRPS>(codIbgeMunicipio, nomeMetodo);
                    // As in the other queries, the certificate goes to the client only after the
                    // request XML has been built and logged.
                    ws.ClientCertificates.Add(certificado);
                    //===============================================================================================
                    ProjetoBase.Log.Debug(@"Iniciando chamada ao Web Service (SalvadorBAV10) ws.ConsultarNfsePorRps().");
                    //===============================================================================================               
                    string cl = ws.ConsultarNfseRPS(xmlGerado);
                    //===============================================================================================
                    ProjetoBase.Log.Debug("Retorno do ws.ConsultarNfsePorRps(): " + Environment.NewLine + cl);
                    //===============================================================================================
                    return cl;
                    //===============================================================================================
                }
                catch (CryptographicException cExp)
                {
                    // Codes -1028 and -1026 are shared with the other queries. The general catch
                    // below uses -1033 for this operation.
                    ProjetoBase.Log.Error(@"Erro em (SalvadorBAV10) ws.ConsultarNfsePorRps().", cExp);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", cExp.Message);
                    return retNfseEasy.ToString();
                }
                catch (WebException wExp)
                {
                    ProjetoBase.Log.Error(@"Erro em (SalvadorBAV10) ws.ConsultarNfsePorRps().", wExp);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", wExp.Message);
                    return retNfseEasy.ToString();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error(@"Erro em (SalvadorBAV10) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", ex.Message);
                    return retNfseEasy.ToString();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Metodo: ConsultarLoteRps
        /// Retorno: Xml
        /// </summary>
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            //===============================================================================================
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                //===============================================================================================
                ProjetoBase.Log.Debug($"Entrando no método SalvadorBAV10.ConsultarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                //===============================================================================================
                try
                {
                    // Works like the status query, with the same provider and protocol fields. It
                    // differs in the request type, the service client and the -1034 code of its
                    // general catch.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    //===============================================================================================
                    string nomeMetodo = "ConsultarLoteRps";
                    //===============================================================================================          
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = SharedUtils.CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        //MODIFICADO 08/06/2018 //Retorno da falha de certificado.
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.ExisteCertificadoNaoPossuiChavePrivada:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.Nulo:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                        //MODIFICADO 08/06/2018
                    }
                    //===============================================================================================
                    ConsultarLoteRpsEnvio pedidoConsultaLoteRps = new ConsultarLoteRpsEnvio();
                    pedidoConsultaLoteRps.Prestador = new tcIdentificacaoPrestador();
                    pedidoConsultaLoteRps.Prestador.Cnpj = cnpj;
                    pedidoConsultaLoteRps.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    // The protocol is copied as given; an empty or null protocol is sent
                    // unchanged, and any complaint comes from the service reply.
                    pedidoConsultaLoteRps.Protocolo = protocolo;
                    //===============================================================================================
                    ProjetoBase.Log.Debug("Serializando o objeto para debug");
                    //===============================================================================================
                    string xmlGerado = XmlUtils.Serialize(pedidoConsultaLoteRps);
                    //===============================================================================================
                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Consulta Lote sem Assinatura:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlGerado)));
                    //===============================================================================================
                    ConsultaLoteRPS ws = new ConsultaLoteRPS();
                    // The client comes from WsHelper under the ConsultarLoteRps method name,
                    // separate from the status query's client.
                    ws = WsHelper.GetWebService<ConsultaLoteRPS>(codIbgeMunicipio, nomeMetodo);
                    ws.ClientCertificates.Add(certificado);
                    //===============================================================================================
                    ProjetoBase.Log.Debug(@"Iniciando chamada ao Web Service (SalvadorBAV10) ws.ConsultarLoteRps().");
                    //===============================================================================================

                    string cl = ws.ConsultarLoteRPS(xmlGerado);

                    //===============================================================================================
                    ProjetoBase.Log.Debug("Retorno do ws.ConsultarNfsePorRps(): " + Environment.NewLine + cl);
                    //===============================================================================================
                    return cl;
                    //===============================================================================================
                }
                catch (CryptographicException cExp)
                {
                    ProjetoBase.Log.Error(@"Erro em (SalvadorBAV10) ws.ConsultarLoteRps().", cExp);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", cExp.Message);
                    return retNfseEasy.ToString();
                }
                catch (WebException wExp)
                {
                    ProjetoBase.Log.Error(@"Erro em (SalvadorBAV10) ws.ConsultarLoteRps().", wExp);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", wExp.Message);
                    return retNfseEasy.ToString();
                }
                catch (Exception ex)
                {
                    // Any exception that is neither cryptographic nor network-related ends here as
                    // a -1034 message.
                    ProjetoBase.Log.Error(@"Erro em (SalvadorBAV10) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", ex.Message);
                    return retNfseEasy.ToString();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Metodo: ConsultarNfseGenerico
        /// Retorno: Xml
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            //===============================================================================================
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                //===============================================================================================
                ProjetoBase.Log.Debug($"Entrando no método SalvadorBAV10.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                //===============================================================================================
                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
                //===============================================================================================
            }
        }

        /// <summary>
        /// Metodo: ConsultarNfse
        /// Retorno: Xml
        /// </summary>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfSe, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            //===============================================================================================
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                //===============================================================================================
                ProjetoBase.Log.Debug($"Entrando no método SalvadorBAV10.ConsultarNfse(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                //===============================================================================================
                try
                {
                    // Builds a query with optional filters. Only the provider identification is
                    // always present; each other filter group is added only when its key argument
                    // is not empty.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    //===============================================================================================
                    string nomeMetodo = "ConsultarNfse";
                    //===============================================================================================       
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = SharedUtils.CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        //MODIFICADO 08/06/2018 //Retorno da falha de certificado.
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.ExisteCertificadoNaoPossuiChavePrivada:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.Nulo:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                        //MODIFICADO 08/06/2018
                    }
                    //===============================================================================================
                    ConsultarNfseEnvio pedidoConsultaNfse = new ConsultarNfseEnvio();
                    pedidoConsultaNfse.Prestador = new tcIdentificacaoPrestador();
                    pedidoConsultaNfse.Prestador.Cnpj = cnpjEmissor;
                    pedidoConsultaNfse.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    // An empty or null number leaves NumeroNfse unset, so the number filter is
                    // left out of the request.
                    if (!string.IsNullOrEmpty(numNfSe)) pedidoConsultaNfse.NumeroNfse = numNfSe;
                    // The period is set only when both dates are present; if only one is given,
                    // the whole period is dropped. DateTime.Parse reads the thread culture, and an
                    // unparsable date throws FormatException, which the general catch reports as
                    // -1035.
                    if (!string.IsNullOrEmpty(dataInicial) && !string.IsNullOrEmpty(dataFinal))
                    {
                        pedidoConsultaNfse.PeriodoEmissao = new ConsultarNfseEnvioPeriodoEmissao();
                        pedidoConsultaNfse.PeriodoEmissao.DataInicial = DateTime.Parse(dataInicial);
                        pedidoConsultaNfse.PeriodoEmissao.DataFinal = DateTime.Parse(dataFinal);
                    }
                    // The taker filter depends on cnpjTomador alone. An inscricaoTomador given
                    // without it is ignored.
                    if (!string.IsNullOrEmpty(cnpjTomador))
                    {
                        pedidoConsultaNfse.Tomador = new tcIdentificacaoTomador();
                        pedidoConsultaNfse.Tomador.CpfCnpj = new tcCpfCnpj();
                        pedidoConsultaNfse.Tomador.CpfCnpj.Item = FormatarUtils.RemoveFormat(cnpjTomador, ".-/");
                        // RemoveFormat is given the dot, hyphen and slash separators, so the
                        // length test counts only what remains. Example: a 14-digit CNPJ gives
                        // length 14, which is above 12, so Cnpj is chosen; an 11-digit CPF gives
                        // Cpf.
                        if (FormatarUtils.RemoveFormat(cnpjTomador, ".-/").Length > 12)
                            pedidoConsultaNfse.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            pedidoConsultaNfse.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                        // The taker's registration is copied even when empty, since this branch
                        // only requires the CPF or CNPJ.
                        pedidoConsultaNfse.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }

                    // The intermediary filter follows the same rule as the taker: it depends on
                    // cnpjIntermediario, and the registration and corporate name are copied only
                    // inside this branch.
                    if (!string.IsNullOrEmpty(cnpjIntermediario))
                    {
                        pedidoConsultaNfse.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                        pedidoConsultaNfse.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        pedidoConsultaNfse.IntermediarioServico.CpfCnpj.Item = FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/");
                        // Uses the same stripped-length rule as the taker. Example: 14 remaining
                        // characters give Cnpj, 11 give Cpf.
                        if (FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/").Length > 12)
                            pedidoConsultaNfse.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            pedidoConsultaNfse.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                        pedidoConsultaNfse.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                        pedidoConsultaNfse.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
                    }
                    //===============================================================================================
                    ProjetoBase.Log.Debug("Serializando o objeto para debug");
                    //===============================================================================================
                    string xmlGerado = XmlUtils.Serialize(pedidoConsultaNfse);
                    //===============================================================================================
                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Consulta NFS-e sem Assinatura:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlGerado)));
                    //===============================================================================================
                    ConsultaNfse ws = new ConsultaNfse();
                    // WsHelper returns the client registered under the ConsultarNfse method name
                    // for this municipality.
                    ws = WsHelper.GetWebService<ConsultaNfse>(codIbgeMunicipio, nomeMetodo);
                    ws.ClientCertificates.Add(certificado);
                    //===============================================================================================
                    ProjetoBase.Log.Debug(@"Iniciando chamada ao Web Service (SalvadorBAV10) ws.ConsultarNfse().");
                    //===============================================================================================
                    string cl = ws.ConsultarNfse(xmlGerado);
                    //===============================================================================================
                    ProjetoBase.Log.Debug("Retorno do ws.ConsultarNfse(): " + Environment.NewLine + cl);
                    //===============================================================================================
                    return cl;
                    //===============================================================================================
                }
                catch (CryptographicException cExp)
                {
                    ProjetoBase.Log.Error(@"Erro em (SalvadorBAV10) ws.ConsultarNfse().", cExp);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", cExp.Message);
                    return retNfseEasy.ToString();
                }
                catch (WebException wExp)
                {
                    ProjetoBase.Log.Error(@"Erro em (SalvadorBAV10) ws.ConsultarNfse().", wExp);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", wExp.Message);
                    return retNfseEasy.ToString();
                }
                catch (Exception ex)
                {
                    // Failures while parsing dates or serializing the filters reach this catch and
                    // are returned as -1035 with the exception message.
                    ProjetoBase.Log.Error(@"Erro em (SalvadorBAV10) ws.ConsultarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", ex.Message);
                    return retNfseEasy.ToString();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        #endregion

        #region Auxiliares
        /// <summary>
        /// Signs and sends an XML lot. The steps must stay in this order: check the certificate,
        /// remove the W3C namespace from the EnviarLoteRpsEnvio element, sign the Rps elements
        /// inside ListaRps, sign the whole lot, then post. An XML signature covers the content
        /// present when it is made, so editing the XML afterwards, or signing the lot before the
        /// Rps signatures are added, would leave a lot signature that does not match what is sent.
        /// </summary>
        private string InternalRecepcionarLoteRps(string codIbgeMunicipio, string lote, string certFileNameOrThumbPrint, string senha)
        {
            //===============================================================================================
            using (log4net.ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                //===============================================================================================
                ProjetoBase.Log.Debug($"Entrando no método SalvadorBAV10.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                //===============================================================================================
                try
                {
                    // The override is applied before the certificate is loaded, and the finally
                    // below restores it even if signing fails.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    //===============================================================================================
                    string nomeMetodo = "RecepcionarLoteRps";
                    // The same tag name serves two purposes: it marks the element whose W3C
                    // namespace is removed, and it is the element signed as the lot.
                    string tagAssinatura = "EnviarLoteRpsEnvio";
                    //===============================================================================================

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");
                    //===============================================================================================
                    //CARREGA CERTIFICADO DO DISCO OU DO REPOSITÓRIO
                    //===============================================================================================          
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = SharedUtils.CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    // A certificate that fails one of the three known checks stops the call before
                    // the XML is changed or signed.
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        //MODIFICADO 08/06/2018 //Retorno da falha de certificado.
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.ExisteCertificadoNaoPossuiChavePrivada:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.Nulo:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                        //MODIFICADO 08/06/2018
                    }
                    //===============================================================================================
                    lote = XmlUtils.RemoverNamespaceW3C(lote, tagAssinatura);
                    // Namespace removal happens before the stream is built, so the bytes that get
                    // signed are the stripped XML.
                    ProjetoBase.Log.Debug("Certificado carregado.");
                    //===============================================================================================
                    //ASSINA O XML
                    //===============================================================================================
                    ProjetoBase.Log.Debug("Iniciando assinatura do lote");
                    // The lot string is encoded as UTF-8 bytes. The signing helpers take a stream
                    // and return a stream, so the variable is replaced after each step and the
                    // previous stream is no longer used.
                    MemoryStream xmlStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(lote));
                    //===============================================================================================
                    string tagLote = "ListaRps";
                    // These names tell AssinaListaRps which container to look in and which child
                    // elements to sign.
                    string tagAssinada = "Rps";
                    //===============================================================================================
                    xmlStream = AssinaDocs.AssinaListaRps(xmlStream, tagLote, tagAssinada, certificado);
                    //===============================================================================================
                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");
                    //===============================================================================================
                    //Assina o lote
                    xmlStream = AssinaDocs.AssinaLote(xmlStream, tagAssinatura, certificado);
                    //===============================================================================================
                    ProjetoBase.Log.Debug("Assinatura do lote terminada.");
                    //===============================================================================================
                    string xmlGerado = XmlUtils.MsToString(xmlStream);
                    //===============================================================================================
                    ProjetoBase.Log.Debug("Assinatura do lote terminada. NFS-e assinada:" + Environment.NewLine + FormatarUtils.GetFormatXml(xmlGerado));
                    //=========================================================================================================
                    EnvioLoteRPS ws = new EnvioLoteRPS();
                    ws = WsHelper.GetWebService<EnvioLoteRPS>(codIbgeMunicipio, nomeMetodo);
                    // The same certificate that signed the XML is also attached to the client for
                    // the HTTPS request.
                    ws.ClientCertificates.Add(certificado);
                    //===============================================================================================
                    ProjetoBase.Log.Debug(@"Iniciando chamada ao Web Service (SalvadorBAV10) ws.RecepcionarLoteRps().");
                    //===============================================================================================
                    string s = ws.EnviarLoteRPS(xmlGerado);
                    //================================================================================================
                    ProjetoBase.Log.Debug("Retorno do ws.RecepcionarLoteRps(): " + Environment.NewLine + s);
                    //================================================================================================
                    return s;
                    //===============================================================================================
                }
                catch (CryptographicException cExp)
                {
                    string msg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(cExp);
                    ProjetoBase.Log.Error(@"Erro em (SalvadorBAV10) ws.InternalRecepcionarLoteRps().", cExp);
                    // A cryptographic failure, from loading the key or from signing, is returned
                    // as -1028.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", cExp.Message);
                    return retNfseEasy.ToString();
                }
                catch (WebException wExp)
                {
                    string msg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(wExp);
                    ProjetoBase.Log.Error(@"Erro em (SalvadorBAV10) ws.InternalRecepcionarLoteRps().", wExp);
                    // Network failures while posting the lot map to -1026, the same code the query
                    // methods use.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", wExp.Message);
                    return retNfseEasy.ToString();
                }
                catch (Exception ex)
                {
                    string msg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(@"Erro em (SalvadorBAV10) ws.InternalRecepcionarLoteRps().", ex);
                    // Any other failure returns -1037, the same code RecepcionarLoteRpsTxt uses
                    // for its own parsing failures, so the code alone does not show which stage
                    // failed.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", ex.Message);
                    return retNfseEasy.ToString();
                }
                finally
                {
                    // Restores validation on every way out of the method, including the
                    // certificate early returns.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        private EnvioLoteRPSClient GetEnvioLoteRPSClient()
        {
            var basicHttpBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            basicHttpBinding.Name = "BasicHttpBinding_IEnvioLoteRPS";
            basicHttpBinding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.Certificate;

            return new EnvioLoteRPSClient(basicHttpBinding, new EndpointAddress("http://tempuri.org"));
        }

        private ConsultaSituacaoLoteRPSClient GetConsultaSituacaoLoteRPSClient()
        {
            var basicHttpBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            basicHttpBinding.Name = "BasicHttpBinding_IConsultaSituacaoLoteRPS";
            basicHttpBinding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.Certificate;

            return new ConsultaSituacaoLoteRPSClient(basicHttpBinding, new EndpointAddress("http://tempuri.org"));
        }

        private ConsultaLoteRPSClient GetConsultaLoteRPSClient()
        {
            var basicHttpBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            basicHttpBinding.Name = "BasicHttpBinding_IConsultaLoteRPS";
            basicHttpBinding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.Certificate;

            return new ConsultaLoteRPSClient(basicHttpBinding, new EndpointAddress("http://tempuri.org"));
        }

        private ConsultaNfseRPSClient GetConsultaNfseRPSClient()
        {
            var basicHttpBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            basicHttpBinding.Name = "BasicHttpBinding_IConsultaNfseRPS";
            basicHttpBinding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.Certificate;

            return new ConsultaNfseRPSClient(basicHttpBinding, new EndpointAddress("http://tempuri.org"));
        }

        private ConsultaNfseClient GetConsultaNfseClient()
        {
            var basicHttpBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            basicHttpBinding.Name = "BasicHttpBinding_IConsultaNfse";
            basicHttpBinding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.Certificate;

            return new ConsultaNfseClient(basicHttpBinding, new EndpointAddress("http://tempuri.org"));
        }

        /// <summary>
        /// Copies a parsed ABRASF lot into the service's EnviarLoteRpsEnvio object, one tcRps per
        /// input RPS, in input order. Values arrive as strings and are parsed here with the thread
        /// culture; a parse error leaves this method and RecepcionarLoteRpsTxt reports it with the
        /// latest posicaoCodigo. Optional numeric fields are set only when not empty and then get
        /// their Specified flag set, which is how XmlSerializer decides whether to write an element
        /// for a value type.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            //===============================================================================================
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            //================================================================================
            //================================================================================
            //================================================================================
            posicaoCodigo = "Inicia loop";
            // The array is sized from the list count and filled by index i, so each RPS takes the
            // slot of its position. An empty list gives an empty array and a lot with
            // QuantidadeRps 0.
            tcRps[] arrayTcRps = new tcRps[loteRpsAbrasf.ListaRps.Count];

            //Copia as informações dos RPSs
            int i = 0;
            foreach (RpsAbrasf rps in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (i + 1) + ".");
                tcRps tRps = new tcRps();
                tcInfRps tInfRps = new tcInfRps();
                tRps.InfRps = tInfRps;

                tInfRps.IdentificacaoRps = new tcIdentificacaoRps();
                tInfRps.IdentificacaoRps.Numero = rps.Num;
                tInfRps.IdentificacaoRps.Serie = rps.Serie;
                tInfRps.IdentificacaoRps.Tipo = ConvertUtils.GetSbyte(rps.Tipo);

                // An explicit IdRps wins. Otherwise the id joins Rps with the number, series and
                // type, with no separator. Example: number 15, series A and type 1 give Rps15A1.
                // Two RPS with the same number, series and type therefore get the same id.
                if (!string.IsNullOrEmpty(rps.IdRps))
                    tInfRps.id = rps.IdRps;
                else
                    tInfRps.id = "Rps" + rps.Num + rps.Serie + rps.Tipo;

                // The issue date is required: DateTime.Parse throws on null or unparsable text. No
                // label is set just before it, so the message shows Inicia loop for the first RPS,
                // or the last label reached in the previous RPS.
                tInfRps.DataEmissao = DateTime.Parse(rps.DataEmissao);
                // The value is parsed as Int32 first and then narrowed to sbyte. Example: 1 gives
                // 1, while 200 passes the first step and throws OverflowException on the second.
                // Empty text throws FormatException, and null gives 0.
                tInfRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacao));
                posicaoCodigo = "RegimeEspecialTributacao";
                // The regime is parsed only when present. When it is blank the Specified flag
                // stays false and the element is left out.
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    tInfRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    tInfRps.RegimeEspecialTributacaoSpecified = true;
                }
                string optanteSimples = rps.OptanteSimplesNacional;
                // Only S or 1 mean yes. Any other value, including lowercase s, empty or null,
                // maps to Nao, and the enum value is cast to sbyte for the property.
                tInfRps.OptanteSimplesNacional = (sbyte)((optanteSimples == "S" || optanteSimples == "1" ? tcNfseOptanteSimplesNacional.Sim : tcNfseOptanteSimplesNacional.Nao));
                string incentivador = rps.IncentivadorCultural;
                // Same rule for the cultural incentive flag: S or 1 give Sim, everything else
                // gives Nao.
                tInfRps.IncentivadorCultural = (sbyte)((incentivador == "S" || incentivador == "1" ? tcNfseIncentivadorCultural.Sim : tcNfseIncentivadorCultural.Nao));
                tInfRps.Status = ConvertUtils.GetSbyte(rps.Status);
                posicaoCodigo = "RpsSubstituida";
                // A substituted RPS is written only when its number is present. Its series and
                // type are then copied even if empty.
                if (!string.IsNullOrEmpty(rps.NumSubst))
                {
                    tInfRps.RpsSubstituido = new tcIdentificacaoRps();

                    tInfRps.RpsSubstituido.Numero = rps.NumSubst;
                    tInfRps.RpsSubstituido.Serie = rps.SerieSubst;
                    tInfRps.RpsSubstituido.Tipo = ConvertUtils.GetSbyte(rps.TipoSubst);
                }

                // Servico and Valores are always created, so these elements exist even when every
                // amount is blank.
                tInfRps.Servico = new tcDadosServico();
                tInfRps.Servico.Valores = new tcValores();
                posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified flag here, so a blank value leaves the property
                // at its default instead of removing the element.
                if (!string.IsNullOrEmpty(rps.ValorServicos))
                    tInfRps.Servico.Valores.ValorServicos = decimal.Parse(rps.ValorServicos);

                // decimal.Parse reads the thread culture. Under en-US, 1500.75 gives 1500.75, but
                // 1500,75 gives 150075, because the comma is read as a thousands separator rather
                // than a decimal mark.
                if (!string.IsNullOrEmpty(rps.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    tInfRps.Servico.Valores.ValorDeducoes = decimal.Parse(rps.ValorDeducoes);
                    tInfRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    tInfRps.Servico.Valores.ValorPis = decimal.Parse(rps.ValorPis);
                    tInfRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    tInfRps.Servico.Valores.ValorCofins = decimal.Parse(rps.ValorCofins);
                    tInfRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    tInfRps.Servico.Valores.ValorInss = decimal.Parse(rps.ValorInss);
                    tInfRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    tInfRps.Servico.Valores.ValorIr = decimal.Parse(rps.ValorIr);
                    tInfRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    tInfRps.Servico.Valores.ValorCsll = decimal.Parse(rps.ValorCsll);
                    tInfRps.Servico.Valores.ValorCsllSpecified = true;
                }
                // IssRetido is parsed every time, so the field is required: null throws
                // ArgumentNullException and empty text throws FormatException. No label is set for
                // it, so an error is reported under the last label set above, for example Valor
                // CSLL when that field was present.
                tInfRps.Servico.Valores.IssRetido = sbyte.Parse(rps.IssRetido);
                if (!string.IsNullOrEmpty(rps.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    tInfRps.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.OutrasRetencoes);
                    tInfRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    tInfRps.Servico.Valores.BaseCalculo = decimal.Parse(rps.BaseCalculo);
                    tInfRps.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The input rate is a percentage and is divided by 100 before sending.
                    // Example: 5 becomes 0.05 and 2.5 becomes 0.025, while a value already written
                    // as 0.05 becomes 0.0005.
                    tInfRps.Servico.Valores.Aliquota = decimal.Parse(rps.Aliquota) / 100;
                    tInfRps.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    tInfRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rps.ValorLiquidoNfse);
                    tInfRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    tInfRps.Servico.Valores.ValorIssRetido = decimal.Parse(rps.ValorIssRetido);
                    tInfRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    tInfRps.Servico.Valores.ValorIss = decimal.Parse(rps.ValorIss);
                    tInfRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    tInfRps.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.DescontoCondicionado);
                    tInfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    tInfRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.DescontoIncondicionado);
                    tInfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                // The service item code and the description are copied without checks, so empty
                // values pass through to the XML.
                tInfRps.Servico.ItemListaServico = rps.ItemListaServico;
                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // Convert.ToInt32 requires plain digits. A CNAE written with a hyphen or slash
                    // throws FormatException, reported as Código CNAE.
                    tInfRps.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    tInfRps.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    tInfRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;

                tInfRps.Servico.Discriminacao = rps.Discriminacao;
                // The service's municipality code has no Specified flag, so when it is blank the
                // property keeps its default.
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    tInfRps.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }

                // The provider data comes from each RPS, not from the lot header, so the RPS and
                // the lot can carry different values.
                tInfRps.Prestador = new tcIdentificacaoPrestador();
                tInfRps.Prestador.Cnpj = rps.CpfCnpjPrestador;
                tInfRps.Prestador.InscricaoMunicipal = rps.InscricaoPrestador;

                // Tomador is always created, even when every taker field is blank.
                tInfRps.Tomador = new tcDadosTomador();
                if (!string.IsNullOrEmpty(rps.RazaoSocialTomador))
                    tInfRps.Tomador.RazaoSocial = rps.RazaoSocialTomador;

                // The identification block is created when either the CPF/CNPJ or the registration
                // is present. Each part is then filled only if it is not empty.
                if (!string.IsNullOrEmpty(rps.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.InscricaoTomador))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";
                    tInfRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rps.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CNPJ/CPF tomador";
                        tInfRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();

                        tInfRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = rps.CpfCnpjTomador;
                        // Length decides the choice: more than 11 characters gives Cnpj. Example:
                        // 14 digits give Cnpj and 11 digits give Cpf. The value is used as given,
                        // with no separators removed.
                        tInfRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = rps.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                    if (!string.IsNullOrEmpty(rps.InscricaoTomador))
                        tInfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.InscricaoTomador;
                }

                // The address block depends on EnderecoTomador alone. The number and state are
                // copied even when blank; the other parts only when present.
                if (!string.IsNullOrEmpty(rps.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    tInfRps.Tomador.Endereco = new tcEndereco();
                    tInfRps.Tomador.Endereco.Endereco = rps.EnderecoTomador;
                    tInfRps.Tomador.Endereco.Numero = rps.NumeroEnderecoTomador;
                    if (!string.IsNullOrEmpty(rps.ComplementoTomador))
                        tInfRps.Tomador.Endereco.Complemento = rps.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rps.BairroTomador))
                        tInfRps.Tomador.Endereco.Bairro = rps.BairroTomador;
                    if (!string.IsNullOrEmpty(rps.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        // int.Parse needs plain digits. A blank code leaves
                        // CodigoMunicipioSpecified false, so the element is left out.
                        tInfRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.CodigoMunicipioTomador);
                        tInfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    tInfRps.Tomador.Endereco.Uf = rps.UfTomador;
                    if (!string.IsNullOrEmpty(rps.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        // The CEP must be digits only. Example: 12345678 parses, while the same
                        // CEP written with a hyphen throws FormatException, reported as Cep do
                        // Tomador.
                        tInfRps.Tomador.Endereco.Cep = int.Parse(rps.CepTomador);
                        tInfRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                // The contact block is created only when an email or a phone is present. Each part
                // is then copied only if it is not empty.
                if (!string.IsNullOrEmpty(rps.EmailTomador) || !string.IsNullOrEmpty(rps.TelefoneTomador))
                {
                    tInfRps.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rps.EmailTomador))
                        tInfRps.Tomador.Contato.Email = rps.EmailTomador;
                    if (!string.IsNullOrEmpty(rps.TelefoneTomador))
                        tInfRps.Tomador.Contato.Telefone = rps.TelefoneTomador;
                }

                // The intermediary block is created when any of its three fields is present. Each
                // field is then copied on its own.
                if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario) ||
                    !string.IsNullOrEmpty(rps.InscricaoIntermediario) ||
                    !string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "Razão Social / Inscrição Intermediário";
                    tInfRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                    if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario))
                        tInfRps.IntermediarioServico.RazaoSocial = rps.RazaoSocialIntermediario;
                    if (!string.IsNullOrEmpty(rps.InscricaoIntermediario))
                        tInfRps.IntermediarioServico.InscricaoMunicipal = rps.InscricaoIntermediario;
                    if (!string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF / CNPJ Intermediário";
                        tInfRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        tInfRps.IntermediarioServico.CpfCnpj.Item = rps.CpfCnpjIntermediario;
                        // Same length rule as the taker: more than 11 characters gives Cnpj,
                        // otherwise Cpf, with the value left unformatted.
                        tInfRps.IntermediarioServico.CpfCnpj.ItemElementName = rps.CpfCnpjIntermediario.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                }

                // Construction-work data depends on the work code; the ART value is copied with it
                // even when empty.
                if (!string.IsNullOrEmpty(rps.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    tInfRps.ContrucaoCivil = new tcDadosConstrucaoCivil();
                    tInfRps.ContrucaoCivil.Art = rps.CCArt;
                    tInfRps.ContrucaoCivil.CodigoObra = rps.CCCodigoObra;
                }

                // Stores the finished RPS in its position slot; i advances once per input RPS.
                arrayTcRps[i] = tRps;
                i++;
            }
            // After the loop the array is complete and the lot header is built around it.
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            //================================================================================
            //================================================================================
            //================================================================================
            EnviarLoteRpsEnvio er = new EnviarLoteRpsEnvio();
            tcLoteRps tLoteRps = new tcLoteRps();
            er.LoteRps = tLoteRps;
            // The lot header uses the lot-level provider CNPJ and registration, separate from the
            // values copied into each RPS.
            tLoteRps.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            tLoteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            posicaoCodigo = "Número Lote";
            // NumeroLote is set only when present; otherwise it is left at its default.
            if (!string.IsNullOrEmpty(loteRpsAbrasf.NumLote))
                tLoteRps.NumeroLote = loteRpsAbrasf.NumLote;
            // An explicit lot id wins. Otherwise the id joins Lote with the CNPJ, the registration
            // and the number, with no separator; an empty number makes the id end at the
            // registration.
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                tLoteRps.id = loteRpsAbrasf.IdLote;
            else
                tLoteRps.id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;
            // The count comes from the same list as the array, so QuantidadeRps always equals the
            // number of RPS elements sent.
            tLoteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            tLoteRps.ListaRps = arrayTcRps;

            return er;
        }

        /// <summary>
        /// Counterpart of InicializarAbrasf for the generic layout, with the same fields, parse
        /// rules, Specified flags and position labels. Here amounts are read from rps.Valores and
        /// the parties from rps.Prestador, rps.Tomador and rps.Intermediario. Those sub-objects are
        /// used without null checks, so each must be non-null; a null one throws
        /// NullReferenceException, reported with the current position label.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Entidades.Generico.Lote loteRps)
        {
            //===============================================================================================
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            //================================================================================
            //================================================================================
            //================================================================================
            posicaoCodigo = "Inicia loop";
            // Sized from the generic list count and filled by index, as in the ABRASF builder.
            tcRps[] arrayTcRps = new tcRps[loteRps.ListaRps.Count];

            //Copia as informações dos RPSs
            int i = 0;
            foreach (Entidades.Generico.Rps rps in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (i + 1) + ".");
                tcRps tRps = new tcRps();
                tcInfRps tInfRps = new tcInfRps();
                tRps.InfRps = tInfRps;

                tInfRps.IdentificacaoRps = new tcIdentificacaoRps();
                tInfRps.IdentificacaoRps.Numero = rps.Numero;
                tInfRps.IdentificacaoRps.Serie = rps.Serie;
                tInfRps.IdentificacaoRps.Tipo = ConvertUtils.GetSbyte(rps.Tipo);

                // Same id rule as the ABRASF builder. Example: number 15, series A and type 1 give
                // Rps15A1 when no Id is supplied.
                if (!string.IsNullOrEmpty(rps.Id))
                    tInfRps.id = rps.Id;
                else
                    tInfRps.id = "Rps" + rps.Numero + rps.Serie + rps.Tipo;

                // DateTime.Parse makes the issue date required, with the same culture dependence
                // and error label behavior as the ABRASF builder.
                tInfRps.DataEmissao = DateTime.Parse(rps.DataEmissao);
                // The nature-of-operation value is read from NaturezaOperacaoExigibilidadeIss and
                // narrowed through Int32 to sbyte. Example: 1 gives 1, 200 throws
                // OverflowException.
                tInfRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacaoExigibilidadeIss));
                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    tInfRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    tInfRps.RegimeEspecialTributacaoSpecified = true;
                }
                string optanteSimples = rps.OptanteSimplesNacional;
                // As before, only S or 1 give Sim; every other value, including null, gives Nao.
                tInfRps.OptanteSimplesNacional = (sbyte)((optanteSimples == "S" || optanteSimples == "1" ? tcNfseOptanteSimplesNacional.Sim : tcNfseOptanteSimplesNacional.Nao));
                string incentivador = rps.IncentivadorCulturalFiscal;
                // The cultural incentive flag is read from IncentivadorCulturalFiscal with the
                // same S-or-1 rule.
                tInfRps.IncentivadorCultural = (sbyte)((incentivador == "S" || incentivador == "1" ? tcNfseIncentivadorCultural.Sim : tcNfseIncentivadorCultural.Nao));
                tInfRps.Status = ConvertUtils.GetSbyte(rps.Status);
                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    tInfRps.RpsSubstituido = new tcIdentificacaoRps();

                    tInfRps.RpsSubstituido.Numero = rps.NumSubstituido;
                    tInfRps.RpsSubstituido.Serie = rps.SerieSubstituido;
                    tInfRps.RpsSubstituido.Tipo = ConvertUtils.GetSbyte(rps.TipoSubstituido);
                }

                tInfRps.Servico = new tcDadosServico();
                tInfRps.Servico.Valores = new tcValores();
                posicaoCodigo = "Valor Serviços";
                // Every amount below is read through rps.Valores, so a null Valores object stops
                // the build at the first amount check, under the Valor Serviços label.
                if (!string.IsNullOrEmpty(rps.Valores.ValorServicos))
                    tInfRps.Servico.Valores.ValorServicos = decimal.Parse(rps.Valores.ValorServicos);

                if (!string.IsNullOrEmpty(rps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    tInfRps.Servico.Valores.ValorDeducoes = decimal.Parse(rps.Valores.ValorDeducoes);
                    tInfRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    tInfRps.Servico.Valores.ValorPis = decimal.Parse(rps.Valores.ValorPis);
                    tInfRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    tInfRps.Servico.Valores.ValorCofins = decimal.Parse(rps.Valores.ValorCofins);
                    tInfRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    tInfRps.Servico.Valores.ValorInss = decimal.Parse(rps.Valores.ValorInss);
                    tInfRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    tInfRps.Servico.Valores.ValorIr = decimal.Parse(rps.Valores.ValorIr);
                    tInfRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    tInfRps.Servico.Valores.ValorCsll = decimal.Parse(rps.Valores.ValorCsll);
                    tInfRps.Servico.Valores.ValorCsllSpecified = true;
                }
                // IssRetido is read from the RPS itself, not from Valores, and is parsed every
                // time; an empty or null value throws and is reported under the last label set.
                tInfRps.Servico.Valores.IssRetido = sbyte.Parse(rps.IssRetido);
                if (!string.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    tInfRps.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.Valores.OutrasRetencoes);
                    tInfRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    tInfRps.Servico.Valores.BaseCalculo = decimal.Parse(rps.Valores.BaseCalculo);
                    tInfRps.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The percentage becomes a fraction here too. Example: 5 becomes 0.05.
                    tInfRps.Servico.Valores.Aliquota = decimal.Parse(rps.Valores.Aliquota) / 100;
                    tInfRps.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    tInfRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rps.Valores.ValorLiquidoNfse);
                    tInfRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    tInfRps.Servico.Valores.ValorIssRetido = decimal.Parse(rps.Valores.ValorIssRetido);
                    tInfRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    tInfRps.Servico.Valores.ValorIss = decimal.Parse(rps.Valores.ValorIss);
                    tInfRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    tInfRps.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.Valores.DescontoCondicionado);
                    tInfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    tInfRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.Valores.DescontoIncondicionado);
                    tInfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                tInfRps.Servico.ItemListaServico = rps.ItemListaServico;
                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    tInfRps.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    tInfRps.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    tInfRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;

                tInfRps.Servico.Discriminacao = rps.Discriminacao;
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    tInfRps.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }

                tInfRps.Prestador = new tcIdentificacaoPrestador();
                // The provider fields come from rps.Prestador, which must be non-null for every
                // RPS.
                tInfRps.Prestador.Cnpj = rps.Prestador.CpfCnpjPrestador;
                tInfRps.Prestador.InscricaoMunicipal = rps.Prestador.InscricaoMunicipalPrestador;

                tInfRps.Tomador = new tcDadosTomador();
                // rps.Tomador is read here, so every RPS needs a Tomador object even when it has
                // no taker data.
                if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
                    tInfRps.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;

                if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";
                    tInfRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CNPJ/CPF tomador";
                        tInfRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();

                        tInfRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = rps.Tomador.CpfCnpjTomador;
                        // Same length rule: more than 11 characters gives Cnpj, so 14 digits give
                        // Cnpj and 11 give Cpf.
                        tInfRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = rps.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                    if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                        tInfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
                }

                if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    tInfRps.Tomador.Endereco = new tcEndereco();
                    tInfRps.Tomador.Endereco.Endereco = rps.Tomador.EnderecoTomador;
                    tInfRps.Tomador.Endereco.Numero = rps.Tomador.NumeroEnderecoTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
                        tInfRps.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador))
                        tInfRps.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        tInfRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.Tomador.CodigoMunicipioTomador);
                        tInfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    tInfRps.Tomador.Endereco.Uf = rps.Tomador.UfTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        // Digits-only CEP, as in the ABRASF builder; a hyphenated value throws
                        // FormatException reported as Cep do Tomador.
                        tInfRps.Tomador.Endereco.Cep = int.Parse(rps.Tomador.CepTomador);
                        tInfRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) || !string.IsNullOrEmpty(rps.Tomador.TelefoneTomador))
                {
                    tInfRps.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador))
                        tInfRps.Tomador.Contato.Email = rps.Tomador.EmailTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                        tInfRps.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                }

                // rps.Intermediario must be non-null even when the lot has no intermediary,
                // because its three properties are read to decide whether to write the block.
                if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial) ||
                    !string.IsNullOrEmpty(rps.Intermediario.Inscricao) ||
                    !string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "Razão Social / Inscrição Intermediário";
                    tInfRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                    if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
                        tInfRps.IntermediarioServico.RazaoSocial = rps.Intermediario.RazaoSocial;
                    if (!string.IsNullOrEmpty(rps.Intermediario.Inscricao))
                        tInfRps.IntermediarioServico.InscricaoMunicipal = rps.Intermediario.Inscricao;
                    if (!string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF / CNPJ Intermediário";
                        tInfRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        tInfRps.IntermediarioServico.CpfCnpj.Item = rps.Intermediario.CpfCnpj;
                        // Same length rule for the intermediary's CPF or CNPJ, with the value left
                        // unformatted.
                        tInfRps.IntermediarioServico.CpfCnpj.ItemElementName = rps.Intermediario.CpfCnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                }

                // Construction-work data depends on CcCodigoObra; CcArt is copied with it even
                // when blank.
                if (!string.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    tInfRps.ContrucaoCivil = new tcDadosConstrucaoCivil();
                    tInfRps.ContrucaoCivil.Art = rps.CcArt;
                    tInfRps.ContrucaoCivil.CodigoObra = rps.CcCodigoObra;
                }

                arrayTcRps[i] = tRps;
                i++;
            }
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            //================================================================================
            //================================================================================
            //================================================================================
            EnviarLoteRpsEnvio er = new EnviarLoteRpsEnvio();
            tcLoteRps tLoteRps = new tcLoteRps();
            er.LoteRps = tLoteRps;
            // The generic lot header takes the sender fields CpfCnpjRemetente and
            // InscriaoMunicipalRemetente, while each RPS carries its own provider.
            tLoteRps.Cnpj = loteRps.CpfCnpjRemetente;
            tLoteRps.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            posicaoCodigo = "Número Lote";
            if (!string.IsNullOrEmpty(loteRps.Numero))
                tLoteRps.NumeroLote = loteRps.Numero;
            // Same fallback as the ABRASF builder: Lote joined with the sender's CNPJ,
            // registration and lot number, with no separator.
            if (!string.IsNullOrEmpty(loteRps.Id))
                tLoteRps.id = loteRps.Id;
            else
                tLoteRps.id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;
            // The count matches the array length because both come from the same list.
            tLoteRps.QuantidadeRps = loteRps.ListaRps.Count;
            tLoteRps.ListaRps = arrayTcRps;

            return er;
        }
        #endregion
    }
}
