/*
 * Implements one municipal service-invoice (NFS-e) web service behind the shared Implementacao
 * contract, for schema version 2.01. It sends RPS batches synchronously, queries a batch or a note
 * by RPS, and cancels notes. A text batch is parsed into a Lote, mapped field by field into the
 * generated web-service types, serialized, signed with the client certificate and posted. Each
 * web-service call switches the SSL validation override on before the request and restores it in a
 * finally block. Failures are not thrown to the caller; each public method returns a serialized
 * RetNfseEasy message, kept in a per-thread static field.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.wsEloTechV201;
using SharedUtils;
using ConvertUtils = SharedUtils.ConvertUtils;
using ItemListaServico = RenriDex.Entidades.Generico.ItemServico;
using tcContato = RenriDex.wsEloTechV201.tcContato;
using tcLoteRps = RenriDex.wsEloTechV201.tcLoteRps;
using Rps = RenriDex.Entidades.Generico.Rps;
using tcIdentificacaoRps = RenriDex.wsEloTechV201.tcIdentificacaoRps;

namespace RenriDex.EloTechV201
{
    /// <summary>
    /// Each public entry point pushes its own log4net NDC frame, so log lines carry the name of the
    /// operation that produced them.
    /// </summary>
    internal class EloTechV201_Temp : Implementacao
    {
        /// <summary>
        /// Fixed schema version string for this implementation; nothing in this class reads it.
        /// </summary>
        internal static string VersaoSchema
        {
            get { return "2.01"; }
        }

        /// <summary>
        /// ThreadStatic gives each thread its own copy, so concurrent requests do not overwrite
        /// each other's last error. The "= null" initializer runs only once, but every other thread
        /// also starts with null, because that is the default for a reference field. GerarLoteRps
        /// also fills this field through out parameters.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy RetNfseEasy = null;
        /// <summary>
        /// Plain static, not per-thread, so all instances share it and the most recently
        /// constructed instance decides the value. It is passed to
        /// EasySslValidator.OverrideValidation before every web-service call.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <summary>
        /// Contrutor de classe
        /// </summary>
        public EloTechV201_Temp(string codIbgeMunicipio)
        {
            using (ThreadContext.Stacks["NDC"].Push("EloTechV201"))
            {
                // Sets en-US culture on the constructing thread only. The DateTime.Parse and
                // decimal.Parse calls in InicializarGenerico then expect a dot as the decimal
                // separator, e.g. "10.50" parses as 10.50, when they run on that same thread.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // The per-municipality config value must be a literal bool text such as "true" or
                // "false". A missing, empty or other value makes TryParse return false, and the
                // branch below forces false and logs an error.
                var parseOk = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100Continue), out SetExpect100Continue);
                if (!parseOk)
                {
                    // define como o valor padrão.
                    SetExpect100Continue = false;
                    Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        /// <summary>
        /// Generic text-batch entry point; it only logs and delegates to RecepcionarLoteRpsTxtV2
        /// with the same arguments.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                Log.Debug(string.Format("Entrando no método EloTechV201.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Diagnostic call: returns the municipality code and the given text in a formatted string,
        /// with no web-service access.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                Log.Debug(string.Format("Entrando no método EloTechV201.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                return (string.Format("Método chamado EloTechV201.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto));
            }
        }

        /// <summary>
        /// Returns the protocol extracted by ProtocoloEloTechV201 from the XML. Unlike the other
        /// methods, a failure here is reported as pipe-delimited text via MsgErrToStringTxt, not as
        /// serialized XML.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                Log.Debug(string.Format("Entrando no método EloTechV201.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try
                {
                    return ProtocoloEloTechV201.GetProtocolo(xml);
                }
                catch (Exception e)
                {
                    Log.Error(string.Format("[EloTechV201] Erro em ws.ConverterXml2Txt().{0}" +
                                            "--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}" +
                                            "Codigo Municipio: [{1}], {0}" +
                                            "XML Recebido: {2}", Environment.NewLine, codIbgeMunicipio, xml), e);

                    string strErr = MessageUtils.ExtractMessageAndStackTrace(e);

                    // Error messages use the pipe-delimited form "MensagemNfseEasy|code|text|";
                    // the second argument carries the exception message and stack trace.
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031|" + " Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). " +
                                                                            "Acione seu suporte caso persista a condição de erro." + "|", strErr);

                    return RetNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// XML batch entry point: the caller already supplies the EnviarLoteRpsSincronoEnvio XML,
        /// so it goes straight to signing and sending in InternalRecepcionarLoteRpsV2.
        /// </summary>
        internal override string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml,
                                                    string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                Log.Debug(string.Format("Entrando no método EloTechV201.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Text batch flow: parse the text into a batch, map it to the web-service request object,
        /// serialize that object to XML, then sign and send it through the same path as
        /// RecepcionarLoteRpsV2.
        /// </summary>
        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {
                Log.Debug(string.Format("Entrando no método EloTechV201.RecepcionarLoteRpsTxtV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));

                // Holds a label for the step being run. GerarLoteRps, InicializarGenericoSincrono
                // and InicializarGenerico update it through out parameters, which alias this
                // local. So even when one of them throws partway, the catch below can report the
                // last step reached, e.g. "Valor PIS".
                var posicaoCodigo = string.Empty;

                try
                {
                    // verificar se é um lote Generico
                    var lote = GerarLoteRps(out posicaoCodigo, conteudoLoteTxt);
                    // GerarLoteRps returns either a parsed batch object or a string holding
                    // serialized error XML; a string is returned to the caller unchanged.
                    if (lote is string)
                        return (string)lote;
                    
                    // Verificar se o RPS é genérico[True] ou Abrasf[False]
                    var rpsGenerico = conteudoLoteTxt.StartsWith("GN");

                    Log.Debug("Inicializando objeto (Sincrono)");
                    // Builds the full request object, identification and all RPS entries, from the
                    // parsed batch.
                    var enviarLoteRpsSincronoEnvio = InicializarGenericoSincrono(out posicaoCodigo, (Lote)lote);
                    Log.Debug("Inicia serialização do lote.");
                    // Serializes the request to a stream and reads it back as a string, because
                    // InternalRecepcionarLoteRpsV2 works on XML text.
                    var xml = GerarLoteRpsXml(XmlUtils.SerializeToXmlStream(enviarLoteRpsSincronoEnvio));
                    
                    Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = ("Executando chamada do método para envio do lote.");
                    return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, xml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception e)
                {
                    // Prefixes the error with the last recorded step, so the caller sees where in
                    // the mapping the input failed.
                    var sMsgWithStackTrace = string.Format("Erro em RecepcionarLoteRpsTxtV2: [{0}]. ", posicaoCodigo);
                    sMsgWithStackTrace += MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (EloTechV201) ws.RecepcionarLoteRpsTxtV2().", e);

                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|" + "Ocorreu um erro de processamento em: Recepcionar Lotes." + "|", sMsgWithStackTrace);

                    return RetNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Queries a previously sent batch by its number. The requester is identified by CPF/CNPJ,
        /// municipal registration and the web-service password, which is separate from the
        /// certificate password.
        /// </summary>
        internal override string ConsultarLoteRpsEloTech(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numeroLote, string certFileNameOrThumbPrint,
                                                            string senhaCert, string senhaWs)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                Log.Debug(string.Format("Entrando no método EloTechV201.ConsultarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    // Must be paired with RestoreValidation in the finally block, which also runs
                    // on the early certificate-error return below.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    X509Certificate2 cert;
                    var retornoErro = GetCertificado(out cert, certFileNameOrThumbPrint, senhaCert);

                    // A non-null value is serialized error XML for an invalid certificate; it is
                    // returned as the result without calling the service.
                    if (retornoErro != null) return retornoErro;

                    // CPF or CNPJ is chosen by digit count after stripping ".", "-" and "/".
                    // "12.345.678/0001-90" leaves 14 digits, so Cnpj; "123.456.789-01" leaves 11,
                    // so Cpf. Homologa is false only when Main.Ambiente starts with "P".
                    var consultarLoteRpsEnvio = new ConsultarLoteRpsEnvio()
                        //cspell:disable-next-line
                        { IdentificacaoRequerente = new tcIdentificacaoRequerente
                                                    {
                                                        CpfCnpj = new tcCpfCnpj
                                                        {
                                                            Item = cnpj,
                                                            ItemElementName = cnpj.RemoveFormat(".-/").Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                                                        },
                                                        InscricaoMunicipal = inscricaoEmissor,
                                                        Senha = senhaWs,
                                                        Homologa = !Main.Ambiente.StartsWith("P")
                                                    },
                          NumeroLote = numeroLote
                        };

                    Log.Debug("Serializando o objeto para consulta");
                    var xmlStringConsultarLoteRpsEnvio = XmlUtils.Serialize(consultarLoteRpsEnvio);
                    // The logged XML goes through MascararSenha, so the web-service password is
                    // replaced by "***" in the log.
                    Log.Debug(string
                        .Format("Objeto Consulta Serializado, XML:{0}{1}", Environment.NewLine, MascararSenha(xmlStringConsultarLoteRpsEnvio).GetFormatXml()));

                    // A client is created for the municipality's configured endpoint, and the
                    // certificate is attached for TLS client authentication.
                    var nfseServicePortService = WsHelper.GetWebService<NfsePortService>(codIbgeMunicipio);
                    nfseServicePortService.ClientCertificates.Add(cert);

                    Log.Debug("Iniciando chamada ao Web Service (EloTechV201) ws.ConsultarLoteRps().");
                    // The response object is serialized back to XML text, and that text is the
                    // method's result.
                    var xmlStringRet = XmlUtils.Serialize(nfseServicePortService.ConsultarLoteRps(consultarLoteRpsEnvio));
                    Log.Debug(string.Format("Retorno do ws.ConsultarLoteRps(): {0}{1}", Environment.NewLine, xmlStringRet.GetFormatXml()));
                    return xmlStringRet;
                }
                catch (Exception e)
                {
                    var strMsg = MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em ws.ConsultarLoteRps().", e);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|" + "Erro: Servidor não pode executar requerimento: " + "|", strMsg);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs on success, error and early return alike, so the validation override
                    // never outlives the call.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        //Apenas RPS e ConsultarNotasEloTech(ConsultarLoteRps)
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial,
                                                       string dataFinal, string cnpjTomador,
                                                       string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario,
                                                       string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                // Always returns the same "not implemented" error XML; none of the parameters are
                // used and no service is called.
                RetNfseEasy =
                    new RetNfseEasy("MensagemNfseEasy|-1038|" + "Classe não implementada." + "|", "Caso necessite, acione o suporte da Mivilia, Abrasf V2.XX não possui este método, " + "somente ConsultarLoteRps ou ConsultarNfsePorRps");
                return RetNfseEasy.SerializeToXml();
            }
        }

        //Apenas RPS e ConsultarNotasEloTech(ConsultarLoteRps)
        internal override string ConsultarNfsePorRpsEloTech(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps,
                                                    string tipoRps, string certFileNameOrThumbPrint,
                                                    string senhaCert, string senhaWs)
        {
            // Queries a single note by RPS number, series and type, with the same requester
            // identification as the batch query.
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsV2"))
            {
                Log.Debug(string.Format("Entrando no método EloTechV201.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    X509Certificate2 cert;

                    var retornoErro = GetCertificado(out cert, certFileNameOrThumbPrint, senhaCert);

                    if (retornoErro != null) return retornoErro;

                    // The RPS type is set after construction, because it needs a conversion that
                    // can fail.
                    var consultarNfseRpsEnvio = new ConsultarNfseRpsEnvio()
                        //cspell:disable-next-line
                        { IdentificacaoRequerente = new tcIdentificacaoRequerente
                                                    {
                                                        CpfCnpj =
                                                            new tcCpfCnpj
                                                            {
                                                                Item = cnpj,
                                                                ItemElementName =
                                                                    cnpj.RemoveFormat(".-/").Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                                                            },
                                                        InscricaoMunicipal = inscricaoEmissor,
                                                        Senha = senhaWs,
                                                        Homologa = !Main.Ambiente.StartsWith("P")
                                                    },
                          IdentificacaoRps =
                              new tcIdentificacaoRps { Numero = numRps, Serie = serieRps }
                        };

                    try
                    {
                        // Convert.ToSByte accepts only integer text in the -128..127 range. "1"
                        // gives 1, while "abc" or "200" throws and is handled below.
                        consultarNfseRpsEnvio.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");

                        // This error comes back as plain text, not as serialized RetNfseEasy XML
                        // like the other failures.
                        return ("TipoRps deve ser um tipo SByte (Signed Byte)");
                    }

                    Log.Debug("Serializando o objeto para consulta");
                    var xmlStringConsultarNfseRpsEnvio = XmlUtils.Serialize(consultarNfseRpsEnvio);
                    Log.Debug(string
                        .Format("Objeto Consulta Serializado, XML:{0}{1}", Environment.NewLine, MascararSenha(xmlStringConsultarNfseRpsEnvio).GetFormatXml()));

                    Log.Debug("Iniciando chamada ao Web Service (EloTechV201) ws.ConsultarNfsePorRpsV2().");

                    // No XML signature is applied to this query; only the TLS client certificate
                    // is attached.
                    var nfseServicePortService = WsHelper.GetWebService<NfsePortService>(codIbgeMunicipio);
                    nfseServicePortService.ClientCertificates.Add(cert);

                    var xmlStringRet = XmlUtils.Serialize(nfseServicePortService.ConsultarNfseRps(consultarNfseRpsEnvio));
                    Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, xmlStringRet.GetFormatXml()));
                    return xmlStringRet;
                }
                catch (Exception e)
                {
                    var strMsg = MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em ws.ConsultarNfsePorRps().", e);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|" + "Erro: Servidor não pode executar requerimento: " + "|", strMsg);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Cancels a note by number and access key. The request XML is built, signed on its Pedido
        /// element and then rebuilt as an object for the call.
        /// </summary>
        internal override string CancelarNfseEloTech(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numeroNfse,
                                        string chaveAcesso, string codCancelamento, string certFileNameOrThumbPrint,
                                        string senhaCert, string senhaWs)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseV2 - ws.CancelarNfse()"))
            {
                Log.Debug(string.Format("Entrando no método EloTechV201.CancelarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    // Enabled before the certificate is loaded; the finally block restores it even
                    // if loading fails.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var cancelarNfseEnvio = new CancelarNfseEnvio()
                        //cspell:disable-next-line
                        { Pedido = new tcPedidoCancelamento
                                   {
                                       InfPedidoCancelamento = new tcInfPedidoCancelamento
                                                               {
                                                                   Numero = numeroNfse,
                                                                   ChaveAcesso = chaveAcesso
                                                               }
                                   },
                          IdentificacaoRequerente = new tcIdentificacaoRequerente
                                                    {
                                                        CpfCnpj = new tcCpfCnpj
                                                        {
                                                            Item = cnpj,
                                                            ItemElementName =
                                                                cnpj.RemoveFormat(".-/").Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                                                        },
                                                        InscricaoMunicipal = inscricaoEmissor,
                                                        Senha = senhaWs,
                                                        Homologa = !Main.Ambiente.StartsWith("P")
                                                    }
                        };

                    // The cancellation code is optional; for null or empty input the field keeps
                    // its default.
                    if (!string.IsNullOrEmpty(codCancelamento))
                    {
                        cancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento= codCancelamento.GetUltimoSbyte();                        
                    }

                    Log.Debug("Serializando o objeto para consulta");
                    var xmlStringCancelarNfseEnvio = XmlUtils.Serialize(cancelarNfseEnvio);
                    // Strips W3C namespace declarations from the serialized root before signing,
                    // so the signed XML carries no namespace declarations from the serializer on
                    // that root.
                    xmlStringCancelarNfseEnvio = XmlUtils.RemoverNamespaceW3C(xmlStringCancelarNfseEnvio, "CancelarNfseEnvio");
                    Log.Debug(string.Format("Protocolo de Cancelamento: {0}{1}", Environment.NewLine, MascararSenha(xmlStringCancelarNfseEnvio)));

                    X509Certificate2 cert;

                    // The certificate is loaded only after serialization here, while the query
                    // methods load it first; an invalid certificate still returns error XML before
                    // anything is sent.
                    var retornoErro = GetCertificado(out cert, certFileNameOrThumbPrint, senhaCert);

                    if (retornoErro != null) return retornoErro;

                    // The XML is turned into UTF-8 bytes, because AssinaDocs.AssinaLote signs a
                    // stream and returns a stream.
                    var ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(xmlStringCancelarNfseEnvio));

                    Log.Debug("Assinando cancelamento de NFSe");
                    // "CancelarNfseEnvio/Pedido" names the element that is signed, so the
                    // signature covers the cancellation request part of the document.
                    ms = AssinaDocs.AssinaLote(ms, "CancelarNfseEnvio/Pedido", cert);

                    var xmlAssinado = XmlUtils.MsToString(ms);

                    Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, MascararSenha(xmlAssinado).GetFormatXml()));

                    Log.Debug("Iniciando chamada ao Web Service (EloTechV201) ws.CancelarNfse().");

                    var nfseServicePortService = WsHelper.GetWebService<NfsePortService>(codIbgeMunicipio);
                    nfseServicePortService.ClientCertificates.Add(cert);
                    
                    // The signed XML is deserialized back into a CancelarNfseEnvio, so the object
                    // sent is built from the signed document and not from the unsigned one above.
                    var xmlStringRet = XmlUtils.Serialize(nfseServicePortService.CancelarNfse((CancelarNfseEnvio)ProtocoloEloTechV201.LoadObject(xmlAssinado, typeof(CancelarNfseEnvio))));
                     Log.Debug(string.Format("Retorno do CancelarNfse(): {0}{1}", Environment.NewLine, xmlStringRet.GetFormatXml()));

                    return xmlStringRet;
                }
                catch (Exception e)
                {
                    var strMsg = MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em ws.CancelarNfseV2().", e);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|" + "Erro: Servidor não pode executar requerimento: " + "|", strMsg);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Shared send path for XML batches: strip namespaces, load the certificate, sign the root
        /// element, rebuild the request object from the signed XML, call the synchronous send and
        /// serialize the response.
        /// </summary>
        private static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2 - ws.RecepcionarLoteRpsSincrono"))
            {
                Log.Debug(string.Format("Entrando no método EloTechV201.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    // Every exit path, including the certificate error return, passes through the
                    // finally block that restores validation.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    const string rootLoteRps = "EnviarLoteRpsSincronoEnvio";
                    Log.Debug("XML recebido foi validado corretamente.");

                    // The root name is used both for namespace removal and as the element to sign,
                    // so the batch XML must have EnviarLoteRpsSincronoEnvio as its root.
                    conteudoLoteXml = XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, rootLoteRps);

                    X509Certificate2 cert;
                    // The certificate may come from a file name or a thumbprint; "senha" is the
                    // certificate password here.
                    var retornoErro = GetCertificado(out cert, certFileNameOrThumbPrint, senha);

                    if (retornoErro != null) return retornoErro;

                    Log.Debug("Certificado carregado.");
                    string xmlAssinado;
                    // GetWebService signs the XML, returning it through xmlAssinado, and also
                    // returns the client with the certificate attached; both are used below.
                    var nfseServicePortService = GetWebService(out xmlAssinado, conteudoLoteXml, cert, codIbgeMunicipio, rootLoteRps);

                    // Efetua a chamada ao WebService
                    Log.Debug("Iniciando chamada ao Web Service (EloTechV201) ws.RecepcionarLoteRpsSincrono");
                    // The request object is rebuilt from the signed text, so the signature
                    // produced by AssinaLote is part of what is sent.
                    var enviarLoteRpsSincronoEnvio = (EnviarLoteRpsSincronoEnvio)ProtocoloEloTechV201.LoadObject(xmlAssinado, typeof(EnviarLoteRpsSincronoEnvio));
                    var xmlStringRet = XmlUtils.Serialize(nfseServicePortService.EnviarLoteRpsSincrono(enviarLoteRpsSincronoEnvio));

                    Log.Debug(string.Format("Retorno do RecepcionarLoteRpsSincrono: {0}{1}", Environment.NewLine, xmlStringRet));
                    return xmlStringRet;
                }
                catch (Exception e)
                {
                    var strMsg = MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em ws.RecepcionarLoteRpsSincrono", e);
                    // Any failure in signing, deserializing or calling the service ends here, with
                    // error code -1015 and the exception text.
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|" + "Erro: Servidor não pode executar requerimento: " + "|", strMsg);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #region Tratamento do XML para envio do Lote

        /// <summary>
        /// Builds the request wrapper: requester identification from the batch header, then batch
        /// number, RPS count and the RPS array from InicializarGenerico.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarGenericoSincrono(out string posicaoCodigo, Lote loteRps)
        {
            posicaoCodigo = "Informações Lote";

            var enviarLoteRpsSincronoEnvio = new EnviarLoteRpsSincronoEnvio();           

            // Informações do Prestador
            var prestador = new tcIdentificacaoRequerente
                            {
                                CpfCnpj = new tcCpfCnpj()
                            };

            posicaoCodigo =("Informações Prestador: [CPF ou CNPJ]");
            prestador.CpfCnpj.Item = loteRps.CpfCnpjRemetente;
            // The length test uses the sender CPF/CNPJ exactly as stored, with no punctuation
            // stripped, unlike the query methods. Eleven characters or fewer gives Cpf, more gives
            // Cnpj.
            prestador.CpfCnpj.ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
            posicaoCodigo = ("Informações Prestador: [Insc. Prestador]");
            prestador.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;

            posicaoCodigo = ("Informações Prestador: [Senha]");
            prestador.Senha = loteRps.Autenticacao.Senha;
            // Same environment rule as the query methods: only an Ambiente value starting with "P"
            // yields Homologa = false.
            prestador.Homologa = !Main.Ambiente.StartsWith("P");

            enviarLoteRpsSincronoEnvio.IdentificacaoRequerente = prestador;

            // Informações do Lote Rps
            var infLoteRps = new tcLoteRps();
            posicaoCodigo = "Informações Prestador: [Num. Lote]";
            infLoteRps.NumeroLote = loteRps.Numero;
            // The declared count comes from the parsed list, so it always matches the array length
            // built by InicializarGenerico.
            infLoteRps.QuantidadeRps = loteRps.ListaRps.Count;
            infLoteRps.ListaRps = InicializarGenerico(out posicaoCodigo, loteRps);
            
            enviarLoteRpsSincronoEnvio.LoteRps = infLoteRps;
            return enviarLoteRpsSincronoEnvio;
        }

        /// <summary>
        /// Maps each parsed RPS to a tcDeclaracaoPrestacaoServico. Optional text fields are copied
        /// only when non-empty, and their "Specified" flags are set so the serializer emits them.
        /// Each numeric parse updates posicaoCodigo first, so a parse exception is reported with
        /// the field's label.
        /// </summary>
        private tcDeclaracaoPrestacaoServico[] InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";

            var indice = 0;
            // The array is sized to the list count and filled in order through indice, so its
            // positions match the order of ListaRps.
            var listaRps = new tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];

            foreach (Rps rps in loteRps.ListaRps)
            {
                Log.Debug("Criando registro do RPS n. " + (indice + 1) + ".");
                var rpsX = new tcDeclaracaoPrestacaoServico();
                var infoRps = new tcInfDeclaracaoPrestacaoServico();
                rpsX.InfDeclaracaoPrestacaoServico = infoRps;
                var infRps = new tcInfRps();
                infoRps.Rps = infRps;

                // -----------------------------------------------
                // Identificação RPS
                // -----------------------------------------------
                infRps.IdentificacaoRps = new tcIdentificacaoRps()
                {
                    Numero = rps.Numero,
                    Serie = rps.Serie,
                    Tipo = ConvertUtils.GetSbyte(rps.Tipo)
                };

                posicaoCodigo = "Data de Emissão";
                // The emission date is required: DateTime.Parse throws on null or empty text,
                // using the thread's current culture.
                infRps.DataEmissao = DateTime.Parse(rps.DataEmissao);

                posicaoCodigo = "Status";
                infRps.Status = ConvertUtils.GetSbyte(rps.Status);

                // -----------------------------------------------
                // Informações do RPS
                // -----------------------------------------------

                posicaoCodigo = "Competência";
                // The competence date is optional; blank or whitespace leaves it at its default.
                if (!string.IsNullOrWhiteSpace(rps.DataCompetencia)) infoRps.Competencia = DateTime.Parse(rps.DataCompetencia);
                
                posicaoCodigo = "RegimeEspecialTributacao";
                // "0" is treated like empty here: the regime is left out of the XML because the
                // Specified flag stays false.
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao) && rps.RegimeEspecialTributacao != "0")
                {
                    infoRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    infoRps.RegimeEspecialTributacaoSpecified = true;                    
                }

                var incentivoFiscal = rps.IncentivadorCulturalFiscal;
                // "S" or "1" maps to 1; any other value, including null or empty, maps to 2.
                infoRps.IncentivoFiscal = (SByte)((incentivoFiscal == "S" || incentivoFiscal == "1") ? 1 : 2);
                
                infRps.Status = ConvertUtils.GetSbyte(rps.Status);
                // -----------------------------------------------
                // Informações de Substituição do RPS
                // -----------------------------------------------
                posicaoCodigo = "RpsSubstituida";

                // Substitution data is filled only when a substituted RPS number is present;
                // series and type are then copied as given.
                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rps.NumSubstituido,
                        Serie = rps.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubstituido)
                    };
                }

                // The item array is sized to the RPS item count; the loop below fills every slot.
                infoRps.Servico = new tcDadosServico
                                  {
                                      Valores = new tcValoresDeclaracaoServico(),
                                      ListaItensServico = new tcItemServico[rps.ItensServico.Count]
                                  };

                posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified flag here, so it is assigned only when present
                // and otherwise keeps its default.
                if (!string.IsNullOrEmpty(rps.Valores.ValorServicos)) infoRps.Servico.Valores.ValorServicos = decimal.Parse(rps.Valores.ValorServicos);

                // Each optional amount follows the same pattern: parse only when non-empty, then
                // set the matching Specified flag so the serializer writes the element.
                if(!string.IsNullOrEmpty(rps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infoRps.Servico.Valores.ValorDeducoes = decimal.Parse(rps.Valores.ValorDeducoes);
                    infoRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infoRps.Servico.Valores.ValorPis = decimal.Parse(rps.Valores.ValorPis);
                    infoRps.Servico.Valores.ValorPisSpecified = true;
                }

                if(!string.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infoRps.Servico.Valores.ValorCofins = decimal.Parse(rps.Valores.ValorCofins);
                    infoRps.Servico.Valores.ValorCofinsSpecified = true;
                }

                if(!string.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infoRps.Servico.Valores.ValorInss = decimal.Parse(rps.Valores.ValorInss);
                    infoRps.Servico.Valores.ValorInssSpecified = true;
                }

                if(!string.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infoRps.Servico.Valores.ValorIr = decimal.Parse(rps.Valores.ValorIr);
                    infoRps.Servico.Valores.ValorIrSpecified = true;
                }

                if(!string.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infoRps.Servico.Valores.ValorCsll = decimal.Parse(rps.Valores.ValorCsll);
                    infoRps.Servico.Valores.ValorCsllSpecified = true;
                }

                if(!string.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infoRps.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.Valores.OutrasRetencoes);
                    infoRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if(!string.IsNullOrEmpty(rps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    infoRps.Servico.Valores.Aliquota = decimal.Parse(rps.Valores.Aliquota);
                    infoRps.Servico.Valores.AliquotaSpecified = true;
                }

                // ----------------------------------------
                // INICIO - Itens Serviço
                // ----------------------------------------
                posicaoCodigo = "Itens Serviço";

                // Each parsed item becomes a tcItemServico at the same index. The service list
                // code and CNAE come from the RPS level, so every item of one RPS carries the same
                // values.
                for (var j = 0; j < rps.ItensServico.Count; j++)
                {
                    var item = rps.ItensServico[j];

                    infoRps.Servico.ListaItensServico[j] = new tcItemServico();
                    infoRps.Servico.ListaItensServico[j].ItemListaServico = rps.ItemListaServico;
                    // Convert.ToInt32 returns 0 for a null string but throws FormatException for
                    // an empty or non-numeric one; no step label is set before this call.
                    infoRps.Servico.ListaItensServico[j].CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    infoRps.Servico.ListaItensServico[j].Descricao = item.DiscriminacaoServico;

                    // Item fields are optional. Each is parsed only when present, and a parse
                    // failure is labelled with the item field's name.
                    if (!string.IsNullOrEmpty(item.Tributavel))
                    {
                        posicaoCodigo = "Item Serviço - Tributavel";
                        infoRps.Servico.ListaItensServico[j].Tributavel = Convert.ToSByte(item.Tributavel);
                    }

                    if (!string.IsNullOrEmpty(item.Quantidade))
                    {
                        posicaoCodigo = "Item Serviço - Quantidade";
                        infoRps.Servico.ListaItensServico[j].Quantidade = decimal.Parse(item.Quantidade);
                    }

                    if (!string.IsNullOrEmpty(item.ValorUnitario))
                    {
                        posicaoCodigo = "Item Serviço - ValorUnitario";
                        infoRps.Servico.ListaItensServico[j].ValorUnitario = decimal.Parse(item.ValorUnitario);
                    }

                    if (!string.IsNullOrEmpty(item.Desconto))
                    {
                        posicaoCodigo = "Item Serviço - Desconto";
                        infoRps.Servico.ListaItensServico[j].ValorDesconto = decimal.Parse(item.Desconto);
                    }

                    if (!string.IsNullOrEmpty(item.ValorTotal))
                    {
                        posicaoCodigo = "Item Serviço - ValorTotal";
                        infoRps.Servico.ListaItensServico[j].ValorLiquido = decimal.Parse(item.ValorTotal);
                    }
                }
                // ----------------------------------------
                // FIM - Itens Serviço
                // ----------------------------------------

                if (!string.IsNullOrEmpty(rps.Valores.ValorIss))
                {
                    // ISS and the two discount amounts are handled after the items, with the same
                    // parse-and-Specified pattern as the other amounts.
                    posicaoCodigo = "Valor ISS";
                    infoRps.Servico.Valores.ValorIss = decimal.Parse(rps.Valores.ValorIss);
                    infoRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infoRps.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.Valores.DescontoCondicionado);
                    infoRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infoRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.Valores.DescontoIncondicionado);
                    infoRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                posicaoCodigo = "Iss Retido";
                SByte iss_retidoTmp;
                // ISS retained status is required. Null, empty or non-numeric text throws and
                // aborts the whole batch, but any value in the signed byte range is accepted, not
                // only 1 or 2.
                if (!SByte.TryParse(rps.IssRetido, out iss_retidoTmp))
                {
                    Log.Error("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                    throw new Exception("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                }
                    infoRps.Servico.IssRetido = iss_retidoTmp;

                if (!string.IsNullOrEmpty(rps.ItemListaServico)) infoRps.Servico.ListaItensServico[0].ItemListaServico = rps.ItemListaServico;

                if (!string.IsNullOrEmpty(rps.ResponsavelRetencao))
                {
                    posicaoCodigo = "Responsável retenção";
                    // The retention responsible is optional; when present, ConvertUtils.GetSbyte
                    // converts it and the Specified flag marks it for output.
                    infoRps.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rps.ResponsavelRetencao);
                    infoRps.Servico.ResponsavelRetencaoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Discriminacao)) infoRps.Servico.Discriminacao = rps.Discriminacao;

                if (!string.IsNullOrWhiteSpace(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // Int32.Parse throws on non-numeric text, and the error is reported under
                    // "Código Município".
                    infoRps.Servico.CodigoMunicipio = Int32.Parse(rps.CodigoMunicipio);
                }

                if (!string.IsNullOrEmpty(rps.CodigoPais)) infoRps.Servico.CodigoPais = rps.CodigoPais;

                posicaoCodigo = "ExigibilidadeIss";
                // Exigibility is required: sbyte.Parse throws for null, empty or out-of-range
                // text, with no guard before it.
                infoRps.Servico.ExigibilidadeISS = sbyte.Parse(rps.NaturezaOperacaoExigibilidadeIss);

                if(!string.IsNullOrWhiteSpace(rps.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência";
                    infoRps.Servico.MunicipioIncidencia = Convert.ToInt32(rps.MunicipioIncidencia);
                }

                if (!string.IsNullOrEmpty(rps.NumeroProcesso)) infoRps.Servico.NumeroProcesso = rps.NumeroProcesso;

                posicaoCodigo = "Dados do prestador";

                // Prestador details other than CNPJ, registration and company name are taken from
                // the first RPS of the batch, so every RPS gets the same provider name, contact
                // and address.
                var firstRps = loteRps.ListaRps.First();

                // NomeFantasia falls back to the sender's company name when the first RPS has
                // none. An empty municipality code gives CodigoMunicipio 0 with its Specified flag
                // false, so the element is left out.
                infoRps.DadosPrestador = new tcDadosPrestador
                {
                    IdentificacaoPrestador = new tcIdentificacaoPrestador
                    {
                        CpfCnpj = new tcCpfCnpj
                                  {
                                      Item = loteRps.CpfCnpjRemetente,
                                      ItemElementName =
                                          loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                                  },
                        InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente
                    },
                    RazaoSocial = loteRps.RazaoSocialRemetente,
                    NomeFantasia = !string.IsNullOrEmpty(firstRps.Prestador.NomeFantasiaPrestador) ? firstRps.Prestador.NomeFantasiaPrestador : loteRps.RazaoSocialRemetente,
                    Contato = new tcContato
                    {
                        Email = firstRps.Prestador.EmailPrestador,
                        Telefone = firstRps.Prestador.TelefoneCompletoPrestador
                    },
                    Endereco = new tcEndereco
                    {
                        Bairro = firstRps.Prestador.BairroPrestador,
                        Cep = firstRps.Prestador.CepPrestador,
                        CidadeNome = firstRps.Prestador.NomeMunicipioPrestador,
                        CodigoMunicipio = string.IsNullOrEmpty(firstRps.Prestador.CodigoMunicipioPrestador) ? 0 : Int32.Parse(firstRps.Prestador.CodigoMunicipioPrestador),
                        CodigoMunicipioSpecified = !string.IsNullOrEmpty(firstRps.Prestador.CodigoMunicipioPrestador),
                        Endereco = firstRps.Prestador.EnderecoPrestador,
                        Numero = firstRps.Prestador.NumeroEnderecoPrestador,
                        Complemento = firstRps.Prestador.ComplementoPrestador,
                        Uf = firstRps.Prestador.UfPrestador
                    }
                };

                // The tomador object is always created, even when all its fields are empty; its
                // sub-objects are created only as needed below.
                infoRps.Tomador = new tcDadosTomador();

                // -----------------------------------------------
                // Informações do Tomador
                // -----------------------------------------------                
                if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
                    infoRps.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;

                // The identification block is created when either the CPF/CNPJ or the municipal
                // registration is present. The CPF/CNPJ type uses the raw length rule: more than
                // 11 characters means Cnpj.
                if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infoRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";

                        infoRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();

                        infoRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = rps.Tomador.CpfCnpjTomador;
                        infoRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                            infoRps.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }

                    if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador)) infoRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
                }

                //Endereco Tomador
                if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    // The whole address is created only when a street is given; without it,
                    // number, district, postal code and the other parts are ignored.
                    posicaoCodigo = "Endereço Tomador";

                    infoRps.Tomador.Endereco = new tcEndereco
                                               {
                                                   Endereco = rps.Tomador.EnderecoTomador,
                                                   Numero = rps.Tomador.NumeroEnderecoTomador
                                               };

                    if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador)) infoRps.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador)) infoRps.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infoRps.Tomador.Endereco.CodigoMunicipio = Int32.Parse(rps.Tomador.CodigoMunicipioTomador);
                        infoRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    // UF is copied unconditionally inside the address block, so a null value stays
                    // null.
                    infoRps.Tomador.Endereco.Uf = rps.Tomador.UfTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoPaisTomador)) infoRps.Tomador.Endereco.CodigoPais = rps.Tomador.CodigoPaisTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infoRps.Tomador.Endereco.Cep = rps.Tomador.CepTomador;
                    }
                }

                // Contact is created if either e-mail or phone is present, and each is copied only
                // when present.
                if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) || !string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                {
                    infoRps.Tomador.Contato = new tcContato();

                    if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador)) infoRps.Tomador.Contato.Email = rps.Tomador.EmailTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador)) infoRps.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                }

                // -----------------------------------------------
                // Informações do Intermediario
                // -----------------------------------------------

                if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial) || !string.IsNullOrEmpty(rps.Intermediario.Inscricao) || !string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                {
                    // The intermediary is created if any of company name, registration or CPF/CNPJ
                    // is present. Its identification object is always created inside that block,
                    // even when only the company name was given.
                    posicaoCodigo = "CPF /CNPJ Intermediário";

                    infoRps.Intermediario = new tcDadosIntermediario();

                    if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial)) infoRps.Intermediario.RazaoSocial = rps.Intermediario.RazaoSocial;

                    infoRps.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rps.Intermediario.Inscricao)) infoRps.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rps.Intermediario.Inscricao;

                    if (!string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";

                        infoRps.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj();

                        infoRps.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = rps.Intermediario.CpfCnpj;
                        infoRps.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName =
                            infoRps.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                }

                // -----------------------------------------------
                // Informações Construção Civil
                // -----------------------------------------------

                if (!string.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    // Construction data is added only when a work code exists; Art is copied as it
                    // is, even if empty.
                    posicaoCodigo = "Código de Obra";

                    infoRps.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rps.CcArt,
                        CodigoObra = rps.CcCodigoObra
                    };
                }

                //Adiciona elemento ao objeto primário.
                listaRps[indice] = rpsX;
                // The counter advances once per RPS, keeping each entry at the position of its
                // source RPS.
                indice++;
            } // ------ Fim do loop para montar RPS ------

            Log.Debug("Criando registro do lote (RPS's já criados).");
            return listaRps;
        }

        /// <summary>
        /// Picks the parser by the text's first two characters: "GN" selects the generic layout,
        /// anything else the Abrasf layout. Returns the parsed batch object or, on parse failure,
        /// the error XML as a string.
        /// </summary>
        private object GerarLoteRps(out string posicaoCodigo, string conteudoLoteTxt)
        {
            var rpsGenerico = conteudoLoteTxt.StartsWith("GN");
            posicaoCodigo = "Iniciando validação de dados.";

            Entidades.LoteRpsAbrasf loteAbrasf;
            if (rpsGenerico)
            {
                Lote loteGenerico;
                // The parser reports failure through its return value and fills RetNfseEasy with
                // the error, which is serialized and returned as a string.
                if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteGenerico, out RetNfseEasy))
                    return RetNfseEasy.SerializeToXml();

                return loteGenerico;
            }

            // Same contract for the Abrasf layout; on success the Abrasf batch object itself is
            // returned.
            if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteAbrasf, out RetNfseEasy))
                return RetNfseEasy.SerializeToXml();

            return loteAbrasf;
        }

        /// <summary>
        /// Rewinds the stream to position 0 before reading, because serialization leaves it at the
        /// end; the reader and stream are closed after the text is read.
        /// </summary>
        private string GerarLoteRpsXml(MemoryStream ms)
        {
            ms.Flush();
            ms.Position = 0;

            var reader = new StreamReader(ms);
            var xml = reader.ReadToEnd();
            reader.Close();
            ms.Close();

            return xml;
        }

        #endregion

        #region Métodos auxiliares da classe
        /// <summary>
        /// Returns null when the certificate status is Valido. For SemCadeia, Expirado and Outro it
        /// returns serialized error XML with codes -1058, -1059 and -1060. The storage-flags
        /// argument is true whenever the X509KeyStorageFlags setting is non-blank.
        /// </summary>
        private static string GetCertificado(out X509Certificate2 cert, string certFileNameOrThumbPrint, string senha)
        {
            CertificadoUtils.SituacaoCertificado situacaoCertificado;
            cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

            // Any status other than the three listed falls through the switch and also returns
            // null, so callers treat it as usable.
            if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Valido)
            {
                switch (situacaoCertificado)
                {
                    case (CertificadoUtils.SituacaoCertificado.SemCadeia):
                        return new RetNfseEasy("MensagemNfseEasy|-1058|" +
                                    "Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente." + "|").SerializeToXml();
                    case (CertificadoUtils.SituacaoCertificado.Expirado):
                        return new RetNfseEasy("MensagemNfseEasy|-1059|" +
                                    "Certificado Vencido, atualize seu certificado antes de emitir NFS-e." + "|").SerializeToXml();
                    case (CertificadoUtils.SituacaoCertificado.Outro):
                        return new RetNfseEasy("MensagemNfseEasy|-1060|" +
                                    "Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64." + "|").SerializeToXml();
                }
            }
            // Null signals success to every caller, which goes on only when this result is null.
            return null;
        }

        /// <summary>
        /// Signs the XML on the element named by rootLoteRps and returns the signed text through
        /// xmlAssinado. It then creates the municipality client with the certificate attached; the
        /// order only matters in that the signed text is logged before the client is built.
        /// </summary>
        private static NfsePortService  GetWebService(out string xmlAssinado, string conteudoLoteXml, X509Certificate2 cert, string codIbgeMunicipio, string rootLoteRps)
        {
            var ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

            xmlAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(ms, rootLoteRps, cert));
            Log.Debug("Assinatura do lote terminada. NFS-e assinada:" + Environment.NewLine + MascararSenha(xmlAssinado).GetFormatXml());

            var nfseServicePortService = WsHelper.GetWebService<NfsePortService>(codIbgeMunicipio);
            nfseServicePortService.ClientCertificates.Add(cert);

            // Logs the endpoint's connection settings for diagnosis; the returned client is not
            // changed by it.
            EasySslValidator.ShowPropertiesServicePoint(nfseServicePortService.Url);

            return nfseServicePortService;
        }

        /// <summary>
        /// Hides passwords in XML meant for logs; null or empty input is returned unchanged.
        /// </summary>
        private static string MascararSenha(string xml)
        {
            // Replaces the text inside any Senha element, with or without a namespace prefix:
            // "<ns:Senha>abc</ns:Senha>" becomes "<ns:Senha>***</ns:Senha>". Attributes on the
            // opening tag stop the match, so such a tag is left as it is.
            return string.IsNullOrEmpty(xml) ? xml : Regex.Replace(xml, @"(<(?:\w+:)?Senha>)[^<]*(</(?:\w+:)?Senha>)", "$1***$2");
        }
        #endregion
   }
}
