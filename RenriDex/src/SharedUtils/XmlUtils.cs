using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace SharedUtils
{
    /// <summary>
    /// Serialização (XmlSerializer) e leitura de documentos XML. Os textos e streams gerados são UTF-8
    /// sem BOM, com a declaração XML e sem indentação.
    /// </summary>
    public static class XmlUtils
    {
        public const string NamespaceXsi = "http://www.w3.org/2001/XMLSchema-instance";
        public const string NamespaceXsd = "http://www.w3.org/2001/XMLSchema";
        public const string NamespaceTiposDsf = "http://localhost:8080/WsNFe2/tp";

        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>Serializa o objeto; o elemento raiz recebe as declarações xmlns:xsi e xmlns:xsd do XmlSerializer.</summary>
        public static string Serialize(this object objeto)
        {
            return MsToString(SerializeToXmlStream(objeto));
        }

        /// <summary>Serializa o objeto como Serialize, num MemoryStream posicionado no início.</summary>
        public static MemoryStream SerializeToXmlStream(this object objeto)
        {
            return SerializarStream(objeto, null);
        }

        /// <summary>Serializa sem as declarações xmlns:xsi/xmlns:xsd (só o namespace do próprio tipo).</summary>
        public static MemoryStream SerializeToStreamSimpleXml(this object objeto)
        {
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, GetNamespace(objeto.GetType()));
            return SerializarStream(objeto, namespaces);
        }

        /// <summary>
        /// Serializa no formato DSF: o elemento raiz com o prefixo ns1 (namespace do tipo), mais as
        /// declarações tipos e xsi (ex.: &lt;ns1:ReqEnvioLoteRPS xmlns:ns1="..." xmlns:tipos="..."&gt;).
        /// </summary>
        public static MemoryStream SerializeToStreamDsf(this object objeto)
        {
            var namespaces = new XmlSerializerNamespaces();
            var ns = GetNamespace(objeto.GetType());
            if (!string.IsNullOrEmpty(ns))
                namespaces.Add("ns1", ns);
            namespaces.Add("tipos", NamespaceTiposDsf);
            namespaces.Add("xsi", NamespaceXsi);
            return SerializarStream(objeto, namespaces);
        }

        /// <summary>Conteúdo inteiro do stream (independente da posição) como texto UTF-8.</summary>
        public static string MsToString(this MemoryStream ms)
        {
            var texto = Encoding.UTF8.GetString(ms.ToArray());
            return texto.Length > 0 && texto[0] == '\uFEFF' ? texto.Substring(1) : texto;
        }

        /// <summary>
        /// Remove as declarações xmlns:xsi e xmlns:xsd (W3C) da tag de abertura do elemento indicado
        /// (com ou sem prefixo). Se o elemento não existir o texto volta como veio.
        /// </summary>
        public static string RemoverNamespaceW3C(this string xml, string elemento)
        {
            if (string.IsNullOrEmpty(xml) || string.IsNullOrEmpty(elemento))
                return xml;

            var regexTag = new Regex(@"<(?:[\w.\-]+:)?" + Regex.Escape(elemento) + @"(?=[\s/>])[^>]*>");
            return regexTag.Replace(xml, m => Regex.Replace(m.Value,
                @"\s+xmlns:(?:xsi|xsd)\s*=\s*(?:""(?:" + Regex.Escape(NamespaceXsi) + "|" + Regex.Escape(NamespaceXsd) + @")""|'(?:" + Regex.Escape(NamespaceXsi) + "|" + Regex.Escape(NamespaceXsd) + @")')",
                string.Empty), 1);
        }

        /// <summary>
        /// Primeiro nó que segue o caminho "a/b/c" a partir dos filhos de node (documento ou elemento).
        /// Cada passo compara o nome qualificado (prefixo:nome); um passo sem prefixo também aceita o
        /// nome local. Null quando não encontra.
        /// </summary>
        public static XmlNode FindXmlNode(XmlNode node, string caminho)
        {
            if (node == null || string.IsNullOrEmpty(caminho))
                return null;

            var passos = caminho.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return FindXmlNode(node, passos, 0);
        }

        private static XmlNode FindXmlNode(XmlNode node, string[] passos, int indice)
        {
            foreach (XmlNode filho in node.ChildNodes)
            {
                if (filho.NodeType != XmlNodeType.Element || !MesmoNome(filho, passos[indice]))
                    continue;
                if (indice == passos.Length - 1)
                    return filho;
                var encontrado = FindXmlNode(filho, passos, indice + 1);
                if (encontrado != null)
                    return encontrado;
            }
            return null;
        }

        /// <summary>Todos os elementos descendentes de node com o nome indicado, na ordem do documento.</summary>
        public static ArrayList GetAllXmlNodes(XmlNode node, string nome)
        {
            var lista = new ArrayList();
            if (node != null)
                AdicionarNodes(node, nome, lista);
            return lista;
        }

        private static void AdicionarNodes(XmlNode node, string nome, ArrayList lista)
        {
            foreach (XmlNode filho in node.ChildNodes)
            {
                if (filho.NodeType != XmlNodeType.Element)
                    continue;
                if (MesmoNome(filho, nome))
                    lista.Add(filho);
                AdicionarNodes(filho, nome, lista);
            }
        }

        /// <summary>Nome qualificado igual; sem prefixo (ou com prefixo vazio, ":Nome") compara o nome local.</summary>
        internal static bool MesmoNome(XmlNode node, string nome)
        {
            if (nome.StartsWith(":"))
                nome = nome.Substring(1);
            return node.Name == nome || (nome.IndexOf(':') < 0 && node.LocalName == nome);
        }

        internal static MemoryStream XmlDocumentToStream(XmlDocument doc)
        {
            var ms = new MemoryStream();
            using (var writer = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = Utf8, Indent = false }))
            {
                doc.Save(writer);
            }
            ms.Position = 0;
            return ms;
        }

        private static MemoryStream SerializarStream(object objeto, XmlSerializerNamespaces namespaces)
        {
            var serializer = new XmlSerializer(objeto.GetType());
            var ms = new MemoryStream();
            using (var writer = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = Utf8, Indent = false }))
            {
                if (namespaces == null)
                    serializer.Serialize(writer, objeto);
                else
                    serializer.Serialize(writer, objeto, namespaces);
            }
            ms.Position = 0;
            return ms;
        }

        private static string GetNamespace(Type tipo)
        {
            var root = (XmlRootAttribute)Attribute.GetCustomAttribute(tipo, typeof(XmlRootAttribute));
            if (root != null && root.Namespace != null)
                return root.Namespace;
            var type = (XmlTypeAttribute)Attribute.GetCustomAttribute(tipo, typeof(XmlTypeAttribute));
            return type != null && type.Namespace != null ? type.Namespace : string.Empty;
        }
    }
}
