/*
 * Sends NFS-e requests to a municipal web service. It turns a TXT lot into an EnviarLoteRpsEnvio
 * object, serializes and signs it, and posts it through a WCF client; query and cancellation XML
 * is built from plain parameters. Every service call sits between
 * EasySslValidator.OverrideValidation and RestoreValidation, with the restore in a finally block
 * so it also runs on early returns. The methods with try blocks turn failures into a RetNfseEasy
 * message returned as a string rather than rethrowing. Shared state is the static
 * SetExpect100Continue, written by the constructor, and the per-thread retNfseEasy holding the
 * last error built on a thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

using SharedUtils;

using RenriDex.FrameWork;
using RenriDex.srGovBRV104;
using log4net;

namespace RenriDex.GovBRV104
{
    /// <summary>
    /// Overrides the operations of Implementacao for this provider. Instances carry no fields of
    /// their own, so an operation gets everything through its parameters, apart from the two static
    /// fields below.
    /// </summary>
    internal class GovBRV104 : Implementacao
    {
        /// <summary>
        /// Per-thread slot for the last error response built on that thread. It is also the out
        /// argument of TabelaDados.GerarGenerico and GerarAbrasf, which must assign it, and the
        /// catch blocks overwrite it before serializing. Because of ThreadStatic, the null
        /// initializer affects only the thread that runs the static initialization; other threads
        /// start with the default null anyway.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// Shared by all instances and threads. Each constructor overwrites it with its own
        /// municipality's setting, and every service call passes the current value to
        /// EasySslValidator.OverrideValidation. If two instances are built for different
        /// municipalities, the value from the later constructor is what both use.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <summary>
        /// Reads the per-municipality Expect100Continue attribute into the static flag. It also
        /// fixes the calling thread's culture, and later decimal and date parsing on that thread
        /// depends on that culture.
        /// </summary>
        public GovBRV104(string codIbgeMunicipio)
        {
            // Pushes a label onto the log4net nested diagnostic context for the length of the
            // block, so log lines written inside carry it. Disposing the returned object pops the
            // label again. The operations below repeat this pattern with their own method name.
            using (ThreadContext.Stacks["NDC"].Push("GovBRV104"))
            {
                // Sets en-US on the current thread and never restores it. decimal.Parse and
                // DateTime.Parse use the current culture, so under en-US the text 1234.56 reads as
                // one thousand two hundred thirty-four and fifty-six hundredths; a culture with a
                // comma as decimal separator would read it differently.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                ProjetoBase.Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].",
                    codIbgeMunicipio));

                // bool.TryParse accepts true or false in any letter case. Any other text,
                // including null, makes it return false and assign false through the out argument,
                // and the error below is logged. For example "True" sets the flag, while "1"
                // leaves it false and logs.
                if (!bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100Continue), out SetExpect100Continue))
                {
                    // After a failed TryParse the out argument already holds false; this line
                    // states that result explicitly before logging.
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        /// <summary>
        /// Entry point for a TXT lot. The content goes unchanged to RecepcionarLoteRpsTxt, which
        /// parses it, builds the XML lot and sends it; the certificate reference and password pass
        /// through untouched.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push(MethodBase.GetCurrentMethod().Name))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GovBRV104.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ",
                    codIbgeMunicipio));

                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Two-step lot query. It first asks the service for the lot's situation. When the parsed
        /// situation is 2 or lower, that situation response is returned as is; otherwise
        /// ConsultarLoteRps is issued with the same arguments, its response is returned and the
        /// first response is dropped.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push(MethodBase.GetCurrentMethod().Name))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GovBRV104.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ",
                    codIbgeMunicipio));

                // The situation response is passed on as text. If converting it yields no Situacao
                // line, ProcessarConsultaSituacao gives -1 instead of a situation number.
                var retConsulta = ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
                int retorno = ProcessarConsultaSituacao(retConsulta);
                // Worked cases: a Situacao line whose third field is 4 gives retorno 4, so a
                // second request goes out through ConsultarLoteRps. A missing Situacao line gives
                // -1, which is not above 2, so the situation text itself is returned.
                return retorno <= 2 ? retConsulta : ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Extracts the numeric situation from a situation response. ConverterXml2Txt first turns
        /// the XML into pipe-separated text lines; the first line beginning with Situacao is picked
        /// and its third field is parsed as an int. It returns -1 when no such line exists. An
        /// unparsable or absent third field throws from int.Parse or from the array index, and this
        /// method has no catch for it.
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            int retorno;

            using (ThreadContext.Stacks["NDC"].Push(MethodBase.GetCurrentMethod().Name))
            {
                // The municipality code is only used for logging inside ConverterXml2Txt, so an
                // empty string is passed. If conversion fails, the text comes from
                // RetNfseEasy.MsgErrToStringTxt instead of the converted lines.
                string retXmlTxt = ConverterXml2Txt("", consulta);
                // Splitting on each character of Environment.NewLine and dropping empty entries
                // copes with CRLF endings. Where NewLine is carriage return plus line feed, the
                // text a CRLF b splits on both characters and yields only a and b.
                string[] splitRetorno = retXmlTxt.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // Only the first matching line counts; any later Situacao line is ignored.
                string strSituacao = splitRetorno.FirstOrDefault(x => x.StartsWith("Situacao"));
                if (strSituacao == null)
                {
                    ProjetoBase.Log.Debug(string.Format("Erro no ConsultarSituacaoLoteRps {0}", consulta));
                    retorno = -1;
                }
                else
                {
                    // Splits on the pipe character. A line such as Situacao|x|3 gives the fields
                    // Situacao, x and 3, and index 2 is the value parsed.
                    string[] splitSituacao = strSituacao.Split("|".ToCharArray());
                    retorno = int.Parse(splitSituacao[2]);
                }
            }
            return retorno;
        }

        /// <summary>
        /// Forwards unchanged to CancelarNfse, which builds the cancellation request, signs it and
        /// sends it.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push(MethodBase.GetCurrentMethod().Name))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GovBRV104.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", 
                    codIbgeMunicipio));

                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Diagnostic round trip that calls no service: it logs, then formats the municipality code
        /// and the text back into a message string.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push(MethodBase.GetCurrentMethod().Name))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GovBRV104.Echo(). codIbgeMunicípio:[{0}].",
                    codIbgeMunicipio));

                return string.Format("Método chamado GovBRV104.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].",
                    codIbgeMunicipio, texto);
            }
        }

        /// <summary>
        /// Converts a service XML response into the pipe-delimited text form through
        /// ProtocoloGovBRV104.GetProtocolo. Any exception is logged together with the full XML and
        /// replaced by an error in the same text form, so the caller receives a string rather than
        /// an exception.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push(MethodBase.GetCurrentMethod().Name))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GovBRV104.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ",
                    codIbgeMunicipio));

                try
                {
                    // Deserializa e converte o Objeto para Texto
                    return ProtocoloGovBRV104.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error(string.Format("[GovBRV104] " +
                            "Erro em ws.InternalRecepcionarLoteRps()." +
                            "{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}" +
                            "Codigo Municipio: [{1}], {0}XML Recebido: {2}",
                            Environment.NewLine, codIbgeMunicipio, xml), ex);
                    // The error is stored in the thread's retNfseEasy and rendered with
                    // MsgErrToStringTxt, not SerializeToXml. This keeps the failure output of this
                    // method in text form like its success output.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", ex.Message);
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// Takes a lot that is already XML and skips TXT parsing and object building. It goes
        /// straight to InternalRecepcionarLoteRps, which checks the certificate, signs and sends.
        /// </summary>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push(MethodBase.GetCurrentMethod().Name))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GovBRV104.RecepcionarLoteRps(). codIbgeMunicípio:[{0}] ",
                    codIbgeMunicipio));

                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Turns a TXT lot into the EnviarLoteRpsEnvio object, serializes it to XML and sends it
        /// through InternalRecepcionarLoteRps. A leading GN selects the generic layout and anything
        /// else selects the Abrasf layout. posicaoCodigo records which step or field was being
        /// processed, so the catch at the end can say where an exception happened.
        /// </summary>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push(MethodBase.GetCurrentMethod().Name))
            {
                // Set again here because this method may run on a different thread from the one
                // that ran the constructor. The decimal and DateTime parsing in InicializarAbrasf
                // and InicializarGenerico uses the current culture.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                ProjetoBase.Log.Debug(string.Format(
                    "Entrando no método GovBRV104.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));
                ProjetoBase.Log.Debug("Entrando no método Webiss.Echo. Município: " + codIbgeMunicipio);
                ProjetoBase.Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");

                // Starts empty so the catch block can still build its message when the failure
                // comes before the first label is set.
                string posicaoCodigo = "";

                try
                {
                    // Both holders are created up front, but only the branch taken uses one. There
                    // the out argument replaces the initial instance; the other holder keeps its
                    // empty object and is not read.
                    var loteRpsAbrasf = new Entidades.LoteRpsAbrasf();
                    var loteRps = new Entidades.Generico.Lote();

                    // String.StartsWith with a string argument compares with the current culture,
                    // set to en-US above. A lot starting with GN picks the generic layout and any
                    // other start goes to the Abrasf parser. A null content throws here and ends
                    // in the catch below.
                    bool isGenerico = conteudoLoteTxt.StartsWith("GN");

                    // If either generator throws instead of returning false, the catch reports
                    // this label.
                    posicaoCodigo = "Iniciando validação de dados.";

                    if (isGenerico)
                    {
                        // When the TXT fails validation, the generator returns false and hands
                        // back its own RetNfseEasy through the thread's slot. That object is
                        // serialized and returned, and nothing is built or sent.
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

                    // posicaoCodigo is an out argument, so the builder writes straight into this
                    // method's variable. Each label the builder sets is visible here at once, and
                    // if the builder throws midway the catch below reports the last label reached,
                    // for example Aliquota.
                    var enviarLoteRpsEnvio = isGenerico
                        ? InicializarGenerico(out posicaoCodigo, loteRps)
                        : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    #region [ CONVESÃO PARA XML ]

                    ProjetoBase.Log.Debug("Inicia serialização do lote.");

                    //efetua a serialização
                    MemoryStream ms = XmlUtils.SerializeToXmlStream(enviarLoteRpsEnvio);
                    // Rewinding puts the reader at the start of whatever
                    // XmlUtils.SerializeToXmlStream wrote. If the position stayed at the end,
                    // ReadToEnd would return an empty string and an empty lot would be sent.
                    ms.Flush();
                    ms.Position = 0;
                    // StreamReader.Close also closes the stream it wraps, so the later ms.Close
                    // acts on a stream that is already closed, which MemoryStream allows.
                    StreamReader sr = new StreamReader(ms);
                    string lote = sr.ReadToEnd();
                    sr.Close();
                    ms.Close();

                    #endregion

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";
                    // The serialized lot is sent as plain XML text; namespace cleanup and signing
                    // happen inside InternalRecepcionarLoteRps.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, lote, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // The message joins the last step label with the exception text, for example
                    // Erro em RecepcionarLoteRpsTxt: Valor Serviços. Erro: followed by the parse
                    // error when ValorServicos is not a number. It becomes the detail of the -1037
                    // response.
                    string msg = "(GovBRV104) Erro em RecepcionarLoteRpsTxt: " + posicaoCodigo + ". Erro: " + ex.Message;
                    ProjetoBase.Log.Error(msg, ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Queries a lot's situation by protocol. It builds ConsultarSituacaoLoteRpsEnvio from the
        /// provider CNPJ, municipal registration and protocol, serializes it, posts it unsigned
        /// through the queries client and returns the raw response. The certificate is loaded only
        /// so that its status can stop the request early.
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push(MethodBase.GetCurrentMethod().Name))
            {
                ProjetoBase.Log.Debug(string.Format(
                    "Entrando no método GovBRV104.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    // Paired with RestoreValidation in the finally block, so any return inside the
                    // try, including the certificate error returns, still restores it.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;

                    // The third argument is true whenever the X509KeyStorageFlags application
                    // setting holds any non-blank text; the setting's value itself is not read
                    // here. The certificate's status comes back through situacaoCertificado.
                    X509Certificate2 x509 = CertificadoUtils.GetCertificate(
                        certFileNameOrThumbPrint
                        , senha
                        , !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags)
                        , out situacaoCertificado);

                    // Three statuses map to fixed error responses: incomplete chain gives -1058,
                    // expired gives -1059 and null or absent gives -1060. Any other status that is
                    // not OK matches no case, leaves the switch and the request goes on.
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CERT_CADEIA_INCOMPLETA:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CERT_EXPIRADO:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CERT_NULO:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    // The query body carries only the provider identification and the protocol.
                    // Empty or null values are copied as given and are not checked here.
                    ConsultarSituacaoLoteRpsEnvio xmlConsulta = new ConsultarSituacaoLoteRpsEnvio();
                    xmlConsulta.Prestador = new tcIdentificacaoPrestador();
                    xmlConsulta.Prestador.Cnpj = cnpj;
                    xmlConsulta.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    xmlConsulta.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");

                    // XmlUtils.Serialize produces the text that is sent as the single string
                    // argument of the service operation.
                    string xmlConsultaSerializado = XmlUtils.Serialize(xmlConsulta);

                    #region [ CONEXÃO COM O SERVIÇO ]

                    // A new client is built on each call. WsHelper.GetService receives it with the
                    // municipality code, and only after that is the service operation invoked.
                    var ws = GetConsultasClient();
                    WsHelper.GetService<NFSEConsultasClient, INFSEConsultas>(ws, codIbgeMunicipio);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GovBRV104) ws.ConsultarSituacaoLoteRps().");

                    // The response string is returned as received, without parsing; the caller
                    // decides how to read it.
                    string retornoNFSe = ws.ConsultarSituacaoLoteRps(xmlConsultaSerializado);

                    ProjetoBase.Log.Debug("Retorno do ws.ConsultarSituacaoLoteRps(): " +
                                         Environment.NewLine +
                                         FormatarUtils.GetFormatXml(retornoNFSe));

                    return retornoNFSe;

                    #endregion
                }
                catch (CryptographicException ex)
                {
                    // The catch order matters: C# requires CryptographicException and WebException
                    // to come before Exception. Each catch maps to its own code: -1028 for
                    // cryptographic errors, -1026 for network errors and an operation-specific
                    // code for anything else. The extracted message and stack trace become the
                    // response detail.
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsGovBRV104) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroTxt);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsGovBRV104) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erroTxt);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsGovBRV104) ws.ConsultarSituacaoLoteRps().", ex);
                    // -1032 marks a failure in this situation query; the other operations use the
                    // neighbouring codes -1033 to -1037.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", erroTxt);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs after any exit from the try, returns included, and undoes the override
                    // made at its start.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Looks up an NFS-e by RPS number, series and type. It uses the same certificate check and
        /// unsigned query pattern as the situation query, with the RPS identification added to the
        /// request body.
        /// </summary>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push(MethodBase.GetCurrentMethod().Name))
            {
                ProjetoBase.Log.Debug(string.Format(
                    "Entrando no método GovBRV104.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;

                    X509Certificate2 x509 = CertificadoUtils.GetCertificate(
                        certFileNameOrThumbPrint
                        , senha
                        , !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags)
                        , out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CERT_CADEIA_INCOMPLETA:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CERT_EXPIRADO:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CERT_NULO:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    ConsultarNfseRpsEnvio xmlConsulta = new ConsultarNfseRpsEnvio();
                    xmlConsulta.Prestador = new tcIdentificacaoPrestador();
                    xmlConsulta.Prestador.Cnpj = cnpj;
                    xmlConsulta.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    xmlConsulta.IdentificacaoRps = new tcIdentificacaoRps();
                    xmlConsulta.IdentificacaoRps.Numero = numRps;
                    xmlConsulta.IdentificacaoRps.Serie = serieRps;

                    try
                    {
                        // Convert.ToSByte accepts only -128 to 127. The text 1 gives 1, while 300
                        // overflows and A is not a number, and both of those land in the catch
                        // below. A null tipoRps converts to 0 without an exception.
                        xmlConsulta.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This failure returns a bare message string, not a serialized
                        // RetNfseEasy; the finally block still restores validation.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");

                    string xmlConsultaSerializado = XmlUtils.Serialize(xmlConsulta);

                    #region [ CONEXÃO COM O SERVIÇO ]

                    var ws = GetConsultasClient();
                    WsHelper.GetService<NFSEConsultasClient, INFSEConsultas>(ws, codIbgeMunicipio);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GovBRV104) ws.ConsultarNfsePorRps().");

                    string retornoNFSe = ws.ConsultarNfsePorRps(xmlConsultaSerializado);

                    ProjetoBase.Log.Debug("Retorno do ws.ConsultarNfsePorRps(): " +
                                         Environment.NewLine +
                                         FormatarUtils.GetFormatXml(retornoNFSe));

                    return retornoNFSe;

                    #endregion
                }
                catch (CryptographicException ex)
                {
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GovBRV104) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroTxt);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GovBRV104) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erroTxt);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GovBRV104) ws.ConsultarNfsePorRps().", ex);
                    // -1033 identifies failures in this lookup; the two catches above use the
                    // shared codes.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", erroTxt);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Fetches the full content of a lot by protocol. It uses the same request shape as the
        /// situation query but calls the ConsultarLoteRps operation. ConsultarLoteGenerico calls it
        /// only when the situation step returns a value above 2.
        /// </summary>
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push(MethodBase.GetCurrentMethod().Name))
            {
                ProjetoBase.Log.Debug(string.Format(
                    "Entrando no método GovBRV104.ConsultarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;

                    X509Certificate2 x509 = CertificadoUtils.GetCertificate(
                        certFileNameOrThumbPrint
                        , senha
                        , !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags)
                        , out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CERT_CADEIA_INCOMPLETA:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CERT_EXPIRADO:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CERT_NULO:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    // Provider CNPJ, municipal registration and protocol are the only fields sent.
                    ConsultarLoteRpsEnvio xmlConsulta = new ConsultarLoteRpsEnvio();
                    xmlConsulta.Prestador = new tcIdentificacaoPrestador();
                    xmlConsulta.Prestador.Cnpj = cnpj;
                    xmlConsulta.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    xmlConsulta.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");

                    string xmlConsultaSerializado = XmlUtils.Serialize(xmlConsulta);

                    #region [ CONEXÃO COM O SERVIÇO ]

                    var ws = GetConsultasClient();
                    WsHelper.GetService<NFSEConsultasClient, INFSEConsultas>(ws, codIbgeMunicipio);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GovBRV104) ws.ConsultarLoteRps().");

                    string retornoNFSe = ws.ConsultarLoteRps(xmlConsultaSerializado);

                    ProjetoBase.Log.Debug("Retorno do ws.ConsultarNfsePorRps(): " +
                                         Environment.NewLine +
                                         FormatarUtils.GetFormatXml(retornoNFSe));

                    return retornoNFSe;

                    #endregion
                }
                catch (CryptographicException ex)
                {
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GovBRV104) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroTxt);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GovBRV104) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erroTxt);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GovBRV104) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", erroTxt);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Forwards all filters unchanged to ConsultarNfse.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push(MethodBase.GetCurrentMethod().Name))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método GovBRV104.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ",
                    codIbgeMunicipio));

                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Searches NFS-e by any combination of number, issue period, taker and intermediary. The
        /// provider identification is always set. Each optional filter is added to the request
        /// object only when its input is non-empty, so an empty filter is left out of the query.
        /// </summary>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfSe, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push(MethodBase.GetCurrentMethod().Name))
            {
                ProjetoBase.Log.Debug(string.Format(
                    "Entrando no método GovBRV104.ConsultarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;

                    X509Certificate2 x509 = CertificadoUtils.GetCertificate(
                        certFileNameOrThumbPrint
                        , senha
                        , !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags)
                        , out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CERT_CADEIA_INCOMPLETA:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CERT_EXPIRADO:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CERT_NULO:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    ConsultarNfseEnvio xmlConsulta = new ConsultarNfseEnvio();

                    xmlConsulta.Prestador = new tcIdentificacaoPrestador();
                    xmlConsulta.Prestador.Cnpj = cnpjEmissor;
                    xmlConsulta.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    // When the number is empty, NumeroNfse stays unset and the query has no number
                    // filter.
                    if (!string.IsNullOrEmpty(numNfSe)) xmlConsulta.NumeroNfse = numNfSe;
                    // The period is added only when both dates are given; a single date on its own
                    // is dropped. ConvertUtils.StringToDate turns each text into a date, and any
                    // exception there is handled by the general catch with -1035.
                    if (!string.IsNullOrEmpty(dataInicial) && !string.IsNullOrEmpty(dataFinal))
                    {
                        xmlConsulta.PeriodoEmissao = new ConsultarNfseEnvioPeriodoEmissao();
                        xmlConsulta.PeriodoEmissao.DataInicial = ConvertUtils.StringToDate(dataInicial);
                        xmlConsulta.PeriodoEmissao.DataFinal = ConvertUtils.StringToDate(dataFinal);
                    }
                    // The taker filter depends on cnpjTomador alone; an inscricaoTomador given
                    // without a document number is ignored.
                    if (!string.IsNullOrEmpty(cnpjTomador))
                    {
                        xmlConsulta.Tomador = new tcIdentificacaoTomador();
                        xmlConsulta.Tomador.CpfCnpj = new tcCpfCnpj();
                        xmlConsulta.Tomador.CpfCnpj.Item = cnpjTomador;
                        // RemoveFormat strips the listed separators before the length test. A
                        // formatted CNPJ of 18 characters leaves 14 digits and is tagged Cnpj,
                        // while a CPF leaves 11 digits and is tagged Cpf. Item keeps the value as
                        // passed, separators included.
                        if (FormatarUtils.RemoveFormat(cnpjTomador, ".-/").Length > 12)
                            xmlConsulta.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            xmlConsulta.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                        xmlConsulta.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }
                    // The intermediary follows the same rule: the block needs cnpjIntermediario,
                    // and the registration and company name are copied only inside it.
                    if (!string.IsNullOrEmpty(cnpjIntermediario))
                    {
                        xmlConsulta.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                        xmlConsulta.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        xmlConsulta.IntermediarioServico.CpfCnpj.Item = cnpjIntermediario;
                        if (FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/").Length > 12)
                            xmlConsulta.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            xmlConsulta.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                        xmlConsulta.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                        xmlConsulta.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");

                    string xmlConsultaSerializado = XmlUtils.Serialize(xmlConsulta);

                    ProjetoBase.Log.Debug("Documento XML do pedido de Consulta NFS-e sem Assinatura:" +
                                        Environment.NewLine +
                                        FormatarUtils.GetFormatXml(xmlConsultaSerializado));

                    #region [ CONEXÃO COM O SERVIÇO ]

                    #region [ CHAMADA DO MÉTODO CONSULTAR NFSE ]

                    // Uses the queries client like the other consultations; only cancellation and
                    // lot reception go through the generation client.
                    var consultasClient = GetConsultasClient();
                    WsHelper.GetService<NFSEConsultasClient, INFSEConsultas>(consultasClient, codIbgeMunicipio);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GovBRV104) ws.ConsultarNfse().");
                    string retornoNFSe = consultasClient.ConsultarNfse(xmlConsultaSerializado);
                    ProjetoBase.Log.Debug("Retorno do ws.ConsultarNfse(): " +
                                         Environment.NewLine +
                                         FormatarUtils.GetFormatXml(retornoNFSe));

                    return retornoNFSe;

                    #endregion

                    #endregion
                }
                catch (CryptographicException ex)
                {
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GovBRV104) ws.ConsultarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroTxt);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GovBRV104) ws.ConsultarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erroTxt);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GovBRV104) ws.ConsultarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", erroTxt);
                    return retNfseEasy.SerializeToXml();

                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Builds a cancellation request, signs it and posts it through the generation client.
        /// Unlike the queries, this method uses the loaded certificate object: it is passed to
        /// AssinaDocs.AssinaLote with the CancelarNfseEnvio/Pedido path.
        /// </summary>
        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push(MethodBase.GetCurrentMethod().Name))
            {
                ProjetoBase.Log.Debug(string.Format(
                    "Entrando no método GovBRV104.CancelarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;

                    X509Certificate2 x509 = CertificadoUtils.GetCertificate(
                        certFileNameOrThumbPrint
                        , senha
                        , !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags)
                        , out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CERT_CADEIA_INCOMPLETA:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CERT_EXPIRADO:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CERT_NULO:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    CancelarNfseEnvio xmlCancel = new CancelarNfseEnvio();
                    xmlCancel.Pedido = new tcPedidoCancelamento();
                    xmlCancel.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    xmlCancel.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                    xmlCancel.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = cnpj;
                    xmlCancel.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    xmlCancel.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The municipality code is trimmed and parsed as an int. Surrounding spaces
                    // are allowed, but any other non-digit text throws FormatException, which the
                    // general catch reports as -1036.
                    xmlCancel.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio =
                        Convert.ToInt32(codIbgeMunicipio.Trim());
                    xmlCancel.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;

                    // The id is Canc followed by the CNPJ and the NFS-e number, with no
                    // separators: CNPJ 11222333000144 and number 55 give Canc1122233300014455.
                    xmlCancel.Pedido.InfPedidoCancelamento.id = string.Format("Canc{0}{1}", cnpj, numNFSe);

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");

                    string bufferXml = XmlUtils.Serialize(xmlCancel);

                    // Namespace cleanup runs on the serialized text before signing. Any edit to
                    // the XML has to happen before AssinaLote, because the string read from its
                    // output is sent unchanged.
                    bufferXml = XmlUtils.RemoverNamespaceW3C(bufferXml, "CancelarNfseEnvio");

                    ProjetoBase.Log.Debug("Convertendo string para array de bytes");

                    // The XML is re-encoded as UTF-8 bytes in a memory stream because AssinaLote
                    // takes a stream.
                    var msCancel = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(bufferXml));

                    #region [ ASSINATURA DO CANCELAMENTO ]

                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");

                    // The stream returned by AssinaLote replaces msCancel, and that stream, not
                    // the input, is read back into the string that is sent.
                    msCancel = AssinaDocs.AssinaLote(msCancel, "CancelarNfseEnvio/Pedido", x509);

                    string xmlCancelamentoAssinado = XmlUtils.MsToString(msCancel);

                    ProjetoBase.Log.Debug("Documento XML do pedido de Cancelamento Assinado:" +
                                        Environment.NewLine +
                                        FormatarUtils.GetFormatXml(xmlCancelamentoAssinado));

                    #endregion

                    #region [ CONEXÃO COM O SERVIÇO ]

                    // Cancellation is an operation of the generation service, not the queries
                    // service, so this method uses the NFSEGeracaoClient setup.
                    var gerarNFseClient = GetGeracaoClient();
                    WsHelper.GetService<NFSEGeracaoClient, INFSEGeracao>(gerarNFseClient, codIbgeMunicipio);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GovBRV104) ws.CancelarNfse().");
                    string retornoNFSe = gerarNFseClient.CancelarNfse(xmlCancelamentoAssinado);
                    ProjetoBase.Log.Debug("Retorno do ws.CancelarNfse(): " +
                                         Environment.NewLine +
                                         FormatarUtils.GetFormatXml(retornoNFSe));

                    return retornoNFSe;

                    #endregion
                }
                catch (CryptographicException ex)
                {
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GovBRV104) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroTxt);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GovBRV104) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erroTxt);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GovBRV104) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", erroTxt);
                    return retNfseEasy.SerializeToXml();

                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #region [ METODOS PARTICULARES ]

        /// <summary>
        /// Shared sending path for lots. RecepcionarLoteRps calls it with ready XML and
        /// RecepcionarLoteRpsTxt calls it after building the lot. It checks the certificate, strips
        /// namespaces under the EnviarLoteRpsEnvio root, signs at that root, posts the result
        /// through the generation client and returns the raw response. It is static because it uses
        /// no instance state.
        /// </summary>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push(MethodBase.GetCurrentMethod().Name))
            {
                ProjetoBase.Log.Debug(string.Format(
                   "Entrando no método GovBRV104.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                   codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    // The override happens before the certificate is loaded, and the finally block
                    // restores it on every exit, including the certificate error returns below.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Mensagem de debug na aplicação
                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    #region [ ASSINATURA DOS RPS/LOTE ]

                    /*****************************************************
                    * As NFS-e's Abrasf podem serem assinadas no RPS ou no Lote (Verificar com o Municipio)
                    * Algumas municipalidades fazem a recepção de um Lote RPS já assinado
                    *****************************************************/

                    string tagRaiz = "EnviarLoteRpsEnvio";

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;

                    X509Certificate2 x509 = CertificadoUtils.GetCertificate(
                        certFileNameOrThumbPrint
                        , senha
                        , !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags)
                        , out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CERT_CADEIA_INCOMPLETA:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CERT_EXPIRADO:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.CERT_NULO:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    // The same root name, tagRaiz, drives both namespace removal and signing
                    // below. A change to the root element has to be made there, and both steps
                    // follow it.
                    ProjetoBase.Log.Debug("Certificado carregado.");

                    // Remover namespaces desnecessários
                    conteudoLoteXml = XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, tagRaiz);

                    // Converte o XML recebido em um array de bytes
                    var ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    // Iniciar Assinatura
                    string loteRpsAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(ms, tagRaiz, x509));

                    ProjetoBase.Log.Debug("Assinatura do lote terminada. NFS-e assinada:" +
                                        Environment.NewLine +
                                        FormatarUtils.GetFormatXml(loteRpsAssinado));

                    #endregion

                    #region [ CONEXÃO COM O SERVIÇO ]

                    // Each call builds a new generation client; WsHelper.GetService receives it
                    // with the municipality code before RecepcionarLoteRps is invoked.
                    var ws = GetGeracaoClient();
                    WsHelper.GetService<NFSEGeracaoClient, INFSEGeracao>(ws, codIbgeMunicipio);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GovBRV104) ws.RecepcionarLoteRps().");

                    // The signed string is the exact payload. Whatever string the service returns
                    // goes back to the caller without interpretation.
                    string retorno = ws.RecepcionarLoteRps(loteRpsAssinado);

                    ProjetoBase.Log.Debug("Retorno do ws.RecepcionarLoteRps(): " +
                        Environment.NewLine +
                        FormatarUtils.GetFormatXml(retorno));

                    return retorno;

                    #endregion
                }
                catch (CryptographicException ex)
                {
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GovBRV104) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroTxt);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GovBRV104) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erroTxt);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string erroTxt = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (GovBRV104) ws.InternalRecepcionarLoteRps().", ex);
                    // -1037 is the same code RecepcionarLoteRpsTxt uses for its own failures, so a
                    // caller of the TXT path sees one code whether building or sending failed.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", erroTxt);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Creates the generation client in code rather than from configuration. It uses a
        /// BasicHttpBinding in TransportCredentialOnly mode named basic_INFSEGeracao, UserName as
        /// the message credential type, and a fixed endpoint address. A new binding and client are
        /// made on each call, so requests share nothing.
        /// </summary>
        private static NFSEGeracaoClient GetGeracaoClient()
        {
            var binding = new BasicHttpBinding(BasicHttpSecurityMode.TransportCredentialOnly);
            binding.Name = "basic_INFSEGeracao";
            binding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.UserName;

            var ws = new NFSEGeracaoClient(binding,
                new EndpointAddress("http://tempuri.org"));

            return ws;
        }

        /// <summary>
        /// Same construction as GetGeracaoClient but for the queries contract, with the binding
        /// named basic_INFSEConsultas.
        /// </summary>
        private static NFSEConsultasClient GetConsultasClient()
        {
            var binding = new BasicHttpBinding(BasicHttpSecurityMode.TransportCredentialOnly);
            binding.Name = "basic_INFSEConsultas";
            binding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.UserName;

            var ws = new NFSEConsultasClient(binding,
                new EndpointAddress("http://tempuri.org"));

            return ws;
        }

        #endregion
      
        #region [ MONTAR LOTE - RPS'S ]

        /// <summary>
        /// Maps the parsed Abrasf TXT lot onto the service's lot classes. For each RPS it fills
        /// identification, dates, flags, amounts, provider, taker, intermediary and construction
        /// data. It then wraps the array in an EnviarLoteRpsEnvio with lot-level identification.
        /// posicaoCodigo is updated before risky conversions so the caller's catch can trace a
        /// thrown parse error to a field; this method catches nothing.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, Entidades.LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";

            // RPS's
            var listaRps = new tcRps[loteRpsAbrasf.ListaRps.Count];

            // count indexes the array during the foreach, which gives no index of its own. The
            // array is sized to ListaRps.Count, so each RPS lands in its own slot. An empty list
            // gives a zero-length array and a lot with zero RPS.
            int count = 0;

            foreach (Entidades.RpsAbrasf rps in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (count + 1) + ".");

                tcRps rpsArq = new tcRps();

                tcInfRps infRpsArq = new tcInfRps();
                rpsArq.InfRps = infRpsArq;
                // sbyte.Parse needs a number from -128 to 127. An empty or non-numeric Tipo throws
                // here. For the first RPS the label still reads Inicia loop; for later ones it
                // holds the last label set during the previous RPS.
                infRpsArq.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = rps.Num,
                    Serie = rps.Serie,
                    Tipo = sbyte.Parse(rps.Tipo)
                };

                // Without an explicit IdRps, the id is Rps followed by number, series and type
                // with no separator: number 15, series A and type 1 give Rps15A1.
                if (!string.IsNullOrEmpty(rps.IdRps))
                    infRpsArq.id = rps.IdRps;
                else
                    infRpsArq.id = "Rps" + rps.Num + rps.Serie + rps.Tipo;

                posicaoCodigo = "DataEmissao";
                // DateTime.Parse follows the current culture, which is en-US when reached through
                // RecepcionarLoteRpsTxt, so slash dates are read month first and ISO dates are
                // also accepted. Text that does not parse throws under the DataEmissao label.
                infRpsArq.DataEmissao = DateTime.Parse(rps.DataEmissao); ;

                posicaoCodigo = "NaturezaOperacao";
                // The value goes through int first and is then narrowed: 1 gives 1, while a value
                // outside -128 to 127 overflows in ToSByte. A null NaturezaOperacao converts to 0
                // through Convert.ToInt32.
                infRpsArq.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacao));

                posicaoCodigo = "RegimeEspecialTributacao";
                // RegimeEspecialTributacao is optional. Its Specified flag is set only together
                // with a value, and under the XmlSerializer convention a false Specified flag
                // leaves the element out of the XML.
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    infRpsArq.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    infRpsArq.RegimeEspecialTributacaoSpecified = true;
                }

                string sOptanteSimplesNacional = rps.OptanteSimplesNacional;
                // Only S or 1 count as yes and become 1; any other value, including N, 0, empty or
                // null, becomes 2. The same rule applies to IncentivadorCultural and, further
                // down, to IssRetido.
                infRpsArq.OptanteSimplesNacional = (sbyte)(((sOptanteSimplesNacional == "S") || (sOptanteSimplesNacional == "1")) ? 1 : 2);

                string sIncentivadorCultural = rps.IncentivadorCultural;
                infRpsArq.IncentivadorCultural = (sbyte)(((sIncentivadorCultural == "S") || (sIncentivadorCultural == "1")) ? 1 : 2);

                infRpsArq.Status = ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RpsSubstituida";
                // A substitution block is written only when NumSubst has text. Its series and type
                // are taken as given, with no check that they are filled.
                if (!string.IsNullOrEmpty(rps.NumSubst))
                {
                    infRpsArq.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rps.NumSubst,
                        Serie = rps.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubst)
                    };
                }

                // Servico and Valores are created together so the assignments below can write into
                // them without null checks.
                infRpsArq.Servico = new tcDadosServico { Valores = new tcValores() };

                posicaoCodigo = "Valor Serviços";
                // ValorServicos is the one amount parsed unconditionally: empty or non-numeric
                // text throws with the label Valor Serviços.
                infRpsArq.Servico.Valores.ValorServicos = decimal.Parse(rps.ValorServicos);

                // Each optional amount has the same shape. It is included only when the text is
                // non-empty and parses to more than zero, so 0 or 0.00 counts as absent and its
                // Specified flag stays false. decimal.Parse runs in the condition before the label
                // is set, so a bad amount is reported under the label of the previous step.
                if (!string.IsNullOrEmpty(rps.ValorDeducoes) && decimal.Parse(rps.ValorDeducoes) > decimal.Zero)
                {
                    posicaoCodigo = "Valor deduções";
                    infRpsArq.Servico.Valores.ValorDeducoes = decimal.Parse(rps.ValorDeducoes);
                    infRpsArq.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorPis) && decimal.Parse(rps.ValorPis) > decimal.Zero)
                {
                    posicaoCodigo = "Valor PIS";
                    infRpsArq.Servico.Valores.ValorPis = decimal.Parse(rps.ValorPis);
                    infRpsArq.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorCofins) && decimal.Parse(rps.ValorCofins) > decimal.Zero)
                {
                    posicaoCodigo = "Valor Cofins";
                    infRpsArq.Servico.Valores.ValorCofins = decimal.Parse(rps.ValorCofins);
                    infRpsArq.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorInss) && decimal.Parse(rps.ValorInss) > decimal.Zero)
                {
                    posicaoCodigo = "Valor INSS";
                    infRpsArq.Servico.Valores.ValorInss = decimal.Parse(rps.ValorInss);
                    infRpsArq.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorIr) && decimal.Parse(rps.ValorIr) > decimal.Zero)
                {
                    posicaoCodigo = "Valor IR";
                    infRpsArq.Servico.Valores.ValorIr = decimal.Parse(rps.ValorIr);
                    infRpsArq.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorCsll) && decimal.Parse(rps.ValorCsll) > decimal.Zero)
                {
                    posicaoCodigo = "Valor CSLL";
                    infRpsArq.Servico.Valores.ValorCsll = decimal.Parse(rps.ValorCsll);
                    infRpsArq.Servico.Valores.ValorCsllSpecified = true;
                }

                posicaoCodigo = "IssRetido";
                string sIssRetido = rps.IssRetido;
                // IssRetido is written every time, as 1 or 2, unlike the optional amounts around
                // it.
                infRpsArq.Servico.Valores.IssRetido = (sbyte)(((sIssRetido == "S") || (sIssRetido == "1")) ? 1 : 2);

                if (!string.IsNullOrEmpty(rps.OutrasRetencoes) && decimal.Parse(rps.OutrasRetencoes) > decimal.Zero)
                {
                    posicaoCodigo = "Outras Retenções";
                    infRpsArq.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.OutrasRetencoes);
                    infRpsArq.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.BaseCalculo) && decimal.Parse(rps.BaseCalculo) > decimal.Zero)
                {
                    posicaoCodigo = "Base Cálculo";
                    infRpsArq.Servico.Valores.BaseCalculo = decimal.Parse(rps.BaseCalculo);
                    infRpsArq.Servico.Valores.BaseCalculoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Aliquota) && decimal.Parse(rps.Aliquota) > decimal.Zero)
                {
                    posicaoCodigo = "Aliquota";
                    // The parsed value is scaled by 0.01: 5 becomes 0.05 and 2.5 becomes 0.025.
                    infRpsArq.Servico.Valores.Aliquota = decimal.Parse(rps.Aliquota) * 0.01M;
                    infRpsArq.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorLiquidoNfse) && decimal.Parse(rps.ValorLiquidoNfse) > decimal.Zero)
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infRpsArq.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rps.ValorLiquidoNfse);
                    infRpsArq.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorIssRetido) && decimal.Parse(rps.ValorIssRetido) > decimal.Zero)
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infRpsArq.Servico.Valores.ValorIssRetido = decimal.Parse(rps.ValorIssRetido);
                    infRpsArq.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorIss) && decimal.Parse(rps.ValorIss) > decimal.Zero)
                {
                    posicaoCodigo = "Valor ISS";
                    infRpsArq.Servico.Valores.ValorIss = decimal.Parse(rps.ValorIss);
                    infRpsArq.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.DescontoCondicionado) && decimal.Parse(rps.DescontoCondicionado) > decimal.Zero)
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infRpsArq.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.DescontoCondicionado);
                    infRpsArq.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.DescontoIncondicionado) && decimal.Parse(rps.DescontoIncondicionado) > decimal.Zero)
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infRpsArq.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.DescontoIncondicionado);
                    infRpsArq.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // ItemListaServico and, below, Discriminacao are copied as they stand, whether or
                // not they have text.
                infRpsArq.Servico.ItemListaServico = rps.ItemListaServico;

                // Convert.ToInt32 throws for non-numeric CNAE text. The label is set first, so
                // such an error is reported as Código CNAE.
                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infRpsArq.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    infRpsArq.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    infRpsArq.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;

                infRpsArq.Servico.Discriminacao = rps.Discriminacao;

                // The service municipality code is parsed when present but, unlike CNAE, has no
                // Specified flag to set.
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infRpsArq.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }

                // The provider's document goes into Cnpj whatever its length; no Cpf or Cnpj
                // choice is made for the provider.
                infRpsArq.Prestador = new tcIdentificacaoPrestador
                {
                    Cnpj = rps.CpfCnpjPrestador,
                    InscricaoMunicipal = rps.InscricaoPrestador
                };

                // A taker object is attached even when every taker field is empty; its parts below
                // are filled only from non-empty inputs.
                infRpsArq.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(rps.RazaoSocialTomador))
                    infRpsArq.Tomador.RazaoSocial = rps.RazaoSocialTomador;

                // The identification block is created when either the document or the municipal
                // registration is present, and each one is copied only if it has text.
                if (!string.IsNullOrEmpty(rps.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";

                    infRpsArq.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rps.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        // The choice uses the raw length: more than 11 characters tags Cnpj, so 11
                        // digits give Cpf and 14 give Cnpj. Unlike ConsultarNfse, no separators
                        // are stripped before the test.
                        infRpsArq.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj { Item = rps.CpfCnpjTomador, ItemElementName = (rps.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf) };
                    }

                    if (!string.IsNullOrEmpty(rps.InscricaoTomador))
                        infRpsArq.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.InscricaoTomador;
                }

                // Address data is used only when the street text exists. Number and Uf are then
                // copied even if empty, while complement, district, city code and CEP each need
                // their own text.
                if (!string.IsNullOrEmpty(rps.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";

                    infRpsArq.Tomador.Endereco = new tcEndereco { Endereco = rps.EnderecoTomador, Numero = rps.NumeroEnderecoTomador };

                    if (!string.IsNullOrEmpty(rps.ComplementoTomador))
                        infRpsArq.Tomador.Endereco.Complemento = rps.ComplementoTomador;

                    if (!string.IsNullOrEmpty(rps.BairroTomador))
                        infRpsArq.Tomador.Endereco.Bairro = rps.BairroTomador;

                    if (!string.IsNullOrEmpty(rps.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        // The taker's city code is parsed as an int and marked as specified;
                        // non-numeric text throws under its label.
                        infRpsArq.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.CodigoMunicipioTomador);
                        infRpsArq.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infRpsArq.Tomador.Endereco.Uf = rps.UfTomador;

                    if (!string.IsNullOrEmpty(rps.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        // int.Parse accepts only digits, apart from a sign and surrounding spaces,
                        // so a CEP written with a hyphen throws under Cep do Tomador. Leading
                        // zeros are lost in the int: 01234567 becomes 1234567.
                        infRpsArq.Tomador.Endereco.Cep = int.Parse(rps.CepTomador);
                        infRpsArq.Tomador.Endereco.CepSpecified = true;
                    }
                }

                // Contact data is attached when the email or the phone is present, and each field
                // is copied only when it has text.
                if (!string.IsNullOrEmpty(rps.EmailTomador) || !string.IsNullOrEmpty(rps.TelefoneTomador))
                {
                    infRpsArq.Tomador.Contato = new tcContato();

                    if (!string.IsNullOrEmpty(rps.EmailTomador))
                        infRpsArq.Tomador.Contato.Email = rps.EmailTomador;

                    if (!string.IsNullOrEmpty(rps.TelefoneTomador))
                        infRpsArq.Tomador.Contato.Telefone = rps.TelefoneTomador;
                }

                // The condition reduces to: company name, registration or document is non-empty.
                // For example, an RPS with only the intermediary's registration still gets an
                // IntermediarioServico holding just InscricaoMunicipal.
                if (!(string.IsNullOrEmpty(rps.RazaoSocialIntermediario) && string.IsNullOrEmpty(rps.InscricaoIntermediario))
                    || !string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";

                    infRpsArq.IntermediarioServico = new tcIdentificacaoIntermediarioServico();

                    if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario))
                        infRpsArq.IntermediarioServico.RazaoSocial = rps.RazaoSocialIntermediario;

                    if (!string.IsNullOrEmpty(rps.InscricaoIntermediario))
                        infRpsArq.IntermediarioServico.InscricaoMunicipal = rps.InscricaoIntermediario;

                    if (!string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infRpsArq.IntermediarioServico.CpfCnpj = new tcCpfCnpj { Item = rps.CpfCnpjIntermediario, ItemElementName = (rps.CpfCnpjIntermediario.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf) };
                    }
                }

                // The construction block depends on CCCodigoObra alone. CCArt is copied with it,
                // filled or not, and is ignored when there is no code.
                if (!string.IsNullOrEmpty(rps.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infRpsArq.ContrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rps.CCArt,
                        CodigoObra = rps.CCCodigoObra
                    };
                }

                // The finished RPS fills this iteration's slot before the index moves on.
                listaRps[count] = rpsArq;
                count++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";

            // Informações do Lote RPS
            var enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();

            var loteRps = new tcLoteRps();
            enviarLoteRpsEnvio.LoteRps = loteRps;
            // Lot-level identification comes from the lot header, not from any RPS.
            loteRps.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            loteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            loteRps.NumeroLote = loteRpsAbrasf.NumLote;

            // Fallback id: Lote followed by provider document, municipal registration and lot
            // number, with no separator. Document 11222333000144, registration 987 and lot 12 give
            // Lote1122233300014498712.
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                loteRps.id = loteRpsAbrasf.IdLote;
            else
                loteRps.id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;

            // QuantidadeRps is taken from the same list that sized the array, so the count matches
            // the number of entries.
            loteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;

            loteRps.ListaRps = listaRps;
            return enviarLoteRpsEnvio;
        }

        /// <summary>
        /// Mirrors InicializarAbrasf for the generic layout, which nests provider, taker,
        /// intermediary and amounts in sub-objects. Field mapping, optional-value rules,
        /// posicaoCodigo labels and id fallbacks are the same; only the source properties and their
        /// navigation differ. A null sub-object such as Tomador, Intermediario or Valores throws
        /// NullReferenceException on first access. RecepcionarLoteRpsTxt catches it and reports the
        /// current label.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Entidades.Generico.Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";

            // RPS's
            var listaRps = new tcRps[loteRps.ListaRps.Count];

            int count = 0;

            // Same indexing as the Abrasf loop: count walks the array sized from ListaRps.Count.
            foreach (Entidades.Generico.Rps rps in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (count + 1) + ".");

                tcRps rpsArq = new tcRps();

                tcInfRps infRpsArq = new tcInfRps();
                rpsArq.InfRps = infRpsArq;
                infRpsArq.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = rps.Numero,
                    Serie = rps.Serie,
                    Tipo = sbyte.Parse(rps.Tipo)
                };

                if (!string.IsNullOrEmpty(rps.Id))
                    infRpsArq.id = rps.Id;
                else
                    infRpsArq.id = "Rps" + rps.Numero + rps.Serie + rps.Tipo;

                posicaoCodigo = "DataEmissao";
                infRpsArq.DataEmissao = DateTime.Parse(rps.DataEmissao); ;

                posicaoCodigo = "NaturezaOperacao";
                // The nature of operation comes from NaturezaOperacaoExigibilidadeIss in this
                // layout. It is converted to int and narrowed to sbyte as in the Abrasf mapping,
                // with null giving 0.
                infRpsArq.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacaoExigibilidadeIss));

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    infRpsArq.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    infRpsArq.RegimeEspecialTributacaoSpecified = true;
                }

                string sOptanteSimplesNacional = rps.OptanteSimplesNacional;
                infRpsArq.OptanteSimplesNacional = (sbyte)(((sOptanteSimplesNacional == "S") || (sOptanteSimplesNacional == "1")) ? 1 : 2);

                // The cultural-incentive flag is read from IncentivadorCulturalFiscal; S or 1
                // become 1 and anything else becomes 2.
                string sIncentivadorCultural = rps.IncentivadorCulturalFiscal;
                infRpsArq.IncentivadorCultural = (sbyte)(((sIncentivadorCultural == "S") || (sIncentivadorCultural == "1")) ? 1 : 2);

                infRpsArq.Status = ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    infRpsArq.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rps.NumSubstituido,
                        Serie =  rps.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubstituido)
                    };
                }

                infRpsArq.Servico = new tcDadosServico { Valores = new tcValores() };

                posicaoCodigo = "Valor Serviços";
                // Amounts live under rps.Valores here; ValorServicos is again the only one parsed
                // without a presence check.
                infRpsArq.Servico.Valores.ValorServicos = decimal.Parse(rps.Valores.ValorServicos);

                if (!string.IsNullOrEmpty(rps.Valores.ValorDeducoes) && decimal.Parse(rps.Valores.ValorDeducoes) > decimal.Zero)
                {
                    posicaoCodigo = "Valor deduções";
                    infRpsArq.Servico.Valores.ValorDeducoes = decimal.Parse(rps.Valores.ValorDeducoes);
                    infRpsArq.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorPis) && decimal.Parse(rps.Valores.ValorPis) > decimal.Zero)
                {
                    posicaoCodigo = "Valor PIS";
                    infRpsArq.Servico.Valores.ValorPis = decimal.Parse(rps.Valores.ValorPis);
                    infRpsArq.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorCofins) && decimal.Parse(rps.Valores.ValorCofins) > decimal.Zero)
                {
                    posicaoCodigo = "Valor Cofins";
                    infRpsArq.Servico.Valores.ValorCofins = decimal.Parse(rps.Valores.ValorCofins);
                    infRpsArq.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorInss) && decimal.Parse(rps.Valores.ValorInss) > decimal.Zero)
                {
                    posicaoCodigo = "Valor INSS";
                    infRpsArq.Servico.Valores.ValorInss = decimal.Parse(rps.Valores.ValorInss);
                    infRpsArq.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorIr) && decimal.Parse(rps.Valores.ValorIr) > decimal.Zero)
                {
                    posicaoCodigo = "Valor IR";
                    infRpsArq.Servico.Valores.ValorIr = decimal.Parse(rps.Valores.ValorIr);
                    infRpsArq.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorCsll) && decimal.Parse(rps.Valores.ValorCsll) > decimal.Zero)
                {
                    posicaoCodigo = "Valor CSLL";
                    infRpsArq.Servico.Valores.ValorCsll = decimal.Parse(rps.Valores.ValorCsll);
                    infRpsArq.Servico.Valores.ValorCsllSpecified = true;
                }

                posicaoCodigo = "IssRetido";
                string sIssRetido = rps.IssRetido;
                infRpsArq.Servico.Valores.IssRetido = (sbyte)(((sIssRetido == "S") || (sIssRetido == "1")) ? 1 : 2);

                if (!string.IsNullOrEmpty(rps.Valores.OutrasRetencoes) && decimal.Parse(rps.Valores.OutrasRetencoes) > decimal.Zero)
                {
                    posicaoCodigo = "Outras Retenções";
                    infRpsArq.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.Valores.OutrasRetencoes);
                    infRpsArq.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.BaseCalculo) && decimal.Parse(rps.Valores.BaseCalculo) > decimal.Zero)
                {
                    posicaoCodigo = "Base Cálculo";
                    infRpsArq.Servico.Valores.BaseCalculo = decimal.Parse(rps.Valores.BaseCalculo);
                    infRpsArq.Servico.Valores.BaseCalculoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.Aliquota) && decimal.Parse(rps.Valores.Aliquota) > decimal.Zero)
                {
                    posicaoCodigo = "Aliquota";
                    // Same scaling as the Abrasf path: a rate of 3 is sent as 0.03.
                    infRpsArq.Servico.Valores.Aliquota = decimal.Parse(rps.Valores.Aliquota) * 0.01M;
                    infRpsArq.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorLiquidoNfse) && decimal.Parse(rps.Valores.ValorLiquidoNfse) > decimal.Zero)
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infRpsArq.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rps.Valores.ValorLiquidoNfse);
                    infRpsArq.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorIssRetido) && decimal.Parse(rps.Valores.ValorIssRetido) > decimal.Zero)
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infRpsArq.Servico.Valores.ValorIssRetido = decimal.Parse(rps.Valores.ValorIssRetido);
                    infRpsArq.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorIss) && decimal.Parse(rps.Valores.ValorIss) > decimal.Zero)
                {
                    posicaoCodigo = "Valor ISS";
                    infRpsArq.Servico.Valores.ValorIss = decimal.Parse(rps.Valores.ValorIss);
                    infRpsArq.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.DescontoCondicionado) && decimal.Parse(rps.Valores.DescontoCondicionado) > decimal.Zero)
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infRpsArq.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.Valores.DescontoCondicionado);
                    infRpsArq.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.DescontoIncondicionado) && decimal.Parse(rps.Valores.DescontoIncondicionado) > decimal.Zero)
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infRpsArq.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.Valores.DescontoIncondicionado);
                    infRpsArq.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                infRpsArq.Servico.ItemListaServico = rps.ItemListaServico;

                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infRpsArq.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    infRpsArq.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    infRpsArq.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;

                infRpsArq.Servico.Discriminacao = rps.Discriminacao;

                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infRpsArq.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }

                // Provider identification for each RPS comes from the nested Prestador object.
                infRpsArq.Prestador = new tcIdentificacaoPrestador
                {
                    Cnpj = rps.Prestador.CpfCnpjPrestador,
                    InscricaoMunicipal = rps.Prestador.InscricaoMunicipalPrestador
                };

                infRpsArq.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
                    infRpsArq.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;

                // Taker fields come from rps.Tomador, and the same presence rules as in the Abrasf
                // mapping decide which blocks are created.
                if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";

                    infRpsArq.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infRpsArq.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj { Item = rps.Tomador.CpfCnpjTomador, ItemElementName = (rps.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf) };
                    }

                    if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                        infRpsArq.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
                }

                if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";

                    infRpsArq.Tomador.Endereco = new tcEndereco { Endereco = rps.Tomador.EnderecoTomador, Numero = rps.Tomador.NumeroEnderecoTomador };

                    if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
                        infRpsArq.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador))
                        infRpsArq.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infRpsArq.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.Tomador.CodigoMunicipioTomador);
                        infRpsArq.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infRpsArq.Tomador.Endereco.Uf = rps.Tomador.UfTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infRpsArq.Tomador.Endereco.Cep = int.Parse(rps.Tomador.CepTomador);
                        infRpsArq.Tomador.Endereco.CepSpecified = true;
                    }
                }

                if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) || !string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                {
                    infRpsArq.Tomador.Contato = new tcContato();

                    if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador))
                        infRpsArq.Tomador.Contato.Email = rps.Tomador.EmailTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                        infRpsArq.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                }

                // Intermediary fields come from rps.Intermediario, and the block is created when
                // any of its three fields has text.
                if (!(string.IsNullOrEmpty(rps.Intermediario.RazaoSocial) && string.IsNullOrEmpty(rps.Intermediario.Inscricao))
                    || !string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";

                    infRpsArq.IntermediarioServico = new tcIdentificacaoIntermediarioServico();

                    if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
                        infRpsArq.IntermediarioServico.RazaoSocial = rps.Intermediario.RazaoSocial;

                    if (!string.IsNullOrEmpty(rps.Intermediario.Inscricao))
                        infRpsArq.IntermediarioServico.InscricaoMunicipal = rps.Intermediario.Inscricao;

                    if (!string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infRpsArq.IntermediarioServico.CpfCnpj = new tcCpfCnpj { Item = rps.Intermediario.CpfCnpj, ItemElementName = (rps.Intermediario.CpfCnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf) };
                    }
                }

                if (!string.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infRpsArq.ContrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rps.CcArt,
                        CodigoObra = rps.CcCodigoObra
                    };
                }

                // The finished RPS fills this iteration's slot before the index moves on.
                listaRps[count] = rpsArq;
                count++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";

            // Informações do Lote RPS
            var enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();

            var loteRpsStc = new tcLoteRps();
            enviarLoteRpsEnvio.LoteRps = loteRpsStc;
            // Lot header values come from the remitter fields of the generic lot.
            loteRpsStc.Cnpj = loteRps.CpfCnpjRemetente;
            loteRpsStc.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            loteRpsStc.NumeroLote = loteRps.Numero;

            // Same fallback id scheme: Lote followed by remitter document, registration and lot
            // number, with no separator.
            if (!string.IsNullOrEmpty(loteRps.Id))
                loteRpsStc.id = loteRps.Id;
            else
                loteRpsStc.id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;

            // The count comes from the list that sized the array, so it matches the entries sent.
            loteRpsStc.QuantidadeRps = loteRps.ListaRps.Count;

            loteRpsStc.ListaRps = listaRps;
            return enviarLoteRpsEnvio;
        }

        #endregion
    }
}
