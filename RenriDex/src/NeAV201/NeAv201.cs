/*
 * Turns NFS-e requests into the objects of the layout marked version "2.01", signs them with an
 * X.509 certificate where required, and sends them through the NfseWSService SOAP proxy. Each
 * operation returns a string: the service's response XML or an error message. Text lots enter
 * through RecepcionarLoteRpsTxtV2. TabelaDados parses them into a generic Lote or a LoteRpsAbrasf
 * depending on a "GN" prefix, and InicializarGenerico or InicializarAbrasf maps that into an
 * EnviarLoteRpsEnvio. The serialized result then joins the XML-lot path in
 * InternalRecepcionarLoteRpsV2, which signs each Rps, then the lot, then calls the service.
 * Queries and cancellation build their requests straight from string arguments, and of those only
 * cancellation is signed. Every service call sits between EasySslValidator.OverrideValidation,
 * driven by the static SetExpect100Continue that the constructor reads from the municipality
 * configuration, and RestoreValidation in a finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Services;
using log4net;
using RenriDex.AbrasfV201;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.wsNeAV201;
using SharedUtils;
using Lote = RenriDex.Entidades.Generico.Lote;
using Rps = RenriDex.Entidades.Generico.Rps;

namespace RenriDex.NeAV201
{
    #region << NeAv201 >>

    /// <summary>
    /// Implements the Implementacao operations for this provider. Failures inside the try blocks
    /// are turned into returned strings, mostly a serialized RetNfseEasy, so callers inspect the
    /// returned text rather than catching exceptions.
    /// </summary>
    internal class NeAv201 : Implementacao
    {
        /// <summary>
        /// Per-thread holder for the error message being built. The catch blocks assign it, and
        /// TabelaDados fills it through its out parameter. Because of ThreadStatic, calls running
        /// on different threads each see their own copy and cannot overwrite one another's message.
        /// It is read only right after being assigned in the same method, so its default null on a
        /// fresh thread is never observed.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy RetNfseEasy;
        /// <summary>
        /// Static, so one value is shared by all instances and threads; each constructor run
        /// overwrites it with the setting of the municipality it was given. The value is passed to
        /// EasySslValidator.OverrideValidation before every web service call in this class.
        /// </summary>
        internal static bool SetExpect100Continue;

        #region << NeAV201 >>

        /// <summary>
        /// Método responsável por inicializar as propriedades necessárias para o correto funcionamento da DLL.
        /// </summary>
        public NeAv201(string codIbgeMunicipio)
        {
            // Pushes a label onto the log4net NDC stack so log lines written inside the block
            // carry it; disposing the returned object at the end of the using pops it again, even
            // if an exception leaves the block.
            using (ThreadContext.Stacks["NDC"].Push("NeAV201"))
            {
                // The Decimal.Parse, DateTime.Parse and int.Parse calls in the Inicializar methods
                // pass no culture, so they use the current thread's culture. Under en-US, "10.50"
                // reads as ten and a half. The change is not undone and only affects the thread
                // that runs this constructor.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                //<-- Inicialização da classe -->
                ProjetoBase.Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                //<-- TesteExpect100Continue -->
                var tryParse = Boolean.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.NeAV201_Expect100Continue), out SetExpect100Continue);
                // Boolean.TryParse accepts only "true" or "false", ignoring case and surrounding
                // whitespace. Anything else, including a missing value, makes it fail and leaves
                // the out value false, so this branch mostly serves to log the problem.
                if (!tryParse)
                {
                    SetExpect100Continue = false;
                    // Construction goes on after this error; the service calls then run with
                    // Expect100Continue turned off.
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        #endregion

        #region << Implementacao >>

        /// <summary>
        /// Generic entry point for sending a lot; it takes the text format and goes down the same
        /// path as RecepcionarLoteRpsTxtV2, so a text starting with "GN" is read as the generic
        /// layout and any other text as the ABRASF layout.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método NeAV201.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Generic entry point for a lot status query; forwards every argument unchanged to
        /// ConsultarLoteRpsV2.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método NeAV201.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Generic entry point for cancellation; forwards every argument unchanged to
        /// CancelarNfseV2, where the optional cancellation code and the signing happen.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método NeAV201.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return CancelarNfseV2(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Touches neither a certificate nor the network; it only echoes the municipality code and
        /// the given text back in a formatted message.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método NeAV201.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                return string.Format("Método chamado NeAV201.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        /// <summary>
        /// Returns whatever ProtocoloAbrasfV201.GetProtocolo extracts from the XML. Any exception,
        /// such as a parsing error on malformed XML, becomes a -1031 message.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método NeAV201.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                try
                {
                    return ProtocoloAbrasfV201.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    // The whole received XML is written to the error log, so the offending
                    // document can be inspected later.
                    ProjetoBase.Log.Error("[NeAV201] Erro em ConverterXml2Txt(). (1.) Erro na analise do documento XML recebido." +
                        string.Format(" Verifique se o documento informado está correto. Codigo Municipio: [{0}], XML Recebido: {1}", codIbgeMunicipio, xml), ex);

                    // The first argument carries the code and the user-facing text separated by
                    // pipes; the second carries the exception message as detail.
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML." +
                        " O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", ex.Message);

                    // Unlike the other operations, this error goes back as text through
                    // MsgErrToStringTxt, not as serialized XML.
                    return RetNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// Entry point for a lot already in XML form. It skips text parsing and object mapping and
        /// goes straight to signing and sending.
        /// </summary>
        internal override string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método NeAV201.RecepcionarLoteRps(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Entry point for a lot in text form. The text is parsed, mapped to EnviarLoteRpsEnvio,
        /// serialized to XML and then sent like an XML lot. Parsing and validation errors come back
        /// as serialized RetNfseEasy XML instead of being thrown.
        /// </summary>
        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt,
                                                         string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {
                //<-- Inicialização das variáveis locais -->
                ProjetoBase.Log.Debug(string.Format("Entrando no método NeAV201.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // Label of the step reached so far, used in the catch message. The Inicializar
                // methods take it as an out parameter, and an out parameter writes straight into
                // this variable. So when, for example, Decimal.Parse of the PIS amount throws, the
                // catch still sees "Valor PIS", the label set just before that parse.
                var posicaoCodigo = string.Empty;
                try
                {
                    // Both lot objects exist only because each is needed as an out argument below;
                    // only the one matching the detected layout is filled and mapped, the other
                    // stays empty.
                    var loteAbrasf = new LoteRpsAbrasf();
                    var loteGenerico = new Lote();

                    // The layout is chosen by a case-sensitive "GN" prefix: "GN..." goes to the
                    // generic parser, anything else to the ABRASF one. A null text throws here and
                    // ends in the -1020 catch below.
                    bool genericoOrAbrasf = conteudoLoteTxt.StartsWith("GN");
                    posicaoCodigo = "Iniciando validação de dados.";
                    // Verificando se o cabeçalho dos dados está correto
                    if (genericoOrAbrasf)
                    {
                        // GerarGenerico returns false when the text fails its checks and then
                        // supplies the reason in RetNfseEasy, which is returned serialized without
                        // building or sending anything.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteGenerico, out RetNfseEasy))
                            return RetNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        // Same contract as the generic branch, for the ABRASF text layout.
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteAbrasf, out RetNfseEasy))
                            return RetNfseEasy.SerializeToXml();
                    }

                    //<-- Inicialização do objeto para envio do lote -->
                    var loteRps = genericoOrAbrasf ? InicializarGenerico(out posicaoCodigo, loteGenerico) : InicializarAbrasf(out posicaoCodigo, loteAbrasf);

                    //<-- Serielização do lote -->
                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    // The object is serialized into a memory stream and read back as a string,
                    // because InternalRecepcionarLoteRpsV2 signs XML text, not objects.
                    var memoryStream = loteRps.SerializeToXmlStream();
                    memoryStream.Flush();
                    // After serialization the stream position is at the end; without rewinding to
                    // 0, ReadToEnd would return an empty string and an empty lot would be signed
                    // and sent.
                    memoryStream.Position = 0;
                    var streamReader = new StreamReader(memoryStream);
                    // StreamReader picks the encoding from a byte order mark when present and
                    // otherwise reads UTF-8.
                    var conteudoLoteRps = streamReader.ReadToEnd();
                    streamReader.Close();
                    memoryStream.Close();

                    //<-- Chamada Web Services -->
                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    // Any exception from here on is handled inside InternalRecepcionarLoteRpsV2's
                    // own try block and comes back as a returned string, so this label mostly
                    // marks that mapping and serialization finished.
                    posicaoCodigo = "Executando chamada do método para envio do lote.";
                    return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteRps, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // Combines the step label with the exception text, e.g. "Erro em
                    // ReceptionarLoteRpsTxt: Valor PIS. Erro: Input string was not in a correct
                    // format." when a PIS amount such as "abc" fails Decimal.Parse.
                    var erro = "Erro em ReceptionarLoteRpsTxt: " + posicaoCodigo + ". Erro: " + ex.Message;
                    ProjetoBase.Log.Error(string.Format("(wsNeAV201) Erro em RecepcionarLoteRpsTxt:[{0}]", posicaoCodigo), ex);
                    // A local RetNfseEasy is used here, so the thread-static field keeps whatever
                    // value it had before.
                    var retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Queries an NFS-e by its RPS number, series and type. The request is serialized without a
        /// signature, and the certificate is used only as the TLS client certificate of the web
        /// service call. The response XML is returned unparsed.
        /// </summary>
        internal override string ConsultarNfsePorRpsV2(string codIbgeMunicipio,
                                                       string cnpj,
                                                       string inscricaoEmissor,
                                                       string numRps,
                                                       string serieRps,
                                                       string tipoRps,
                                                       string certFileNameOrThumbPrint,
                                                       string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método NeAv201.ConsultarNfsePorRpsV2(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                try
                {
                     // Paired with RestoreValidation in the finally block. Because the early
                     // returns below are inside the try, the finally still runs on them, so the
                     // override never outlives this call.
                     EasySslValidator.OverrideValidation(SetExpect100Continue);

                    //<-- Obtendo o certificado a ser utilizado na assinatura e autenticação do XML-->
                    CertificadoUtils.SituacaoCertificado situacao;
                    // Loads the certificate from a file name or thumbprint with the password. The
                    // third argument is true whenever the X509KeyStorageFlags setting is
                    // non-blank. situacao reports why loading may have failed.
                    var x509 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacao);
                    // Only these three statuses stop the call with -1058, -1059 or -1060. The
                    // switch has no default, so any other status goes on with x509 as returned.
                    switch (situacao)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoNaoPossuiCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    var xmlRps = new ConsultarNfseRpsEnvio();
                    // The identifier is tagged Cnpj when its length after RemoveFormat(".-/") is
                    // greater than 11, and Cpf otherwise; e.g. 14 characters give Cnpj and 11 give
                    // Cpf. Item keeps the value exactly as passed in.
                    xmlRps.Prestador = new tcIdentificacaoPrestador
                    {
                        CpfCnpj = new tcCpfCnpj
                        {
                            Item = cnpj,
                            ItemElementName =
                                cnpj.RemoveFormat(".-/").Length > 11
                                    ? ItemChoiceType.Cnpj
                                    : ItemChoiceType.Cpf
                        },
                        InscricaoMunicipal = inscricaoEmissor,
                    };

                    xmlRps.IdentificacaoRps = new tcIdentificacaoRps();
                    xmlRps.IdentificacaoRps.Numero = numRps;
                    xmlRps.IdentificacaoRps.Serie = serieRps;
                    // sbyte.Parse accepts only integers from -128 to 127, so "1" works, while
                    // "abc", "" or "200" throw and land in the catch below.
                    try
                    {
                        xmlRps.IdentificacaoRps.Tipo = sbyte.Parse(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This failure is returned as a plain text sentence, not as serialized
                        // RetNfseEasy XML like the other errors of this method.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // The query XML is produced as a string and is not signed before sending.
                    var xml = SharedUtils.XmlUtils.Serialize(xmlRps);

                    //<-- Stub do Web Services-->
                    var wsProxy = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                        // Attaching the certificate to the proxy's ClientCertificates makes the
                        // HTTPS request present it as the TLS client certificate.
                        wsProxy.ClientCertificates.Add(x509);
                    var wsObject = new ConsultarNfsePorRps();
                    // The XML travels as a string inside the SOAP wrapper object, not as nested
                    // elements.
                    wsObject.ConsultarNfsePorRpsEnvio = xml;

                    //<-- Chamada do Web Services-->
                    ConsultarNfsePorRpsResponse wsRetorno = wsProxy.ConsultarNfsePorRps(wsObject);

                    // The full response is logged at debug level before being handed back.
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, wsRetorno.ConsultarNfsePorRpsResposta));

                    // The service's answer is returned as-is; callers must parse it themselves.
                    return wsRetorno.ConsultarNfsePorRpsResposta;
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (NeAv201) ws.CancelarNfseV2().", ex);

                    // Message and stack trace of the exception become the detail text of the -1033
                    // message.
                    var message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs on every exit from the try, including the early certificate returns,
                    // the TipoRps return and the catch.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Queries the processing status of a lot by its protocol. The flow is the same as the RPS
        /// query: certificate check, unsigned serialization, TLS client certificate, raw response
        /// returned. Errors are split into crypto, network and other failures with separate codes.
        /// </summary>
        internal override string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo,
                                                    string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método NeAV201.ConsultarLoteRps(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                try
                {
                    // Restored in the finally block, which also runs on the early certificate
                    // returns below.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    //<-- Obtendo o certificado a ser utilizado na assinatura e autenticação do XML-->
                    CertificadoUtils.SituacaoCertificado situacao;
                    // Same loading rule as in the other operations; only the three statuses in the
                    // switch below stop the call.
                    var x509 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacao);
                    switch (situacao)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoNaoPossuiCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    var xmlRps = new ConsultarLoteRpsEnvio();
                    // Cpf or Cnpj is chosen by the length after RemoveFormat(".-/"): greater than
                    // 11 gives Cnpj.
                    xmlRps.Prestador = new tcIdentificacaoPrestador
                    {
                        CpfCnpj = new tcCpfCnpj
                        {
                            Item = cnpj,
                            ItemElementName = cnpj.RemoveFormat(".-/").Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        },
                        InscricaoMunicipal = inscricaoEmissor,
                    };
                    // The protocol string is passed through untouched; it is not checked for being
                    // empty.
                    xmlRps.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xml = SharedUtils.XmlUtils.Serialize(xmlRps);
                    // The serialized query is logged before it is sent.
                    ProjetoBase.Log.Debug(string.Format("Objeto ConsultaLote serializado: {0}", xml));

                    var wsProxy = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                        // The certificate serves only as the TLS client certificate here, since
                        // this request is not signed.
                        wsProxy.ClientCertificates.Add(x509);
                    var wsObject = new ConsultarLoteRps();
                    wsObject.ConsultarLoteRpsEnvio = xml;

                    // A SOAP fault raised by the proxy is a SoapException, which is not a
                    // WebException, so it is caught by the general catch with code -1034.
                    ConsultarLoteRpsResponse wsRetorno = wsProxy.ConsultarLoteRps(wsObject);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarLoteRps(): {0}{1}", Environment.NewLine, wsRetorno.ConsultarLoteRpsResposta));

                    return wsRetorno.ConsultarLoteRpsResposta;
                }
                catch (CryptographicException ex)
                {
                    // Catch clauses are tried in order, so this one and the WebException one must
                    // stay ahead of the general Exception catch; C# rejects a specific catch
                    // placed after a more general one. Problems with the certificate's key end up
                    // with -1028 here.
                    var message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (NeAV201) ws.ConsultarLoteRps().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    // Network and HTTP transport failures, such as timeouts or refused
                    // connections, are reported as -1026.
                    var message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (NeAV201) ws.ConsultarLoteRps().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // Everything not caught above, including SOAP faults and serialization errors,
                    // becomes -1034.
                    var message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (NeAV201) ws.ConsultarLoteRps().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restores the validation state on every exit path of the try.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Cancels an NFS-e. Unlike the queries, the request is signed with the certificate before
        /// sending, and the same certificate is also the TLS client certificate. The municipality
        /// code is parsed into the request, so it must be numeric.
        /// </summary>
        internal override string CancelarNfseV2(string codIbgeMunicipio,
                                                string cnpj,
                                                string inscricaoEmissor,
                                                string numNFSe,
                                                string codCancelamento,
                                                string certFileNameOrThumbPrint,
                                                string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método NeAV201.CancelarNfse(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                try
                {
                    // Restored in the finally block; the early certificate returns below still
                    // pass through it.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    //<-- Obtendo o certificado a ser utilizado na assinatura e autenticação do XML-->
                    CertificadoUtils.SituacaoCertificado situacao;
                    // Loads the certificate used both to sign the request and for the TLS
                    // connection.
                    var x509 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacao);
                    // Only these three statuses stop the call; any other status goes on to build
                    // and sign the request.
                    switch (situacao)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoNaoPossuiCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    // CodigoMunicipio comes from Int32.Parse of the trimmed code, e.g. " 1234567 "
                    // gives 1234567. A non-numeric code throws FormatException, which ends in the
                    // general catch with -1036.
                    var xmlRps = new CancelarNfseEnvio
                    {
                        Pedido = new tcPedidoCancelamento()
                        {
                            InfPedidoCancelamento = new tcInfPedidoCancelamento
                            {
                                IdentificacaoNfse = new tcIdentificacaoNfse
                                {
                                    CpfCnpj = new tcCpfCnpj
                                    {
                                        Item = cnpj,
                                        ItemElementName =
                                            cnpj.RemoveFormat(".-/").Length > 11
                                                ? ItemChoiceType.Cnpj
                                                : ItemChoiceType.Cpf
                                    },
                                    InscricaoMunicipal = inscricaoEmissor,
                                    Numero = numNFSe,
                                    CodigoMunicipio = Int32.Parse(codIbgeMunicipio.Trim())
                                }
                            }
                        }
                    };

                    // The cancellation code is optional. When it is given, GetUltimoSbyte converts
                    // it and CodigoCancelamentoSpecified is set, because XmlSerializer omits a
                    // value-type element whose matching Specified property is false.
                    if (!string.IsNullOrEmpty(codCancelamento))
                    {
                        xmlRps.Pedido.InfPedidoCancelamento.CodigoCancelamento = ConvertUtils.GetUltimoSbyte(codCancelamento);
                        xmlRps.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                    }

                    //<-- ID -->
                    var id = string.Format("Canc_{0}{1}{2}", cnpj, numNFSe, DateTime.Now.ToString("-HH'h'mm'm's's'fff'ms'"));
                    // The Id is "Canc_" + cnpj + numNFSe + local time, with format
                    // "-HH'h'mm'm's's'fff'ms'" where the bare s prints seconds without a leading
                    // zero. E.g. cnpj "12345678000199", NFS-e "15" at 14:05:09.123 gives
                    // "Canc_1234567800019915-14h05m9s123ms". Only the time of day is used, not the
                    // date.
                    xmlRps.Pedido.InfPedidoCancelamento.Id = id;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // The request is serialized and passed through RemoverNamespaceW3C for the
                    // CancelarNfseEnvio root before signing. Signing comes last because any change
                    // to signed XML afterwards breaks its signature.
                    var conteudoLoteRps = XmlUtils.Serialize(xmlRps);
                    conteudoLoteRps = XmlUtils.RemoverNamespaceW3C(conteudoLoteRps, "CancelarNfseEnvio");
                    // The signer works on a stream, so the XML text is converted to UTF-8 bytes
                    // first.
                    MemoryStream ms = new MemoryStream(conteudoLoteRps.StringToUTF8ByteArray());

                    // Signs with x509, passing "CancelarNfseEnvio/Pedido" as the node path, and
                    // returns a new stream with the signed document, which replaces ms.
                    ms = AssinaDocs.AssinaLote(ms, "CancelarNfseEnvio/Pedido", x509);

                    // The signed stream is turned back into the exact string that is sent;
                    // reformatting it before sending would invalidate the signature.
                    string xmlEnvio = ms.MsToString();

                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, xmlEnvio));

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (WebIssV202) ws.CancelarNfseV2().");
                    var wsProxy = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                        // The same certificate that signed the request is also presented as the
                        // TLS client certificate.
                        wsProxy.ClientCertificates.Add(x509);

                    var wsObject = new CancelarNfse();
                        wsObject.CancelarNfseEnvio = xmlEnvio;
                    // The signed XML goes as a string inside the SOAP wrapper; the response XML is
                    // returned without parsing.
                    var wsRetorno = wsProxy.CancelarNfse(wsObject);
                        ProjetoBase.Log.Debug(string.Format("Retorno do CancelarNfseV2(): {0}{1}", Environment.NewLine, wsRetorno.CancelarNfseResposta));

                    return wsRetorno.CancelarNfseResposta;
                }
                catch (CryptographicException ex)
                {
                    // Failures while signing, such as a certificate without an accessible private
                    // key, show up as CryptographicException and become -1028.
                    var message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (NeAV201) ws.CancelarNfse().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    // Transport failures while calling the service become -1026.
                    var message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (NeAV201) ws.CancelarNfse().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // Any other failure becomes -1036, including a non-numeric municipality code,
                    // serialization errors and SOAP faults.
                    var message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (NeAV201) ws.CancelarNfse().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restores the validation state on every exit path of the try.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #region << Métodos Privados >>

        /// <summary>
        /// Shared sending path for XML lots, used both by RecepcionarLoteRpsV2 and by the text
        /// route after mapping. It loads the certificate and signs in two stages: first every Rps
        /// inside ListaRps, then the whole EnviarLoteRpsEnvio. The order matters, because the outer
        /// signature must cover the RPS signatures; signing the RPSs after the lot would change the
        /// signed content and break the lot signature.
        /// </summary>
        private static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2"))
            {

                ProjetoBase.Log.Debug(string.Format("Entrando no método NeAV201.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                try
                {
                    // Restored in the finally block, which also runs on the early certificate
                    // returns below.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    //<-- Obtendo o certificado a ser utilizado na assinatura e autenticação do XML-->
                    CertificadoUtils.SituacaoCertificado situacao;
                    // Same loading rule as the other operations; only the three statuses in the
                    // switch stop the call.
                    var x509 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacao);
                    switch (situacao)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoNaoPossuiCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }
                    ProjetoBase.Log.Debug("Certificado carregado.");

                    //<-- Assinando o Lote e retornando o documento para string.Format -->
                    MemoryStream ms = new MemoryStream(conteudoLoteXml.StringToUTF8ByteArray());

                    // Signs the RPS elements found under "ListaRps"/"Rps" with x509 and returns a
                    // new stream holding the document with those signatures added.
                    ms = AssinaDocs.AssinaListaRps(ms, "ListaRps", "Rps", x509);
                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    // Signs the lot as a whole on top of the already signed RPSs. The unformatted
                    // string it yields is what gets sent.
                    string xmlLote = AssinaDocs.AssinaLote(ms, "EnviarLoteRpsEnvio", x509).MsToString();
                    // GetFormatXml is applied only to the logged copy; the string sent keeps the
                    // exact text that was signed.
                    ProjetoBase.Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine, xmlLote.GetFormatXml()));

                    //<-- Chamada do Stub do Web Services-->
                    var wsProxy = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                        // The signing certificate is also presented as the TLS client certificate.
                        wsProxy.ClientCertificates.Add(x509);

                    //<-- Passando dos parâmetros para o objeto do Web Services-->
                    var wsEnvioLoteRpsEnvio = new RecepcionarLoteRps();
                        // The signed lot travels as a string inside the SOAP wrapper object.
                        wsEnvioLoteRpsEnvio.EnviarLoteRpsEnvio = xmlLote;

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (NeAV201) ws.RecepcionarLoteRps().");
                    //<-- Chamada do ws.RecepcionarLoteRps -->
                    var recepcionarLoteRpsResponse = wsProxy.RecepcionarLoteRps(wsEnvioLoteRpsEnvio);
                    // Logs a formatted copy of the response; the unformatted response is what is
                    // returned.
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.RecepcionarLoteRps(): {0}{1}", Environment.NewLine, recepcionarLoteRpsResponse.EnviarLoteRpsResposta.GetFormatXml()));

                    //<-- Retorna o xml resposta do WebService -->
                    return recepcionarLoteRpsResponse.EnviarLoteRpsResposta;
                }
                catch (CryptographicException ex)
                {
                    // Signing failures, such as a private key that cannot be used, become -1028.
                    var message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (NeAV201) ws.InternalRecepcionarLoteRps().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    // Transport failures become -1026.
                    var message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (NeAV201) ws.InternalRecepcionarLoteRps().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // All other failures, including SOAP faults and XML errors during signing,
                    // become -1037.
                    var message = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (NeAV201) ws.InternalRecepcionarLoteRps().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restores the validation state on every exit path of the try.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Maps a parsed ABRASF text lot into an EnviarLoteRpsEnvio: one
        /// tcDeclaracaoPrestacaoServico per line, then the lot header with the provider's data.
        /// posicaoCodigo is set before risky conversions so a failure can be traced to a field. The
        /// Parse calls use the current thread culture. Optional values set their Specified flag so
        /// XmlSerializer emits them only when present.
        /// </summary>
        private static EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";
            // The array is sized from ListaRps.Count, and cont fills it in enumeration order, so
            // QuantidadeRps below matches the number of entries.
            var listaRps = new tcDeclaracaoPrestacaoServico[loteRpsAbrasf.ListaRps.Count];
            int cont = 0;

            foreach (var linha in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (cont + 1) + ".");

                // The graph is wired top-down: rps holds InfDeclaracaoPrestacaoServico, which
                // holds the Rps identification; later steps fill these same instances.
                var rps = new tcDeclaracaoPrestacaoServico();
                var infDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                var infRps = new tcInfRps();
                rps.InfDeclaracaoPrestacaoServico = infDeclaracaoPrestacaoServico;
                infDeclaracaoPrestacaoServico.Rps = infRps;

                #region << Dados da Identificação do Rps >>
                // Numero and Serie are copied as text; Tipo is converted by ConvertUtils.GetSbyte.
                infRps.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = linha.Num,
                    Serie = linha.Serie,
                    Tipo = ConvertUtils.GetSbyte(linha.Tipo)
                };

                // A supplied IdRps is used as-is. Otherwise the Id is "Rps" + number + series +
                // type from the raw text, e.g. "15", "A", "1" gives "Rps15A1".
                if(!string.IsNullOrEmpty(linha.IdRps)){
                    infDeclaracaoPrestacaoServico.Id = linha.IdRps;
                }
                else
                {
                    infDeclaracaoPrestacaoServico.Id = "Rps" + linha.Num + linha.Serie + linha.Tipo;
                }

                // DateTime.Parse uses the current culture; an ISO 8601 value parses under any
                // culture, while a value that cannot be read throws and is reported with the last
                // label set.
                infRps.DataEmissao = DateTime.Parse(linha.DataEmissao);
                infRps.Status = ConvertUtils.GetSbyte(linha.Status);
                posicaoCodigo = "RegimeEspecialTributacao";
                // An empty value or "0" leaves the element out. Otherwise Convert.ToSByte parses
                // it, e.g. "3" gives 3, and the Specified flag makes it serialize.
                if (!String.IsNullOrEmpty(linha.RegimeEspecialTributacao) && linha.RegimeEspecialTributacao != "0")
                {
                    infDeclaracaoPrestacaoServico.RegimeEspecialTributacao = Convert.ToSByte(linha.RegimeEspecialTributacao);
                    infDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = true;
                }

                // Only an uppercase "S" or "1" counts as yes (1); everything else, including "N",
                // "s", "2" or empty, becomes 2.
                var optanteSimplesNacional = linha.OptanteSimplesNacional;
                infDeclaracaoPrestacaoServico.OptanteSimplesNacional =
                     (optanteSimplesNacional == "S" || optanteSimplesNacional == "1") ? (sbyte)1 : (sbyte)2;

                // Same yes/no rule for the cultural incentive flag, stored as IncentivoFiscal.
                var incentivoCultural = linha.IncentivadorCultural;
                infDeclaracaoPrestacaoServico.IncentivoFiscal =
                     (incentivoCultural == "S" || incentivoCultural == "1") ? (sbyte)1 : (sbyte)2;

                // Competencia is set only for non-blank text, so a value of spaces is skipped
                // rather than failing to parse.
                if(!String.IsNullOrWhiteSpace(linha.CompetenciaV2)) infDeclaracaoPrestacaoServico.Competencia = DateTime.Parse(linha.CompetenciaV2);
                // This second assignment replaces the GetSbyte result from above. sbyte.Parse
                // throws for empty or non-numeric Status, and that failure is reported under
                // "RegimeEspecialTributacao", the label still in effect.
                infRps.Status = sbyte.Parse(linha.Status);
                posicaoCodigo = "RpsSubstituida";
                // The replaced-RPS block is built only when its number is present; series and type
                // are taken as given.
                if (!String.IsNullOrEmpty(linha.NumSubst))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = linha.NumSubst,
                        Serie = linha.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(linha.TipoSubst)
                    };
                }
                #endregion

                #region << Dados da Informações do Serviço Prestado >>
                // Valores starts empty; each amount below is filled only when its text is
                // non-empty.
                infDeclaracaoPrestacaoServico.Servico = new tcDadosServico
                {
                    Valores = new tcValoresDeclaracaoServico()
                };
                posicaoCodigo = "Valor Serviços";
                // ValorServicos is set without a Specified flag; when the text is empty the field
                // keeps decimal's default 0.
                if (!String.IsNullOrEmpty(linha.ValorServicos)) infDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = Decimal.Parse(linha.ValorServicos);
                // Each optional amount follows one pattern: set the label, parse, set Specified.
                // With en-US, "12.34" gives 12.34, but a comma-decimal "12,34" is read with the
                // comma as thousands separator and gives 1234. Empty text leaves Specified false
                // and the element out.
                if (!String.IsNullOrEmpty(linha.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes = Decimal.Parse(linha.ValorDeducoes);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = Decimal.Parse(linha.ValorPis);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = Decimal.Parse(linha.ValorCofins);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = Decimal.Parse(linha.ValorInss);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = Decimal.Parse(linha.ValorIr);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = Decimal.Parse(linha.ValorCsll);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes = Decimal.Parse(linha.OutrasRetencoes);
                    infDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                // The rate is stored exactly as parsed, with no scaling between percent and
                // fraction.
                if (!String.IsNullOrEmpty(linha.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    infDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = Decimal.Parse(linha.Aliquota);
                    infDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = Decimal.Parse(linha.ValorIss);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado = Decimal.Parse(linha.DescontoCondicionado);
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = Decimal.Parse(linha.DescontoIncondicionado);
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                // IssRetido is parsed without a check, so empty or non-numeric text throws. The
                // reported label is then the last one set: "Valor Serviços" if no optional amount
                // was present, otherwise the label of the last amount that was.
                infDeclaracaoPrestacaoServico.Servico.IssRetido = sbyte.Parse(linha.IssRetido);
                if(!String.IsNullOrEmpty(linha.ItemListaServico)) infDeclaracaoPrestacaoServico.Servico.ItemListaServico = linha.ItemListaServico;
                // The retention responsible is optional and gets its Specified flag only when
                // present.
                if (!String.IsNullOrEmpty(linha.ResponsavelRetencaoV2))
                {
                    posicaoCodigo = "Responsável retenção";
                    infDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = sbyte.Parse(linha.ResponsavelRetencaoV2);
                    infDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = true;
                }
                // CNAE is parsed as int; a value with dots or dashes throws and is reported under
                // "Código CNAE".
                if (!String.IsNullOrEmpty(linha.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infDeclaracaoPrestacaoServico.Servico.CodigoCnae = int.Parse(linha.CodigoCnae);
                    infDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = true;
                }
                if(!String.IsNullOrEmpty(linha.CodigoTributacaoMunicipio))
                {
                    infDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = linha.CodigoTributacaoMunicipio;
                }
                if(!String.IsNullOrEmpty(linha.Discriminacao))infDeclaracaoPrestacaoServico.Servico.Discriminacao = linha.Discriminacao;
                // The service municipality is parsed as int when present and has no Specified flag
                // here.
                if (!String.IsNullOrEmpty(linha.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = int.Parse(linha.CodigoMunicipio);
                }
                if (!String.IsNullOrEmpty(linha.CodigoPaisV2)) infDeclaracaoPrestacaoServico.Servico.CodigoPais = linha.CodigoPaisV2;
                // ExigibilidadeISS is parsed without a check, so empty text throws and is reported
                // under the last label set, such as "Código Município".
                infDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = sbyte.Parse(linha.ExigibilidadeISSV2);
                // The incidence municipality is optional and is serialized only when present.
                if (!String.IsNullOrEmpty(linha.MunicipioIncidenciaV2))
                {
                    posicaoCodigo = "Município Incidência";
                    infDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = int.Parse(linha.MunicipioIncidenciaV2);
                    infDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.NumeroProcessoV2)) infDeclaracaoPrestacaoServico.Servico.NumeroProcesso = linha.NumeroProcessoV2;

                #endregion

                #region << Identificação do Prestador >>
                // The provider is copied from the lot header into every RPS. Cpf or Cnpj is chosen
                // by the raw length, greater than 11 gives Cnpj, with no characters removed first.
                posicaoCodigo = "Dados do prestador";
                infDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRpsAbrasf.CpfCnpjPrestador,
                        ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11
                                                                ? ItemChoiceType.Cnpj
                                                                : ItemChoiceType.Cpf
                    },
                    InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador
                };
                #endregion

                #region << Identificação Tomador >>
                // A Tomador object is created for every RPS, even when all recipient fields are
                // empty, so the element is always present.
                infDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();
                    if (!String.IsNullOrEmpty(linha.RazaoSocialTomador))
                        infDeclaracaoPrestacaoServico.Tomador.RazaoSocial = linha.RazaoSocialTomador;

                // The identification block exists only when a CPF/CNPJ or a municipal registration
                // is present; each of the two is then filled only if it is present itself.
                if (!String.IsNullOrEmpty(linha.CpfCnpjTomador) ||
                    !String.IsNullOrEmpty(linha.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador =
                        new tcIdentificacaoTomador();
                    if (!String.IsNullOrEmpty(linha.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.
                            CpfCnpj = new tcCpfCnpj
                            {
                                Item = linha.CpfCnpjTomador,
                                ItemElementName =
                                    linha.CpfCnpjTomador.Length > 11
                                        ? ItemChoiceType.Cnpj
                                        : ItemChoiceType.Cpf
                            };
                    }
                    if (!String.IsNullOrEmpty(linha.InscricaoTomador))
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.
                            InscricaoMunicipal = linha.InscricaoTomador;
                }
                // The address block depends only on the street text. Numero and Uf are then copied
                // even when empty, while the other parts are optional.
                if (!String.IsNullOrEmpty(linha.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infDeclaracaoPrestacaoServico.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = linha.EnderecoTomador,
                        Numero = linha.NumeroEnderecoTomador
                    };
                    if (!String.IsNullOrEmpty(linha.ComplementoTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento =
                            linha.ComplementoTomador;
                    if (!String.IsNullOrEmpty(linha.BairroTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro =
                            linha.BairroTomador;
                    // The recipient municipality code is parsed as int and marked Specified so it
                    // serializes.
                    if (!String.IsNullOrEmpty(linha.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio =
                            Int32.Parse(linha.CodigoMunicipioTomador);

                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = true;

                    }
                    infDeclaracaoPrestacaoServico.Tomador.Endereco.Uf =
                        linha.UfTomador;
                    if (!String.IsNullOrEmpty(linha.CodigoPaisTomadorV2))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais =
                            linha.CodigoPaisTomadorV2;
                    if (!String.IsNullOrEmpty(linha.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Cep =
                            linha.CepTomador;
                    }
                }

                // Contact data is created only when e-mail or phone is present, and each field is
                // set only if non-empty.
                if (!String.IsNullOrEmpty(linha.EmailTomador) || !String.IsNullOrEmpty(linha.TelefoneTomador))
                {
                    infDeclaracaoPrestacaoServico.Tomador.Contato = new tcContato();

                    if (!String.IsNullOrEmpty(linha.EmailTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Contato.Email =
                            linha.EmailTomador;

                    if (!String.IsNullOrEmpty(linha.TelefoneTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Contato.Telefone =
                            linha.TelefoneTomador;
                }
                #endregion

                #region << Dados Intermediario >>
                // The intermediary block is built when any of name, registration or CPF/CNPJ is
                // present. IdentificacaoIntermediario is created in every such case, even if only
                // the name was given.
                if ((!String.IsNullOrEmpty(linha.RazaoSocialIntermediario) ||
                    !String.IsNullOrEmpty(linha.InscricaoIntermediario)) ||
                    !String.IsNullOrEmpty(linha.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infDeclaracaoPrestacaoServico.Intermediario =
                        new tcDadosIntermediario();
                    if (!String.IsNullOrEmpty(linha.RazaoSocialIntermediario))
                        infDeclaracaoPrestacaoServico.Intermediario.RazaoSocial =
                            linha.RazaoSocialIntermediario;
                    infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario =
                        new tcIdentificacaoIntermediario();
                    if (!String.IsNullOrEmpty(linha.InscricaoIntermediario))
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal =
                            linha.InscricaoIntermediario;
                    if (!String.IsNullOrEmpty(linha.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj =
                            new tcCpfCnpj
                            {
                                Item = linha.CpfCnpjIntermediario,
                                ItemElementName =
                                    linha.CpfCnpjIntermediario.Length > 11
                                        ? ItemChoiceType.Cnpj
                                        : ItemChoiceType.Cpf
                            };
                    }
                }
                #endregion

                #region << Dados Construção Civil >>
                // The civil construction block depends only on the work code; Art is copied even
                // when empty.
                if (!String.IsNullOrEmpty(linha.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infDeclaracaoPrestacaoServico.ConstrucaoCivil =
                        new tcDadosConstrucaoCivil
                        {
                            Art = linha.CCArt,
                            CodigoObra = linha.CCCodigoObra
                        };
                }
                #endregion

                // Stores the finished RPS at the next slot; cont also numbers the debug message
                // for the next line.
                listaRps[cont] = rps;
                cont++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            #region << Informações Prestador>>
            posicaoCodigo = "Informações Prestador";
            // After the loop the lot header is built; ListaRps gets the array filled above.
            var enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();
            var loteRps = new tcLoteRps();
            enviarLoteRpsEnvio.LoteRps = loteRps;


            // The lot uses the same raw-length rule as each RPS's provider block: more than 11
            // characters gives Cnpj.
            loteRps.CpfCnpj = new tcCpfCnpj
            {
                Item = loteRpsAbrasf.CpfCnpjPrestador,
                ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11
                                      ? ItemChoiceType.Cnpj
                                      : ItemChoiceType.Cpf
            };
            loteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            // The lot number is copied as given.
            loteRps.NumeroLote = loteRpsAbrasf.NumLote;

            // A supplied lot Id is used as-is. Otherwise it is "Lote" + CPF/CNPJ + registration +
            // lot number, e.g. "12345678000199", "4567", "10" gives "Lote12345678000199456710".
            loteRps.Id = !String.IsNullOrEmpty(loteRpsAbrasf.IdLote)
                             ? loteRpsAbrasf.IdLote
                             : 
                              "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote ;
            // The layout version written into the lot.
            loteRps.versao = "2.01";

            // The count comes from the same list that sized the array, so it equals the number of
            // RPS elements sent.
            loteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            loteRps.ListaRps = listaRps;
            #endregion

            return enviarLoteRpsEnvio;
        }

        /// <summary>
        /// Maps a parsed generic text lot into the same EnviarLoteRpsEnvio shape as
        /// InicializarAbrasf, reading amounts, recipient and intermediary from linha's nested
        /// Valores, Tomador and Intermediario objects. The rules for Ids, yes/no flags, Specified
        /// flags, Cpf/Cnpj choice and posicaoCodigo labels match the ABRASF mapping. Some fields
        /// are converted differently, as noted below.
        /// </summary>
        private static EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";
            // Array sized from ListaRps.Count and filled in enumeration order through cont.
            var listaRps = new tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];
            int cont = 0;

            foreach (Rps linha in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (cont + 1) + ".");

                var rps = new tcDeclaracaoPrestacaoServico();
                var infDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                var infRps = new tcInfRps();
                rps.InfDeclaracaoPrestacaoServico = infDeclaracaoPrestacaoServico;
                infDeclaracaoPrestacaoServico.Rps = infRps;

                #region << Dados da Identificação do Rps >>
                // Numero and Serie are copied as text; Tipo goes through ConvertUtils.GetSbyte.
                infRps.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = linha.Numero,
                    Serie = linha.Serie,
                    Tipo = ConvertUtils.GetSbyte(linha.Tipo)
                };

                // A supplied Id is kept. Otherwise it is "Rps" + number + series + type, e.g.
                // "15", "A", "1" gives "Rps15A1".
                if (!String.IsNullOrEmpty(linha.Id))
                {
                    infDeclaracaoPrestacaoServico.Id = linha.Id;
                }
                else
                {
                    infDeclaracaoPrestacaoServico.Id = "Rps" + linha.Numero + linha.Serie + linha.Tipo;
                }

                // Parsed with the current thread culture; unreadable text throws and is reported
                // with the last label set.
                infRps.DataEmissao = DateTime.Parse(linha.DataEmissao);
                infRps.Status = ConvertUtils.GetSbyte(linha.Status);
                posicaoCodigo = "RegimeEspecialTributacao";
                // Empty or "0" leaves the element out. Here sbyte.Parse is used, so values outside
                // -128..127 or non-numeric text throw.
                if (!String.IsNullOrEmpty(linha.RegimeEspecialTributacao) && linha.RegimeEspecialTributacao != "0")
                {
                    infDeclaracaoPrestacaoServico.RegimeEspecialTributacao = sbyte.Parse(linha.RegimeEspecialTributacao);
                    infDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = true;
                }

                // Only uppercase "S" or "1" gives 1; any other value gives 2.
                var optanteSimplesNacional = linha.OptanteSimplesNacional;
                infDeclaracaoPrestacaoServico.OptanteSimplesNacional =
                    (optanteSimplesNacional == "S" || optanteSimplesNacional == "1") ? (sbyte)1 : (sbyte)2;

                // The generic layout's IncentivadorCulturalFiscal follows the same yes/no rule
                // into IncentivoFiscal.
                var incentivoCultural = linha.IncentivadorCulturalFiscal;
                infDeclaracaoPrestacaoServico.IncentivoFiscal =
                    (incentivoCultural == "S" || incentivoCultural == "1") ? (sbyte)1 : (sbyte)2;

                // Competencia is filled only for non-blank text.
                if (!string.IsNullOrWhiteSpace(linha.DataCompetencia)) infDeclaracaoPrestacaoServico.Competencia = DateTime.Parse(linha.DataCompetencia);
                // Status is assigned again through GetSbyte, the same conversion as above, so the
                // value does not change.
                infRps.Status = ConvertUtils.GetSbyte(linha.Status);
                posicaoCodigo = "RpsSubstituida";
                // The replaced-RPS block is built only when its number is present.
                if (!String.IsNullOrEmpty(linha.NumSubstituido))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = linha.NumSubstituido,
                        Serie = linha.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(linha.TipoSubstituido)
                    };
                }
                #endregion

                #region << Dados da Informações do Serviço Prestado >>
                infDeclaracaoPrestacaoServico.Servico = new tcDadosServico
                {
                    Valores = new tcValoresDeclaracaoServico()
                };
                posicaoCodigo = "Valor Serviços";
                // Amounts follow the ABRASF mapping's pattern: label, parse with the current
                // culture, Specified flag. Empty text omits the element, and under en-US "12,34"
                // parses as 1234.
                if (!String.IsNullOrEmpty(linha.Valores.ValorServicos)) infDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = Decimal.Parse(linha.Valores.ValorServicos);
                if (!String.IsNullOrEmpty(linha.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes = Decimal.Parse(linha.Valores.ValorDeducoes);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = Decimal.Parse(linha.Valores.ValorPis);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = Decimal.Parse(linha.Valores.ValorCofins);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = Decimal.Parse(linha.Valores.ValorInss);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = Decimal.Parse(linha.Valores.ValorIr);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = Decimal.Parse(linha.Valores.ValorCsll);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes = Decimal.Parse(linha.Valores.OutrasRetencoes);
                    infDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    infDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = Decimal.Parse(linha.Valores.Aliquota);
                    infDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = Decimal.Parse(linha.Valores.ValorIss);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado = Decimal.Parse(linha.Valores.DescontoCondicionado);
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = Decimal.Parse(linha.Valores.DescontoIncondicionado);
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                // Parsed without a check; empty or non-numeric text throws under the last label
                // set.
                infDeclaracaoPrestacaoServico.Servico.IssRetido = sbyte.Parse(linha.IssRetido);
                if (!String.IsNullOrEmpty(linha.ItemListaServico)) infDeclaracaoPrestacaoServico.Servico.ItemListaServico = linha.ItemListaServico;
                // Optional; the Specified flag is set only when a value is present.
                if (!String.IsNullOrEmpty(linha.ResponsavelRetencao))
                {
                    posicaoCodigo = "Responsável retenção";
                    infDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = sbyte.Parse(linha.ResponsavelRetencao);
                    infDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = true;
                }
                // Parsed as int; non-digit characters throw under "Código CNAE".
                if (!String.IsNullOrEmpty(linha.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infDeclaracaoPrestacaoServico.Servico.CodigoCnae = Int32.Parse(linha.CodigoCnae);
                    infDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.CodigoTributacaoMunicipio))
                {
                    infDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = linha.CodigoTributacaoMunicipio;
                }
                if (!String.IsNullOrEmpty(linha.Discriminacao)) infDeclaracaoPrestacaoServico.Servico.Discriminacao = linha.Discriminacao;
                // Service municipality parsed as int when present, with no Specified flag.
                if (!String.IsNullOrEmpty(linha.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = Int32.Parse(linha.CodigoMunicipio);
                }
                if (!String.IsNullOrEmpty(linha.CodigoPais)) infDeclaracaoPrestacaoServico.Servico.CodigoPais = linha.CodigoPais;
                // ExigibilidadeISS comes from the generic field NaturezaOperacaoExigibilidadeIss
                // and is parsed without a check, so empty text throws.
                infDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = sbyte.Parse(linha.NaturezaOperacaoExigibilidadeIss);
                if (!String.IsNullOrEmpty(linha.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência";
                    // Convert.ToInt32 is used here; for non-empty text it parses like int.Parse
                    // with the current culture.
                    infDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = Convert.ToInt32(linha.MunicipioIncidencia);
                    infDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                }
                if (!String.IsNullOrEmpty(linha.NumeroProcesso)) infDeclaracaoPrestacaoServico.Servico.NumeroProcesso = linha.NumeroProcesso;

                #endregion

                #region << Identificação do Prestador >>
                posicaoCodigo = "Dados do prestador";
                // The sender's CPF/CNPJ and registration fill every RPS's provider block; raw
                // length greater than 11 gives Cnpj.
                infDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRps.CpfCnpjRemetente,
                        ItemElementName = loteRps.CpfCnpjRemetente.Length > 11
                                              ? ItemChoiceType.Cnpj
                                              : ItemChoiceType.Cpf
                    },
                    InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente
                };
                #endregion

                #region << Identificação Tomador >>
                // A Tomador is created for every RPS, even when all recipient fields are empty.
                infDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();
                if (!String.IsNullOrEmpty(linha.Tomador.RazaoSocialTomador))
                    infDeclaracaoPrestacaoServico.Tomador.RazaoSocial = linha.Tomador.RazaoSocialTomador;

                // The identification block exists only when a CPF/CNPJ or a municipal registration
                // is present.
                if (!String.IsNullOrEmpty(linha.Tomador.CpfCnpjTomador) ||
                    !String.IsNullOrEmpty(linha.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador =
                        new tcIdentificacaoTomador();
                    if (!String.IsNullOrEmpty(linha.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.
                            CpfCnpj = new tcCpfCnpj
                            {
                                Item = linha.Tomador.CpfCnpjTomador,
                                ItemElementName =
                                    linha.Tomador.CpfCnpjTomador.Length > 11
                                        ? ItemChoiceType.Cnpj
                                        : ItemChoiceType.Cpf
                            };
                    }
                    if (!String.IsNullOrEmpty(linha.Tomador.InscricaoMunicipalTomador))
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.
                            InscricaoMunicipal = linha.Tomador.InscricaoMunicipalTomador;
                }
                // The address depends only on the street text; Numero and Uf are copied even when
                // empty.
                if (!String.IsNullOrEmpty(linha.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infDeclaracaoPrestacaoServico.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = linha.Tomador.EnderecoTomador,
                        Numero = linha.Tomador.NumeroEnderecoTomador
                    };
                    if (!String.IsNullOrEmpty(linha.Tomador.ComplementoTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento =
                            linha.Tomador.ComplementoTomador;
                    if (!String.IsNullOrEmpty(linha.Tomador.BairroTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro =
                            linha.Tomador.BairroTomador;
                    // Parsed as int and marked Specified so the element serializes.
                    if (!String.IsNullOrEmpty(linha.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio =
                            Int32.Parse(linha.Tomador.CodigoMunicipioTomador);

                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = true;

                    }
                    infDeclaracaoPrestacaoServico.Tomador.Endereco.Uf =
                        linha.Tomador.UfTomador;
                    if (!String.IsNullOrEmpty(linha.Tomador.CodigoPaisTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais =
                            linha.Tomador.CodigoPaisTomador;
                    if (!String.IsNullOrEmpty(linha.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Cep =
                            linha.Tomador.CepTomador;
                    }
                }

                // The generic layout gives the full phone in TelefoneCompletoTomador; contact data
                // is created only when e-mail or phone is present.
                if (!String.IsNullOrEmpty(linha.Tomador.EmailTomador) || !String.IsNullOrEmpty(linha.Tomador.TelefoneCompletoTomador))
                {
                    infDeclaracaoPrestacaoServico.Tomador.Contato = new tcContato();

                    if (!String.IsNullOrEmpty(linha.Tomador.EmailTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Contato.Email =
                            linha.Tomador.EmailTomador;

                    if (!String.IsNullOrEmpty(linha.Tomador.TelefoneCompletoTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Contato.Telefone =
                            linha.Tomador.TelefoneCompletoTomador;
                }
                #endregion

                #region << Dados Intermediario >>
                // The intermediary block is built when any of its three fields is present, and its
                // identification object is created in every such case.
                if ((!String.IsNullOrEmpty(linha.Intermediario.RazaoSocial) ||
                     !String.IsNullOrEmpty(linha.Intermediario.Inscricao)) ||
                    !String.IsNullOrEmpty(linha.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infDeclaracaoPrestacaoServico.Intermediario =
                        new tcDadosIntermediario();
                    if (!String.IsNullOrEmpty(linha.Intermediario.RazaoSocial))
                        infDeclaracaoPrestacaoServico.Intermediario.RazaoSocial =
                            linha.Intermediario.RazaoSocial;
                    infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario =
                        new tcIdentificacaoIntermediario();
                    if (!String.IsNullOrEmpty(linha.Intermediario.Inscricao))
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal =
                            linha.Intermediario.Inscricao;
                    if (!String.IsNullOrEmpty(linha.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj =
                            new tcCpfCnpj
                            {
                                Item = linha.Intermediario.CpfCnpj,
                                ItemElementName =
                                    linha.Intermediario.CpfCnpj.Length > 11
                                        ? ItemChoiceType.Cnpj
                                        : ItemChoiceType.Cpf
                            };
                    }
                }
                #endregion

                #region << Dados Construção Civil >>
                // The civil construction block depends only on the work code; Art is copied even
                // when empty.
                if (!String.IsNullOrEmpty(linha.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infDeclaracaoPrestacaoServico.ConstrucaoCivil =
                        new tcDadosConstrucaoCivil
                        {
                            Art = linha.CcArt,
                            CodigoObra = linha.CcCodigoObra
                        };
                }
                #endregion

                // Stores the RPS in the next slot of the array.
                listaRps[cont] = rps;
                cont++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            #region << Informações Prestador>>
            posicaoCodigo = "Informações Prestador";
            var enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();
            // In this method loteRps is the parsed input, and this variable holds the outgoing
            // tcLoteRps header.
            var loteRpsAbrasf = new tcLoteRps();
            enviarLoteRpsEnvio.LoteRps = loteRpsAbrasf;


            // Same raw-length rule as the per-RPS provider block: more than 11 characters gives
            // Cnpj.
            loteRpsAbrasf.CpfCnpj = new tcCpfCnpj
            {
                Item = loteRps.CpfCnpjRemetente,
                ItemElementName = loteRps.CpfCnpjRemetente.Length > 11
                                      ? ItemChoiceType.Cnpj
                                      : ItemChoiceType.Cpf
            };
            loteRpsAbrasf.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            // The lot number is the generic lot's Numero, copied as given.
            loteRpsAbrasf.NumeroLote = loteRps.Numero;

            // A supplied Id is kept. Otherwise it is "Lote" + CPF/CNPJ + registration + number,
            // e.g. "12345678000199", "4567", "10" gives "Lote12345678000199456710".
            loteRpsAbrasf.Id = !String.IsNullOrEmpty(loteRps.Id)
                             ? loteRps.Id
                             :
                              "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;
            // Same layout version as the ABRASF mapping.
            loteRpsAbrasf.versao = "2.01";

            // Equal to the number of RPS elements, since the same list sized the array.
            loteRpsAbrasf.QuantidadeRps = loteRps.ListaRps.Count;
            loteRpsAbrasf.ListaRps = listaRps;
            #endregion

            // The filled request goes back to RecepcionarLoteRpsTxtV2, which serializes it and
            // sends it through InternalRecepcionarLoteRpsV2.
            return enviarLoteRpsEnvio;
        }
        #endregion

    }

    #endregion
}
