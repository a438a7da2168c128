/*
 * Fallback IWebServiceClient that WsFactory returns for an unmapped municipality class name. Every
 * member throws NotImplementedException, including SetParams and GetXmlResponse. Whichever call
 * reaches it first ends the operation, and no request is sent and no response is read.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace RenriDex.Genericos
{
    public class NotImplementedWebServiceClient : IWebServiceClient
    {
        
        #region IWebserviceClient Members


        public void EnviarLoteRpsEnvio(string obj)
        {
            throw new NotImplementedException();
        }

        public void ConsultarSituacaoLoteRps(string obj)
        {
            throw new NotImplementedException();
        }

        public void ConsultarLoteRps(string obj)
        {
            throw new NotImplementedException();
        }

        public void CancelarNfse(string obj)
        {
            throw new NotImplementedException();
        }

        public void SetParams(string codIbgeMunicipio, string ambiente, X509Certificate2 cert)
        {
            throw new NotImplementedException();
        }

        public string GetXmlResponse()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
