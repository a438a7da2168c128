/*
 * Sends service invoices to one municipal web service and reads its replies, as one Implementacao
 * among others. A TXT batch is parsed by TabelaDados into either a generic Lote or a Hashtable of
 * RPS, and XmlGen turns it into XML. InternalRecepcionarNfse then loads the certificate, signs the
 * XML, hashes the password and calls nfdEntrada on the WSEntrada client. Cancellation follows the
 * same sign-and-send path through nfdEntradaCancelar, while a query builds an unsigned receipt XML
 * for nfdSaida on WSSaida. Failures come back as serialized RetNfseEasy messages with negative
 * codes, and the static SetExpect100Continue read in the constructor is handed to EasySslValidator
 * around network and conversion calls.
 */
using log4net;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.srValterelV10WSEntrada;
using RenriDex.srValterelV10WSSaida;
using RenriDex.srValterelV10WSUtil;
using SharedUtils;
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading;
using System.Xml.Serialization;

namespace RenriDex.ValterelV10
{
    internal class ValterelV10 : Implementacao
    {
        /// <summary>
        /// Each thread has its own copy of this field. An error object that a method stores here
        /// and serializes at once is not overwritten by a call running on another thread.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// This field is not per thread and not per instance. Every constructor call rewrites it
        /// for all threads, so the setting of the most recently constructed municipality is the one
        /// in effect.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        #region Constructor, Destructor and Main
        public ValterelV10(string codIbgeMunicipio)
        {
            // The NDC label is popped when the using block disposes, so log lines outside the
            // constructor lose it.
            using (log4net.ThreadContext.Stacks["NDC"].Push("ValterelV10")) 
            {
                // The culture stays set on the calling thread after the constructor returns, so
                // later culture-sensitive parsing on that thread, such as int.Parse and long.Parse
                // below, runs under en-US.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                ProjetoBase.Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // TryParse writes straight into the static field. Only text reading "true" or
                // "false" in any letter case succeeds, and a failed parse leaves false.
                bool expect =
                    bool.TryParse(
                        MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio,
                                                              MunicipioKeyValues.MunicipioTrafficExpect100Continue), out
                                                                                                                      SetExpect100Continue);
                // For example, a missing attribute or a value of "1" fails the parse, and the
                // error is logged with the setting left false.
                if (!expect)
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(
                        " Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }
        #endregion Constructor, Destructor and Main

        #region Métodos de Negócio

        internal override string RecepcionarNfseTxtValterel(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarNfseValterel"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método ValterelV10.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                try
                {
                    Hashtable htRps = new Hashtable();                    
                    Lote lote = new Lote();
                    
                    // Content that starts with "GN" follows the generic layout and yields a Lote;
                    // anything else is treated as the Valterel layout and yields an RPS table. A
                    // null argument throws here and ends in the -1020 reply.
                    var gn = conteudoLoteTxt.StartsWith("GN");

                    if (gn)
                    {
                        // On a failed generic parse, GerarGenerico provides the error object
                        // itself, which is returned serialized without any web call.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out lote, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        // Only the out table is used; the method's return value is ignored.
                        TabelaDados.GerarValterel(conteudoLoteTxt, out htRps);
                    }
                    
                    // Exactly one source is set and the other stays null, which is how XmlGen
                    // tells the two layouts apart.
                    var xmlGen = new XmlGen
                    {
                        HtRps = gn ? null : htRps,
                        Lote = gn ? lote : null
                    };
                    var nfd = xmlGen.GetTbNfd();
                    ProjetoBase.Log.Debug(string.Format("XML Recepcionar: [{0}]", nfd));                    
                    // From here the TXT path joins the XML path, so signing and sending are the
                    // same for both.
                    return InternalRecepcionarNfse(codIbgeMunicipio, nfd, certFileNameOrThumbPrint, senhaCert, usuario, senha);
                }
                catch (Exception ex)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(string.Format("(Valterel) Erro em RecepcionarNfseTxtValterel:[{0}]", msg));
                    RetNfseEasy temp = new RetNfseEasy("MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", msg);
                    return temp.SerializeToXml();
                }
            }
        }

        internal override string RecepcionarNfseValterel(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarNfseValterel"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método ValterelV10.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));                
                // The caller's XML goes to signing as given; nothing in this method checks its
                // content.
                return InternalRecepcionarNfse(codIbgeMunicipio, conteudoLoteXml,certFileNameOrThumbPrint, senhaCert, usuario, senha);
            }
        }

        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                // Always answers -1038 without contacting the service; queries go through
                // ConsultarNfseValterel instead.
                retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", "Caso necessite, use o método ConsultarNfseValterel, pois o modelo é exclusivo e não atende as especificações da ABRASF.");
                return retNfseEasy.SerializeToXml();
            }
        }

        /// <summary>
        /// Queries by receipt number through WSSaida. No certificate is loaded and nothing is
        /// signed, so only the user name, password hash and emitter registration authenticate the
        /// request.
        /// </summary>
        internal override string ConsultarNfseValterel(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string recibo, string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfseValterel"))
            {
                try
                {
                    ProjetoBase.Log.Debug(string.Format("Entrando no método ValterelV10.ConsultarNfseValterel(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                    var xmlGen = new XmlGen();
                    var consulta = xmlGen.GetNfdRecibo(recibo);
                    ProjetoBase.Log.Debug(string.Format("XML Consulta: [{0}]", consulta));                    


                    var serviceName = "WSSaida";
                    // A fresh client is created on every call and passed to WsHelper.GetService
                    // with the service name and municipality code before it is used.
                    var ws = GetSaidaClient();
                    WsHelper.GetService<WSSaidaClient, WSSaida>(ws, serviceName, codIbgeMunicipio);

                    // The plain password never goes on the wire; only its SHA-1 digest in Base64
                    // is sent.
                    var usuarioKey = AssinaDocs.HashSHA1ToBase64(senha);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (ValterelV10) ws.ConsultarNfseValterel().");
                    // The raw reply is returned untouched. A reply whose root is tbnfd is the
                    // shape that ConverterXml2Txt later formats as an NFSe line.
                    string ret = ws.nfdSaida
                                    (
                                        usuario,
                                        usuarioKey,
                                        inscricaoEmissor,
                                        consulta
                                    );

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfseValterel(): {0}{1}", Environment.NewLine, ret));
                    return ret;
                }
                catch (Exception ex)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(string.Format("(Valterel) Erro em ConsultarNfseValterel:[{0}]", msg));
                    RetNfseEasy temp = new RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", msg);
                    return temp.SerializeToXml();
                }
            }
        }

        internal override string CancelarNfseValterel(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string motCancelamento, string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseValterel"))
            {
                try
                {
                    ProjetoBase.Log.Debug(string.Format("Entrando no método ValterelV10.CancelarNfseValterel(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                    var xmlGen = new XmlGen();
                    // An empty or non-numeric invoice number throws here, before any certificate
                    // work, and ends in the -1036 reply.
                    var consulta = xmlGen.GetNfdCanc(inscricaoEmissor, long.Parse(numNFSe), motCancelamento);
                    ProjetoBase.Log.Debug(string.Format("XML Consulta: [{0}]", consulta));

                    //loading certificado
                    var cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint,
                        senhaCert,
                        !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                        out CertificadoUtils.SituacaoCertificado situacaoCertificado);

                    // The three named certificate problems each return their own code at once,
                    // without signing or calling the service.
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.Sucesso:
                            break;
                        case CertificadoUtils.SituacaoCertificado.CadeiaIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }
                    ProjetoBase.Log.Debug("Certificado carregado.");

                    //Assinar XML
                    var conteudoLoteMs = new MemoryStream(SharedUtils.ConvertUtils.StringToUTF8ByteArray(consulta));

                    ProjetoBase.Log.Debug("Assinatura do Cancelamento.");
                    // The element name passed for signing is nfd here, whereas reception passes
                    // tbnfd.
                    var msXmlSignedFile = AssinaDocs.AssinaLote(conteudoLoteMs, "nfd", cert);
                    // The signed stream is turned back into a string because the service operation
                    // takes the XML as text.
                    var conteudoLoteString = SharedUtils.XmlUtils.MsToString(msXmlSignedFile);
                    ProjetoBase.Log.Debug(string.Format("Assinatura do cancelamento terminada. NFS-e assinada:{0}{1}", Environment.NewLine, conteudoLoteString));

                    //Preparing to send
                    var serviceName = "WSEntrada";
                    var ws = GetEntradaClient();
                    WsHelper.GetService<WSEntradaClient, WSEntrada>(ws, serviceName, codIbgeMunicipio);

                    var usuarioKey = AssinaDocs.HashSHA1ToBase64(senha);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (WebissV10) ws.CancelarNfseValterel().");
                    // Unlike the query, no registration number is sent separately; the signed XML
                    // is the only payload besides the credentials.
                    string ret = ws.nfdEntradaCancelar
                                    (
                                        usuario,
                                        usuarioKey,
                                        conteudoLoteString
                                    );

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.CancelarNfseValterel(): {0}{1}", Environment.NewLine, ret));
                    return ret;
                }
                catch (Exception ex)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error(string.Format("(Valterel) Erro em CancelarNfseValterel:[{0}]", msg));
                    RetNfseEasy temp = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", msg);
                    return temp.SerializeToXml();
                }
            }
        }

        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método ValterelV10.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                // Makes no service call; it only echoes the municipality code and text, so it
                // shows that the class is reachable.
                return string.Format("Método chamado ValterelV10.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método ValterelV10.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                try
                {
                    // The override is paired with RestoreValidation in the finally block, so the
                    // global validation state is put back even when parsing throws.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    return ProtocoloValterelV10.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error(
                        string.Format(
                            "[ValterelV10] Erro em ConverterXml2Txt(). (1.) Erro na analise do documento XML recebido. Verifique se o documento informado está correto. Codigo Municipio: [{0}], XML Recebido: {1}",
                            codIbgeMunicipio, xml), ex);
                    // Errors here are returned as a text line, matching the success format, rather
                    // than as serialized XML like the other methods.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", ex.Message);
                    return retNfseEasy.MsgErrToStringTxt();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        #endregion Métodos de Negócio

        #region Private Methods

        private string InternalRecepcionarNfse(
            string codIbgeMunicipio, 
            string conteudoLoteXml, 
            string certFileNameOrThumbPrint, 
            string senhaCert, 
            string usuario, 
            string senha)

        {
            // Shared by both reception entry points, so a TXT batch and a caller-supplied XML are
            // signed and sent identically.
            using (log4net.ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(
                    string.Format(
                        "Entrando no método ValterelV10.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                        codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    // The override starts inside the try, so every return below, including the
                    // early certificate returns, passes through the finally that restores
                    // validation.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente."); 

                    var serviceName = "WSEntrada";

                    //loading certificado
                    var cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint,
                        senhaCert,
                        !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                        out CertificadoUtils.SituacaoCertificado situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.Sucesso:
                            break;
                        case CertificadoUtils.SituacaoCertificado.CadeiaIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }
                    ProjetoBase.Log.Debug("Certificado carregado.");

                    //Assinar XML
                    var conteudoLoteMs = new MemoryStream(SharedUtils.ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");
                    // Signing uses the tbnfd element name, which matches the root of the XML that
                    // GetTbNfd produces for the TXT path.
                    var msXmlSignedFile = AssinaDocs.AssinaLote(conteudoLoteMs, "tbnfd", cert);
                    var conteudoLoteString = SharedUtils.XmlUtils.MsToString(msXmlSignedFile);
                    ProjetoBase.Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine, conteudoLoteString));

                    //Preparing to send
                    var ws = GetEntradaClient();
                    WsHelper.GetService<WSEntradaClient, WSEntrada>(ws, serviceName, codIbgeMunicipio);

                    var usuarioKey = AssinaDocs.HashSHA1ToBase64(senha);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (ValterelV10) ws.RecepcionarLoteRps().");
                    // The municipality code must be numeric text, such as "1234567", which becomes
                    // the integer 1234567; any other text throws FormatException and ends in the
                    // -1037 reply.
                    string ret = ws.nfdEntrada(
                                        usuario,
                                        usuarioKey,
                                        int.Parse(codIbgeMunicipio), 
                                        conteudoLoteString
                                    );

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.RecepcionarLoteRps(): {0}{1}", Environment.NewLine, ret));
                    return ret;

                }
                catch (CryptographicException ex)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (ValterelV10) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (ValterelV10) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (ValterelV10) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        #endregion Private Methods

        #region Outros

        /// <summary>
        /// TransportCredentialOnly sends credentials at the HTTP transport level with no TLS, and
        /// the UserName message credential type is set on the same binding.
        /// </summary>
        private static WSEntradaClient GetEntradaClient()
        {
            var binding = new BasicHttpBinding(BasicHttpSecurityMode.TransportCredentialOnly);
            binding.Name = "WSEntradaPortBinding";
            binding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.UserName;
            var endpoint = new EndpointAddress("http://tempuri.org");

            return new WSEntradaClient(binding, endpoint);
        }
        /// <summary>
        /// Built the same way as the WSEntrada client and used only by the query method.
        /// </summary>
        private static WSSaidaClient GetSaidaClient()
        {
            var binding = new BasicHttpBinding(BasicHttpSecurityMode.TransportCredentialOnly);
            binding.Name = "WSSaidaPortBinding";
            binding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.UserName;
            var endpoint = new EndpointAddress("http://tempuri.org");

            return new WSSaidaClient(binding, endpoint);
        }
        /// <summary>
        /// Same binding pattern, for the WSUtil service contract.
        /// </summary>
        private static WSUtilClient GetUtilClient()
        {
            var binding = new BasicHttpBinding(BasicHttpSecurityMode.TransportCredentialOnly);
            binding.Name = "WSUtilPortBinding";
            binding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.UserName;
            var endpoint = new EndpointAddress("http://tempuri.org");

            return new WSUtilClient(binding, endpoint);
        }
        #endregion

    }
}
