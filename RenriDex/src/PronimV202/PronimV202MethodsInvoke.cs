/*
 * Sends requests to the municipality's generation and query services and turns failures into
 * RetNfseEasy error XML. The service methods follow one order. They enable the SSL override with
 * the shared expect100 flag and load the issuer certificate through GetCertificado, returning its
 * error XML if the certificate is unusable. They then build the request for the municipality's
 * model, create a client with a new BasicHttpBinding, pass it to WsHelper.GetService with the
 * municipality code, build the header and call the operation. A finally block restores validation
 * on every path, early returns included. Lot reception, generation and cancellation use the
 * generation client; lot and RPS queries use the query client.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using log4net;
using RenriDex.Entidades;
using RenriDex.FrameWork;
using SharedUtils;
using RenriDex.srPronimV202;

namespace RenriDex.PronimV202
{
    internal partial class PronimV202
    {
        internal override string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método PronimV202.ConsultarLoteRps(). codIbgeMunicípio:[{0}], " +
                                                    "certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {

                    //enable o override da validação do SSL.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    //ajusta o certificado do emissor a ser utilizado
                    X509Certificate2 cert;
                    // A non-null result is already the serialized error for an incomplete chain,
                    // an expired certificate or a missing certificate. Returning it still runs the
                    // finally block.
                    var xmlerro = GetCertificado(out cert, certFileNameOrThumbPrint, senha);
                    if (xmlerro != null)
                        return xmlerro; //certificado nulo


                    // A new client is created for each call and handed to GetService before any
                    // operation is invoked.
                    var wsConsultasClient = GetWsConsultasClient();
                    WsHelper.GetService<NFSEConsultasClient, INFSEConsultas>(wsConsultasClient, codIbgeMunicipio);

                    //A implementação da Pronim na versão 2.02, exclusivamente na consulta de lote e resultado de lote as informações são atribuídas no objeto e o
                    //processamento é feito como se a mesma estivesse na versão 1. Entao segue o  WS padrao para as duas versões
                    string consultarLoteEnv = Main.GetModelo(codIbgeMunicipio) == "2" ? GetXmlConsultaV202(cnpj, inscricaoEmissor, protocolo) :
                                                                                        GetXmlConsultaV100(cnpj, inscricaoEmissor, protocolo);
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (PronimV202) ws.ConsultarLoteRps().");
                    // Header versions follow the model, so a model-2 municipality sends 2.02 in
                    // the header while the body comes from GetXmlConsultaV202.
                    Cabecalho cabecalho = GerarCabecalho(codIbgeMunicipio);
                    // The operation takes the header by ref. The reply string is logged formatted
                    // and returned without parsing, so rejections by the service arrive inside it
                    // rather than as -1015.
                    string lote = wsConsultasClient.ConsultarLoteRps(ref cabecalho, consultarLoteEnv);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarLoteRps(): {0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(lote)));
                    return lote;

                }
                catch (Exception e)
                {
                    string err = MessageUtils.ExtractMessageAndStackTrace(e);
                    ProjetoBase.Log.Error("Erro em ws.ConsultarLoteRps().", e);
                    // In this class every exception on a service path maps to code -1015. The
                    // detail carries the exception message and stack trace, which is where the
                    // cause can be told apart.
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", err);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    //restore a validação original.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial,
            string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                // Returns error -1038 on every call without touching the network. Lot and RPS
                // queries are the query operations this class carries out.
                RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", "Caso necessite, acione o suporte da Mivilia, Abrasf V2.XX não possui este método, somente ConsultarLoteRps ou ConsultarNfsePorRps");
                return RetNfseEasy.SerializeToXml();
            }
        }

        internal override string ConsultarNfsePorRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método PronimV202.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], " +
                                                    "certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {

                    //enable o override da validação do SSL.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    //ajusta o certificado do emissor a ser utilizado
                    X509Certificate2 cert;
                    var xmlerro = GetCertificado(out cert, certFileNameOrThumbPrint, senha);
                    if (xmlerro != null)
                        return xmlerro; //certificado nulo

                    //gera o Xml baseado em parametro recebido
                    string consulta = Main.GetModelo(codIbgeMunicipio) == "2" ? 
                        GetXmlConsultarNfseRpsV202(cnpj, inscricaoEmissor, numRps, serieRps, tipoRps) : 
                        GetXmlConsultarNfseRpsV100(cnpj, inscricaoEmissor, numRps, serieRps, tipoRps);
                    // The query body is built and logged before the client exists, so builder
                    // problems surface before any connection work.
                    ProjetoBase.Log.Debug(string.Format("Objeto Consulta Serializado, XML:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(consulta)));

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (PronimV202) ws.ConsultarNfsePorRpsV2().");
                    var wsConsultasClient = GetWsConsultasClient();
                    WsHelper.GetService<NFSEConsultasClient, INFSEConsultas>(wsConsultasClient, codIbgeMunicipio);

                    Cabecalho cabecalho = GerarCabecalho(codIbgeMunicipio);
                    // Header and reply handling match the lot query: model-based versions, reply
                    // returned unchanged.
                    string notaFiscal = wsConsultasClient.ConsultarNfsePorRps(ref cabecalho, consulta);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(notaFiscal)));

                    return notaFiscal;
                }
                catch (Exception e)
                {
                    string err = MessageUtils.ExtractMessageAndStackTrace(e);
                    ProjetoBase.Log.Error("Erro em ws.ConsultarNfsePorRps().", e);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", err);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    //restore a validação original.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        internal override string CancelarNfseV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseV2 - ws.CancelarNfse()"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método PronimV202.CancelarNfseV2(). codIbgeMunicípio:[{0}], " +
                                                    "certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    //enable o override da validação do SSL.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    //ajusta o certificado do emissor a ser utilizado
                    X509Certificate2 cert;
                    // Besides the check, the certificate is needed here to sign the cancellation
                    // request built below.
                    var xmlerro = GetCertificado(out cert, certFileNameOrThumbPrint, senha);
                    if (xmlerro != null)
                        return xmlerro; //certificado nulo

                    //gera o Xml baseado no Pedido de Cancelamento recebido
                    string cancelaNfseEnvio = Main.GetModelo(codIbgeMunicipio) == "2" ?
                        GetXmlCancelarV202(cnpj, inscricaoEmissor, numNFSe, codIbgeMunicipio, codCancelamento, cert) :
                        GetXmlCancelarV100(cnpj, inscricaoEmissor, numNFSe, codIbgeMunicipio, codCancelamento, cert);
                    // The builder has already signed the XML, so the document logged here is
                    // exactly what is sent.
                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(cancelaNfseEnvio)));

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (PronimV202) ws.CancelarNfse().");
                    // Cancellation goes through the generation client, not the query client.
                    var wsGeracaoClient = GetWsGeracaoClient();
                    WsHelper.GetService<NFSEGeracaoClient, INFSEGeracao>(wsGeracaoClient, codIbgeMunicipio);

                    Cabecalho cabecalho = GerarCabecalho(codIbgeMunicipio);
                    string retCancelar = wsGeracaoClient.CancelarNfse(ref cabecalho, cancelaNfseEnvio);
                    ProjetoBase.Log.Debug(string.Format("Retorno do CancelarNfse(): {0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(retCancelar)));

                    return retCancelar;
                }
                catch (Exception e)
                {
                    string err = MessageUtils.ExtractMessageAndStackTrace(e);
                    ProjetoBase.Log.Error("Erro em ws.CancelarNfseV2().", e);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", err);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    //restore a validação original.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Static and shared by the XML and text reception paths. It expects lot XML whose root is
        /// EnviarLoteRpsEnvio, strips the serializer's default W3C namespace from that root, signs
        /// the result and sends it.
        /// </summary>
        private static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2 - ws.RecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método PronimV202.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}], " +
                                                    "certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    //enable o override da validação do SSL.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    //remove o namespace default gerado pela serialização do objeto, lote fica válido para o XSD.
                    conteudoLoteXml = XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, "EnviarLoteRpsEnvio");

                    //ajusta o certificado do emissor a ser utilizado
                    X509Certificate2 cert;
                    // The certificate is loaded after namespace removal and before signing. An
                    // unusable certificate ends the call with its error XML, and no request is
                    // sent.
                    var xmlerro = GetCertificado(out cert, certFileNameOrThumbPrint, senha);
                    if (xmlerro != null)
                        return xmlerro; //certificado nulo
                    ProjetoBase.Log.Debug("Certificado carregado.");

                    //assinando o documento Xml
                    //cria um stream para carregar o Xml do lote
                    var ms = new MemoryStream(SharedUtils.ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));
                    // AssinaLote receives the root element's name as the path it signs under.
                    string lotePath = "EnviarLoteRpsEnvio"; // <- na ABRASF é EnviarLoteRpsEnvio/LoteRps 
                    // The lot's UTF-8 bytes are signed, and the signed stream is read back into a
                    // string for sending.
                    string loteAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(ms, lotePath, cert));
                    
                    ProjetoBase.Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(loteAssinado)));

                    Cabecalho cabecalho = GerarCabecalho(codIbgeMunicipio);

                    var wsGeracaoClient = GetWsGeracaoClient();
                    WsHelper.GetService<NFSEGeracaoClient, INFSEGeracao>(wsGeracaoClient, codIbgeMunicipio);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (PronimV202) ws.RecepcionarLoteRps");
                    // The signed lot goes out as a string. The reply is logged unformatted and
                    // returned unchanged, so only a thrown exception produces -1015.
                    string notaFiscal = wsGeracaoClient.RecepcionarLoteRps(ref cabecalho, loteAssinado);
                    ProjetoBase.Log.Debug(string.Format("Retorno do RecepcionarLoteRps: {0}{1}", Environment.NewLine, notaFiscal));

                    return notaFiscal;
                }
                catch (Exception e)
                {
                    string err = MessageUtils.ExtractMessageAndStackTrace(e);
                    ProjetoBase.Log.Error("Erro em ws.RecepcionarLoteRps", e);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", err);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    //restore a validação original.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Same sequence as lot reception but for one RPS: the root is GerarNfseEnvio, and
        /// AssinaRps signs under GerarNfseEnvio/Rps.
        /// </summary>
        private static string InternalGerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalGerarNfseV2 - ws.GerarNfse"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método PronimV202.InternalGerarNfseV2(). codIbgeMunicípio:[{0}], " +
                                                    "certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    //enable o override da validação do SSL.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    //remove o namespace default gerado pela serialização do objeto, lote fica válido para o XSD.
                    conteudoRpsXml = XmlUtils.RemoverNamespaceW3C(conteudoRpsXml, "GerarNfseEnvio");

                    //ajusta o certificado do emissor a ser utilizado
                    X509Certificate2 cert;
                    var xmlerro = GetCertificado(out cert, certFileNameOrThumbPrint, senha);
                    if (xmlerro != null)
                        return xmlerro; //certificado nulo

                    //assinando o documento Xml

                    //cria um stream para carregar o Xml do lote
                    var ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoRpsXml));
                    // AssinaRps returns a stream that replaces ms; the signed content is read from
                    // the new one.
                    ms = AssinaDocs.AssinaRps(ms, "GerarNfseEnvio/Rps", cert);
                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    string loteAssinado = XmlUtils.MsToString(ms);
                    
                    ProjetoBase.Log.Debug(string.Format("Assinatura do RPS terminada. XML assinado:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(loteAssinado)));

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (PronimV202) ws.GerarNfse().");

                    var wsGeracaoClient = GetWsGeracaoClient();
                    WsHelper.GetService<NFSEGeracaoClient, INFSEGeracao>(wsGeracaoClient, codIbgeMunicipio);

                    Cabecalho cabecalho = GerarCabecalho(codIbgeMunicipio);
                    // The reply is returned unchanged after being logged formatted.
                    string gerarNfse = wsGeracaoClient.GerarNfse(ref cabecalho, loteAssinado);
                    ProjetoBase.Log.Debug(string.Format("Retorno do GerarNfse(): {0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(gerarNfse)));

                    return gerarNfse;
                }
                catch (Exception e)
                {
                    string err = MessageUtils.ExtractMessageAndStackTrace(e);
                    ProjetoBase.Log.Error("Erro em (PronimV202) ws.GerarNfse().", e);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", err);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    //restore a validação original.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        private static string GetCertificado(out X509Certificate2 cert, string certFileNameOrThumbPrint, string senha)
        {
            CertificadoUtils.SituacaoCertificado situacao;
            // The third argument is true when the X509KeyStorageFlags app setting holds any
            // non-blank text. What that changes is decided inside CertificadoUtils.GetCertificate.
            cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacao);
            // Only the three listed situations produce an error document. A valid certificate, or
            // any situation not listed, returns null, and the caller goes on with cert as loaded.
            if (situacao != CertificadoUtils.SituacaoCertificado.Valido)
            {
                switch (situacao)
                {
                    case CertificadoUtils.SituacaoCertificado.CadeiaIncompleta:
                        return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                    case CertificadoUtils.SituacaoCertificado.Vencido:
                        return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                    case CertificadoUtils.SituacaoCertificado.Nulo:
                        return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                }
            }
            return null;
        }

        private static NFSEGeracaoClient GetWsGeracaoClient()
        {
            // A new binding and client are built on every call, so no client state carries over
            // between requests. The binding name pairs it with the INFSEGeracao contract.
            var binding = new BasicHttpBinding();
            binding.Name = "BasicHttpBinding_INFSEGeracao";
            return new NFSEGeracaoClient(binding, new EndpointAddress("http://tempuri.org"));
        }

        private static NFSEConsultasClient GetWsConsultasClient()
        {
            // Same construction for the query service, with its own binding name.
            var binding = new BasicHttpBinding();
            binding.Name = "BasicHttpBinding_INFSEConsultas";
            return new NFSEConsultasClient(binding, new EndpointAddress("http://tempuri.org"));
        }
    }
}
