/*
 * Fallback IXmlSigner that SignerFactory returns when the municipality's class name has no
 * mapping. Every member throws NotImplementedException, including SetCert, so the first call made
 * on it ends the operation before any XML is signed.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace RenriDex.Genericos
{
    public class NotImplementedXmlSigner : IXmlSigner
    {
        #region IXmlSigner Members

        public string SignELR(object obj)
        {
            throw new NotImplementedException();
        }

        public string SignCSLR(object obj)
        {
            throw new NotImplementedException();
        }

        public string SignCLR(object obj)
        {
            throw new NotImplementedException();
        }

        public string SignCN(object obj)
        {
            throw new NotImplementedException();
        }

        public void SetCert(X509Certificate2 cert)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
