using System.IO;
using SharedUtils;

namespace RenriDex.WebissV10
{
    public partial class WebissV10XmlSigner
    {
        /// <summary>
        /// Signs each Rps of ListaRps and then the whole EnviarLoteRpsEnvio with the stored
        /// certificate.
        /// </summary>
        public string SignELR(object obj)
        {
            string xml = XmlUtils.Serialize(obj);

            MemoryStream stLoteRps = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(xml));
            stLoteRps = AssinaDocs.AssinaListaRps(stLoteRps, "ListaRps", "Rps", _cert);

            return XmlUtils.MsToString(AssinaDocs.AssinaLote(stLoteRps, "EnviarLoteRpsEnvio", _cert));
        }

        /// <summary>
        /// The status query goes unsigned, like the batch query.
        /// </summary>
        public string SignCSLR(object obj)
        {
            return XmlUtils.Serialize(obj);
        }

        /// <summary>
        /// Signs the Pedido of CancelarNfseEnvio with the stored certificate.
        /// </summary>
        public string SignCN(object obj)
        {
            string xml = XmlUtils.Serialize(obj);

            MemoryStream stCancelarNfse = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(xml));
            stCancelarNfse = AssinaDocs.AssinaLote(stCancelarNfse, "CancelarNfseEnvio/Pedido", _cert);

            return XmlUtils.MsToString(stCancelarNfse);
        }
    }
}
