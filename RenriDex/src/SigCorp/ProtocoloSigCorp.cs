/*
 * Converts an XML reply from the municipal service into pipe-separated text lines. GetProtocolo
 * reads the root element name and sends error lists, note returns and note data to their own
 * handlers. Any other root falls back to an error line that embeds the received XML. Each handler
 * fills absent elements with empty fields and ends every field with the shared separator, so each
 * line ends with a pipe. The remaining methods are helpers: one deserializes a string into a given
 * type, and two strip namespaces so an unprefixed XPath can find a node.
 */
using RenriDex.FrameWork;
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace RenriDex.SigCorp
{
    internal class ProtocoloSigCorp : ProjetoBase
    {
        /// <summary>
        /// Field separator for every handler. Two methods declare a local named csv, so the field
        /// is always written as ProtocoloSigCorp.csv to reach it instead of the local.
        /// </summary>
        static string csv = "|";

        /// <summary>
        /// Pega o protocolo de retorno em format CSV
        /// </summary>
        /// <param name="xmlRetorno"></param>
        /// <returns></returns>
        internal static string GetProtocolo(string xmlRetorno)
        {
            string xmlRetornoParseado;

            // The switch compares the string returned here with root element names, and each case
            // that needs the tree parses the XML again.
            var rootNode = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);

            switch (rootNode)
            {
                // DescricaoErros is the root of the not-found document that
                // SigCorp.ConsultarLoteGenerico builds, so its items come out as MensagemRetorno
                // lines.
                case "ArrayOfTcEstruturaDescricaoErros":
                case "DescricaoErros":
                    xmlRetornoParseado = ProcessarMensagemRetorno(XDocument.Parse(xmlRetorno).Root);

                    break;
                case "tcRetornoNota":
                    xmlRetornoParseado = ProcessarRetornoNota(XDocument.Parse(xmlRetorno).Root);

                    break;

                case "tcDadosNota":
                case "DadosNota":
                    xmlRetornoParseado = ProcessarDadosNota(XDocument.Parse(xmlRetorno).Root);
                    break;
                case "RetNfseEasy":
                    {
                        RetNfseEasy msgRet = (RetNfseEasy)(LoadObject(xmlRetorno, typeof(RetNfseEasy)));
                        xmlRetornoParseado = msgRet.MsgErrToStringTxt();
                        break;
                    }
                // Unknown roots are not rejected. The caller gets an error line whose detail
                // carries the whole received XML inside CDATA.
                default:
                    RetNfseEasy msg = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |",
                                                                " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    xmlRetornoParseado = msg.MsgErrToStringTxt();
                    break;
            }

            return xmlRetornoParseado;
        }

        /// <summary>
        /// Null or empty input yields null. Malformed XML lets the serializer's exception reach the
        /// caller, and ConverterXml2Txt catches it there.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            XmlSerializer lxmlserialize = new XmlSerializer(objType);

            if (!string.IsNullOrEmpty(value))
            {
                TextReader reader = new StringReader(value);

                return lxmlserialize.Deserialize(reader);
            }
            return null;
        }

        /// <summary>
        /// Each direct child of the root becomes one line ending in a newline: a child with id 5,
        /// error X and process Y gives MensagemRetorno|5|X|Y|. A missing child element gives an
        /// empty field, and a root with no children gives an empty string.
        /// </summary>
        private static string ProcessarMensagemRetorno(XElement xe)
        {
            var csvReturn = string.Empty;

            foreach (XElement dados in xe.Elements())
            {
                var id = dados.Element("id");
                var id2 = id != null ? id.Value : string.Empty;

                var descricaoErro = dados.Element("DescricaoErro");
                var descricaoErro2 = descricaoErro != null ? descricaoErro.Value : string.Empty;

                var DescricaoProcesso = dados.Element("DescricaoProcesso");
                var DescricaoProcesso2 = DescricaoProcesso != null ? DescricaoProcesso.Value : string.Empty;

                csvReturn += ("MensagemRetorno" + ProtocoloSigCorp.csv + id2 + ProtocoloSigCorp.csv + descricaoErro2 + ProtocoloSigCorp.csv + DescricaoProcesso2 + ProtocoloSigCorp.csv + Environment.NewLine);
            }

            return csvReturn;
        }

        /// <summary>
        /// Element looks up names with no namespace, so namespaced Nota, DataCancelamento or
        /// LinkImpressao elements would read as empty.
        /// </summary>
        private static string ProcessarRetornoNota(XElement xe)
        {
            var nfseNode = xe.Element("Nota");
            var nfse = nfseNode != null ? nfseNode.Value : string.Empty;

            var autenticidadeNode = xe.Element("autenticidade");
            var autenticidade = autenticidadeNode != null ? autenticidadeNode.Value : string.Empty;

            var numeroCancelamentoNode = xe.Element("DataCancelamento");
            var numeroCancelamento = numeroCancelamentoNode != null ? numeroCancelamentoNode.Value : string.Empty;

            // A non-empty DataCancelamento selects the cancellation layout alone, with no link
            // line. DataCancelamento D and Nota 123 give Cancelamento|D||||123||.
            if (!string.IsNullOrEmpty(numeroCancelamento))
            {
                return "Cancelamento" + ProtocoloSigCorp.csv + numeroCancelamento + ProtocoloSigCorp.csv + string.Empty + ProtocoloSigCorp.csv +
                             string.Empty + ProtocoloSigCorp.csv + string.Empty + ProtocoloSigCorp.csv + nfse + ProtocoloSigCorp.csv +
                             string.Empty + ProtocoloSigCorp.csv;
            }

            // The note number fills both the second and the fourth field: Nota 123 gives
            // Protocolo|123||123|.
            string csv = "Protocolo" + ProtocoloSigCorp.csv + nfse + ProtocoloSigCorp.csv + String.Empty + ProtocoloSigCorp.csv + nfse +
                         ProtocoloSigCorp.csv;

            var linkVisualizacaoNode = xe.Element("LinkImpressao");
            var linkVisualizacao = linkVisualizacaoNode != null ? linkVisualizacaoNode.Value : string.Empty;

            // HtmlDecode turns entities such as &amp; back into plain characters before the link
            // goes into a code-0 line under the Protocolo line.
            string csv2 = "MensagemRetorno" + ProtocoloSigCorp.csv + "0" + ProtocoloSigCorp.csv + HttpUtility.HtmlDecode(linkVisualizacao) + ProtocoloSigCorp.csv;

            return csv + Environment.NewLine + csv2;
        }

        /// <summary>
        /// Each value is the first descendant with that local name, found at any depth and in any
        /// namespace. The values are written into a fixed nine-field line: nota 1, autenticidade A,
        /// dt_conversao D, serie_rps S and num_rps 7 give NFSe|1|A|D||S|7|||.
        /// </summary>
        private static string ProcessarDadosNota(XElement xe)
        {
            var XElementNota = xe.Descendants().FirstOrDefault(d => d.Name.LocalName == "nota");
            var XElementAutenticidade = xe.Descendants().FirstOrDefault(d => d.Name.LocalName == "autenticidade");
            var XElementDtConversao = xe.Descendants().FirstOrDefault(d => d.Name.LocalName == "dt_conversao");
            var XElementSerieRps = xe.Descendants().FirstOrDefault(d => d.Name.LocalName == "serie_rps");
            var XElementNumeroRps = xe.Descendants().FirstOrDefault(d => d.Name.LocalName == "num_rps");

            string csv = "NFSe" + ProtocoloSigCorp.csv +
                  (XElementNota != null ? XElementNota.Value : string.Empty) + ProtocoloSigCorp.csv +
                  (XElementAutenticidade != null ? XElementAutenticidade.Value : string.Empty) + ProtocoloSigCorp.csv +
                  (XElementDtConversao != null ? XElementDtConversao.Value : string.Empty) + ProtocoloSigCorp.csv +
                  string.Empty + ProtocoloSigCorp.csv +
                  (XElementSerieRps != null ? XElementSerieRps.Value : string.Empty) + ProtocoloSigCorp.csv +
                  (XElementNumeroRps != null ? XElementNumeroRps.Value : string.Empty) + ProtocoloSigCorp.csv +
                  string.Empty + ProtocoloSigCorp.csv +
                  string.Empty + ProtocoloSigCorp.csv;

            // A StatusNFe of CANCELADA, in any letter case, appends a second line with code 0. Any
            // other status, or none, leaves only the NFSe line.
            var statusNota = xe.Descendants().FirstOrDefault(d => d.Name.LocalName == "StatusNFe");
            if (statusNota != null)
            {
                if (statusNota.Value.ToUpper() == "CANCELADA")
                {
                    csv += Environment.NewLine + "MensagemRetorno|0|A nota está cancelada." + ProtocoloSigCorp.csv + "" + ProtocoloSigCorp.csv;
                }
            }
            return csv;
        }

        /// <summary>
        /// Namespaces are removed first so that path can be written without prefixes. The tree is
        /// then reloaded as an XmlDocument for SelectSingleNode. The method returns the inner XML
        /// of the first match, or an empty string when nothing matches.
        /// </summary>
        public static string GetValorCampoComXPath(string xml, string path)
        {
            XElement root = RemoveAllNamespaces(XElement.Parse(xml));

            var retorno = new System.Xml.XmlDocument() { PreserveWhitespace = false };
            retorno.LoadXml(root.ToString());

            var noDesejado = retorno.SelectSingleNode(path);
            return noDesejado != null ? noDesejado.InnerXml : (string.Empty);
        }

        /// <summary>
        /// Recurses into child elements and copies other nodes, such as text, as they are.
        /// Attributes keep their values under local names, and namespace declarations are dropped.
        /// </summary>
        public static XElement RemoveAllNamespaces(XElement e)
        {
            return new XElement(e.Name.LocalName,
                                (from n in e.Nodes()
                                 select ((n is XElement) ? RemoveAllNamespaces(n as XElement) : n)),
                                (e.HasAttributes) ? (from a in e.Attributes()
                                                     where (!a.IsNamespaceDeclaration)
                                                     select new XAttribute(a.Name.LocalName, a.Value)) : null);
        }
    }
}
