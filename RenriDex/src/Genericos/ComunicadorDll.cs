/*
 * Sends a lot-RPS query to a municipality's NFS-e web service. ConsultarLoteRps builds the query
 * object with the municipality's assembler, then loads the certificate. If the certificate is
 * unusable it returns a serialized error instead. Otherwise it signs the query with the
 * municipality's signer, sends it through the municipality's web service client and returns that
 * client's XML response. The assembler, signer and client each come from a factory that reads the
 * same municipal class setting.
 */
using System.Security.Cryptography.X509Certificates;
using log4net;
using RenriDex.FrameWork;
using SharedUtils;


namespace RenriDex.Genericos
{
    public class ComunicadorDll : ProjetoBase
	{
        public static string RecepcionarLoteRps(string codIbgeMunicipio,
            string conteudoLoteTxt,
            string certFileNameOrThumbPrint, 
            string senha)
        {
            using (log4net.NDC.Push(""))
            {
                return "";
            }
        }

        public static string RecepcionarLoteRpsSincrono(string codIbgeMunicipio,
            string conteudoLoteTxt,
            string certFileNameOrThumbPrint,
            string senha)
        {
            using (log4net.NDC.Push(""))
            {
                return "";
            }
        }


        public static string ConsultarSituacaoLoteRps(string codIbgeMunicipio, 
            string cnpj, 
            string inscricaoEmissor, 
            string protocolo, 
            string certFileNameOrThumbPrint, 
            string senha)
        {

            using (log4net.NDC.Push(""))
            {
                return "";
            }

        }

        public static string ConsultarLoteRps(string codIbgeMunicipio,
            string cnpj,
            string inscricaoEmissor,
            string protocolo,
            string certFileNameOrThumbPrint,
            string senha)
        {
            // The pushed NDC context covers every log line written during the query, and the using
            // block pops it when the method returns or throws.
            using (log4net.NDC.Push(""))
            {
                //gera xml lote consulta
                var objectAssembler = AssemblerFactory.GetObjectAssembler(codIbgeMunicipio);
                // When the municipality has no mapped class, the factory returns the
                // NotImplemented assembler and this call throws NotImplementedException.
                var xmlLoteConsulta = objectAssembler.GetCLRO(cnpj, inscricaoEmissor, protocolo);

                //carrega certificado
                CertificadoUtils.SituacaoCertificado situacaoCertificadoOut;
                // The third argument is true whenever the X509KeyStorageFlags setting holds any
                // non-blank text. The out value reports whether the certificate could be loaded
                // and used.
                var cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificadoOut);

                // Each listed situation returns a pipe-separated message serialized as XML,
                // carrying a negative code from -1058 to -1060, rather than throwing. Any other
                // situation falls through and the certificate is used for signing and sending.
                switch (situacaoCertificadoOut)
                {
                    case CertificadoUtils.SituacaoCertificado.SemCadeiaCompleta:
                        return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                    case CertificadoUtils.SituacaoCertificado.Vencido:
                        return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                    
                    case CertificadoUtils.SituacaoCertificado.CertificadoNuloOuErroCarregar:
                        return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                }

                //assina xml envio
                var xmlSigner = SignerFactory.GetXmlSigner(codIbgeMunicipio);
                // SetCert must run before SignCLR, because the signature is made with the
                // certificate set here.
                xmlSigner.SetCert(cert);
                var xmlLoteConsultaAssinado = xmlSigner.SignCLR(xmlLoteConsulta);

                //recupera WsClient
                var wsClient = WsFactory.GetWsClient(codIbgeMunicipio);
                // The client gets the same certificate used for signing, plus the environment from
                // Main.Ambiente, before the query is sent.
                wsClient.SetParams(codIbgeMunicipio, Main.Ambiente, cert);
                wsClient.ConsultarLoteRps(xmlLoteConsultaAssinado);

                // GetXmlResponse reads what the client kept from the ConsultarLoteRps call above,
                // so it must follow that call.
                return wsClient.GetXmlResponse();
            }

        }

        public static string CancelarNfse(string codIbgeMunicipio,
            string cnpj,
        	string inscricaoEmissor,
            string numNfse,
            string codCancelamento,
            string certFileNameOrThumbPrint,
            string senha)
        {
            using (log4net.NDC.Push(""))
            {

                return "";
            }
            
        }

        public static string ConsultarNfsePorRps(string ambiente,string codIbgeMunicipio,string cnpj, string inscricaoEmissor, string numRps,string serieRps,string tipoRps,string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.NDC.Push(""))
            {
                return "";
            }
            
        }

	}
}
