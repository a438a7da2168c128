/*
 * Sends three WebissV10 operations: batch reception, batch status query and NFS-e cancellation.
 * Each call builds its own client through CriarNfseServices and passes the header from
 * Cabecalho.GetCabec("0100") together with the message string. The raw reply is stored in
 * _retornoWs, and each call overwrites the reply left by the previous one.
 */
using RenriDex.wsWebissV10;
using SharedUtils;

namespace RenriDex.WebissV10
{
    public partial class WebissV10WebServiceClient
    {
        public void EnviarLoteRpsEnvio(string obj)
        {
            NfseServices ws = CriarNfseServices();

            Log.Debug("Iniciando chamada ao Web Service (WebissV10) ws.RecepcionarLoteRps().");

            _retornoWs = ws.RecepcionarLoteRps(FrameWork.nsHeaderWebissV10.Cabecalho.GetCabec("0100"), obj);
        }

        public void ConsultarSituacaoLoteRps(string obj)
        {
            NfseServices ws = CriarNfseServices();

            Log.Debug("Iniciando chamada ao Web Service (WebissV10) ws.ConsultarSituacaoLoteRps().");

            _retornoWs = ws.ConsultarSituacaoLoteRps(FrameWork.nsHeaderWebissV10.Cabecalho.GetCabec("0100"), obj);
        }

        public void CancelarNfse(string obj)
        {
            NfseServices ws = CriarNfseServices();

            Log.Debug("Iniciando chamada ao Web Service (WebissV10) ws.CancelarNfse().");

            _retornoWs = ws.CancelarNfse(FrameWork.nsHeaderWebissV10.Cabecalho.GetCabec("0100"), obj);
        }

        /// <summary>
        /// Same certificate and address choice as ConsultarLoteRps: the certificate and ambiente
        /// given to SetParams, the production or homologation URL of the municipality.
        /// </summary>
        private NfseServices CriarNfseServices()
        {
            NfseServices ws = new NfseServices();

            ws.ClientCertificates.Add(_cert);

            // The test is on the first letter after Trim and ToUpper, so " producao" and "Prod"
            // both pick the production URL. A value starting with neither P nor H leaves Url at
            // whatever NfseServices sets by default.
            if (_ambiente.Trim().ToUpper().StartsWith("P"))
            {
                ws.Url = MunicipioSettings.GetAtributoXmConfig(_codIbge, MunicipioKeyValues.webservice_url_prod);
            }
            else if (_ambiente.Trim().ToUpper().StartsWith("H"))
            {
                ws.Url = MunicipioSettings.GetAtributoXmConfig(_codIbge, MunicipioKeyValues.webservice_url_hom);
            }

            return ws;
        }
    }
}
