/*
 * Serializes the given request object to XML text through XmlUtils, and keeps the certificate
 * passed to SetCert in _cert.
 */
using System.Security.Cryptography.X509Certificates;
using RenriDex.Genericos;
using SharedUtils;

namespace RenriDex.WebissV10
{
    public partial class WebissV10XmlSigner : IXmlSigner
    {
        private X509Certificate2 _cert;

        public string SignCLR(object obj)
        {
            return XmlUtils.Serialize(obj);
        }

        public void SetCert(X509Certificate2 cert)
        {
            _cert = cert;
        }
    }
}
