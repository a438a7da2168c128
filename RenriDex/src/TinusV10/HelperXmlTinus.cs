using System;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Linq;

using log4net;

using SharedUtils;

namespace RenriDex.TinusV10
{
    /// <summary>
    /// Descrição resumida de HelperXmlTinus.
    /// </summary>
    public class HelperXmlTinus
    {
        public static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string ObterValorCampoComXPath(string xml, string path)
        {
            string result;
            try
            {
                result = GetValorCampoComXPath(xml, path);
            }
            catch (Exception ex)
            {
                result = String.Format("[HelperXmlTinus]: {0}", ex.ExtractMessageAndStackTrace());
                HelperXmlTinus.Log.Fatal(result, ex);
            }

            HelperXmlTinus.Log.Debug(String.Format("--> Resultado:[{0}]", result));

            return result;
        }
        /// <summary>
        /// Metodo que obtem o valor de uma tag parameto
        /// </summary>
        /// <param name="xml">string XML a ser consultado</param>
        /// <param name="path">string o caminho XPath para retornar o objeto especificado</param>
        /// <returns>string o resultado da query</returns>
        public static string GetValorCampoComXPath(string xml, string path)
        {
            XElement elem = RemoveAllNamespaces(XElement.Parse(xml));

            var doc = new XmlDocument();

            doc.PreserveWhitespace = false;
            doc.LoadXml(elem.ToString());
            var xmlStrip = doc.OuterXml;

            var result = new StringBuilder();

            XmlNodeList nodes = doc.SelectNodes(path);

            if (nodes != null)
            {
                foreach (XmlNode node in nodes)
                {
                    result.Append(node.InnerXml ?? String.Empty);
                }
            }
            return result.ToString();
        }
        /// <summary>
        /// Remove os Namespaces de um elelemnto XML.
        /// </summary>
        public static XElement RemoveAllNamespaces(XElement e){
			return new XElement
                (e.Name.LocalName,
                    e.Nodes().Select(n => n is XElement ? RemoveAllNamespaces(n as XElement) : n),
                    e.HasAttributes? (
                        from a in e.Attributes()
                        where !a.IsNamespaceDeclaration
                        select new XAttribute(a.Name.LocalName, a.Value)
                        ) : null
                   ); 
		} 
	}
}
