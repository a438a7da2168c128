/*
 * Sends NFS-e operations to a municipal SOAP service. Every call passes a serialized cabecalho
 * header and a request XML, both stamped with schema version "2.02". Text lots are parsed by
 * FrameWork.TabelaDados, where a leading "GN" picks the generic layout over the ABRASF one.
 * InicializarGenerico or InicializarAbrasf then maps the parsed lot into an
 * EnviarLoteRpsSincronoEnvio, which is serialized and handed to the private Internal* senders;
 * these load the certificate, sign and call the service. Query and cancel requests are built in
 * place. Each service call sits between EasySslValidator.OverrideValidation, which reads the
 * static SetExpect100Continue flag, and RestoreValidation, and caught errors come back as
 * serialized RetNfseEasy messages.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using SharedUtils;
using RenriDex.wsDorsarioV20;
using nsDorsarioV20;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using System.Globalization;

namespace RenriDex.DorsarioV20
{
    /// <summary>
    /// Every operation returns a string: either the raw service response or a RetNfseEasy message.
    /// That message carries a negative code such as -1037 and is serialized as XML, except in
    /// ConverterXml2Txt, which uses text.
    /// </summary>
    internal class DorsarioV20 : RenriDex.FrameWork.Implementacao
    {
        /// <summary>
        /// One value fills both versao and versaoDados of every cabecalho and the versao of each
        /// lot built here, so changing it moves all requests to the new schema at once.
        /// </summary>
        internal static string VersaoSchema
        {
            get { return "2.02"; }
        }
        /// <summary>
        /// Each thread has its own copy. It holds the last message built on that thread, either
        /// filled by a TabelaDados parser through its out parameter or created in a catch block. It
        /// is serialized right after it is set, so one thread never returns another thread's
        /// message.
        /// </summary>
        [ThreadStatic]
        internal static FrameWork.RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// Shared by all instances and threads. Each constructor overwrites it from its own
        /// municipality's config, so the value passed to OverrideValidation is the one set by the
        /// most recently constructed instance.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        public DorsarioV20(string codIbgeMunicipio)
        {
            // Pushing onto the log4net NDC stack tags every log line written inside the using
            // block with this label; disposing the returned handle pops it again. Every method
            // below uses the same pattern with its own name.
            using (log4net.ThreadContext.Stacks["NDC"].Push("DorsarioV20"))
            {
                // The culture is set on the calling thread and is not restored when the
                // constructor returns. The DateTime.Parse, decimal.Parse and Convert calls in the
                // mapping methods depend on it when they run on that thread: "1500.75" parses to
                // 1500.75, while "1500,75" becomes 150075 because under en-US the comma is a group
                // separator.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                ProjetoBase.Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                // TryParse writes straight into the static field. It accepts "true" or "false" in
                // any letter case; a null setting or any other text makes it return false.
                var parseResult = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.SetExpect100Continue), out SetExpect100Continue);
                if (!parseResult)
                {
                    // TryParse already leaves the field false when it fails. The explicit
                    // assignment keeps the fallback visible, and the error log records that the
                    // config value was unusable.
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        #region Métodos Genericos

        /// <summary>
        /// Lots arriving through the generic entry point are treated as text and take the same
        /// parse, map, sign and send path as RecepcionarLoteRpsTxtV2.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DorsarioV20.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }
        /// <summary>
        /// Routes a lot query by protocol straight to ConsultarLoteRpsV2; the arguments are passed
        /// through in the same order.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DorsarioV20.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }
        /// <summary>
        /// Routes cancellation straight to CancelarNfseV2; codCancelamento keeps its optional
        /// meaning there.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DorsarioV20.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return CancelarNfseV2(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }
        /// <summary>
        /// Only formats both inputs into a reply. It loads no certificate and makes no service
        /// call.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DorsarioV20.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                return string.Format("Método chamado DorsarioV20.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        /// <summary>
        /// Parsing is delegated to ProtocoloDorsarioV20.GetProtocolo, and its result is returned
        /// unchanged.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DorsarioV20.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try
                {
                    return ProtocoloDorsarioV20.GetProtocolo(xml);
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error(string.Format("[DorsarioV20] Erro em ws.ConverterXml2Txt().{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}Codigo Municipio: [{1}], {0}XML Recebido: {2}", Environment.NewLine, codIbgeMunicipio, xml), e);
                    var msgErro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    // Unlike the other methods, this one returns its -1031 message through
                    // MsgErrToStringTxt, in text form rather than XML. Only e.Message goes into
                    // the detail, not the stack trace.
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", e.Message);
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        #endregion

        #region Enviar Lote Rps

        /// <summary>
        /// No parsing or mapping happens on this path. The XML must already be an
        /// EnviarLoteRpsSincronoEnvio document with a ListaRps of Rps elements, because the signing
        /// step in InternalRecepcionarLoteRpsV2 looks up exactly those names.
        /// </summary>
        internal override string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DorsarioV20.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Converts a text lot to XML and sends it. The steps are: pick the layout, parse, map into
        /// EnviarLoteRpsSincronoEnvio, serialize, then hand off to InternalRecepcionarLoteRpsV2.
        /// Parse failures come back as the parser's own message; exceptions come back as -1037 with
        /// the last recorded step appended.
        /// </summary>
        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DorsarioV20.RecepcionarLoteRpsTxtV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                // Holds a label for the step reached. It is appended to the error detail so that a
                // failure such as a bad number can be traced to the field being mapped.
                string posicaoCodigo = string.Empty;
                try
                {
                    // Both holders start empty. Only the one that matches the detected layout is
                    // filled by its parser and read afterwards.
                    LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
                    Lote loteRps = new Lote();
                    // The test is case-sensitive, so content starting with "gn" goes to the ABRASF
                    // parser. Null content throws here and is reported through the catch as -1037.
                    bool loteGenerico = conteudoLoteTxt.StartsWith("GN");
                    posicaoCodigo = "Iniciando validação de dados.";
                    if (loteGenerico)
                    {
                        // When the parser rejects the text it returns false and fills retNfseEasy.
                        // That message is returned as XML and no certificate is loaded.
                        if (!FrameWork.TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        if (!FrameWork.TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }
                    // posicaoCodigo is an out argument. Every label the mapping writes lands in
                    // the local variable at once, so if mapping throws, the catch sees the label
                    // of the failing field. For example, a bad PIS value ends the detail with
                    // "Erro em RecepcionarLoteRpsTxt: Valor PIS".
                    var input = loteGenerico ? InicializarGenerico(out posicaoCodigo, loteRps) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    var msLote = XmlUtils.SerializeToXmlStream(input);
                    // The stream must be flushed and rewound to Position 0 before reading. Left at
                    // its end, ReadToEnd would return an empty string and an empty lot would be
                    // sent.
                    msLote.Flush();
                    msLote.Position = 0;
                    var strmRdr = new StreamReader(msLote);
                    string xmlLote = strmRdr.ReadToEnd();
                    strmRdr.Close();
                    msLote.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");

                    posicaoCodigo = "Executando chamada do método para envio do lote.";
                    // The label moves to the sending step. InternalRecepcionarLoteRpsV2 catches
                    // its own exceptions and returns its own -1037 message, so failures there
                    // normally do not reach the catch below.
                    return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, xmlLote, certFileNameOrThumbPrint, senha);
                }
                catch (Exception e)
                {
                    var msgErro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    // The detail is the exception text plus stack trace, followed by the last step
                    // label.
                    msgErro += "Erro em RecepcionarLoteRpsTxt: " + posicaoCodigo;
                    ProjetoBase.Log.Error("Erro em (wsBoaNotaV10) ws.RecepcionarLoteRpsTxt().", e);

                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msgErro);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        #endregion

        #region Gerar Nfse, Rps Simples

        /// <summary>
        /// The RPS XML reaches the service unchanged. Nothing on this path signs it, because
        /// InternalGerarNfseV2 only attaches the certificate to the connection.
        /// </summary>
        internal override string GerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("GerarNfseV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DorsarioV20.GerarNfseV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senha);
            }
        }
        /// <summary>
        /// Issues one NFS-e from text. It reuses the lot parsers and lot mapping, then keeps only
        /// the first mapped RPS and wraps it in GerarNfseEnvio before calling InternalGerarNfseV2.
        /// </summary>
        internal override string GerarNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("GerarNfseTxtV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DorsarioV20.GerarNfseV2Txt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                string posicaoCodigo = string.Empty;
                try
                {
                    LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
                    Lote loteRps = new Lote();
                    bool loteGenerico = conteudoRpsTxt.StartsWith("GN");
                    posicaoCodigo = "Iniciando validação de dados.";
                    if (loteGenerico)
                    {
                        if (!FrameWork.TabelaDados.GerarGenerico(conteudoRpsTxt, out loteRps, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        if (!FrameWork.TabelaDados.GerarAbrasf(conteudoRpsTxt, out loteRpsAbrasf, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }
                    // A whole lot is built even though only its first RPS is used. The lot number,
                    // lot Id and count computed by the mapping are discarded.
                    var input = loteGenerico ? InicializarGenerico(out posicaoCodigo, loteRps) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);
                    
                    // Only the first RPS is sent, and any further RPS in the text are dropped. An
                    // empty list makes First throw. The catch then reports -1053 under
                    // "Informações Prestador", the last label the mapping wrote before returning.
                    GerarNfseEnvio envioNfse = new GerarNfseEnvio
                    {
                      Rps = input.LoteRps.ListaRps.First()
                    };
                    
                    ProjetoBase.Log.Debug("Inicia serialização do Rps.");
                    var msRps = XmlUtils.SerializeToXmlStream(envioNfse);
                    msRps.Flush();
                    // The stream is rewound for the same reason as in the lot path; without it the
                    // RPS XML read back would be empty.
                    msRps.Position = 0;
                    var strmRdr = new StreamReader(msRps);
                    string xmlRps = strmRdr.ReadToEnd();
                    strmRdr.Close();
                    msRps.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do Rps.");
                    posicaoCodigo = "Executando chamada do método para envio do Rps.";
                    return InternalGerarNfseV2(codIbgeMunicipio, xmlRps, certFileNameOrThumbPrint, senha);
                }
                catch (Exception e)
                {
                    var msgErro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    // The detail follows the same pattern as the lot path, with the method name
                    // and last step label appended.
                    msgErro += "Erro em GerarNfseTxtV2: " + posicaoCodigo;
                    ProjetoBase.Log.Error("Erro em (DorsarioV20) ws.GerarNfseTxtV2().", e);

                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|", msgErro);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        #endregion

        #region Consultar

        /// <summary>
        /// Returns the fixed -1038 message without logging, loading a certificate or calling the
        /// service. None of the arguments are used.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", "Caso necessite, acione o suporte da Mivilia, Abrasf V2.XX não possui este método, somente ConsultarLoteRps ou ConsultarNfsePorRps");
                return retNfseEasy.SerializeToXml();
            }
        }

        /// <summary>
        /// Queries a lot by protocol. The request is built and serialized unsigned and sent with
        /// the certificate attached to the connection; the service's reply string is returned as
        /// is.
        /// </summary>
        internal override string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DorsarioV20.ConsultarLoteRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    // The override runs inside the try, so the finally block's RestoreValidation
                    // runs on every exit, including the early returns for certificate problems.
                    FrameWork.EasySslValidator.OverrideValidation(SetExpect100Continue);
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The certificate comes from a PFX file name with password or from a
                    // thumbprint. The third argument is true whenever the X509KeyStorageFlags app
                    // setting is not blank, and the load result is reported through
                    // situacaoCertificado.
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    // Three states end the call with their own code: -1058 for an incomplete
                    // chain, -1059 for an expired certificate and -1060 for a missing one. Any
                    // other state has no case and falls through to the request.
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.Incompleto:
                            return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }
                    // Item keeps the document number exactly as given, formatting included. Only
                    // the length test below looks at the stripped digits.
                    var consultarLote = new ConsultarLoteRpsEnvio
                    {
                        Prestador = new tcIdentificacaoPrestador
                        {
                            CpfCnpj = new tcCpfCnpj
                            {
                                Item = cnpj
                            }
                        }
                    };
                    // '.', '-' and '/' are removed before counting. A value formatted as
                    // 00.000.000/0000-00 strips to 14 digits and is tagged Cnpj; one formatted as
                    // 000.000.000-00 strips to 11 and is tagged Cpf.
                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        consultarLote.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        consultarLote.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                    consultarLote.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarLote.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // The query is sent unsigned. The certificate only authenticates the
                    // connection and passes the status check above.
                    var xmlLoteConsulta = XmlUtils.Serialize(consultarLote);
                    ProjetoBase.Log.Debug(string.Format("Objeto ConsultaLote serializado: {0}", xmlLoteConsulta));

                    // The header uses the same version for both attributes and is serialized
                    // separately, because the service takes header and body as two string
                    // arguments.
                    var cabec = new cabecalho
                    {
                        versao = VersaoSchema,
                        versaoDados = VersaoSchema
                    };
                    var xmlCabec = XmlUtils.Serialize(cabec);
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (DorsarioV20) ws.ConsultarLoteRpsV2().");
                    // WsHelper picks the service endpoint for the municipality code, and the
                    // certificate is attached as a TLS client certificate.
                    var ws = FrameWork.WsHelper.GetWebService<NFEServicesService>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(certificado);

                    // The reply is cast to string and returned without parsing, so errors reported
                    // by the service itself pass through to the caller as is.
                    var retXml = (string)ws.ConsultarLoteRps(xmlCabec, xmlLoteConsulta);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarLoteRpsV2(): {0}{1}", Environment.NewLine, retXml));
                    return retXml;
                }
                catch (Exception e)
                {
                    var msgErro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    ProjetoBase.Log.Error("Erro em (DorsarioV20) ws.ConsultarLoteRpsV2().", e);

                    // Exceptions from certificate loading, serialization or the call itself all
                    // end here as -1034 with message and stack trace.
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", msgErro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Undoes the validation change made by OverrideValidation, whatever way the
                    // method left the try block.
                    FrameWork.EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Queries an NFS-e by its RPS number, series and type. It follows the same certificate,
        /// header and connection steps as ConsultarLoteRpsV2.
        /// </summary>
        internal override string ConsultarNfsePorRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DorsarioV20.ConsultarNfsePorRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    FrameWork.EasySslValidator.OverrideValidation(SetExpect100Continue);
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.Incompleto:
                            return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }
                    var consultarNfse = new ConsultarNfseRpsEnvio
                    {
                        Prestador = new tcIdentificacaoPrestador
                        {
                            CpfCnpj = new tcCpfCnpj
                            {
                               Item = cnpj
                            }
                        }
                    };
                    // The same CPF/CNPJ rule as the lot query applies: strip '.', '-' and '/', and
                    // more than 11 digits means Cnpj.
                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        consultarNfse.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        consultarNfse.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                    consultarNfse.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarNfse.IdentificacaoRps = new tcIdentificacaoRps
                    {
                        Numero = numRps,
                        Serie = serieRps
                    };
                    try
                    {
                        // Convert.ToSByte turns "1" into 1 and a null string into 0. Text such as
                        // "x" throws FormatException, and "200" throws OverflowException because
                        // sbyte only spans -128 to 127.
                        consultarNfse.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This failure returns plain text, not a serialized RetNfseEasy. The
                        // finally block still restores validation.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xmlNfseConsulta = XmlUtils.Serialize(consultarNfse);
                    var cabec = new cabecalho
                    {
                        versao = VersaoSchema,
                        versaoDados = VersaoSchema
                    };
                    var xmlCabec = XmlUtils.Serialize(cabec);
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (DorsarioV20) ws.ConsultarNfsePorRpsV2().");
                    var ws = FrameWork.WsHelper.GetWebService<NFEServicesService>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(certificado);
                    var retXml = (string)ws.ConsultarNfsePorRps(xmlCabec, xmlNfseConsulta);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRpsV2(): {0}{1}", Environment.NewLine, retXml));
                    return retXml;
                }
                catch (Exception e)
                {
                    var msgErro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    ProjetoBase.Log.Error("Erro em (DorsarioV20) ws.ConsultarNfsePorRpsV2().", e);

                    // All other failures on this path end as -1033.
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", msgErro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    FrameWork.EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #region Cancelar

        /// <summary>
        /// Cancels an NFS-e. Unlike the queries, the request is built and serialized before the
        /// certificate is loaded, so a bad municipality code fails as -1036 before any certificate
        /// check. The request is signed before it is sent.
        /// </summary>
        internal override string CancelarNfseV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DorsarioV20.CancelarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    FrameWork.EasySslValidator.OverrideValidation(SetExpect100Continue);
                    // Builds the whole request chain in one expression so that the CPF/CNPJ,
                    // number and municipality fields below can be set through it.
                    var cancelarNfse = new CancelarNfseEnvio { Pedido = new tcPedidoCancelamento { InfPedidoCancelamento = new tcInfPedidoCancelamento { IdentificacaoNfse = new tcIdentificacaoNfse { CpfCnpj = new tcCpfCnpj { Item = cnpj } } } } };

                    // '.', '-' and '/' are stripped before the length test, so a formatted
                    // 14-digit number becomes Cnpj and an 11-digit one Cpf.
                    if (SharedUtils.FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        cancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        cancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                    cancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    cancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The municipality code becomes a number after trimming: " 1234567 " gives
                    // 1234567. A null code throws on Trim and non-numeric text throws
                    // FormatException; both are reported as -1036.
                    cancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());
                    // The cancellation code is optional. When it is null or empty the field is
                    // left unset, and otherwise ConvertUtils.GetUltimoSbyte supplies the value.
                    if (!string.IsNullOrEmpty(codCancelamento))
                        cancelarNfse.Pedido.InfPedidoCancelamento.CodigoCancelamento = ConvertUtils.GetUltimoSbyte(codCancelamento);

                    //Chave formada para identificar a NFSe que chegou no WebService para cancelar:
                    //"Canc_" + CPF/CNPJ Prestador + NFS-e a ser Cancelada + Hora do Envio
                    var idCancelamento = string.Format("Canc_{0}{1}{2}",cnpj,numNFSe,DateTime.Now.ToString("-HH'h'mm'm's's'fff'ms'"));
                    // Example: cnpj "12345678000190", numNFSe "57" and local time 14:05:09.123
                    // give "Canc_1234567800019057-14h05m9s123ms". The single s prints seconds
                    // without padding, and the quoted letters are literal text. No date is
                    // included, only the time of day.
                    cancelarNfse.Pedido.InfPedidoCancelamento.Id = idCancelamento;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xmlNfseCancelamento = SharedUtils.XmlUtils.Serialize(cancelarNfse);
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.Incompleto:
                            return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }
                    // The serialized request is turned into UTF-8 bytes in a stream, because the
                    // signing helper works on streams.
                    var msXmlNfse = new MemoryStream(SharedUtils.ConvertUtils.StringToUTF8ByteArray(xmlNfseCancelamento));

                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                    // The signed result replaces the original stream. The path tells AssinaLote
                    // which node of the request to sign.
                    msXmlNfse = AssinaDocs.AssinaLote(msXmlNfse, "CancelarNfseEnvio/Pedido", certificado);
                    var xmlAssinado = SharedUtils.XmlUtils.MsToString(msXmlNfse);
                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlAssinado)));
                    var cabec = new cabecalho { versao = VersaoSchema, versaoDados = VersaoSchema };
                    var xmlCabec = SharedUtils.XmlUtils.Serialize(cabec);
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (DorsarioV20) ws.CancelarNfseV2().");
                    var ws = FrameWork.WsHelper.GetWebService<NFEServicesService>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(certificado);
                    // Sends the signed document, not the unsigned xmlNfseCancelamento, together
                    // with the header.
                    var retXml = (string)ws.CancelarNfse(xmlCabec, xmlAssinado);
                    ProjetoBase.Log.Debug(string.Format("Retorno do CancelarNfseV2(): {0}{1}", Environment.NewLine, retXml));
                    return retXml;
                }
                catch (Exception e)
                {
                    var msgErro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    ProjetoBase.Log.Error("Erro em (DorsarioV20) ws.CancelarNfseV2().", e);

                    // Any exception from building, signing or the call is reported as -1036 with
                    // message and stack trace.
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", msgErro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    FrameWork.EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #region Clases Privadas Internas

        /// <summary>
        /// Shared by both lot entry points, XML and text. The steps are: check the certificate,
        /// sign each RPS, sign the lot, then call RecepcionarLoteRpsSincrono and return its reply
        /// string.
        /// </summary>
        private static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DorsarioV20.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    FrameWork.EasySslValidator.OverrideValidation(SetExpect100Continue);
                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.Incompleto:
                            return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }
                    ProjetoBase.Log.Debug("Certificado carregado.");
                    // The lot XML must be well-formed UTF-8 text, because the signing steps read
                    // it from this stream.
                    var msDadosNfse = new MemoryStream(SharedUtils.ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    // RPS elements under ListaRps are signed first. The lot signing below then
                    // works on this output, so the document it sees already carries the RPS
                    // signatures; swapping the two steps would change the document each step works
                    // on.
                    msDadosNfse = AssinaDocs.AssinaListaRps(msDadosNfse, "ListaRps", "Rps", certificado);
                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    // The lot-level signature uses the root element name
                    // EnviarLoteRpsSincronoEnvio, so XML sent through RecepcionarLoteRpsV2 must
                    // use that root.
                    var xmlAssinado = SharedUtils.XmlUtils.MsToString(AssinaDocs.AssinaLote(msDadosNfse, "EnviarLoteRpsSincronoEnvio", certificado));
                    ProjetoBase.Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlAssinado)));

                    var cabec = new cabecalho
                    {
                        versao = VersaoSchema,
                        versaoDados = VersaoSchema
                    };
                    var xmlCabec = XmlUtils.Serialize(cabec);
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (DorsarioV20) ws.RecepcionarLoteRpsTxtV2().");
                    var ws = FrameWork.WsHelper.GetWebService<NFEServicesService>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(certificado);
                    // The header and the signed lot go as two separate strings. The reply is
                    // returned unparsed.
                    var retXml = (string)ws.RecepcionarLoteRpsSincrono(xmlCabec, xmlAssinado);
                    ProjetoBase.Log.Debug(string.Format("Retorno do RecepcionarLoteRpsTxtV2(): {0}{1}", Environment.NewLine, retXml));
                    return retXml;
                }
                catch (Exception e)
                {
                    var msgErro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    ProjetoBase.Log.Error("Erro em (DorsarioV20) ws.RecepcionarLoteRpsTxtV20().", e);
                    // The same -1037 code as the text entry point, so only the detail text shows
                    // whether the failure happened here or during parsing and mapping.
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msgErro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    FrameWork.EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Sends a single RPS for immediate issue. After the certificate check the body goes out
        /// exactly as received. The certificate is used only for the status check and as the TLS
        /// client certificate, not for signing.
        /// </summary>
        private static string InternalGerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("InternalGerarNfseV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DorsarioV20.InternalGerarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    FrameWork.EasySslValidator.OverrideValidation(SetExpect100Continue);
                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.Incompleto:
                            return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (DorsarioV20) GerarNfseV2.");
                    ProjetoBase.Log.Debug(string.Format("Cabeçalho e Documento XML do pedido de Cancelamento Sem Assinatura:{0}Cabeçalho/GerarNfseV2:{0}{1}", Environment.NewLine, SharedUtils.FormatarUtils.GetFormatXml(conteudoRpsXml)));
                    var cabec = new cabecalho
                    {
                        versao = VersaoSchema,
                        versaoDados = VersaoSchema
                    };
                    var xmlCabec = XmlUtils.Serialize(cabec);
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (DorsarioV20) ws.GerarNfse().");
                    var ws = FrameWork.WsHelper.GetWebService<NFEServicesService>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(certificado);
                    // The body is the caller's XML, or the GerarNfseEnvio serialized by
                    // GerarNfseTxtV2, unchanged.
                    var retXml = (string)ws.GerarNfse(xmlCabec, conteudoRpsXml);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.GerarNfse(): {0}{1}", Environment.NewLine, retXml));
                    return retXml;
                }
                catch (Exception e)
                {
                    var msgErro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    ProjetoBase.Log.Error("Erro em (DorsarioV20) ws.InternalGerarNfseV2().", e);
                    // Failures here share code -1053 with the text entry point GerarNfseTxtV2.
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|", msgErro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    FrameWork.EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #region Métodos Privados

        /// <summary>
        /// Maps a parsed ABRASF text lot into the request object. Each RPS becomes one
        /// tcDeclaracaoPrestacaoServico, and the lot header comes from the provider fields of
        /// loteRpsAbrasf. Labels written to posicaoCodigo before risky conversions let callers
        /// report which field failed. Optional fields are set only when non-empty, and each
        /// XmlSerializer *Specified flag is raised after a successful parse so that absent values
        /// are left out of the XML.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";
            // The array is sized to the RPS count and filled by position i. QuantidadeRps is later
            // set from the same count, so the declared number matches the elements sent.
            var listaRps = new tcDeclaracaoPrestacaoServico[loteRpsAbrasf.ListaRps.Count];
            int i = 0;
            foreach (var rps in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (i + 1) + ".");

                var tcDeclarPrestaSCorpoElemento = new tcDeclaracaoPrestacaoServico();
                var tcInfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                var tcInfRps = new tcInfRps();
                tcDeclarPrestaSCorpoElemento.InfDeclaracaoPrestacaoServico = tcInfDeclaracaoPrestacaoServico;
                tcInfDeclaracaoPrestacaoServico.Rps = tcInfRps;
                // Number and series are copied as text; ConvertUtils.GetSbyte turns the type into
                // the sbyte the schema expects.
                tcInfRps.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = rps.Num,
                    Serie = rps.Serie,
                    Tipo = ConvertUtils.GetSbyte(rps.Tipo)
                };

                // A supplied IdRps is used as is. Otherwise the Id is built from number, series
                // and type: Num "15", Serie "A" and Tipo "1" give "Rps15A1". Both the RPS and the
                // declaration get the same Id.
                if (!string.IsNullOrEmpty(rps.IdRps))
                {
                    tcInfRps.Id = rps.IdRps;
                    tcInfDeclaracaoPrestacaoServico.Id = rps.IdRps;
                }
                else
                {
                    tcInfRps.Id = "Rps" + rps.Num + rps.Serie + rps.Tipo;
                    tcInfDeclaracaoPrestacaoServico.Id = "Rps" + rps.Num + rps.Serie + rps.Tipo;
                }
                posicaoCodigo = "DataEmissao";
                // Parsed with the thread culture, en-US after the constructor, so slash-separated
                // values are read month first. A failure is reported under "DataEmissao".
                tcInfRps.DataEmissao = DateTime.Parse(rps.DataEmissao);
                posicaoCodigo = "Status";
                tcInfRps.Status = ConvertUtils.GetSbyte(rps.Status);
                posicaoCodigo = "RegimeEspecialTributacao";
                // Empty and "0" both leave the regime out of the XML. Any other value must fit
                // Convert.ToSByte, or the error is reported under "RegimeEspecialTributacao".
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao) && !(rps.RegimeEspecialTributacao == "0"))
                {
                    tcInfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    tcInfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = true;
                }
                string optanteSimplesOk = rps.OptanteSimplesNacional;
                // "S" or "1" means opting in and gives 1. Anything else, including "N", "2", empty
                // or null, gives 2, so this field never fails to convert.
                tcInfDeclaracaoPrestacaoServico.OptanteSimplesNacional = (sbyte)((optanteSimplesOk == "S" || optanteSimplesOk == "1") ? 1 : 2);
                string incentivadorCulturalOk = rps.IncentivadorCultural;
                // Incentivo fiscal comes from the cultural-incentive field, with the same rule:
                // "S" or "1" gives 1 and every other value gives 2.
                tcInfDeclaracaoPrestacaoServico.IncentivoFiscal = (sbyte)((incentivadorCulturalOk == "S" || incentivadorCulturalOk == "1") ? 1 : 2);
                posicaoCodigo = "CompetenciaV2";
                // Blank or whitespace-only competence leaves the field unset. Other text goes
                // through DateTime.Parse with the thread culture.
                if (!string.IsNullOrWhiteSpace(rps.CompetenciaV2))
                    tcInfDeclaracaoPrestacaoServico.Competencia = DateTime.Parse(rps.CompetenciaV2);
                posicaoCodigo = "RpsSubstituida";
                // A substituted RPS is included only when its number is present. Its series and
                // type are copied or converted even if they are empty.
                if (!string.IsNullOrEmpty(rps.NumSubst))
                {
                    tcInfRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rps.NumSubst,
                        Serie = rps.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubst)
                    };
                }
                // Servico and its Valores block are created for every RPS, so the service section
                // is present even when every value below is empty.
                tcInfDeclaracaoPrestacaoServico.Servico = new tcDadosServico
                {
                    Valores = new tcValoresDeclaracaoServico()
                };
                posicaoCodigo = "Valor Serviços";
                // The service value is parsed without a Specified flag. When the field is empty
                // the property keeps the decimal default of zero.
                if (!string.IsNullOrEmpty(rps.ValorServicos))
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = decimal.Parse(rps.ValorServicos);
                // This pattern repeats for each optional value: the label is set inside the block,
                // the text is parsed as a decimal, and the Specified flag is raised only after the
                // parse succeeds.
                if (!string.IsNullOrEmpty(rps.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes = decimal.Parse(rps.ValorDeducoes);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = decimal.Parse(rps.ValorPis);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = decimal.Parse(rps.ValorCofins);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = decimal.Parse(rps.ValorInss);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = decimal.Parse(rps.ValorIr);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = decimal.Parse(rps.ValorCsll);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.OutrasRetencoes);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                // The rate is taken as written, with no scaling: "2.5" becomes 2.5 and "0.025"
                // becomes 0.025.
                if (!string.IsNullOrEmpty(rps.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = decimal.Parse(rps.Aliquota);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = decimal.Parse(rps.ValorIss);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.DescontoCondicionado);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.DescontoIncondicionado);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                posicaoCodigo = "IssRetido";
                // IssRetido is required. A null value throws ArgumentNullException, and text
                // outside -128..127 or non-numeric text throws; each is reported under
                // "IssRetido".
                tcInfDeclaracaoPrestacaoServico.Servico.IssRetido = sbyte.Parse(rps.IssRetido);
                if (!string.IsNullOrEmpty(rps.ItemListaServico))
                    tcInfDeclaracaoPrestacaoServico.Servico.ItemListaServico = rps.ItemListaServico;
                // The responsible party for the retention is converted with ConvertUtils.GetSbyte
                // and marked Specified only when a value is given.
                if (!string.IsNullOrEmpty(rps.ResponsavelRetencaoV2))
                {
                    posicaoCodigo = "Responsável retenção";
                    tcInfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rps.ResponsavelRetencaoV2);
                    tcInfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // The CNAE must be a whole number within int range. A failure is reported
                    // under "Código CNAE".
                    tcInfDeclaracaoPrestacaoServico.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    tcInfDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = true;
                }
                // Copied as text, so no label is written and nothing here can fail to convert.
                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                {
                    tcInfDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                }
                if (!string.IsNullOrEmpty(rps.Discriminacao))
                    tcInfDeclaracaoPrestacaoServico.Servico.Discriminacao = rps.Discriminacao;
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // The service municipality is parsed with int.Parse and has no Specified flag,
                    // so an empty value leaves the property at zero.
                    tcInfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }
                if (!string.IsNullOrEmpty(rps.CodigoPaisV2))
                    tcInfDeclaracaoPrestacaoServico.Servico.CodigoPais = rps.CodigoPaisV2;
                // Required, and no label is written before it. A null or bad value is reported
                // under whichever label was set last, for example "Código Município" when that
                // block ran, or "IssRetido" when no optional field since then was filled.
                tcInfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = sbyte.Parse(rps.ExigibilidadeISSV2);
                if (!string.IsNullOrEmpty(rps.MunicipioIncidenciaV2))
                {
                    posicaoCodigo = "Município Incidência";
                    tcInfDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = Convert.ToInt32(rps.MunicipioIncidenciaV2);
                    tcInfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.NumeroProcessoV2))
                    tcInfDeclaracaoPrestacaoServico.Servico.NumeroProcesso = rps.NumeroProcessoV2;
                posicaoCodigo = "Dados do prestador";
                // Provider data comes from the lot header and is repeated in every RPS. The length
                // test counts characters as given, so an unformatted 14-digit number is tagged
                // Cnpj and an 11-digit one Cpf.
                tcInfDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRpsAbrasf.CpfCnpjPrestador,
                        ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                    },
                    InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador
                };
                // A tomador element is always created, even when every field below is empty.
                tcInfDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();
                if (!string.IsNullOrEmpty(rps.RazaoSocialTomador))
                    tcInfDeclaracaoPrestacaoServico.Tomador.RazaoSocial = rps.RazaoSocialTomador;

                // The identification block exists only when a CPF/CNPJ or a municipal registration
                // is present; each part is then filled only when its own field is set.
                if (!string.IsNullOrEmpty(rps.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    tcInfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rps.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        // The same raw-length rule as the provider: more than 11 characters means
                        // Cnpj.
                        tcInfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.CpfCnpjTomador,
                            ItemElementName = rps.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }
                    if (!string.IsNullOrEmpty(rps.InscricaoTomador))
                        tcInfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.InscricaoTomador;
                }
                // The address is built only when a street is present. The street number is copied
                // even if empty, and inside this block Uf is assigned without a check.
                if (!string.IsNullOrEmpty(rps.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    tcInfDeclaracaoPrestacaoServico.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = rps.EnderecoTomador,
                        Numero = rps.NumeroEnderecoTomador
                    };
                    if (!string.IsNullOrEmpty(rps.ComplementoTomador))
                        tcInfDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento = rps.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rps.BairroTomador))
                        tcInfDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro = rps.BairroTomador;
                    if (!string.IsNullOrEmpty(rps.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        // The tomador's municipality must parse as int. Only then is
                        // CodigoMunicipioSpecified raised, so the element is omitted when the
                        // field is empty.
                        tcInfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.CodigoMunicipioTomador);
                        tcInfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    tcInfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = rps.UfTomador;
                    if (!string.IsNullOrEmpty(rps.CodigoPaisTomadorV2))
                        tcInfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais = rps.CodigoPaisTomadorV2;
                    if (!string.IsNullOrEmpty(rps.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        tcInfDeclaracaoPrestacaoServico.Tomador.Endereco.Cep = rps.CepTomador;
                    }
                }
                // Contact data is created when either email or phone is present, and each is set
                // only when non-empty.
                if (!string.IsNullOrEmpty(rps.EmailTomador) || !string.IsNullOrEmpty(rps.TelefoneTomador))
                {
                    tcInfDeclaracaoPrestacaoServico.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rps.EmailTomador))
                        tcInfDeclaracaoPrestacaoServico.Tomador.Contato.Email = rps.EmailTomador;
                    if (!string.IsNullOrEmpty(rps.TelefoneTomador))
                        tcInfDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = rps.TelefoneTomador;
                }
                // Any of the three intermediary fields creates the block.
                // IdentificacaoIntermediario is then created as well, even when only the company
                // name was given.
                if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario) || !string.IsNullOrEmpty(rps.InscricaoIntermediario) ||
                    !string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    tcInfDeclaracaoPrestacaoServico.Intermediario = new tcDadosIntermediario();
                    if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario))
                        tcInfDeclaracaoPrestacaoServico.Intermediario.RazaoSocial = rps.RazaoSocialIntermediario;
                    tcInfDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rps.InscricaoIntermediario))
                        tcInfDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rps.InscricaoIntermediario;
                    if (!string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        tcInfDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.CpfCnpjIntermediario,
                            ItemElementName = rps.CpfCnpjIntermediario.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }
                }
                // The construction block depends only on the work code. The ART is copied as is,
                // even if empty.
                if (!string.IsNullOrEmpty(rps.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    tcInfDeclaracaoPrestacaoServico.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rps.CCArt,
                        CodigoObra = rps.CCCodigoObra
                    };
                }
                // Stores the finished RPS at position i and advances; i ends equal to the RPS
                // count.
                listaRps[i] = tcDeclarPrestaSCorpoElemento;
                i++;
            }
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            // Builds the lot around the mapped RPS. Its CPF/CNPJ, registration and number come
            // from the lot header.
            var retorno = new EnviarLoteRpsSincronoEnvio();

            var tcLoteRps = new tcLoteRps();
            retorno.LoteRps = tcLoteRps;
            // The lot uses the same raw-length Cpf/Cnpj rule as each RPS provider block, so the
            // two identifications agree.
            tcLoteRps.CpfCnpj = new tcCpfCnpj()
            {
                Item = loteRpsAbrasf.CpfCnpjPrestador,
                ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
            };
            tcLoteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            tcLoteRps.NumeroLote = loteRpsAbrasf.NumLote;

            // A supplied IdLote is used as is. Otherwise CPF/CNPJ, registration and lot number are
            // joined: "12345678000190", "9876" and "3" give "Lote1234567800019098763".
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
            {
                tcLoteRps.Id = loteRpsAbrasf.IdLote;
            }
            else
            {
                tcLoteRps.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;
            }
            // The lot carries the same schema version as the cabecalho header.
            tcLoteRps.versao = VersaoSchema;
            tcLoteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            tcLoteRps.ListaRps = listaRps;
            return retorno;
        }

        /// <summary>
        /// Performs the same mapping as InicializarAbrasf, but reads a generic Lote. The provider
        /// comes from the sender fields. Values, tomador and intermediary data are read through the
        /// nested rps.Valores, rps.Tomador and rps.Intermediario objects, so each RPS must carry
        /// all three, even when empty, or a NullReferenceException is reported under the last
        /// label. Exigibilidade comes from NaturezaOperacaoExigibilidadeIss.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";
            // Sized to the list count and filled by index, as in the ABRASF mapping.
            var listaRps = new tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];
            int i = 0;
            foreach (var rps in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (i + 1) + ".");

                var tcDeclarPrestaSCorpoElemento = new tcDeclaracaoPrestacaoServico();
                var tcInfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                var tcInfRps = new tcInfRps();
                tcDeclarPrestaSCorpoElemento.InfDeclaracaoPrestacaoServico = tcInfDeclaracaoPrestacaoServico;
                tcInfDeclaracaoPrestacaoServico.Rps = tcInfRps;
                tcInfRps.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = rps.Numero,
                    Serie = rps.Serie,
                    Tipo = ConvertUtils.GetSbyte(rps.Tipo)
                };

                // The Id rule matches the ABRASF mapping: a supplied Id is used as is, otherwise
                // "Rps" + number + series + type is used for both the RPS and the declaration.
                if (!string.IsNullOrEmpty(rps.Id))
                {
                    tcInfRps.Id = rps.Id;
                    tcInfDeclaracaoPrestacaoServico.Id = rps.Id;
                }
                else
                {
                    tcInfRps.Id = "Rps" + rps.Numero + rps.Serie + rps.Tipo;
                    tcInfDeclaracaoPrestacaoServico.Id = "Rps" + rps.Numero + rps.Serie + rps.Tipo;
                }
                posicaoCodigo = "DataEmissao";
                // Parsed with the thread culture, and reported under "DataEmissao" if it fails.
                tcInfRps.DataEmissao = DateTime.Parse(rps.DataEmissao);
                posicaoCodigo = "Status";
                tcInfRps.Status = ConvertUtils.GetSbyte(rps.Status);
                posicaoCodigo = "RegimeEspecialTributacao";
                // An empty or "0" regime is omitted; other values must fit an sbyte.
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao) && rps.RegimeEspecialTributacao != "0")
                {
                    tcInfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    tcInfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = true;
                }
                string optanteSimplesOk = rps.OptanteSimplesNacional;
                // "S" or "1" gives 1; every other value gives 2.
                tcInfDeclaracaoPrestacaoServico.OptanteSimplesNacional = (sbyte)((optanteSimplesOk == "S" || optanteSimplesOk == "1") ? 1 : 2);
                // Incentivo fiscal comes from IncentivadorCulturalFiscal and follows the same
                // "S"/"1" rule.
                string incentivadorCulturalOk = rps.IncentivadorCulturalFiscal;
                tcInfDeclaracaoPrestacaoServico.IncentivoFiscal = (sbyte)((incentivadorCulturalOk == "S" || incentivadorCulturalOk == "1") ? 1 : 2);
                posicaoCodigo = "CompetenciaV2";
                // Competence comes from DataCompetencia and is skipped when blank or
                // whitespace-only.
                if (!string.IsNullOrWhiteSpace(rps.DataCompetencia))
                    tcInfDeclaracaoPrestacaoServico.Competencia = DateTime.Parse(rps.DataCompetencia);
                posicaoCodigo = "RpsSubstituida";
                // A substituted RPS is included only when its number is present.
                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    tcInfRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rps.NumSubstituido,
                        Serie = rps.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubstituido)
                    };
                }
                tcInfDeclaracaoPrestacaoServico.Servico = new tcDadosServico
                {
                    Valores = new tcValoresDeclaracaoServico()
                };
                posicaoCodigo = "Valor Serviços";
                // rps.Valores is read without a null check. A null object throws here, and the
                // error is reported under "Valor Serviços".
                if (!string.IsNullOrEmpty(rps.Valores.ValorServicos))
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = decimal.Parse(rps.Valores.ValorServicos);
                if (!string.IsNullOrEmpty(rps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes = decimal.Parse(rps.Valores.ValorDeducoes);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = decimal.Parse(rps.Valores.ValorPis);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = decimal.Parse(rps.Valores.ValorCofins);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = decimal.Parse(rps.Valores.ValorInss);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = decimal.Parse(rps.Valores.ValorIr);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = decimal.Parse(rps.Valores.ValorCsll);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.Valores.OutrasRetencoes);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = decimal.Parse(rps.Valores.Aliquota);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = decimal.Parse(rps.Valores.ValorIss);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.Valores.DescontoCondicionado);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.Valores.DescontoIncondicionado);
                    tcInfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                posicaoCodigo = "IssRetido";
                // Required, as in the ABRASF mapping: a null or invalid value is reported under
                // "IssRetido".
                tcInfDeclaracaoPrestacaoServico.Servico.IssRetido = sbyte.Parse(rps.IssRetido);
                if (!string.IsNullOrEmpty(rps.ItemListaServico))
                    tcInfDeclaracaoPrestacaoServico.Servico.ItemListaServico = rps.ItemListaServico;
                if (!string.IsNullOrEmpty(rps.ResponsavelRetencao))
                {
                    posicaoCodigo = "Responsável retenção";
                    tcInfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rps.ResponsavelRetencao);
                    tcInfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    tcInfDeclaracaoPrestacaoServico.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    tcInfDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                {
                    tcInfDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                }
                if (!string.IsNullOrEmpty(rps.Discriminacao))
                    tcInfDeclaracaoPrestacaoServico.Servico.Discriminacao = rps.Discriminacao;
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    tcInfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }
                if (!string.IsNullOrEmpty(rps.CodigoPais))
                    tcInfDeclaracaoPrestacaoServico.Servico.CodigoPais = rps.CodigoPais;
                // Exigibilidade is read from NaturezaOperacaoExigibilidadeIss. It is required, and
                // no label is written before it, so a failure is reported under the previous
                // label.
                tcInfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = sbyte.Parse(rps.NaturezaOperacaoExigibilidadeIss);
                if (!string.IsNullOrEmpty(rps.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência";
                    tcInfDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = Convert.ToInt32(rps.MunicipioIncidencia);
                    tcInfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.NumeroProcesso))
                    tcInfDeclaracaoPrestacaoServico.Servico.NumeroProcesso = rps.NumeroProcesso;
                posicaoCodigo = "Dados do prestador";
                // The provider block uses the sender's CPF/CNPJ and registration with the
                // raw-length Cpf/Cnpj test.
                tcInfDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRps.CpfCnpjRemetente,
                        ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                    },
                    InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente
                };
                tcInfDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();
                // rps.Tomador must not be null. A null object throws here and is reported under
                // "Dados do prestador".
                if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
                    tcInfDeclaracaoPrestacaoServico.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;

                if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    tcInfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        // More than 11 characters means Cnpj, with the length counted as given.
                        tcInfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.Tomador.CpfCnpjTomador,
                            ItemElementName = rps.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }
                    if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                        tcInfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
                }
                if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    // The address is built only when the street is present; Uf is assigned inside
                    // without a check.
                    tcInfDeclaracaoPrestacaoServico.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = rps.Tomador.EnderecoTomador,
                        Numero = rps.Tomador.NumeroEnderecoTomador
                    };
                    if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
                        tcInfDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador))
                        tcInfDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        tcInfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.Tomador.CodigoMunicipioTomador);
                        tcInfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    tcInfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = rps.Tomador.UfTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoPaisTomador))
                        tcInfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais = rps.Tomador.CodigoPaisTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        tcInfDeclaracaoPrestacaoServico.Tomador.Endereco.Cep = rps.Tomador.CepTomador;
                    }
                }
                // The phone comes from TelefoneCompletoTomador; the contact block is created when
                // either phone or email is present.
                if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) || !string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                {
                    tcInfDeclaracaoPrestacaoServico.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador))
                        tcInfDeclaracaoPrestacaoServico.Tomador.Contato.Email = rps.Tomador.EmailTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                        tcInfDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                }
                // rps.Intermediario is read without a null check. Any non-empty field creates both
                // the intermediary block and its identification.
                if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial) || !string.IsNullOrEmpty(rps.Intermediario.Inscricao) ||
                    !string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    tcInfDeclaracaoPrestacaoServico.Intermediario = new tcDadosIntermediario();
                    if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
                        tcInfDeclaracaoPrestacaoServico.Intermediario.RazaoSocial = rps.Intermediario.RazaoSocial;
                    tcInfDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rps.Intermediario.Inscricao))
                        tcInfDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rps.Intermediario.Inscricao;
                    if (!string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        tcInfDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.Intermediario.CpfCnpj,
                            ItemElementName = rps.Intermediario.CpfCnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }
                }
                // The construction block is keyed by the work code only.
                if (!string.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    tcInfDeclaracaoPrestacaoServico.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rps.CcArt,
                        CodigoObra = rps.CcCodigoObra
                    };
                }
                listaRps[i] = tcDeclarPrestaSCorpoElemento;
                i++;
            }
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            var retorno = new EnviarLoteRpsSincronoEnvio();

            var tcLoteRps = new tcLoteRps();
            retorno.LoteRps = tcLoteRps;
            tcLoteRps.CpfCnpj = new tcCpfCnpj()
            {
                Item = loteRps.CpfCnpjRemetente,
                ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
            };
            tcLoteRps.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            // The lot number and the Id parts come from the generic lot's Numero and sender
            // fields.
            tcLoteRps.NumeroLote = loteRps.Numero;

            if (!string.IsNullOrEmpty(loteRps.Id))
            {
                tcLoteRps.Id = loteRps.Id;
            }
            else
            {
                // Without a supplied Id, the Id follows the ABRASF rule: "Lote" + CPF/CNPJ +
                // registration + number.
                tcLoteRps.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;
            }
            tcLoteRps.versao = VersaoSchema;
            // The count comes from the same list that sized the array, so QuantidadeRps matches
            // the RPS sent.
            tcLoteRps.QuantidadeRps = loteRps.ListaRps.Count;
            tcLoteRps.ListaRps = listaRps;
            return retorno;
        }

        #endregion
    }
}
