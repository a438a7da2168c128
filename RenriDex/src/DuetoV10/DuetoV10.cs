/*
 * Sends NFS-e lots and queries through two SOAP clients obtained per municipality code. A TXT lot
 * is parsed into a generic lot when it starts with GN and into an ABRASF lot otherwise. The lot is
 * mapped to an EnviarLoteRpsEnvio, serialized, signed per RPS and then as a whole, and sent
 * through the generation client. Queries build small request objects and send them unsigned
 * through the query client, while cancellation is signed and goes through the generation client.
 * Each network method loads the certificate, returns coded error XML for three certificate states,
 * and restores SSL validation in finally, with failures kept in a per-thread RetNfseEasy field.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using log4net;
using log4net.Config;
using static RenriDex.Main;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.nsDuetoV10;
using RenriDex.wsDuetoV10;
using SharedUtils;

namespace RenriDex.DuetoV10
{
    /// <summary>
    /// Provider class that overrides the Implementacao entry points. The Generico variants only log
    /// and delegate, except ConsultarLoteGenerico, which chains a status query with a lot query.
    /// Both fields are static, so instances carry no state of their own, and the two private static
    /// builders plus InternalRecepcionarLoteRps can be called without an instance.
    /// </summary>
    class DuetoV10 : Implementacao
    {
        /// <summary>
        /// Filled by every constructor and read by every network method, which passes it to
        /// EasySslValidator.OverrideValidation. Because it is static, each new DuetoV10 overwrites
        /// it. When objects for several municipalities live in one process, the value from the most
        /// recently constructed one applies to all of them.
        /// </summary>
        internal static bool SetExpect100Continue;
        /// <summary>
        /// Each thread gets its own copy of this field. The initializer only runs on the thread
        /// that initializes the type, but other threads start at the default null, so every thread
        /// begins with null. It holds the last error message built on the current thread, and
        /// TabelaDados.GerarGenerico and GerarAbrasf write into it directly through their out
        /// parameter.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy RetNfseEasy = null;

        /// <summary>
        /// Reads the Expect100Continue attribute for the given municipality code from the
        /// municipality configuration. The parsed value is stored in the shared static flag.
        /// </summary>
        public DuetoV10(string codIbgeMunicipio)
        {
            // Pushing onto the log4net NDC stack returns a disposable, so the using block pops the
            // entry on exit. Nested calls therefore show their chain of method names in each log
            // line. Every method of the class follows this pattern.
            using (ThreadContext.Stacks["NDC"].Push("DuetoV10"))
            {
                // Sets the culture only on the thread that constructs the object. Decimal.Parse,
                // DateTime.Parse and Convert calls made later on that same thread, such as those
                // in InicializarAbrasf and InicializarGenerico, use en-US rules. Under those rules
                // "1234.50" parses as 1234.50.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                ProjetoBase.Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                // bool.TryParse accepts only "true" or "false", ignoring case and surrounding
                // spaces. For example, "True" gives true, while "1", "sim", an empty value or a
                // null value fail the parse.
                bool parseOk = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100Continue), out SetExpect100Continue);
                if (!parseOk)
                {
                    // TryParse already leaves the out value false when the parse fails. This
                    // branch makes that fallback explicit and writes an error log line so the bad
                    // configuration is visible.
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        /// <summary>
        /// Treats the content as the TXT layout, not XML. The result is either the web service
        /// response or an error XML produced by RecepcionarLoteRpsTxt.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DuetoV10.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Runs two web service calls in sequence. It first asks for the lot status, then fetches
        /// the full lot response only when the status number is greater than 2. Otherwise the
        /// status response itself is returned.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DuetoV10.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                // When this call fails, it returns an error XML instead of throwing. That XML is
                // passed to ProcessarConsultaSituacao just like a real response.
                string strconsulta = ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);

                // The result is -1 when the converted text has no line starting with "Situacao".
                // That happens, for example, when the status call returned an error message.
                int resConsulta = ProcessarConsultaSituacao(strconsulta);

                // Worked example: a status of 4 gives 4 > 2, so ConsultarLoteRps runs with the
                // same credentials and protocol. A status of 1, 2 or -1 returns the status
                // response unchanged.
                if (resConsulta > 2) return ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, 
                  certFileNameOrThumbPrint, senha);
                
                return strconsulta;
            }
        }

        /// <summary>
        /// Converts the status response to the pipe-separated text form and extracts the number in
        /// the third field of its "Situacao" line. Parse errors on that field are not caught here
        /// or in ConsultarLoteGenerico, so they reach the caller of ConsultarLoteGenerico as
        /// exceptions.
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            using (ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                // Passes an empty municipality code, which ConverterXml2Txt only uses in log and
                // error text. When the conversion throws, the result is a MensagemNfseEasy text
                // rather than protocol lines, and the thread's RetNfseEasy field is overwritten.
                var resConsulta = ConverterXml2Txt("", consulta);
                // Environment.NewLine is split into its individual characters, so CR and LF each
                // act as separators. RemoveEmptyEntries drops the empty pieces that appear between
                // a CR and its LF.
                var arrResCons = resConsulta.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // Only the first line starting with "Situacao" counts, and the comparison is
                // case-sensitive.
                var strSitcCons = arrResCons.FirstOrDefault(x => x.StartsWith("Situacao"));
                if (strSitcCons == null)
                {
                    ProjetoBase.Log.Debug(string.Format("Erro no ConsultarSituacaoLoteRps {0}",consulta));
                    return -1;
                }
                // Example: a line "Situacao|A|4" splits into three parts, and index 2 gives "4".
                var arrResSitcCons = strSitcCons.Split("|".ToCharArray());
                // int.Parse throws when the line has fewer than three fields or the third is not
                // an integer, for example an IndexOutOfRangeException for "Situacao|4".
                return int.Parse(arrResSitcCons[2]);
            }
        }

        /// <summary>
        /// Only logs and delegates to CancelarNfse with the same arguments in the same order.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio,
            string cnpj,
            string inscricaoEmissor,
            string numNfse,
            string codCancelamento,
            string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DuetoV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Calls no web service. It just returns a formatted string with the municipality code and
        /// the text, and can be used to check that this provider is the one being dispatched to.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DuetoV10.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                return string.Format("Método chamado DuetoV10.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            } //Echo
        }
        
        /// <summary>
        /// Delegates the actual conversion to the AbrasfV104 protocol reader. The municipality code
        /// appears only in the log and error text.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DuetoV10.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try
                {
                    // Any exception from the parser falls into the catch below. That includes XML
                    // that is not well formed or contains unescaped entities.
                    return AbrasfV104.ProtocoloAbrasfV104.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error(string.Format(
                      "[DuetoV10] Erro em ConverterXml2Txt(). (1.) Erro na analise do documento XML recebido. Verifique se o documento informado está correto. Codigo Municipio: [{0}], XML Recebido: {1}", codIbgeMunicipio, xml), ex);
                    // Unlike the other error paths, this one returns the message as text via
                    // MsgErrToStringTxt instead of serialized XML. Callers that split on lines,
                    // such as ProcessarConsultaSituacao, depend on receiving text.
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", ex.Message);
                    return RetNfseEasy.MsgErrToStringTxt();
                }
            } //ConverterXml2Txt
        }

        /// <summary>
        /// Accepts a lot that is already XML and goes straight to signing and sending. It skips the
        /// TXT parsing and the mapping that RecepcionarLoteRpsTxt performs.
        /// </summary>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, 
          string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DuetoV10.RecepcionarLoteRps(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Turns a TXT lot into the XML request and sends it. The steps are: choose the layout,
        /// parse it with TabelaDados, map it with InicializarGenerico or InicializarAbrasf,
        /// serialize it to a string, then sign and send it via InternalRecepcionarLoteRps.
        /// </summary>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DuetoV10.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                  codIbgeMunicipio,
                  certFileNameOrThumbPrint));
                
                ProjetoBase.Log.Debug("Entrando no método Dueto.Echo. Município: " + codIbgeMunicipio);

                ProjetoBase.Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");

                // Holds a short label of the current stage for the error message in the catch. The
                // Inicializar methods update it through their out parameter.
                var posicaoCodigo = string.Empty;

                try
                {
                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteRpsGenerico = new Lote();

                    // The "GN" prefix is case-sensitive and picks the generic layout, and any
                    // other start uses the ABRASF layout. A null content throws a
                    // NullReferenceException here, which the catch turns into the -1020 error.
                    var generico = conteudoLoteTxt.StartsWith("GN");
                    posicaoCodigo = "Iniciando validação de dados.";

                    if (generico)
                    {
                        // On failure, TabelaDados has already stored the reason in the thread's
                        // RetNfseEasy through the out parameter, so that object is serialized and
                        // returned. Both local lot objects created above are replaced by the out
                        // values.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRpsGenerico, out RetNfseEasy))
                        {
                            return RetNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        // Same contract as the generic branch: a false result means RetNfseEasy
                        // holds the validation message to return.
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out RetNfseEasy))
                        {
                            return RetNfseEasy.SerializeToXml();
                        }   
                    }

                    // The builders are given posicaoCodigo by reference through out. If they throw
                    // partway, their last assignment is already visible in this method's catch, so
                    // the error names the field that failed, for example "Valor PIS".
                    EnviarLoteRpsEnvio enviarLoteRpsEnvio = generico
                                                               ? InicializarGenerico(out posicaoCodigo, loteRpsGenerico)
                                                               : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    ProjetoBase.Log.Debug("Inicia serialização do lote.");

                    // Serializes the whole request before signing, because signing works on the
                    // UTF-8 bytes of the XML string.
                    MemoryStream memoryStream = XmlUtils.SerializeToXmlStream(enviarLoteRpsEnvio);

                    memoryStream.Flush();
                    // The serializer leaves the stream positioned at its end. Without rewinding to
                    // 0, ReadToEnd would return an empty string.
                    memoryStream.Position = 0;
                    StreamReader streamReader = new StreamReader(memoryStream);
                    string conteudoLoteXml = streamReader.ReadToEnd();
                    streamReader.Close();
                    memoryStream.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";

                    // Exceptions raised while signing or sending are caught inside
                    // InternalRecepcionarLoteRps and come back as returned error XML. Only
                    // parsing, mapping and serialization failures reach the catch below.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception e)
                {
                    // Combines the stage label with the exception text. A bad date in the first
                    // RPS, for example, reads "Erro em ReceptionarLoteRpsTxt: Inicia loop. Erro:
                    // ...".
                    string erro = "Erro em ReceptionarLoteRpsTxt: " + posicaoCodigo + ". Erro: " + e.Message;
                    ProjetoBase.Log.Error(string.Format("(wsDuetoV10) Erro em RecepcionarLoteRpsTxt:[{0}]", posicaoCodigo), e);
                    var retErr = new RetNfseEasy("MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", erro);
                    return retErr.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Queries the processing status of a previously sent lot, identified by the prestador
        /// CNPJ, its municipal inscription and the protocol returned on sending. The request is
        /// sent unsigned, and only the certificate is attached to the connection.
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj,
          string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DuetoV10.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                  codIbgeMunicipio,
                  certFileNameOrThumbPrint));

                try
                {
                    // The override is paired with RestoreValidation in the finally block. Every
                    // return inside this try, including the early certificate returns, still
                    // restores validation.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // Loads the certificate from a file or by thumbprint, using the password. The
                    // boolean tells the loader whether an X509KeyStorageFlags value is configured,
                    // meaning it is not null, empty or whitespace.
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                     !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    // Only the SemCadeia, Vencido and Nulo states stop the call, with codes -1058,
                    // -1059 and -1060. Any other state falls through and the request proceeds with
                    // the loaded certificate.
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.SemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    // Fills only the prestador identification and protocol. Empty or null values
                    // are passed through as given, and the serializer decides how they appear.
                    var consultarSituacaoLoteRpsEnvio = new ConsultarSituacaoLoteRpsEnvio();
                    consultarSituacaoLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarSituacaoLoteRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarSituacaoLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarSituacaoLoteRpsEnvio.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // The query XML is sent as a plain string parameter, not as a typed SOAP body.
                    // That is why the request object is serialized by hand.
                    var docXml = XmlUtils.Serialize(consultarSituacaoLoteRpsEnvio);

                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de ws.ConsultarSituacaoLoteRps():{0}{1}", Environment.NewLine,
                      FormatarUtils.GetFormatXml(docXml)));

                    // WsHelper chooses the query client configured for this municipality code. The
                    // certificate is attached as the HTTP client certificate for the TLS
                    // connection.
                    var webService = WsHelper.GetWebService<basic_INFSEConsultas>(codIbgeMunicipio);
                    webService.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (DuetoV10) ws.ConsultarSituacaoLoteRps().");
                    // The service response is returned as raw XML without being checked. Callers
                    // such as ConsultarLoteGenerico parse it afterwards.
                    var rSitcLote = webService.ConsultarSituacaoLoteRps(docXml);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarSituacaoLoteRps(): {0}{1}", Environment.NewLine,
                      FormatarUtils.GetFormatXml(rSitcLote)));

                    return rSitcLote;
                }
                catch (CryptographicException cE)
                {
                    // Catches are ordered from specific to general. CryptographicException from
                    // loading or using the certificate maps to -1028, WebException maps to -1026,
                    // and anything else maps to this method's own code, -1032.
                    string ex = MessageUtils.ExtractMessageAndStackTrace(cE);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.ConsultarSituacaoLoteRps().", cE);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", ex);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (WebException wE)
                {
                    // Connection, TLS and HTTP failures surface here as a WebException. The full
                    // message and stack trace go into the detail part of the returned RetNfseEasy.
                    string ex = MessageUtils.ExtractMessageAndStackTrace(wE);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.ConsultarSituacaoLoteRps().", wE);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", ex);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // Catches everything else, including serializer and web service client errors
                    // that are not WebExceptions.
                    string exDetalhe = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.ConsultarSituacaoLoteRps().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", exDetalhe);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs on every exit path, whether a normal return, an early certificate
                    // return or a caught exception, so the SSL override never outlives this call.
                    EasySslValidator.RestoreValidation();
                }
            } // ConsultarSituacaoLoteRps
        }

        /// <summary>
        /// Looks up the NFS-e generated from one RPS, identified by number, series and type,
        /// together with the prestador identification. The certificate handling and error mapping
        /// are the same as in ConsultarSituacaoLoteRps, and the general failure code here is -1033.
        /// </summary>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, 
          string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DuetoV10.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                  codIbgeMunicipio,
                  certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                     !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.SemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    var consultarNfseRpsEnvio = new ConsultarNfseRpsEnvio();
                    consultarNfseRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarNfseRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarNfseRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    consultarNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();
                    consultarNfseRpsEnvio.IdentificacaoRps.Numero = numRps;
                    consultarNfseRpsEnvio.IdentificacaoRps.Serie = serieRps;

                    // Convert.ToSByte accepts values from -128 to 127, so "1" gives 1. Text such
                    // as "A" throws a FormatException and "200" throws an OverflowException, and
                    // both land in the catch below. A null tipoRps converts to 0 without an error.
                    try
                    {
                      consultarNfseRpsEnvio.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                       ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                       // This failure returns a plain message string, not RetNfseEasy XML. It also
                       // leaves the thread's RetNfseEasy untouched.
                       return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var docXml = XmlUtils.Serialize(consultarNfseRpsEnvio);

                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de ws.ConsultarNfsePorRps():{0}{1}", Environment.NewLine,
                      FormatarUtils.GetFormatXml(docXml)));

                    // Uses the same query client as the status and lot queries. Only the method
                    // called on it differs.
                    var webService = WsHelper.GetWebService<basic_INFSEConsultas>(codIbgeMunicipio);
                    webService.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (DuetoV10) ws.ConsultarNfsePorRps().");
                    var rNfseRps = webService.ConsultarNfsePorRps(docXml);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine,
                      FormatarUtils.GetFormatXml(rNfseRps)));

                    return rNfseRps;
                }
                catch (CryptographicException cE)
                {
                    string ex = MessageUtils.ExtractMessageAndStackTrace(cE);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.ConsultarNfsePorRps().", cE);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", ex);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (WebException wE)
                {
                    string ex = MessageUtils.ExtractMessageAndStackTrace(wE);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.ConsultarNfsePorRps().", wE);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", ex);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string exDetalhe = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.ConsultarNfsePorRps().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", exDetalhe);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            } // ConsultarNfsePorRps
        }

        /// <summary>
        /// Fetches the full result of a processed lot by protocol. ConsultarLoteGenerico calls it
        /// after the status check reports a value above 2. The error codes match the other queries,
        /// and the general failure code is -1034.
        /// </summary>
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj,
          string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DuetoV10.ConsultarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                  codIbgeMunicipio,
                  certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                     !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.SemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    // The request has the same shape as the status query, a prestador plus a
                    // protocol, but the ConsultarLoteRps method is called on the service.
                    var consultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
                    consultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarLoteRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarLoteRpsEnvio.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var docXml = XmlUtils.Serialize(consultarLoteRpsEnvio);

                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de ws.ConsultarLoteRps():{0}{1}", Environment.NewLine,
                      FormatarUtils.GetFormatXml(docXml)));

                    var webService = WsHelper.GetWebService<basic_INFSEConsultas>(codIbgeMunicipio);
                    webService.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (DuetoV10) ws.ConsultarLoteRps().");
                    // The response goes back to the caller as-is, so in ConsultarLoteGenerico it
                    // replaces the status response entirely.
                    var rNfseRps = webService.ConsultarLoteRps(docXml);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarLoteRps(): {0}{1}", Environment.NewLine,
                      FormatarUtils.GetFormatXml(rNfseRps)));

                    return rNfseRps;
                }
                catch (CryptographicException cE)
                {
                    string ex = MessageUtils.ExtractMessageAndStackTrace(cE);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.ConsultarLoteRps().", cE);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", ex);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (WebException wE)
                {
                    string ex = MessageUtils.ExtractMessageAndStackTrace(wE);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.ConsultarLoteRps().", wE);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", ex);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string exDetalhe = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.ConsultarLoteRps().", ex);
                    // Any failure outside certificate and network errors is reported with code
                    // -1034 for this method.
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", exDetalhe);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            } // ConsultarLoteRps
        }

        /// <summary>
        /// Only logs and forwards every filter unchanged to ConsultarNfse. Its log line carries the
        /// text "CancelarNfseGenerico" even though it runs the NFS-e query.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario,
         string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DuetoV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal,
                 cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario,
                 certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Searches NFS-e issued by the prestador, adding each optional filter only when its
        /// argument is non-empty. Empty filters leave the element null so the serializer omits it.
        /// </summary>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor,
          string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario,
          string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DuetoV10.ConsultarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                  codIbgeMunicipio,
                  certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                     !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.SemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    //Monta o objeto para serialização
                    var consultarNfse = new ConsultarNfseEnvio();
                    consultarNfse.Prestador = new tcIdentificacaoPrestador();
                    consultarNfse.Prestador.Cnpj = cnpjEmissor;
                    consultarNfse.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    // The number filter is added only when a number is given. An empty or null
                    // number searches without it.
                    if (!string.IsNullOrEmpty(numNfse))
                        consultarNfse.NumeroNfse = numNfse;
                    // The period filter needs both dates. With only one of the two dates given, no
                    // period is sent at all. Each date is converted by ConvertUtils.StringToDate,
                    // and a failure there ends in the -1035 error.
                    if (!string.IsNullOrEmpty(dataInicial) && !string.IsNullOrEmpty(dataFinal))
                    {
                        consultarNfse.PeriodoEmissao = new ConsultarNfseEnvioPeriodoEmissao();
                        consultarNfse.PeriodoEmissao.DataInicial = ConvertUtils.StringToDate(dataInicial);
                        consultarNfse.PeriodoEmissao.DataFinal = ConvertUtils.StringToDate(dataFinal);
                    }
                    // The tomador is included only when a CPF/CNPJ is given. The tomador's
                    // inscription alone is not enough to add the element.
                    if (!string.IsNullOrEmpty(cnpjTomador))
                    {
                        consultarNfse.Tomador = new tcIdentificacaoTomador();
                        consultarNfse.Tomador.CpfCnpj = new tcCpfCnpj();
                        consultarNfse.Tomador.CpfCnpj.Item = cnpjTomador;
                        // RemoveFormat is given the characters ".-/", and the resulting length
                        // decides which element is used: an unformatted 14-digit value gives 14 >
                        // 12, so Cnpj, while an 11-digit value gives Cpf. The original value, not
                        // the stripped one, goes into Item.
                        if (cnpjTomador.RemoveFormat(".-/").Length > 12)
                            consultarNfse.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            consultarNfse.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                        consultarNfse.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }
                    // The intermediary block is keyed only on its CPF/CNPJ. When it is present,
                    // the inscription and company name are copied as given, even when empty.
                    if (!string.IsNullOrEmpty(cnpjIntermediario))
                    {
                        consultarNfse.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                        consultarNfse.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        consultarNfse.IntermediarioServico.CpfCnpj.Item = cnpjIntermediario;
                        // Uses the same rule as for the tomador, with the > 12 comparison made
                        // after RemoveFormat.
                        if (cnpjIntermediario.RemoveFormat(".-/").Length > 12)
                            consultarNfse.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            consultarNfse.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                        consultarNfse.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                        consultarNfse.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var docXml = XmlUtils.Serialize(consultarNfse);

                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de ws.ConsultarNfse():{0}{1}", Environment.NewLine,
                      FormatarUtils.GetFormatXml(docXml)));

                    // The consultation is sent unsigned, and only the certificate is attached to
                    // the connection.
                    var webService = WsHelper.GetWebService<basic_INFSEConsultas>(codIbgeMunicipio);
                    webService.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (DuetoV10) ws.ConsultarNfse().");
                    var rNfse = webService.ConsultarNfse(docXml);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfse(): {0}{1}", Environment.NewLine,
                      FormatarUtils.GetFormatXml(rNfse)));

                    return rNfse;
                }
                catch (CryptographicException cE)
                {
                    string ex = MessageUtils.ExtractMessageAndStackTrace(cE);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.ConsultarNfse().", cE);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", ex);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (WebException wE)
                {
                    string ex = MessageUtils.ExtractMessageAndStackTrace(wE);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.ConsultarNfse().", wE);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", ex);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string exDetalhe = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.ConsultarNfse().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", exDetalhe);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Cancels one NFS-e. It builds the cancellation request, signs the Pedido element with the
        /// same certificate, and sends the signed XML through the generation client rather than the
        /// query client. The general failure code here is -1036.
        /// </summary>
        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
          string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DuetoV10.CancelarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                  codIbgeMunicipio,
                  certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                     !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.SemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    //Monta o objeto para o envio dos metadados ao Web Service
                    var cancelarNfse = new CancelarNfseEnvio();
                    cancelarNfse.Pedido = new tcPedidoCancelamento();
                    cancelarNfse.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    cancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                    cancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = cnpj;
                    cancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    cancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The municipality code has to be numeric after trimming. A non-numeric code
                    // throws a FormatException, which ends in the -1036 error.
                    cancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());
                    cancelarNfse.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;

                    // The id attribute is built from the CNPJ and the NFS-e number exactly as
                    // given. For example, cnpj "123" and number "45" give "Canc12345". The
                    // signature below is placed on the Pedido, the element that holds this info
                    // element.
                    string idAttr = string.Format("Canc{0}{1}", cnpj, numNFSe);
                    cancelarNfse.Pedido.InfPedidoCancelamento.id = idAttr;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // Serialization has to finish before signing, because the signer works on the
                    // bytes of the final XML. Any change made after signing would not be covered
                    // by the signature.
                    var docXml = XmlUtils.Serialize(cancelarNfse);

                    ProjetoBase.Log.Debug("Convertendo string para array de bytes");
                    // Encodes the string as UTF-8 for the signer. The signed stream is read back
                    // into a string for the service call.
                    var ms = new MemoryStream(docXml.StringToUTF8ByteArray());

                    //Assina o xml de envio de cancelamento de NFS-e
                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                    // Passes the path CancelarNfseEnvio/Pedido to AssinaDocs together with the
                    // certificate, and replaces the stream with the signed result.
                    ms = AssinaDocs.AssinaLote(ms, "CancelarNfseEnvio/Pedido", certificado);
                    var xmlAssinado = XmlUtils.MsToString(ms);

                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine,
                      FormatarUtils.GetFormatXml(xmlAssinado)));

                    // Cancellation belongs to the generation client, the same one used to send
                    // lots.
                    var webService = WsHelper.GetWebService<basic_INFSEGeracao>(codIbgeMunicipio);
                    webService.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (DuetoV10) ws.CancelarNfse().");
                    // The signed XML string is sent. The unsigned docXml is kept only as the input
                    // to signing.
                    var rCancelarNfse = webService.CancelarNfse(xmlAssinado);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.CancelarNfse(): {0}{1}", Environment.NewLine,
                      FormatarUtils.GetFormatXml(rCancelarNfse)));

                    return rCancelarNfse;
                }
                catch (CryptographicException cE)
                {
                    string ex = MessageUtils.ExtractMessageAndStackTrace(cE);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.CancelarNfse().", cE);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", ex);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (WebException wE)
                {
                    string ex = MessageUtils.ExtractMessageAndStackTrace(wE);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.CancelarNfse().", wE);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", ex);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string exDetalhe = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.CancelarNfse().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", exDetalhe);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Shared by both sending paths. It signs every Rps inside ListaRps, then signs the
        /// EnviarLoteRpsEnvio element, and sends the result with the certificate attached. It is
        /// static, so it uses only the static expect-100 flag and the thread-static error field.
        /// </summary>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método DuetoV10.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                  codIbgeMunicipio,
                  certFileNameOrThumbPrint));

                try
                {
                    // Applied before the certificate is loaded, which is why the certificate early
                    // returns still need the finally block to undo it.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Name of the root element signed as a whole after the individual RPS
                    // signatures are in place.
                    string rpcPrincipal = "EnviarLoteRpsEnvio";

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    //Pega o certificado digital
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                     !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.SemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    ProjetoBase.Log.Debug("Certificado carregado.");

                    // The lot string is encoded as UTF-8 bytes so the signer works on the exact
                    // text that will be sent.
                    MemoryStream ms = new MemoryStream(conteudoLoteXml.StringToUTF8ByteArray());

                    //Assinar lote Individualmente (RPS)                    
                    string docElementPai = "ListaRps";
                    string docElementFilho = "Rps";
                    // Each Rps child of ListaRps is signed first. The resulting stream then goes
                    // into AssinaLote, so the lot signature is computed on a document that already
                    // contains the RPS signatures. The signed stream is converted back to a string
                    // for sending.
                    ms = AssinaDocs.AssinaListaRps(ms, docElementPai, docElementFilho, certificado);

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    //Assinar lote
                    string xmlAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(ms, rpcPrincipal, certificado));

                    ProjetoBase.Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlAssinado)));

                    // Uses the generation client for this municipality, the same one CancelarNfse
                    // uses.
                    var webService = WsHelper.GetWebService<basic_INFSEGeracao>(codIbgeMunicipio);
                    webService.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (DuetoV10) ws.RecepcionarLoteRps().");
                    // The raw service response is returned as-is. Protocol extraction, if needed,
                    // is left to the caller, for example through ConverterXml2Txt.
                    string retorno = webService.RecepcionarLoteRps(xmlAssinado);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.RecepcionarLoteRps(): {0}{1}", Environment.NewLine,
                      FormatarUtils.GetFormatXml(retorno)));

                    return retorno;
                }
                catch (CryptographicException cE)
                {
                    string ex = MessageUtils.ExtractMessageAndStackTrace(cE);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.InternalRecepcionarLoteRps().", cE);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", ex);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (WebException wE)
                {
                    string ex = MessageUtils.ExtractMessageAndStackTrace(wE);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.InternalRecepcionarLoteRps().", wE);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", ex);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string exDetalhe = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (DuetoV10) ws.InternalRecepcionarLoteRps().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", exDetalhe);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Maps a parsed ABRASF TXT lot onto the ABRASF request object, one tcRps per entry in
        /// ListaRps, then wraps them in a tcLoteRps. posicaoCodigo is updated before the risky
        /// conversions so a thrown exception can be traced to its field. Numbers and dates are
        /// parsed with the thread's current culture.
        /// </summary>
        private static EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            // The array is sized from the list count and filled by position with iRps.
            // QuantidadeRps is later set from the same count, so both always agree.
            var listaRps = new tcRps[loteRpsAbrasf.ListaRps.Count];
            var iRps = 0;

            foreach (var rpsAbrasf in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (iRps + 1) + ".");
                var rps = new tcRps();
                var infRps = new tcInfRps();

                rps.InfRps = infRps;

                // Tipo is converted with GetSbyte. The number and series are copied as text.
                infRps.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = rpsAbrasf.Num,
                    Serie = rpsAbrasf.Serie,
                    Tipo = rpsAbrasf.Tipo.GetSbyte()
                };

                // An Id supplied in the file wins. Otherwise the default joins Num, Serie and
                // Tipo: Num "10", Serie "A" and Tipo "1" give "Rps10A1".
                if (!String.IsNullOrEmpty(rpsAbrasf.IdRps))
                    infRps.Id = rpsAbrasf.IdRps;
                else
                    infRps.Id = "Rps" + rpsAbrasf.Num + rpsAbrasf.Serie + rpsAbrasf.Tipo;//ID padrão

                ProjetoBase.Log.Debug(string.Format("Formata Data de Emissão. Entrada: [{0}]", rpsAbrasf.DataEmissao));

                // posicaoCodigo is not updated for this step. A bad date is reported with "Inicia
                // loop" on the first RPS, or with the last stage reached by the previous RPS.
                infRps.DataEmissao = DateTime.Parse(rpsAbrasf.DataEmissao);
                // Goes through Int32 before SByte, so "1" gives 1, text that is not numeric throws
                // a FormatException, and "300" fits Int32 but throws an OverflowException in
                // ToSByte.
                infRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rpsAbrasf.NaturezaOperacao));

                posicaoCodigo = "RegimeEspecialTributacao";
                // The Specified flag tells XmlSerializer to emit the optional element. It is set
                // only when a value was given, so an absent regime leaves the element out of the
                // XML.
                if (!string.IsNullOrEmpty(rpsAbrasf.RegimeEspecialTributacao))
                {
                    infRps.RegimeEspecialTributacao = Convert.ToSByte(rpsAbrasf.RegimeEspecialTributacao);
                    infRps.RegimeEspecialTributacaoSpecified = true;
                }

                string optSIn = rpsAbrasf.OptanteSimplesNacional;
                // The comparison is case-sensitive: only "S" or "1" give 1, and anything else,
                // including "s", "N", empty or null, gives 2.
                infRps.OptanteSimplesNacional = optSIn == "S" || optSIn == "1" ? (sbyte)1 : (sbyte)2; //2 Não


                string inCul = rpsAbrasf.IncentivadorCultural;
                infRps.IncentivadorCultural = inCul == "S" || inCul == "1" ? (sbyte)1 : (sbyte)2; //2 Não
                // Unlike the yes/no fields above, Status is passed through GetSbyte unchanged, so
                // its code must already be numeric text.
                infRps.Status = rpsAbrasf.Status.GetSbyte();

                posicaoCodigo = "RpsSubstituida";
                // A substituted RPS is emitted only when its number is present. Its series and
                // type are then copied as given.
                if (!string.IsNullOrEmpty(rpsAbrasf.NumSubst))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps();
                    infRps.RpsSubstituido.Numero = rpsAbrasf.NumSubst;
                    infRps.RpsSubstituido.Serie = rpsAbrasf.SerieSubst;
                    infRps.RpsSubstituido.Tipo = rpsAbrasf.TipoSubst.GetSbyte();
                }

                // Servico and Valores are always created, so every RPS carries a service block
                // even when all values are empty.
                infRps.Servico = new tcDadosServico();
                infRps.Servico.Valores = new tcValores();

                posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified flag here. When it is empty, the property keeps
                // its default of 0 and is still serialized.
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorServicos))
                    infRps.Servico.Valores.ValorServicos = Decimal.Parse(rpsAbrasf.ValorServicos);
                // The same pattern repeats for each optional amount: stage label, Decimal.Parse
                // with the current culture, then the Specified flag so the element is emitted.
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infRps.Servico.Valores.ValorDeducoes = Decimal.Parse(rpsAbrasf.ValorDeducoes);
                    infRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infRps.Servico.Valores.ValorPis = Decimal.Parse(rpsAbrasf.ValorPis);
                    infRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infRps.Servico.Valores.ValorCofins = Decimal.Parse(rpsAbrasf.ValorCofins);
                    infRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infRps.Servico.Valores.ValorInss = Decimal.Parse(rpsAbrasf.ValorInss);
                    infRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infRps.Servico.Valores.ValorIr = Decimal.Parse(rpsAbrasf.ValorIr);
                    infRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infRps.Servico.Valores.ValorCsll = Decimal.Parse(rpsAbrasf.ValorCsll);
                    infRps.Servico.Valores.ValorCsllSpecified = true;
                }

                string issRet = rpsAbrasf.IssRetido;
                // Uses the same case-sensitive rule as OptanteSimplesNacional: "S" or "1" give 1,
                // and anything else gives 2.
                infRps.Servico.Valores.IssRetido = issRet == "S" || issRet == "1" ? (sbyte)1 : (sbyte)2;//2 não

                if (!string.IsNullOrEmpty(rpsAbrasf.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infRps.Servico.Valores.OutrasRetencoes = Decimal.Parse(rpsAbrasf.OutrasRetencoes);
                    infRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infRps.Servico.Valores.BaseCalculo = Decimal.Parse(rpsAbrasf.BaseCalculo);
                    infRps.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The TXT holds the rate as a percentage and the XML expects a fraction. For
                    // example, "5" becomes 0.05 and "2.5" becomes 0.025. No Specified flag is set
                    // for it.
                    infRps.Servico.Valores.Aliquota = Decimal.Parse(rpsAbrasf.Aliquota) / 100;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infRps.Servico.Valores.ValorLiquidoNfse = Decimal.Parse(rpsAbrasf.ValorLiquidoNfse);
                    infRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infRps.Servico.Valores.ValorIssRetido = Decimal.Parse(rpsAbrasf.ValorIssRetido);
                    infRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infRps.Servico.Valores.ValorIss = Decimal.Parse(rpsAbrasf.ValorIss);
                    infRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infRps.Servico.Valores.DescontoCondicionado = Decimal.Parse(rpsAbrasf.DescontoCondicionado);
                    infRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infRps.Servico.Valores.DescontoIncondicionado = Decimal.Parse(rpsAbrasf.DescontoIncondicionado);
                    infRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // The service item and discrimination are copied unconditionally, even when empty
                // or null.
                infRps.Servico.ItemListaServico = rpsAbrasf.ItemListaServico;

                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infRps.Servico.CodigoCnae = Convert.ToInt32(rpsAbrasf.CodigoCnae);
                    infRps.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoTributacaoMunicipio))
                    infRps.Servico.CodigoTributacaoMunicipio = rpsAbrasf.CodigoTributacaoMunicipio;

                infRps.Servico.Discriminacao = rpsAbrasf.Discriminacao;

                // The service municipality code is parsed with int.Parse. Non-numeric text throws
                // a FormatException labelled "Código Município".
                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infRps.Servico.CodigoMunicipio = int.Parse(rpsAbrasf.CodigoMunicipio);
                }

                infRps.Prestador = new tcIdentificacaoPrestador();
                infRps.Prestador.Cnpj = rpsAbrasf.CpfCnpjPrestador;
                infRps.Prestador.InscricaoMunicipal = rpsAbrasf.InscricaoPrestador;

                // Tomador is always created. Its identification, address and contact sub-elements
                // are added only when their source fields are present.
                infRps.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialTomador))
                    infRps.Tomador.RazaoSocial = rpsAbrasf.RazaoSocialTomador;

                // Identification is created when either the CPF/CNPJ or the inscription exists,
                // and each is then filled only if present.
                if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador) || !string.IsNullOrEmpty(rpsAbrasf.InscricaoTomador))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";
                    infRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador))
                    {
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = rpsAbrasf.CpfCnpjTomador;
                        // Compares the raw length here, with no stripping: a 14-character value
                        // gives Cnpj, and an 11-character value gives Cpf.
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = infRps.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }

                    if (!string.IsNullOrEmpty(rpsAbrasf.InscricaoTomador))
                    {
                        infRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rpsAbrasf.InscricaoTomador;
                    }
                }

                // The address block depends on the street field alone. The number and UF are
                // copied even when empty, while complement and bairro are copied only when
                // present.
                if (!string.IsNullOrEmpty(rpsAbrasf.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infRps.Tomador.Endereco = new tcEndereco();
                    infRps.Tomador.Endereco.Endereco = rpsAbrasf.EnderecoTomador;
                    infRps.Tomador.Endereco.Numero = rpsAbrasf.NumeroEnderecoTomador;

                    if (!string.IsNullOrEmpty(rpsAbrasf.ComplementoTomador))
                        infRps.Tomador.Endereco.Complemento = rpsAbrasf.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rpsAbrasf.BairroTomador))
                        infRps.Tomador.Endereco.Bairro = rpsAbrasf.BairroTomador;

                    if (!string.IsNullOrEmpty(rpsAbrasf.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rpsAbrasf.CodigoMunicipioTomador);
                        infRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infRps.Tomador.Endereco.Uf = rpsAbrasf.UfTomador;

                    if (!string.IsNullOrEmpty(rpsAbrasf.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infRps.Tomador.Endereco.Cep = int.Parse(rpsAbrasf.CepTomador);
                        infRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                // The contact block is created when either the e-mail or the phone is present, and
                // each is filled only if present.
                if (!string.IsNullOrEmpty(rpsAbrasf.EmailTomador) || !string.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                {
                    infRps.Tomador.Contato = new tcContato();

                    if (!string.IsNullOrEmpty(rpsAbrasf.EmailTomador))
                        infRps.Tomador.Contato.Email = rpsAbrasf.EmailTomador;

                    if (!string.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                        infRps.Tomador.Contato.Telefone = rpsAbrasf.TelefoneTomador;
                }
    
                // The intermediary is added when any of its three fields is present. The CPF/CNPJ
                // type uses the same raw-length rule as the tomador.
                if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario) ||
                  !string.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario) || !string.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();

                    if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario))
                        infRps.IntermediarioServico.RazaoSocial = rpsAbrasf.RazaoSocialIntermediario;
                    if (!string.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario))
                        infRps.IntermediarioServico.InscricaoMunicipal = rpsAbrasf.InscricaoIntermediario;

                    if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        infRps.IntermediarioServico.CpfCnpj.Item = rpsAbrasf.CpfCnpjIntermediario;
                        infRps.IntermediarioServico.CpfCnpj.ItemElementName = infRps.IntermediarioServico.CpfCnpj.Item.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                }

                // Construction data is keyed on the work code. ART is copied alongside it even
                // when empty.
                if (!string.IsNullOrEmpty(rpsAbrasf.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infRps.ConstrucaoCivil = new tcDadosConstrucaoCivil();
                    infRps.ConstrucaoCivil.Art = rpsAbrasf.CCArt;
                    infRps.ConstrucaoCivil.CodigoObra = rpsAbrasf.CCCodigoObra;
                }

                // Stores the RPS at its position and advances. Order in the request follows the
                // order of ListaRps.
                listaRps[iRps] = rps;
                iRps = iRps + 1;
            }
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            // Builds the lot header from the TXT lot's prestador fields, which are independent of
            // the prestador fields of each RPS.
            var loteAbrasf = new EnviarLoteRpsEnvio();

            var loteRps = new tcLoteRps();
            loteAbrasf.LoteRps = loteRps;
            loteRps.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            loteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            loteRps.NumeroLote = loteRpsAbrasf.NumLote;
            // Uses the Id from the file when present. Otherwise it joins CNPJ, inscription and lot
            // number after "Lote": "123", "9" and "7" give "Lote12397".
            loteRps.id = !String.IsNullOrEmpty(loteRpsAbrasf.IdLote) ? loteRpsAbrasf.IdLote : "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote; //Caso não tenha sido informado o ID no arquivo coloca o ID padrão
            // Matches the array length, since both come from the same list.
            loteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            loteRps.ListaRps = listaRps;
            return loteAbrasf;
        }

        /// <summary>
        /// Same mapping as InicializarAbrasf, but from the generic lot type, whose values,
        /// prestador and tomador sit in nested objects. Valores, Prestador and Tomador are
        /// dereferenced without null checks, while Intermediario is checked first. Field-to-element
        /// rules, defaults and Specified flags match the ABRASF builder.
        /// </summary>
        private static EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            // Sized from ListaRps.Count and filled by position, just like the ABRASF builder.
            var listaRps = new tcRps[loteRps.ListaRps.Count];
            var iRps = 0;

            foreach (var rpsGenerico in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (iRps + 1) + ".");
                var rps = new tcRps();
                var infRps = new tcInfRps();

                rps.InfRps = infRps;

                infRps.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = rpsGenerico.Numero,
                    Serie = rpsGenerico.Serie,
                    Tipo = rpsGenerico.Tipo.GetSbyte()
                };

                // The default Id is built the same way: Numero "10", Serie "A" and Tipo "1" give
                // "Rps10A1".
                if (!String.IsNullOrEmpty(rpsGenerico.Id))
                    infRps.Id = rpsGenerico.Id;
                else
                    infRps.Id = "Rps" + rpsGenerico.Numero + rpsGenerico.Serie + rpsGenerico.Tipo; //ID padrão

                infRps.DataEmissao = DateTime.Parse(rpsGenerico.DataEmissao);

                // The generic field NaturezaOperacaoExigibilidadeIss feeds NaturezaOperacao,
                // converted through Int32 to SByte. Values outside -128 to 127 throw an
                // OverflowException.
                infRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rpsGenerico.NaturezaOperacaoExigibilidadeIss));


              
                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rpsGenerico.RegimeEspecialTributacao))
                {
                    infRps.RegimeEspecialTributacao = Convert.ToSByte(rpsGenerico.RegimeEspecialTributacao);
                    infRps.RegimeEspecialTributacaoSpecified = true;
                }

                string optSh = rpsGenerico.OptanteSimplesNacional;
                infRps.OptanteSimplesNacional = optSh == "S" || optSh == "1" ? (sbyte)1 : (sbyte)2;

                string incCf = rpsGenerico.IncentivadorCulturalFiscal;
                infRps.IncentivadorCultural = incCf == "S" || incCf == "1" ? (sbyte)1 : (sbyte)2; //2 Não

                infRps.Status = rpsGenerico.Status.GetSbyte();

                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(rpsGenerico.NumSubstituido))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps();
                    infRps.RpsSubstituido.Numero = rpsGenerico.NumSubstituido;
                    infRps.RpsSubstituido.Serie = rpsGenerico.SerieSubstituido;
                    infRps.RpsSubstituido.Tipo = rpsGenerico.TipoSubstituido.GetSbyte();
                }

                infRps.Servico = new tcDadosServico();
                infRps.Servico.Valores = new tcValores();

                posicaoCodigo = "Valor Serviços";
                // Amounts come from the nested Valores object. A null Valores throws a
                // NullReferenceException here, which is reported with the "Valor Serviços" label.
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorServicos))
                    infRps.Servico.Valores.ValorServicos = Decimal.Parse(rpsGenerico.Valores.ValorServicos);
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infRps.Servico.Valores.ValorDeducoes = Decimal.Parse(rpsGenerico.Valores.ValorDeducoes);
                    infRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infRps.Servico.Valores.ValorPis = Decimal.Parse(rpsGenerico.Valores.ValorPis);
                    infRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infRps.Servico.Valores.ValorCofins = Decimal.Parse(rpsGenerico.Valores.ValorCofins);
                    infRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infRps.Servico.Valores.ValorInss = Decimal.Parse(rpsGenerico.Valores.ValorInss);
                    infRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infRps.Servico.Valores.ValorIr = Decimal.Parse(rpsGenerico.Valores.ValorIr);
                    infRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infRps.Servico.Valores.ValorCsll = Decimal.Parse(rpsGenerico.Valores.ValorCsll);
                    infRps.Servico.Valores.ValorCsllSpecified = true;
                }

                string issRetd = rpsGenerico.IssRetido;
                // IssRetido is read from the RPS itself, not from Valores. Only "S" or "1" give 1.
                infRps.Servico.Valores.IssRetido = issRetd == "S" || issRetd == "1" ? (sbyte)1 : (sbyte)2;//2 não

                if (!string.IsNullOrEmpty(rpsGenerico.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infRps.Servico.Valores.OutrasRetencoes = Decimal.Parse(rpsGenerico.Valores.OutrasRetencoes);
                    infRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infRps.Servico.Valores.BaseCalculo = Decimal.Parse(rpsGenerico.Valores.BaseCalculo);
                    infRps.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // Converts the percentage to a fraction: "5" becomes 0.05.
                    infRps.Servico.Valores.Aliquota = Decimal.Parse(rpsGenerico.Valores.Aliquota) / 100;
                }
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infRps.Servico.Valores.ValorLiquidoNfse = Decimal.Parse(rpsGenerico.Valores.ValorLiquidoNfse);
                    infRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infRps.Servico.Valores.ValorIssRetido = Decimal.Parse(rpsGenerico.Valores.ValorIssRetido);
                    infRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infRps.Servico.Valores.ValorIss = Decimal.Parse(rpsGenerico.Valores.ValorIss);
                    infRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infRps.Servico.Valores.DescontoCondicionado = Decimal.Parse(rpsGenerico.Valores.DescontoCondicionado);
                    infRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infRps.Servico.Valores.DescontoIncondicionado = Decimal.Parse(rpsGenerico.Valores.DescontoIncondicionado);
                    infRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                infRps.Servico.ItemListaServico = rpsGenerico.ItemListaServico;

                if (!string.IsNullOrEmpty(rpsGenerico.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infRps.Servico.CodigoCnae = Convert.ToInt32(rpsGenerico.CodigoCnae);
                    infRps.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsGenerico.CodigoTributacaoMunicipio))
                    infRps.Servico.CodigoTributacaoMunicipio = rpsGenerico.CodigoTributacaoMunicipio;

                infRps.Servico.Discriminacao = rpsGenerico.Discriminacao;

                if (!string.IsNullOrEmpty(rpsGenerico.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infRps.Servico.CodigoMunicipio = int.Parse(rpsGenerico.CodigoMunicipio);
                }

                infRps.Prestador = new tcIdentificacaoPrestador();
                // Prestador data comes from the nested Prestador object of each generic RPS.
                infRps.Prestador.Cnpj = rpsGenerico.Prestador.CpfCnpjPrestador;
                infRps.Prestador.InscricaoMunicipal = rpsGenerico.Prestador.InscricaoMunicipalPrestador;

                // Tomador is always created, as in the ABRASF builder, and the source Tomador
                // object must not be null.
                infRps.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(rpsGenerico.Tomador.RazaoSocialTomador))
                    infRps.Tomador.RazaoSocial = rpsGenerico.Tomador.RazaoSocialTomador;

                if (!string.IsNullOrEmpty(rpsGenerico.Tomador.CpfCnpjTomador) ||
                    !string.IsNullOrEmpty(rpsGenerico.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";
                    infRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rpsGenerico.Tomador.CpfCnpjTomador))
                    {
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = rpsGenerico.Tomador.CpfCnpjTomador;
                        // The raw length decides the type: more than 11 characters gives Cnpj,
                        // otherwise Cpf.
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = infRps.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }

                    if (!string.IsNullOrEmpty(rpsGenerico.Tomador.InscricaoMunicipalTomador))
                    {
                        infRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rpsGenerico.Tomador.InscricaoMunicipalTomador;
                    }
                }

                if (!string.IsNullOrEmpty(rpsGenerico.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infRps.Tomador.Endereco = new tcEndereco();
                    infRps.Tomador.Endereco.Endereco = rpsGenerico.Tomador.EnderecoTomador;
                    infRps.Tomador.Endereco.Numero = rpsGenerico.Tomador.NumeroEnderecoTomador;

                    if (!string.IsNullOrEmpty(rpsGenerico.Tomador.ComplementoTomador))
                        infRps.Tomador.Endereco.Complemento = rpsGenerico.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rpsGenerico.Tomador.BairroTomador))
                        infRps.Tomador.Endereco.Bairro = rpsGenerico.Tomador.BairroTomador;

                    if (!string.IsNullOrEmpty(rpsGenerico.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rpsGenerico.Tomador.CodigoMunicipioTomador);
                        infRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infRps.Tomador.Endereco.Uf = rpsGenerico.Tomador.UfTomador;

                    if (!string.IsNullOrEmpty(rpsGenerico.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infRps.Tomador.Endereco.Cep = int.Parse(rpsGenerico.Tomador.CepTomador);
                        infRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                if (!string.IsNullOrEmpty(rpsGenerico.Tomador.EmailTomador) ||
                    !string.IsNullOrEmpty(rpsGenerico.Tomador.TelefoneCompletoTomador))
                {
                    infRps.Tomador.Contato = new tcContato();

                    if (!string.IsNullOrEmpty(rpsGenerico.Tomador.EmailTomador))
                        infRps.Tomador.Contato.Email = rpsGenerico.Tomador.EmailTomador;

                    if (!string.IsNullOrEmpty(rpsGenerico.Tomador.TelefoneCompletoTomador))
                        infRps.Tomador.Contato.Telefone = rpsGenerico.Tomador.TelefoneCompletoTomador;
                }

                // The null check lets a generic RPS omit the intermediary object entirely. The
                // block is then created only if one of its three fields is non-empty.
                if (rpsGenerico.Intermediario != null && (!string.IsNullOrEmpty(rpsGenerico.Intermediario.RazaoSocial) ||
                  !string.IsNullOrEmpty(rpsGenerico.Intermediario.Inscricao) || !string.IsNullOrEmpty(rpsGenerico.Intermediario.CpfCnpj)))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();

                    if (!string.IsNullOrEmpty(rpsGenerico.Intermediario.RazaoSocial))
                        infRps.IntermediarioServico.RazaoSocial = rpsGenerico.Intermediario.RazaoSocial;
                    if (!string.IsNullOrEmpty(rpsGenerico.Intermediario.Inscricao))
                        infRps.IntermediarioServico.InscricaoMunicipal = rpsGenerico.Intermediario.Inscricao;

                    if (!string.IsNullOrEmpty(rpsGenerico.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        infRps.IntermediarioServico.CpfCnpj.Item = rpsGenerico.Intermediario.CpfCnpj;
                        infRps.IntermediarioServico.CpfCnpj.ItemElementName = infRps.IntermediarioServico.CpfCnpj.Item.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                }

                // Construction data is keyed on CcCodigoObra, and CcArt is copied alongside it.
                if (!string.IsNullOrEmpty(rpsGenerico.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infRps.ConstrucaoCivil = new tcDadosConstrucaoCivil();
                    infRps.ConstrucaoCivil.Art = rpsGenerico.CcArt;
                    infRps.ConstrucaoCivil.CodigoObra = rpsGenerico.CcCodigoObra;
                }

                listaRps[iRps] = rps;
                iRps = iRps + 1;
            }
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            var loteAbrasf = new EnviarLoteRpsEnvio();

            var loteRpsSend = new tcLoteRps();
            loteAbrasf.LoteRps = loteRpsSend;
            // The lot header takes the remetente fields of the generic lot as CNPJ and
            // inscription.
            loteRpsSend.Cnpj = loteRps.CpfCnpjRemetente;
            loteRpsSend.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            loteRpsSend.NumeroLote = loteRps.Numero;
            // Uses the Id from the file when present. Otherwise the default joins the remetente
            // CNPJ, the inscription and the lot number after "Lote".
            loteRpsSend.id = !String.IsNullOrEmpty(loteRps.Id) ? loteRps.Id : "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero; //Caso não tenha sido informado o ID no arquivo coloca o ID padrão
            // Count() here is the LINQ extension, which equals the array length computed from
            // ListaRps.Count above.
            loteRpsSend.QuantidadeRps = loteRps.ListaRps.Count();
            loteRpsSend.ListaRps = listaRps;
            return loteAbrasf;
        }
    }
}
