using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using log4net;

namespace SharedUtils
{
    /// <summary>
    /// Assinaturas digitais dos documentos: XML-DSig envelopada (RSA-SHA1, digest SHA1, transformações
    /// enveloped e C14N, KeyInfo com o certificado X509) e assinaturas/hashes de texto.
    /// </summary>
    public static class AssinaDocs
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AssinaDocs));

        /// <summary>
        /// Assina cada elemento do caminho "Raiz" ou "Raiz/Filho" (ex.: "EnviarLoteRpsEnvio",
        /// "CancelarNfseEnvio/Pedido", "ns1:ReqEnvioLoteRPS"). A assinatura é incluída como último filho
        /// desse elemento e referencia o Id do seu primeiro filho que tenha Id (LoteRps,
        /// InfPedidoCancelamento...), ou o Id do próprio elemento, ou o documento inteiro (URI "").
        /// Devolve um novo stream, posicionado no início; se o caminho não existir nada é assinado.
        /// </summary>
        public static MemoryStream AssinaLote(this MemoryStream xml, string caminho, X509Certificate2 certificado)
        {
            var doc = CarregarDocumento(xml);
            foreach (XmlElement elemento in BuscarElementos(doc, caminho))
                AssinarElemento(doc, elemento, certificado);
            return XmlUtils.XmlDocumentToStream(doc);
        }

        /// <summary>Assina cada elemento tagRps filho de tagListaRps (ex.: "ListaRps", "Rps"), como AssinaLote.</summary>
        public static MemoryStream AssinaListaRps(MemoryStream xml, string tagListaRps, string tagRps, X509Certificate2 certificado)
        {
            var doc = CarregarDocumento(xml);
            foreach (XmlElement elemento in BuscarElementos(doc, tagListaRps + "/" + tagRps))
                AssinarElemento(doc, elemento, certificado);
            return XmlUtils.XmlDocumentToStream(doc);
        }

        /// <summary>Assina o Rps do caminho indicado (ex.: "GerarNfseEnvio/Rps"), como AssinaLote.</summary>
        public static MemoryStream AssinaRps(MemoryStream xml, string caminho, X509Certificate2 certificado)
        {
            return AssinaLote(xml, caminho, certificado);
        }

        /// <summary>Assinatura XML-DSig do documento inteiro (referência URI ""), devolvida como elemento Signature.</summary>
        public static XmlNode SignDoc(MemoryStream xml, X509Certificate2 certificado)
        {
            var doc = CarregarDocumento(xml);
            return CriarAssinatura(doc, string.Empty, certificado);
        }

        /// <summary>Hash SHA1 do texto (UTF-8) em Base64.</summary>
        public static string HashSHA1ToBase64(string texto)
        {
            using (var sha1 = SHA1.Create())
            {
                return Convert.ToBase64String(sha1.ComputeHash(Encoding.UTF8.GetBytes(texto ?? string.Empty)));
            }
        }

        /// <summary>Hash SHA1 do texto (UTF-8) em hexadecimal minúsculo (40 caracteres).</summary>
        public static string AssinaTextoSHA1(this string texto)
        {
            using (var sha1 = SHA1.Create())
            {
                var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(texto ?? string.Empty));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Assinatura RSA-SHA1 do texto (ASCII) com a chave privada do certificado, em Base64.</summary>
        public static string AssinaTextoRSASHA1(X509Certificate2 certificado, string texto)
        {
            var rsa = GetChavePrivada(certificado);
            var assinatura = rsa.SignData(Encoding.ASCII.GetBytes(texto ?? string.Empty), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            return Convert.ToBase64String(assinatura);
        }

        /// <summary>
        /// Assinatura do pedido de cancelamento (NFS-e de São Paulo): inscrição do prestador com 8
        /// dígitos e número da NFS-e com 12 dígitos, assinados em RSA-SHA1, em Base64.
        /// </summary>
        public static string AssinaCancelamentoSmfSP(string inscricaoPrestador, string numeroNfse, X509Certificate2 certificado)
        {
            var texto = (inscricaoPrestador ?? string.Empty).Trim().PadLeft(8, '0') +
                        (numeroNfse ?? string.Empty).Trim().PadLeft(12, '0');
            return AssinaTextoRSASHA1(certificado, texto);
        }

        private static XmlDocument CarregarDocumento(MemoryStream xml)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml.MsToString());
            return doc;
        }

        private static System.Collections.Generic.List<XmlElement> BuscarElementos(XmlDocument doc, string caminho)
        {
            var elementos = new System.Collections.Generic.List<XmlElement>();
            var passos = (caminho ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (passos.Length == 0)
                return elementos;

            foreach (XmlNode inicio in XmlUtils.GetAllXmlNodes(doc, passos[0]))
                AdicionarElementos(inicio, passos, 1, elementos);

            if (elementos.Count == 0)
                Log.Warn(string.Format("Nenhum elemento [{0}] encontrado para assinar.", caminho));
            return elementos;
        }

        private static void AdicionarElementos(XmlNode node, string[] passos, int indice, System.Collections.Generic.List<XmlElement> elementos)
        {
            if (indice == passos.Length)
            {
                elementos.Add((XmlElement)node);
                return;
            }
            foreach (XmlNode filho in node.ChildNodes)
            {
                if (filho.NodeType == XmlNodeType.Element && XmlUtils.MesmoNome(filho, passos[indice]))
                    AdicionarElementos(filho, passos, indice + 1, elementos);
            }
        }

        private static void AssinarElemento(XmlDocument doc, XmlElement elemento, X509Certificate2 certificado)
        {
            var id = string.Empty;
            foreach (XmlNode filho in elemento.ChildNodes)
            {
                id = GetId(filho);
                if (id.Length > 0)
                    break;
            }
            if (id.Length == 0)
                id = GetId(elemento);

            var uri = id.Length > 0 ? "#" + id : string.Empty;
            Log.Debug(string.Format("Assinando [{0}] com a referência URI=\"{1}\".", elemento.Name, uri));
            elemento.AppendChild(doc.ImportNode(CriarAssinatura(doc, uri, certificado), true));
        }

        private static string GetId(XmlNode node)
        {
            var elemento = node as XmlElement;
            if (elemento == null)
                return string.Empty;
            foreach (var nome in new[] { "Id", "id", "ID" })
            {
                if (elemento.HasAttribute(nome) && elemento.GetAttribute(nome).Length > 0)
                    return elemento.GetAttribute(nome);
            }
            return string.Empty;
        }

        private static XmlElement CriarAssinatura(XmlDocument doc, string uri, X509Certificate2 certificado)
        {
            var signedXml = new SignedXmlPorId(doc) { SigningKey = GetChavePrivada(certificado) };
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

            var reference = new Reference(uri) { DigestMethod = SignedXml.XmlDsigSHA1Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigC14NTransform());
            signedXml.AddReference(reference);

            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificado));
            signedXml.KeyInfo = keyInfo;

            signedXml.ComputeSignature();
            return signedXml.GetXml();
        }

        /// <summary>
        /// Localiza a referência "#valor" pelo atributo Id/id/ID, aceitando também valores que não são
        /// NCName (ex.: Id="lote:1ABCDZ"), que a busca padrão do SignedXml recusa.
        /// </summary>
        private class SignedXmlPorId : SignedXml
        {
            public SignedXmlPorId(XmlDocument doc) : base(doc)
            {
            }

            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                foreach (XmlElement elemento in document.GetElementsByTagName("*"))
                {
                    if (GetId(elemento) == idValue)
                        return elemento;
                }
                return base.GetIdElement(document, idValue);
            }
        }

        private static RSA GetChavePrivada(X509Certificate2 certificado)
        {
            if (certificado == null)
                throw new ArgumentNullException(nameof(certificado), "Certificado digital não informado para a assinatura.");
            var rsa = certificado.GetRSAPrivateKey() ?? certificado.PrivateKey as RSA;
            if (rsa == null)
                throw new CryptographicException("O certificado digital não possui chave privada RSA.");
            return rsa;
        }
    }
}
