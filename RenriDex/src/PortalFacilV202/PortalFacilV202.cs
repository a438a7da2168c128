/*
 * Sends NFS-e batches, batch queries and cancellations to a SOAP web service in schema version
 * 2.02, and picks one of two generated proxies by the first letter of Main.Ambiente. A batch
 * arrives as text or as XML. Text goes through GerarLoteRps, then one of the
 * Inicializar*Sincrono/Inicializar* mapping pairs, then serialization, and joins the XML path in
 * InternalRecepcionarLoteRpsV2, which signs each Rps and then the whole batch. Every web service
 * call sits between EasySslValidator.OverrideValidation and a RestoreValidation in a finally
 * block, and carries the header from GerarCabecalho and a client certificate loaded by
 * GetCertificado. Failures become RetNfseEasy messages, held in a per-thread static field and
 * returned as strings rather than thrown.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Services.Protocols;
using log4net;
using log4net.Config;
using RenriDex.FrameWork;
using RenriDex.wsPortalFacilProdV202;
using SharedUtils;

namespace RenriDex.PortalFacilV202
{
    /// <summary>
    /// Overrides the Implementacao entry points. The *Generico methods only push a log context and
    /// forward to the V2 methods below. The class keeps no instance state; its only fields are
    /// static, so a setting read by one constructor applies to every instance in the process.
    /// </summary>
    class PortalFacilV202 : Implementacao
    {
        /// <summary>
        /// Written into both versao and versaoDados of the SOAP header and into tcLoteRps.versao,
        /// so the header and the batch always declare the same schema version.
        /// </summary>
        internal static string VersaoSchema => "2.02";
        
        /// <summary>
        /// Holds the last error message built on the current thread. [ThreadStatic] gives each
        /// thread its own copy, so concurrent requests do not overwrite each other's message
        /// between assignment and serialization. It starts null on every thread, and each path
        /// assigns it before reading it.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy RetNfseEasy;

        /// <summary>
        /// Passed to EasySslValidator.OverrideValidation before each call. It is static but not
        /// thread-local, so the value parsed by the most recently constructed instance, for
        /// whatever municipality, is the one every later call uses.
        /// </summary>
        internal static bool SetExpect100Continue;
        
        public PortalFacilV202(string codIbgeMunicipio)
        {
            using (ThreadContext.Stacks["NDC"].Push("PortalFacilV202"))
            {
                // Culture is set only on the constructing thread. DateTime.Parse and decimal.Parse
                // in the mapping methods use the culture of the thread that runs them. Under
                // en-US, "1234.56" parses as 1234.56; under a culture that uses a comma as the
                // decimal mark, the same text would not give that value.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                Log.Debug("Entrando no contrutor da classe, codIbgeMunicípio:[" + codIbgeMunicipio + "].");                               

                // bool.TryParse accepts only "true" or "false", in any letter case and with
                // surrounding whitespace allowed. Any other text, an empty string or null makes it
                // return false.
                bool sucesso = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100), out SetExpect100Continue);
                if (!sucesso)
                {
                    // A missing or unreadable expect100 setting falls back to false and is
                    // recorded only by an error log entry; construction still succeeds.
                    SetExpect100Continue = false;
                    Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }
        
        #region Métodos expostos na Interface
        
        /// <summary>
        /// Text-format batches enter here. The content is handed unchanged to
        /// RecepcionarLoteRpsTxtV2, which chooses between the generic and ABRASF layouts by the
        /// first two characters.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                Log.Debug("Entrando no método PortalFacilV202.EnviarLoteGenerico(). " + "codIbgeMunicípio:[" + codIbgeMunicipio + "] ");
                return RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Forwards unchanged to ConsultarLoteRpsV2, which catches its own exceptions, so failures
        /// from the query come back as serialized RetNfseEasy XML.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                Log.Debug("Entrando no método PortalFacilV202.ConsultarLoteGenerico(). " + "codIbgeMunicípio:[" + codIbgeMunicipio + "] ");
                return ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Forwards to CancelarNfseV2. codCancelamento may be null or empty, in which case the
        /// request omits the cancellation code element.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                Log.Debug("Entrando no método PortalFacilV202.CancelarNfseGenerico(). " + "codIbgeMunicípio:[" + codIbgeMunicipio + "] ");
                return CancelarNfseV2(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Makes no web service call and loads no certificate; the returned string only combines
        /// the two arguments.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                Log.Debug("Entrando no método PortalFacilV202.Echo(). " + "codIbgeMunicípio:[" + codIbgeMunicipio + "].");
                return "Método chamado PortalFacilV202.Echo(). Código IBGE:[" + codIbgeMunicipio + "]. " + "Texto ECHO[" + texto + "].";
            }
        }

        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                Log.Debug("Entrando no método PortalFacilV202.ConverterXml2Txt(). " + "codIbgeMunicípio:[" + codIbgeMunicipio + "] ");

                try
                {
                    // Any exception from the conversion, including XML parsing errors, is reported
                    // as error -1031. The send, query and cancel methods return errors through
                    // SerializeToXml; this one returns its error through MsgErrToStringTxt.
                    return ProtocoloPortalFacilV202.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    // The full received XML is written into the error log entry, so a large
                    // document makes a large log entry.
                    Log.Error("[PortalFacilV202] Erro em ws.ConverterXml2Txt()." + Environment.NewLine + "--> Erro na analise do documento XML recebido. Verifique se o documento " + "informado está correto. " + Environment.NewLine + "Codigo Municipio: " + "[" + codIbgeMunicipio + "], " + Environment.NewLine + "XML Recebido: " + xml + "", ex);

                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);

                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", msg);
                    return RetNfseEasy.MsgErrToStringTxt();
                }
            }
        }
        
        #endregion
        
        #region Recepcionar Loter RPS Lote

        /// <summary>
        /// Entry for a batch that is already XML. It skips text parsing and mapping and goes
        /// straight to signing and sending in InternalRecepcionarLoteRpsV2.
        /// </summary>
        internal override string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                Log.Debug("Entrando no método PortalFacilV202.RecepcionarLoteRpsV2(). " + "codIbgeMunicípio:[" + codIbgeMunicipio + "] ");

                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {
                Log.Debug("Entrando no método PortalFacilV202.RecepcionarLoteRpsTxtV2(). " + "codIbgeMunicípio:[" + codIbgeMunicipio + "], " + "certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");

                // Updated at each stage, including through the out parameters of the mapping
                // methods. An out argument is passed by reference, so this variable still holds
                // the last step reached when an exception escapes from inside those methods, and
                // the catch block reports that step.
                var posicaoCodigo = string.Empty;

                try
                {
                    // GerarLoteRps returns either a batch entity or an error XML string. The error
                    // string is returned to the caller as it is.
                    var objRps = GerarLoteRps(out posicaoCodigo, conteudoLoteTxt);
                    if (objRps is string erroValidacao) return erroValidacao;

                    // Text starting with "GN" is the generic layout; the test is case-sensitive,
                    // so anything else, including "gn", is mapped as ABRASF. GerarLoteRps makes
                    // the same test, and the casts below depend on both tests giving the same
                    // answer.
                    bool isGenerico = conteudoLoteTxt.StartsWith("GN");

                    Log.Debug("Inicializando objeto (Sincrono)");

                    // Both mapping methods assign posicaoCodigo as they go. After a successful
                    // return it holds the last label set while mapping the final RPS.
                    EnviarLoteRpsSincronoEnvio enviarLoteRpsSincrono = isGenerico  
                                        ? InicializarGenericoSincrono(out posicaoCodigo, (Entidades.Generico.Lote)objRps) 
                                        : InicializarAbrasfSincrono(out posicaoCodigo, (Entidades.LoteRpsAbrasf)objRps);
                    
                    // SerializeToXmlStream produces a MemoryStream; GerarLoteRpsXml rewinds it,
                    // reads it to a string and closes it.
                    Log.Debug("Inicia serialização do lote.");
                    // The serialized batch is in the production namespace until the send step; the
                    // namespace swap for the homologation service happens before signing, inside
                    // InternalRecepcionarLoteRpsV2.
                    var conteudoLoteXml = GerarLoteRpsXml(XmlUtils.SerializeToXmlStream(enviarLoteRpsSincrono));

                    Log.Debug("Executando chamada do método para envio do lote.");
                    // Exceptions raised inside the try block of InternalRecepcionarLoteRpsV2 are
                    // answered there with -1015 XML and do not reach the catch below.
                    posicaoCodigo = "Executando chamada do método para envio do lote.";

                    return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    string result;

                    // For example, an RPS whose ValorPis is "abc" fails in decimal.Parse while
                    // posicaoCodigo is "Valor PIS". The result is "Erro em
                    // RecepcionarLoteRpsTxtV2: [Valor PIS]. " followed by the message and stack
                    // trace.
                    result = "Erro em RecepcionarLoteRpsTxtV2: [" + posicaoCodigo + "]. ";
                    result += MessageUtils.ExtractMessageAndStackTrace(ex);

                    Log.Error("Erro em (PortalFacilV202) ws.RecepcionarLoteRpsTxtV2().", ex);

                    // Code -1037 covers every exception while parsing, mapping or serializing the
                    // text batch, including a missing IssRetido. A null conteudoLoteTxt also ends
                    // here, through StartsWith in GerarLoteRps, with posicaoCodigo still empty, so
                    // the message shows "[]".
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", result);
                    return RetNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Builds the header string passed as the first argument of every web service call. It is
        /// rebuilt on each call and depends only on VersaoSchema.
        /// </summary>
        internal static string GerarCabecalho()
        {
            var cabecalho = new cabecalho
                                {
                                    versao = VersaoSchema,
                                    versaoDados = VersaoSchema
                                };

            return (XmlUtils.Serialize(cabecalho));
        }

        /// <summary>
        /// Queries a received batch by protocol. Nothing in the request is signed; the certificate
        /// is used only on the proxy. Any exception, including a null cnpj, is returned as -1015.
        /// </summary>
        internal override string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                Log.Debug("Entrando no método PortalFacilV202.ConsultarLoteRps(). " + "codIbgeMunicípio:[" + codIbgeMunicipio + "], " + "certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");
                try
                {
                    // Paired with RestoreValidation in the finally block below. The early return
                    // on a certificate error still runs finally, so the override never outlives
                    // this call.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    X509Certificate2 cert;
                    // A non-null result is a serialized certificate error (-1058, -1059 or -1060)
                    // and is returned to the caller as it is. A null result means none of those
                    // three statuses was reported.
                    var erroCert = GetCertificado(out cert,certFileNameOrThumbPrint, senha);
                    if (erroCert != null) return erroCert;

                    // A cnpj of more than 11 characters selects the Cnpj element, otherwise Cpf.
                    // The 14-digit "12345678000199" gives Cnpj, and an 11-digit CPF gives Cpf. The
                    // length is taken on cnpj exactly as passed.
                    var eConsulta = new ConsultarLoteRpsEnvio
                                        {
                                            Prestador = new tcIdentificacaoPrestador
                                                            {
                                                                CpfCnpj = new tcCpfCnpj
                                                                              {
                                                                                  Item = cnpj,
                                                                                  ItemElementName = cnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf,
                                                                              },
                                                                InscricaoMunicipal = inscricaoEmissor
                                                            },
                                            Protocolo = protocolo
                                        };

                    Log.Debug("Serializando o objeto para consulta");
                    var xml = XmlUtils.Serialize(eConsulta);
                    // GetFormatXml affects only the log text; the unformatted xml is what gets
                    // sent.
                    Log.Debug("Objeto Consulta Serializado, XML:" + Environment.NewLine + FormatarUtils.GetFormatXml(xml));
                    string retornoWebservice;

                    // ToUpper().StartsWith("P") picks the wsPortalFacilProdV202 proxy for any
                    // Ambiente starting with p or P. Every other value, including an empty one,
                    // uses the wsPortalFacilV202 proxy. A null Ambiente throws, and the catch
                    // reports it as -1015.
                    if (Main.Ambiente.ToUpper().StartsWith("P"))
                    {
                        // The request is rewritten into the nfseserv schema namespace for this
                        // proxy. The match is an exact string, including the xmlns= prefix and
                        // double quotes, so any other spelling of the namespace is left unchanged.
                        xml = xml.Replace("xmlns=\"http://nfejf.portalfacil.com.br/homologacao/schema/nfse_v202.xsd\"",
                                      "xmlns=\"http://nfejf.portalfacil.com.br/nfseserv/schema/nfse_v202.xsd\"");
                        
                        var ws = WsHelper.GetWebService<wsPortalFacilProdV202.NfseWSService>(codIbgeMunicipio);
                        // The certificate is attached to the proxy as the TLS client certificate
                        // for the HTTPS request.
                        ws.ClientCertificates.Add(cert);

                        Log.Debug("Iniciando chamada ao Web Service (PortalFacilV202) ws.ConsultarLoteRps().");
                        retornoWebservice = ws.ConsultarLoteRps(GerarCabecalho(), xml);
                    }
                    else
                    {
                        // For the other proxy the request goes out in the homologacao namespace.
                        xml = xml.Replace("xmlns=\"http://nfejf.portalfacil.com.br/nfseserv/schema/nfse_v202.xsd\"",
                                      "xmlns=\"http://nfejf.portalfacil.com.br/homologacao/schema/nfse_v202.xsd\"");
                        
                        var ws = WsHelper.GetWebService<wsPortalFacilV202.NfseWSService>(codIbgeMunicipio);
                        ws.ClientCertificates.Add(cert);

                        Log.Debug("Iniciando chamada ao Web Service (PortalFacilV202) ws.ConsultarLoteRps().");
                        retornoWebservice = ws.ConsultarLoteRps(GerarCabecalho(), xml);
                        // The response is mapped back to the nfseserv namespace, so callers can
                        // read replies from both proxies with a single namespace.
                        retornoWebservice = retornoWebservice.Replace("xmlns=\"http://nfejf.portalfacil.com.br/homologacao/schema/nfse_v202.xsd\"",
                                      "xmlns=\"http://nfejf.portalfacil.com.br/nfseserv/schema/nfse_v202.xsd\"");
                    }

                    Log.Debug("Retorno do ws.ConsultarLoteRps(): " + Environment.NewLine + retornoWebservice);
                    return retornoWebservice;
                }
                catch (Exception e2)
                {
                    string msg = MessageUtils.ExtractMessageAndStackTrace(e2);

                    Log.Error("Erro em ws.ConsultarLoteRps().", e2);

                    // Every exception while building, sending or reading the query, including SOAP
                    // faults and connection errors, is returned as -1015 with the message and
                    // stack trace.
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msg);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Builds, signs and sends a cancellation for one NFS-e. The CPF/CNPJ length test first
        /// strips '.', '-' and '/', so "12.345.678/0001-99" counts as 14 digits and selects Cnpj,
        /// while Item keeps the formatted text as passed.
        /// </summary>
        internal override string CancelarNfseV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseV2 - ws.CancelarNfse()"))
            {
                Log.Debug("Entrando no método PortalFacilV202.CancelarNfseV2(). " + "codIbgeMunicípio:[" + codIbgeMunicipio + "], " + "certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");                
                
                try
                {
                    // The override and restore pair wraps serialization and signing as well as the
                    // call itself.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Convert.ToInt32 on the trimmed municipality code throws on non-numeric text
                    // such as "31x". The catch then returns -1015 before anything is signed or
                    // sent.
                    var nfseCancelada = new CancelarNfseEnvio
                    {
                        Pedido = new tcPedidoCancelamento
                        {
                            InfPedidoCancelamento = new tcInfPedidoCancelamento
                                                     {
                                                         IdentificacaoNfse = new tcIdentificacaoNfse
                                                                       {
                                                                           CpfCnpj = new tcCpfCnpj
                                                                                         {
                                                                                             Item = cnpj,
                                                                                             ItemElementName = FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf,
                                                                                         },
                                                                           InscricaoMunicipal = inscricaoEmissor,
                                                                           Numero = numNFSe,
                                                                           CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim())
                                                                       }
                                                     }
                        }
                    };
                    // An empty code leaves CodigoCancelamentoSpecified false, so the XML
                    // serializer omits that element. The conversion itself is done by
                    // ConvertUtils.GetUltimoSbyte.
                    if (!string.IsNullOrEmpty(codCancelamento))
                    {
                        nfseCancelada.Pedido.InfPedidoCancelamento.CodigoCancelamento = ConvertUtils.GetUltimoSbyte(codCancelamento);
                        nfseCancelada.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                    }

                    // The Id is the cnpj and the NFS-e number followed by the local time of day.
                    // For example, cnpj 12345678000199 and number 55 at 14:05:09.123 give
                    // "Canc_1234567800019955-14h05m9s123ms". The single-character s specifier
                    // shows 9 seconds as "9". No date is included, so the same cnpj and number at
                    // the same time of day, to the millisecond, produce the same Id.
                    var idCancel = $"Canc_{cnpj}{numNFSe}{DateTime.Now:-HH'h'mm'm's's'fff'ms'}";

                    nfseCancelada.Pedido.InfPedidoCancelamento.Id = idCancel;

                    Log.Debug("Serializando o objeto para consulta");
                    var xml = XmlUtils.Serialize(nfseCancelada);
                    // Runs before signing, so the signature is computed over the text after this
                    // change.
                    xml = XmlUtils.RemoverNamespaceW3C(xml, "CancelarNfseEnvio");
                    Log.Debug("Protocolo de Cancelamento: " + Environment.NewLine + xml);

                    X509Certificate2 cert;
                    // The certificate is loaded only after serialization. A certificate error
                    // still returns through finally, so validation is restored.
                    var erroCert = GetCertificado(out cert, certFileNameOrThumbPrint, senha);
                    if (erroCert != null) return erroCert;

                    // This swap runs before signing, so outside the P environment the signed
                    // Pedido already carries the homologacao namespace.
                    if (!Main.Ambiente.ToUpper().StartsWith("P"))
                        xml = xml.Replace("xmlns=\"http://nfejf.portalfacil.com.br/nfseserv/schema/nfse_v202.xsd\"",
                                      "xmlns=\"http://nfejf.portalfacil.com.br/homologacao/schema/nfse_v202.xsd\"");

                    var doc = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(xml));

                    Log.Debug("Assinando cancelamento de NFSe");
                    // Signs the element at path CancelarNfseEnvio/Pedido with the certificate. The
                    // signed stream replaces doc, and MsToString turns it back into text.
                    doc = AssinaDocs.AssinaLote(doc, "CancelarNfseEnvio/Pedido", cert);
                    string arquivoAssinado = XmlUtils.MsToString(doc);

                    Log.Debug("Documento XML do pedido de Cancelamento Assinado:" + Environment.NewLine + FormatarUtils.GetFormatXml(arquivoAssinado));
                                      
                    string retornoWebservice;

                    if (Main.Ambiente.ToUpper().StartsWith("P"))
                    {
                        // These replacements run after signing, so any text they change differs
                        // from the text that AssinaLote signed.
                        arquivoAssinado = arquivoAssinado.Replace("xmlns=\"http://nfejf.portalfacil.com.br/homologacao/schema/nfse_v202.xsd\"",
                                      "xmlns=\"http://nfejf.portalfacil.com.br/nfseserv/schema/nfse_v202.xsd\"");
                        
                        var ws = WsHelper.GetWebService<wsPortalFacilProdV202.NfseWSService>(codIbgeMunicipio);
                        ws.ClientCertificates.Add(cert);

                        Log.Debug("Iniciando chamada ao Web Service (PortalFacilV202) ws.CancelarNfse().");
                        // The signed string, not the unsigned xml, is what is sent.
                        retornoWebservice = ws.CancelarNfse(GerarCabecalho(), arquivoAssinado);
                    }
                    else
                    {
                        arquivoAssinado = arquivoAssinado.Replace("xmlns=\"http://nfejf.portalfacil.com.br/nfseserv/schema/nfse_v202.xsd\"",
                                      "xmlns=\"http://nfejf.portalfacil.com.br/homologacao/schema/nfse_v202.xsd\"");
                        
                        var ws = WsHelper.GetWebService<wsPortalFacilV202.NfseWSService>(codIbgeMunicipio);
                        ws.ClientCertificates.Add(cert);

                        Log.Debug("Iniciando chamada ao Web Service (PortalFacilV202) ws.CancelarNfse().");
                        retornoWebservice = ws.CancelarNfse(GerarCabecalho(), arquivoAssinado);
                        // The response namespace is mapped back to nfseserv, as in the query.
                        retornoWebservice = retornoWebservice.Replace("xmlns=\"http://nfejf.portalfacil.com.br/homologacao/schema/nfse_v202.xsd\"",
                                      "xmlns=\"http://nfejf.portalfacil.com.br/nfseserv/schema/nfse_v202.xsd\"");
                    }

                    Log.Debug("Retorno do CancelarNfse(): " + Environment.NewLine + retornoWebservice);
                    return retornoWebservice;
                }
                catch (Exception e2)
                {
                    string mensagem = MessageUtils.ExtractMessageAndStackTrace(e2);

                    Log.Error("Erro em ws.CancelarNfseV2().", e2);

                    // The query, cancellation and batch send return the same -1015 message text;
                    // the log entry shows which operation failed.
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", mensagem);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

	    /// <summary>
	    /// Shared by the text and XML batch paths. It removes the W3C namespace on the
	    /// EnviarLoteRpsSincronoEnvio root, loads the certificate, signs each Rps inside ListaRps
	    /// and then the root, and calls RecepcionarLoteRpsSincrono. It is static and reads
	    /// SetExpect100Continue and Main.Ambiente directly.
	    /// </summary>
	    private static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2 - ws.RecepcionarLoteRpsSincrono"))
            {
                Log.Debug("Entrando no método PortalFacilV202.InternalRecepcionarLoteRpsV2(). " + "codIbgeMunicípio:[" + codIbgeMunicipio + "], " + "certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    Log.Debug("XML recebido foi validado corretamente.");

                    // Runs before any signing, so both signing passes work on the text after this
                    // removal.
                    conteudoLoteXml = XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, "EnviarLoteRpsSincronoEnvio");

                    X509Certificate2 cert;
                    var erroCert = GetCertificado(out cert,certFileNameOrThumbPrint,senha);
                    if (erroCert != null) return erroCert;

                    Log.Debug("Certificado carregado.");

                    string retornoWebservice;
                    
                    // In the P environment the batch is signed as it arrived. The
                    // homologacao-to-nfseserv replacement happens only afterwards, on the signed
                    // text.
                    if (Main.Ambiente.ToUpper().StartsWith("P"))
                    {                        
                        var ws = GetWebServiceProd(out string conteudoLoteXmlAssinado, conteudoLoteXml, cert, codIbgeMunicipio, "EnviarLoteRpsSincronoEnvio");
                        conteudoLoteXmlAssinado = conteudoLoteXmlAssinado.Replace("xmlns=\"http://nfejf.portalfacil.com.br/homologacao/schema/nfse_v202.xsd\"",
                                      "xmlns=\"http://nfejf.portalfacil.com.br/nfseserv/schema/nfse_v202.xsd\"");

                        Log.Debug("Iniciando chamada ao Web Service (PortalFacilV202) ws.RecepcionarLoteRpsSincrono");
                        // The header and the signed batch are passed as two separate string
                        // arguments of the SOAP call.
                        retornoWebservice = ws.RecepcionarLoteRpsSincrono(GerarCabecalho(), conteudoLoteXmlAssinado);
                    }
                    else
                    {
                        // For the other proxy the namespace is switched to homologacao before
                        // signing, so the signing passes work on the namespace that is actually
                        // sent.
                        conteudoLoteXml = conteudoLoteXml.Replace("xmlns=\"http://nfejf.portalfacil.com.br/nfseserv/schema/nfse_v202.xsd\"",
                                      "xmlns=\"http://nfejf.portalfacil.com.br/homologacao/schema/nfse_v202.xsd\"");
                        var ws = GetWebService(out string conteudoLoteXmlAssinado, conteudoLoteXml, cert, codIbgeMunicipio, "EnviarLoteRpsSincronoEnvio");
                        conteudoLoteXmlAssinado = conteudoLoteXmlAssinado.Replace("xmlns=\"http://nfejf.portalfacil.com.br/nfseserv/schema/nfse_v202.xsd\"",
                                      "xmlns=\"http://nfejf.portalfacil.com.br/homologacao/schema/nfse_v202.xsd\"");

                        Log.Debug("Iniciando chamada ao Web Service (PortalFacilV202) ws.RecepcionarLoteRpsSincrono");
                        retornoWebservice = ws.RecepcionarLoteRpsSincrono(GerarCabecalho(), conteudoLoteXmlAssinado);
                        // Replies are mapped back to the nfseserv namespace, as the query and
                        // cancellation responses are.
                        retornoWebservice = retornoWebservice.Replace("xmlns=\"http://nfejf.portalfacil.com.br/homologacao/schema/nfse_v202.xsd\"",
                                      "xmlns=\"http://nfejf.portalfacil.com.br/nfseserv/schema/nfse_v202.xsd\"");
                    }

                    Log.Debug("Retorno do RecepcionarLoteRpsSincrono: " + Environment.NewLine + retornoWebservice);
                    return retornoWebservice;
                }
                catch (Exception ex)
                {
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);

                    Log.Error("Erro em ws.RecepcionarLoteRpsSincrono", ex);

                    // -1015 here also covers signing errors and SOAP faults. Certificate problems
                    // return earlier, through the messages built by GetCertificado.
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msg);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Maps an ABRASF batch entity onto the request root. The lote-level fields are copied once
        /// here, and InicializarAbrasf builds the RPS list. When it returns, posicaoCodigo holds
        /// the last label InicializarAbrasf set.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarAbrasfSincrono(out string posicaoCodigo, Entidades.LoteRpsAbrasf loteRpsAbrasf)
        {
            posicaoCodigo = "Informações Prestador";

            var e = new EnviarLoteRpsSincronoEnvio();
            var loteRps = new tcLoteRps {CpfCnpj = new tcCpfCnpj()};
            e.LoteRps = loteRps;

            posicaoCodigo = "Informações Prestador: [CPF ou CNPJ]";
            loteRps.CpfCnpj.Item = loteRpsAbrasf.CpfCnpjPrestador;
            // A 14-character CpfCnpjPrestador selects Cnpj and an 11-character one selects Cpf. A
            // null value throws NullReferenceException here while posicaoCodigo is "Informações
            // Prestador: [CPF ou CNPJ]".
            loteRps.CpfCnpj.ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
            posicaoCodigo = "Informações Prestador: [Insc. Prestador]";
            loteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            posicaoCodigo = "Informações Prestador: [Num. Lote]";
            loteRps.NumeroLote = loteRpsAbrasf.NumLote;

            // An explicit IdLote wins. Otherwise the Id is "Lote" plus CPF/CNPJ, inscription and
            // batch number; for example "Lote" + "12345678000199" + "4567" + "12" gives
            // "Lote12345678000199456712".
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote)) loteRps.Id = loteRpsAbrasf.IdLote;
            else loteRps.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;

            
            loteRps.versao = VersaoSchema;
            // QuantidadeRps comes from the same list InicializarAbrasf walks, so the count always
            // matches the length of the array it returns.
            loteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            loteRps.ListaRps = InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

            return e;
        }

        /// <summary>
        /// Builds one tcDeclaracaoPrestacaoServico per RPS, in list order. Optional text fields are
        /// copied only when non-empty. Optional numeric fields also set their ...Specified flag so
        /// the serializer writes them. The array is sized from ListaRps.Count and filled at the
        /// index held by count.
        /// </summary>
        private tcDeclaracaoPrestacaoServico[] InicializarAbrasf(out string posicaoCodigo, Entidades.LoteRpsAbrasf loteRpsAbrasf)
        {
            Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            tcDeclaracaoPrestacaoServico[] listaRps = new tcDeclaracaoPrestacaoServico[loteRpsAbrasf.ListaRps.Count];

            int count = 0;

            foreach (Entidades.RpsAbrasf rpsAbrasf in loteRpsAbrasf.ListaRps)
            {
                Log.Debug("Criando registro do RPS n. " + (count + 1) + ".");

                var infRps = new tcDeclaracaoPrestacaoServico();
                tcInfDeclaracaoPrestacaoServico infDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                tcInfRps rpsnfse = new tcInfRps();
                infRps.InfDeclaracaoPrestacaoServico = infDeclaracaoPrestacaoServico;
                infDeclaracaoPrestacaoServico.Rps = rpsnfse;

                rpsnfse.IdentificacaoRps = new tcIdentificacaoRps { Numero = rpsAbrasf.Num, Serie = rpsAbrasf.Serie, Tipo = ConvertUtils.GetSbyte(rpsAbrasf.Tipo) };

                // An empty IdRps gives "Rps" + number + series + type; for example number 101,
                // series A and type 1 give "Rps101A1".
                if (!string.IsNullOrEmpty(rpsAbrasf.IdRps)) infDeclaracaoPrestacaoServico.Id = rpsAbrasf.IdRps;
                else infDeclaracaoPrestacaoServico.Id = "Rps" + rpsAbrasf.Num + rpsAbrasf.Serie + rpsAbrasf.Tipo;

		        posicaoCodigo = "Data de Emissão";
                // DateTime.Parse uses the calling thread's culture, so the same text can give a
                // different date under another culture. An empty or unreadable value throws while
                // posicaoCodigo is "Data de Emissão".
                rpsnfse.DataEmissao = DateTime.Parse(rpsAbrasf.DataEmissao);

		        posicaoCodigo = "Status";
                // Status is assigned again further down, from the same field with the same
                // conversion.
                rpsnfse.Status = ConvertUtils.GetSbyte(rpsAbrasf.Status);

                posicaoCodigo = "RegimeEspecialTributacao";
                // Both empty and "0" leave RegimeEspecialTributacaoSpecified false, so the element
                // is omitted. Any other value must convert to sbyte (-128 to 127), or
                // Convert.ToSByte throws under this label.
                if (!string.IsNullOrEmpty(rpsAbrasf.RegimeEspecialTributacao) && rpsAbrasf.RegimeEspecialTributacao != "0")
                {
                    infDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = true;
                    infDeclaracaoPrestacaoServico.RegimeEspecialTributacao = Convert.ToSByte(rpsAbrasf.RegimeEspecialTributacao);
                }

                var optanteSimples = rpsAbrasf.OptanteSimplesNacional;
                // Only the exact strings "S" and "1" give 1. Everything else gives 2, including
                // "N", "2", lowercase "s", empty and null.
                infDeclaracaoPrestacaoServico.OptanteSimplesNacional = (sbyte)(optanteSimples == "S" || optanteSimples == "1" ? 1 : 2);

                var incentivadorCultural = rpsAbrasf.IncentivadorCultural;
                // IncentivoFiscal follows the same rule, read from IncentivadorCultural.
                infDeclaracaoPrestacaoServico.IncentivoFiscal = (sbyte)(incentivadorCultural == "S" || incentivadorCultural == "1" ? 1 : 2);

                // Competencia is parsed only when it has non-whitespace text; otherwise it keeps
                // its default. No label is set for it, so a parse failure is reported as
                // "RegimeEspecialTributacao".
                if (!string.IsNullOrWhiteSpace(rpsAbrasf.CompetenciaV2)) infDeclaracaoPrestacaoServico.Competencia = DateTime.Parse(rpsAbrasf.CompetenciaV2);

                rpsnfse.Status = ConvertUtils.GetSbyte(rpsAbrasf.Status);

		        posicaoCodigo = "RpsSubstituida";
                // A substituted RPS is included only when NumSubst is non-empty. Its type goes
                // through the same GetSbyte conversion as the main RPS type.
                if (!string.IsNullOrEmpty(rpsAbrasf.NumSubst))
                {
                    rpsnfse.RpsSubstituido = new tcIdentificacaoRps
                                                      {
                                                          Numero = rpsAbrasf.NumSubst,
                                                          Serie = rpsAbrasf.SerieSubst,
                                                          Tipo = ConvertUtils.GetSbyte(rpsAbrasf.TipoSubst)
                                                      };
                }

                infDeclaracaoPrestacaoServico.Servico = new tcDadosServico();

                var valorServico = new tcValoresDeclaracaoServico();

                // The same tcValoresDeclaracaoServico object is reached through Servico.Valores,
                // so the assignments to valorServico below fill the request.
                infDeclaracaoPrestacaoServico.Servico.Valores = valorServico;
		        posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified flag here, and an empty value leaves it at the
                // decimal default. It parses with the current culture, like every decimal.Parse
                // below.
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorServicos)) valorServico.ValorServicos = decimal.Parse(rpsAbrasf.ValorServicos);

                // Each optional amount below follows the same pattern: set the label, parse, set
                // Specified. The label is set inside the if, so a skipped field leaves
                // posicaoCodigo unchanged.
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorDeducoes))
                {
		            posicaoCodigo = "Valor deduções";
                    valorServico.ValorDeducoes = decimal.Parse(rpsAbrasf.ValorDeducoes);
                    valorServico.ValorDeducoesSpecified = true;
                }

                
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorPis))
                {
		            posicaoCodigo = "Valor PIS";
                    valorServico.ValorPis = decimal.Parse(rpsAbrasf.ValorPis);
                    valorServico.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorCofins))
                {
		            posicaoCodigo = "Valor Cofins";
                    valorServico.ValorCofins = decimal.Parse(rpsAbrasf.ValorCofins);
                    valorServico.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorInss))
                {
		            posicaoCodigo = "Valor INSS";
                    valorServico.ValorInss = decimal.Parse(rpsAbrasf.ValorInss);
                    valorServico.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorIr))
                {
		            posicaoCodigo = "Valor IR";
                    valorServico.ValorIr = decimal.Parse(rpsAbrasf.ValorIr);
                    valorServico.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorCsll))
                {
		            posicaoCodigo = "Valor CSLL";
                    valorServico.ValorCsll = decimal.Parse(rpsAbrasf.ValorCsll);
                    valorServico.ValorCsllSpecified = true;
                }
                 if (!string.IsNullOrEmpty(rpsAbrasf.OutrasRetencoes))
                {
		            posicaoCodigo = "Outras Retenções";
                    valorServico.OutrasRetencoes = decimal.Parse(rpsAbrasf.OutrasRetencoes);
                     valorServico.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.Aliquota))
                {
		            posicaoCodigo = "Aliquota";
                    // The input is a percentage: "5" becomes 5 × 0.01 = 0.05, and "2.5" becomes
                    // 0.025. The double 1/100.0 is converted to decimal before multiplying, and
                    // that conversion yields exactly 0.01.
                    valorServico.Aliquota = decimal.Parse(rpsAbrasf.Aliquota) * ((decimal)(1 / 100.0));
                    valorServico.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorIss))
                {
		            posicaoCodigo = "Valor ISS";
                    valorServico.ValorIss = decimal.Parse(rpsAbrasf.ValorIss);
                    valorServico.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.DescontoCondicionado))
                {
		            posicaoCodigo = "Desconto Condicionado";
                    valorServico.DescontoCondicionado = decimal.Parse(rpsAbrasf.DescontoCondicionado);
                    valorServico.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.DescontoIncondicionado))
                {
		            posicaoCodigo = "Desconto Incondicionado";
                    valorServico.DescontoIncondicionado = decimal.Parse(rpsAbrasf.DescontoIncondicionado);
                    valorServico.DescontoIncondicionadoSpecified = true;
                }
		        posicaoCodigo = "Iss Retido";

                // IssRetido is mandatory. Empty, null, non-numeric or out-of-range text (outside
                // -128..127) throws, and RecepcionarLoteRpsTxtV2 reports it as -1037 with the
                // label "Iss Retido". Any value in sbyte range is accepted here.
                if (!sbyte.TryParse(rpsAbrasf.IssRetido, out sbyte issRetido))
                {
                    Log.Error("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                    throw new Exception("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                }

                infDeclaracaoPrestacaoServico.Servico.IssRetido = issRetido;

                if (!string.IsNullOrEmpty(rpsAbrasf.ItemListaServico))
                    infDeclaracaoPrestacaoServico.Servico.ItemListaServico = rpsAbrasf.ItemListaServico;
                if (!string.IsNullOrEmpty(rpsAbrasf.ResponsavelRetencaoV2))
                {
		            posicaoCodigo = "Responsável retenção";
                    infDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rpsAbrasf.ResponsavelRetencaoV2);
                    infDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = true;
                }
		        // CodigoCnae, CodigoMunicipio and MunicipioIncidenciaV2 are tested with
		        // IsNullOrWhiteSpace, so whitespace-only text is skipped instead of failing to
		        // parse.
		        if (!string.IsNullOrWhiteSpace(rpsAbrasf.CodigoCnae))
                {
			        posicaoCodigo = "Código CNAE";
			        infDeclaracaoPrestacaoServico.Servico.CodigoCnae = Convert.ToInt32(rpsAbrasf.CodigoCnae);
			        infDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoTributacaoMunicipio))
                {
                    infDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = rpsAbrasf.CodigoTributacaoMunicipio;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.Discriminacao))
                    infDeclaracaoPrestacaoServico.Servico.Discriminacao = rpsAbrasf.Discriminacao;
                if (!string.IsNullOrWhiteSpace(rpsAbrasf.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // CodigoMunicipio is set without a Specified flag, unlike MunicipioIncidencia
                    // below; when skipped, it keeps its default.
                    infDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = int.Parse(rpsAbrasf.CodigoMunicipio);
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoPaisV2))
                    infDeclaracaoPrestacaoServico.Servico.CodigoPais = rpsAbrasf.CodigoPaisV2;
		        posicaoCodigo = "ExigibilidadeIss";
                // ExigibilidadeISSV2 is mandatory and has no emptiness check. Null throws
                // ArgumentNullException, and empty or non-numeric text throws FormatException,
                // both under the label "ExigibilidadeIss".
                infDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = sbyte.Parse(rpsAbrasf.ExigibilidadeISSV2);
                if (!string.IsNullOrWhiteSpace(rpsAbrasf.MunicipioIncidenciaV2))
                {
		            posicaoCodigo = "Município Incidência";
                    infDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = Convert.ToInt32(rpsAbrasf.MunicipioIncidenciaV2);
                    infDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.NumeroProcessoV2))
                    infDeclaracaoPrestacaoServico.Servico.NumeroProcesso = rpsAbrasf.NumeroProcessoV2;

		        posicaoCodigo = "Dados do prestador";
                // The prestador block repeats the lote-level CPF/CNPJ and inscription in every
                // RPS, with the same more-than-11-characters rule for choosing Cnpj.
                infDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador
                                                              {
                                                                  CpfCnpj = new tcCpfCnpj
                                                                                {
                                                                                    Item = loteRpsAbrasf.CpfCnpjPrestador
                                                                                },
                                                                  InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador
                                                              };

                infDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                // Tomador is always created, even when every tomador field is empty, so each RPS
                // carries at least an empty Tomador element.
                infDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialTomador))
                    infDeclaracaoPrestacaoServico.Tomador.RazaoSocial = rpsAbrasf.RazaoSocialTomador;

                // IdentificacaoTomador exists when either the CPF/CNPJ or the municipal
                // inscription is given. The CpfCnpj inside it is created only for a non-empty
                // document number.
                if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador)
                    || !string.IsNullOrEmpty(rpsAbrasf.InscricaoTomador))
                {
		            posicaoCodigo = "CPF/CNPJ tomador";
                    infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    
                    if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador))
                    {
		                posicaoCodigo = "CPF/CNPJ tomador";
				              infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item = rpsAbrasf.CpfCnpjTomador;
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }

                    if (!string.IsNullOrEmpty(rpsAbrasf.InscricaoTomador))
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = rpsAbrasf.InscricaoTomador;
                }

                // The address block depends only on EnderecoTomador. Without it, número, bairro,
                // CEP, UF and municipality are all dropped even if they are filled. Once the block
                // is entered, Uf is copied without a check.
                if (!string.IsNullOrEmpty(rpsAbrasf.EnderecoTomador))
                {
		            posicaoCodigo = "Endereço Tomador";
				        infDeclaracaoPrestacaoServico.Tomador.Endereco = new tcEndereco
                                                      {
                                                          Endereco = rpsAbrasf.EnderecoTomador,
                                                          Numero = rpsAbrasf.NumeroEnderecoTomador
                                                      };

                    if (!string.IsNullOrEmpty(rpsAbrasf.ComplementoTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento = rpsAbrasf.ComplementoTomador;

                    if (!string.IsNullOrEmpty(rpsAbrasf.BairroTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro = rpsAbrasf.BairroTomador;
                    
                    if (!string.IsNullOrEmpty(rpsAbrasf.CodigoMunicipioTomador))
                    {
					          posicaoCodigo = "Código do município do Tomador";
                        // int.Parse on the tomador's municipality code throws for non-numeric text
                        // under this label. A valid code also sets CodigoMunicipioSpecified.
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = int.Parse(rpsAbrasf.CodigoMunicipioTomador);
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = rpsAbrasf.UfTomador;

                    if (!string.IsNullOrEmpty(rpsAbrasf.CodigoPaisTomadorV2))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais = rpsAbrasf.CodigoPaisTomadorV2;

                    if (!string.IsNullOrEmpty(rpsAbrasf.CepTomador))
                    {
			                  posicaoCodigo = "Cep do Tomador";
		                    infDeclaracaoPrestacaoServico.Tomador.Endereco.Cep = rpsAbrasf.CepTomador;
                    }
                }
                // Contato is created if either email or phone is present, and each is copied only
                // when non-empty.
                if (!string.IsNullOrEmpty(rpsAbrasf.EmailTomador) ||
                    !string.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                {
                    infDeclaracaoPrestacaoServico.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rpsAbrasf.EmailTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Contato.Email = rpsAbrasf.EmailTomador;
                    if (!string.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = rpsAbrasf.TelefoneTomador;
                }

                // Any of razão social, inscription or CPF/CNPJ creates Intermediario.
                // IdentificacaoIntermediario is always created inside it, even when only the razão
                // social was given.
                if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario)
                    || !string.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario)
                    || !string.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                {
		            posicaoCodigo = "CPF /CNPJ Intermediário";
                    infDeclaracaoPrestacaoServico.Intermediario = new tcDadosIntermediario();

                    if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario))
                        infDeclaracaoPrestacaoServico.Intermediario.RazaoSocial = rpsAbrasf.RazaoSocialIntermediario;
                    infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario))
				            infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rpsAbrasf.InscricaoIntermediario;
                    if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                    {
		                posicaoCodigo = "CPF /CNPJ Intermediário";
		                infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj();
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = rpsAbrasf.CpfCnpjIntermediario;
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                }
                // ConstrucaoCivil depends only on the obra code; Art is copied as it is, empty or
                // not.
                if (!string.IsNullOrEmpty(rpsAbrasf.CCCodigoObra))
                {
		            posicaoCodigo = "Código de Obra";
                    infDeclaracaoPrestacaoServico.ConstrucaoCivil = new tcDadosConstrucaoCivil() {Art = rpsAbrasf.CCArt, CodigoObra = rpsAbrasf.CCCodigoObra};
                }

		        // count indexes the array sized from ListaRps.Count before the loop, so each RPS
		        // lands at its position in the enumeration.
		        listaRps[count] = infRps;
                count++;
            }

            Log.Debug("Criando registro do lote (RPS's já criados).");

            return listaRps;
        }

        /// <summary>
        /// Same lote-level mapping as InicializarAbrasfSincrono, read from the generic entity's
        /// Remetente fields and Numero. The Id fallback is "Lote" + CpfCnpjRemetente +
        /// InscriaoMunicipalRemetente + Numero.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarGenericoSincrono(out string posicaoCodigo, Entidades.Generico.Lote loteRps)
        {
            posicaoCodigo = "Informações Prestador";
            
            var e = new EnviarLoteRpsSincronoEnvio();
            var lote = new tcLoteRps { CpfCnpj = new tcCpfCnpj() };
            e.LoteRps = lote;
            
            posicaoCodigo = "Informações Prestador: [CPF ou CNPJ]";
            lote.CpfCnpj.Item = loteRps.CpfCnpjRemetente;
            lote.CpfCnpj.ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;            
            posicaoCodigo = "Informações Prestador: [Insc. Prestador]";
            lote.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            posicaoCodigo = "Informações Prestador: [Num. Lote]";
            lote.NumeroLote = loteRps.Numero;

            if (!string.IsNullOrEmpty(loteRps.Id)) lote.Id = loteRps.Id;
            else lote.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;


            lote.versao = VersaoSchema;
            lote.QuantidadeRps = loteRps.ListaRps.Count;
            lote.ListaRps = InicializarGenerico(out posicaoCodigo, loteRps);

            return e;
        }

        /// <summary>
        /// Mirror of InicializarAbrasf for the generic layout, with the same mapping rules. Amounts
        /// come from the nested Valores object, and tomador and intermediário data from nested
        /// Tomador and Intermediario objects. All three must be non-null; a null one throws
        /// NullReferenceException, which RecepcionarLoteRpsTxtV2 reports under the most recent
        /// label.
        /// </summary>
        private tcDeclaracaoPrestacaoServico[] InicializarGenerico(out string posicaoCodigo, Entidades.Generico.Lote loteRps)
        {
            Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            tcDeclaracaoPrestacaoServico[] listaRps = new tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];

            int count = 0;

            foreach (Entidades.Generico.Rps rpsAbrasf in loteRps.ListaRps)
            {
                Log.Debug("Criando registro do RPS n. " + (count + 1) + ".");

                var infRps = new tcDeclaracaoPrestacaoServico();
                tcInfDeclaracaoPrestacaoServico infDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                tcInfRps rpsnfse = new tcInfRps();
                infRps.InfDeclaracaoPrestacaoServico = infDeclaracaoPrestacaoServico;
                infDeclaracaoPrestacaoServico.Rps = rpsnfse;

                rpsnfse.IdentificacaoRps = new tcIdentificacaoRps { Numero = rpsAbrasf.Numero, Serie = rpsAbrasf.Serie, Tipo = ConvertUtils.GetSbyte(rpsAbrasf.Tipo) };

                if (!string.IsNullOrEmpty(rpsAbrasf.Id)) infDeclaracaoPrestacaoServico.Id = rpsAbrasf.Id;
                else infDeclaracaoPrestacaoServico.Id = "Rps" + rpsAbrasf.Numero + rpsAbrasf.Serie + rpsAbrasf.Tipo;

                posicaoCodigo = "Data de Emissão";
                rpsnfse.DataEmissao = DateTime.Parse(rpsAbrasf.DataEmissao);

                posicaoCodigo = "Status";
                rpsnfse.Status = ConvertUtils.GetSbyte(rpsAbrasf.Status);

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rpsAbrasf.RegimeEspecialTributacao) && rpsAbrasf.RegimeEspecialTributacao != "0")
                {
                    infDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = true;
                    infDeclaracaoPrestacaoServico.RegimeEspecialTributacao = Convert.ToSByte(rpsAbrasf.RegimeEspecialTributacao);
                }

                var optanteSimples = rpsAbrasf.OptanteSimplesNacional;
                infDeclaracaoPrestacaoServico.OptanteSimplesNacional = (sbyte)(optanteSimples == "S" || optanteSimples == "1" ? 1 : 2);

                // IncentivoFiscal reads IncentivadorCulturalFiscal here, with the same rule: "S"
                // or "1" gives 1, anything else gives 2.
                var incentivadorCultural = rpsAbrasf.IncentivadorCulturalFiscal;
                infDeclaracaoPrestacaoServico.IncentivoFiscal = (sbyte)(incentivadorCultural == "S" || incentivadorCultural == "1" ? 1 : 2);

                // Competencia comes from DataCompetencia. As in the ABRASF mapping, no label is
                // set for it, so a parse failure reports "RegimeEspecialTributacao".
                if (!string.IsNullOrWhiteSpace(rpsAbrasf.DataCompetencia)) infDeclaracaoPrestacaoServico.Competencia = DateTime.Parse(rpsAbrasf.DataCompetencia);

                rpsnfse.Status = ConvertUtils.GetSbyte(rpsAbrasf.Status);

                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(rpsAbrasf.NumSubstituido))
                {
                    rpsnfse.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rpsAbrasf.NumSubstituido,
                        Serie = rpsAbrasf.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(rpsAbrasf.TipoSubstituido)
                    };
                }

                infDeclaracaoPrestacaoServico.Servico = new tcDadosServico();

                var valorServico = new tcValoresDeclaracaoServico();

                infDeclaracaoPrestacaoServico.Servico.Valores = valorServico;
                posicaoCodigo = "Valor Serviços";
                // First use of Valores; a null Valores object fails here while posicaoCodigo is
                // "Valor Serviços".
                if (!string.IsNullOrEmpty(rpsAbrasf.Valores.ValorServicos)) valorServico.ValorServicos = decimal.Parse(rpsAbrasf.Valores.ValorServicos);

                if (!string.IsNullOrEmpty(rpsAbrasf.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    valorServico.ValorDeducoes = decimal.Parse(rpsAbrasf.Valores.ValorDeducoes);
                    valorServico.ValorDeducoesSpecified = true;
                }


                if (!string.IsNullOrEmpty(rpsAbrasf.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    valorServico.ValorPis = decimal.Parse(rpsAbrasf.Valores.ValorPis);
                    valorServico.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    valorServico.ValorCofins = decimal.Parse(rpsAbrasf.Valores.ValorCofins);
                    valorServico.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    valorServico.ValorInss = decimal.Parse(rpsAbrasf.Valores.ValorInss);
                    valorServico.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    valorServico.ValorIr = decimal.Parse(rpsAbrasf.Valores.ValorIr);
                    valorServico.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    valorServico.ValorCsll = decimal.Parse(rpsAbrasf.Valores.ValorCsll);
                    valorServico.ValorCsllSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    valorServico.OutrasRetencoes = decimal.Parse(rpsAbrasf.Valores.OutrasRetencoes);
                    valorServico.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // Same percentage conversion as the ABRASF mapping: "5" becomes 0.05.
                    valorServico.Aliquota = decimal.Parse(rpsAbrasf.Valores.Aliquota) * ((decimal)(1 / 100.0));
                    valorServico.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    valorServico.ValorIss = decimal.Parse(rpsAbrasf.Valores.ValorIss);
                    valorServico.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    valorServico.DescontoCondicionado = decimal.Parse(rpsAbrasf.Valores.DescontoCondicionado);
                    valorServico.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    valorServico.DescontoIncondicionado = decimal.Parse(rpsAbrasf.Valores.DescontoIncondicionado);
                    valorServico.DescontoIncondicionadoSpecified = true;
                }
                posicaoCodigo = "Iss Retido";

                // Mandatory, as in the ABRASF mapping; any value in sbyte range passes.
                if (!sbyte.TryParse(rpsAbrasf.IssRetido, out sbyte issRetido))
                {
                    Log.Error("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                    throw new Exception("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                }

                infDeclaracaoPrestacaoServico.Servico.IssRetido = issRetido;

                if (!string.IsNullOrEmpty(rpsAbrasf.ItemListaServico))
                    infDeclaracaoPrestacaoServico.Servico.ItemListaServico = rpsAbrasf.ItemListaServico;
                if (!string.IsNullOrEmpty(rpsAbrasf.ResponsavelRetencao))
                {
                    posicaoCodigo = "Responsável retenção";
                    infDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rpsAbrasf.ResponsavelRetencao);
                    infDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = true;
                }
                if (!string.IsNullOrWhiteSpace(rpsAbrasf.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infDeclaracaoPrestacaoServico.Servico.CodigoCnae = Convert.ToInt32(rpsAbrasf.CodigoCnae);
                    infDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoTributacaoMunicipio))
                {
                    infDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = rpsAbrasf.CodigoTributacaoMunicipio;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.Discriminacao))
                    infDeclaracaoPrestacaoServico.Servico.Discriminacao = rpsAbrasf.Discriminacao;
                if (!string.IsNullOrWhiteSpace(rpsAbrasf.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = int.Parse(rpsAbrasf.CodigoMunicipio);
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoPais))
                    infDeclaracaoPrestacaoServico.Servico.CodigoPais = rpsAbrasf.CodigoPais;
                posicaoCodigo = "ExigibilidadeIss";
                // ExigibilidadeISS comes from NaturezaOperacaoExigibilidadeIss and is mandatory:
                // null or non-numeric text throws under the label "ExigibilidadeIss".
                infDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = sbyte.Parse(rpsAbrasf.NaturezaOperacaoExigibilidadeIss);
                if (!string.IsNullOrWhiteSpace(rpsAbrasf.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência";
                    infDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = Convert.ToInt32(rpsAbrasf.MunicipioIncidencia);
                    infDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.NumeroProcesso))
                    infDeclaracaoPrestacaoServico.Servico.NumeroProcesso = rpsAbrasf.NumeroProcesso;

                posicaoCodigo = "Dados do prestador";
                infDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRps.CpfCnpjRemetente
                    },
                    InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente
                };

                infDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                infDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();

                // First use of Tomador; a null Tomador object throws here while posicaoCodigo is
                // still "Dados do prestador".
                if (!string.IsNullOrEmpty(rpsAbrasf.Tomador.RazaoSocialTomador))
                    infDeclaracaoPrestacaoServico.Tomador.RazaoSocial = rpsAbrasf.Tomador.RazaoSocialTomador;

                if (!string.IsNullOrEmpty(rpsAbrasf.Tomador.CpfCnpjTomador)
                    || !string.IsNullOrEmpty(rpsAbrasf.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rpsAbrasf.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item = rpsAbrasf.Tomador.CpfCnpjTomador;
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }

                    if (!string.IsNullOrEmpty(rpsAbrasf.Tomador.InscricaoMunicipalTomador))
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = rpsAbrasf.Tomador.InscricaoMunicipalTomador;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infDeclaracaoPrestacaoServico.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = rpsAbrasf.Tomador.EnderecoTomador,
                        Numero = rpsAbrasf.Tomador.NumeroEnderecoTomador
                    };

                    if (!string.IsNullOrEmpty(rpsAbrasf.Tomador.ComplementoTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento = rpsAbrasf.Tomador.ComplementoTomador;

                    if (!string.IsNullOrEmpty(rpsAbrasf.Tomador.BairroTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro = rpsAbrasf.Tomador.BairroTomador;

                    if (!string.IsNullOrEmpty(rpsAbrasf.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = int.Parse(rpsAbrasf.Tomador.CodigoMunicipioTomador);
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = rpsAbrasf.Tomador.UfTomador;

                    if (!string.IsNullOrEmpty(rpsAbrasf.Tomador.CodigoPaisTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais = rpsAbrasf.Tomador.CodigoPaisTomador;

                    if (!string.IsNullOrEmpty(rpsAbrasf.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Cep = rpsAbrasf.Tomador.CepTomador;
                    }
                }
                // In this layout the phone comes from TelefoneCompletoTomador.
                if (!string.IsNullOrEmpty(rpsAbrasf.Tomador.EmailTomador) ||
                    !string.IsNullOrEmpty(rpsAbrasf.Tomador.TelefoneCompletoTomador))
                {
                    infDeclaracaoPrestacaoServico.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rpsAbrasf.Tomador.EmailTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Contato.Email = rpsAbrasf.Tomador.EmailTomador;
                    if (!string.IsNullOrEmpty(rpsAbrasf.Tomador.TelefoneCompletoTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = rpsAbrasf.Tomador.TelefoneCompletoTomador;
                }

                // First use of Intermediario. A null object throws with whichever label was set
                // last, which depends on which optional tomador blocks ran.
                if (!string.IsNullOrEmpty(rpsAbrasf.Intermediario.RazaoSocial)
                    || !string.IsNullOrEmpty(rpsAbrasf.Intermediario.Inscricao)
                    || !string.IsNullOrEmpty(rpsAbrasf.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infDeclaracaoPrestacaoServico.Intermediario = new tcDadosIntermediario();

                    if (!string.IsNullOrEmpty(rpsAbrasf.Intermediario.RazaoSocial))
                        infDeclaracaoPrestacaoServico.Intermediario.RazaoSocial = rpsAbrasf.Intermediario.RazaoSocial;
                    infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rpsAbrasf.Intermediario.Inscricao))
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rpsAbrasf.Intermediario.Inscricao;
                    if (!string.IsNullOrEmpty(rpsAbrasf.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj();
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = rpsAbrasf.Intermediario.CpfCnpj;
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infDeclaracaoPrestacaoServico.ConstrucaoCivil = new tcDadosConstrucaoCivil() { Art = rpsAbrasf.CcArt, CodigoObra = rpsAbrasf.CcCodigoObra };
                }

                listaRps[count] = infRps;
                count++;
            }

            Log.Debug("Criando registro do lote (RPS's já criados).");

            return listaRps;
        }

        // ReSharper disable once SuggestBaseTypeForParameter
        private object GerarLoteRps(out string posicaoCodigo, string conteudoLoteTxt)
        {
            // Returns either the parsed entity or, when TabelaDados rejects the text, the
            // serialized RetNfseEasy it produced; callers tell them apart by type. TabelaDados
            // writes that message into the thread-static RetNfseEasy through its out argument,
            // replacing any earlier message on this thread.
            bool isGenerico = conteudoLoteTxt.StartsWith("GN");

            // This is the label reported if parsing throws instead of returning false.
            posicaoCodigo = "Iniciando validação de dados.";
            if (isGenerico)
            {
                if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out Entidades.Generico.Lote loteRps, out RetNfseEasy))
                {
                    return RetNfseEasy.SerializeToXml();
                }
                return loteRps;
            }
            
            if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out Entidades.LoteRpsAbrasf loteRpsAbrasf, out RetNfseEasy))
            {
                return RetNfseEasy.SerializeToXml();
            }
            return loteRpsAbrasf;
        }

        /// <summary>
        /// Flush does nothing for a MemoryStream. Setting Position to 0 makes ReadToEnd start at
        /// the first byte, wherever the serializer left the stream.
        /// </summary>
        private string GerarLoteRpsXml(MemoryStream ms)
        {
            ms.Flush();
            ms.Position = 0;
            // StreamReader defaults to UTF-8 and detects a byte-order mark, so a stream written as
            // UTF-16 with a BOM is still read correctly.
            var r = new StreamReader(ms);
            var conteudo = r.ReadToEnd();

            // Both the reader and the stream are closed here, so the caller cannot read the stream
            // it passed in again.
            r.Close();
            ms.Close();

            return conteudo;
        }

        /// <summary>
        /// Loads the certificate by file name or thumbprint and turns the three listed failure
        /// statuses into serialized RetNfseEasy errors. Callers go on with cert only when this
        /// returns null.
        /// </summary>
        private static string GetCertificado(out X509Certificate2 cert, string certFileNameOrThumbPrint, string senha)
        {
            var certCarregadoStatus = CertificadoUtils.SituacaoCertificado.Nulo;
            // The third argument is true when the X509KeyStorageFlags application setting has any
            // non-whitespace text; the setting's value itself is not passed.
            cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out certCarregadoStatus);

            if (certCarregadoStatus != CertificadoUtils.SituacaoCertificado.Ok)
            {
                switch (certCarregadoStatus)
                {
                    case CertificadoUtils.SituacaoCertificado.CadeiaIncompleta:
                        return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                    case CertificadoUtils.SituacaoCertificado.Vencido:
                        return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                    case CertificadoUtils.SituacaoCertificado.Nulo:
                        return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), "
                                                                        + "reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();                        
                }
            }

            return null;
        }

        /// <summary>
        /// Signs in two passes over the same stream: first every Rps element inside ListaRps, then
        /// the batch root named by rootLoteRps, so the root is signed after the Rps elements. The
        /// signed text comes back through xmlAssinado. The returned proxy is built for the
        /// municipality and has the certificate attached as its TLS client certificate.
        /// </summary>
        private static wsPortalFacilV202.NfseWSService GetWebService(out string xmlAssinado,
                                                                    string conteudoLoteXml,
                                                                    X509Certificate2 cert,
                                                                    string codIbgeMunicipio,
                                                                    string rootLoteRps)
        {
            var doc = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

            string tagLoteRps = "ListaRps";
            string tag = "Rps";

            doc = AssinaDocs.AssinaListaRps(doc, tagLoteRps, tag, cert);
            Log.Debug("Assinatura dos Rps's terminados.");

            xmlAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(doc, rootLoteRps, cert));
            Log.Debug("Assinatura do lote terminada. NFS-e assinada:" + Environment.NewLine + FormatarUtils.GetFormatXml(xmlAssinado));

            var ws = WsHelper.GetWebService<wsPortalFacilV202.NfseWSService>(codIbgeMunicipio);
            ws.ClientCertificates.Add(cert);
            EasySslValidator.ShowPropertiesServicePoint(ws.Url);

            return ws;
        }

        /// <summary>
        /// Same signing steps as GetWebService; only the proxy type differs. NfseWSService here
        /// resolves to the wsPortalFacilProdV202 type through the using directive.
        /// </summary>
        private static NfseWSService GetWebServiceProd(out string xmlAssinado,
                                                                    string conteudoLoteXml,
                                                                    X509Certificate2 cert,
                                                                    string codIbgeMunicipio,
                                                                    string rootLoteRps)
        {
            var doc = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

            string tagLoteRps = "ListaRps";
            string tag = "Rps";

            doc = AssinaDocs.AssinaListaRps(doc, tagLoteRps, tag, cert);
            Log.Debug("Assinatura dos Rps's terminados.");

            xmlAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(doc, rootLoteRps, cert));
            Log.Debug("Assinatura do lote terminada. NFS-e assinada:" + Environment.NewLine + FormatarUtils.GetFormatXml(xmlAssinado));

            var ws = WsHelper.GetWebService<wsPortalFacilProdV202.NfseWSService>(codIbgeMunicipio);
            ws.ClientCertificates.Add(cert);
            EasySslValidator.ShowPropertiesServicePoint(ws.Url);

            return ws;
        }
        #endregion
    }
}
