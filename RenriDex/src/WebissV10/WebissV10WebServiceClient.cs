/*
 * Calls the Webiss lot-query web service. SetParams stores the IBGE municipality code, environment
 * and client certificate; ConsultarLoteRps sends the given XML with a header and keeps the raw
 * reply; GetXmlResponse returns that reply as a string. The calls must run in that order, because
 * the query reads the stored fields and only the query sets the reply.
 */
using System.Security.Cryptography.X509Certificates;
using RenriDex.Genericos;
using RenriDex.wsWebissV10;
using SharedUtils;

namespace RenriDex.WebissV10
{
    public partial class WebissV10WebServiceClient : ProjetoBase, IWebServiceClient
    {
        private object _retornoWs;

        private string _ambiente;

        private X509Certificate2 _cert;

        private string _codIbge;

        public void ConsultarLoteRps(string obj)
        {
            NfseServices ws = new NfseServices();

            ws.ClientCertificates.Add(_cert);

            #region Informações do cabeçalho, caso sejam necessárias algumas mais dinamicas é só criar o parametro aqui na mesma forma (Cabec.. Ver.)

            string cab = FrameWork.nsHeaderWebissV10.Cabecalho.GetCabec("0100");

            #endregion

            #region Pega URL do webservice para homologação ou produção

            // The environment is matched on its first letter after trimming and upper-casing, so "
            // producao" selects production. A value starting with neither letter leaves ws.Url
            // unchanged, and a null value throws.
            if (_ambiente.Trim().ToUpper().StartsWith("P"))
            {
                #region Produção

                ws.Url = MunicipioSettings.GetAtributoXmConfig(_codIbge, MunicipioKeyValues.webservice_url_prod);

                #endregion
            }
            else if (_ambiente.Trim().ToUpper().StartsWith("H"))
            {
                #region Homologação

                ws.Url = MunicipioSettings.GetAtributoXmConfig(_codIbge, MunicipioKeyValues.webservice_url_hom);

                #endregion
            }

            #endregion

            Log.Debug("Iniciando chamada ao Web Service (WebissV10) ws.ConsultarLoteRps().");

            _retornoWs = ws.ConsultarLoteRps(cab, obj);
        }

        public string GetXmlResponse()
        {
            return (string)_retornoWs;
        }
        
        public void SetParams(string codIbgeMunicipio, string ambiente, X509Certificate2 cert)
        {
            _codIbge = codIbgeMunicipio;
            _ambiente = ambiente;
            _cert = cert;
        }
    }
}
