/*
 * Turns an XML reply from the municipal NFS-e service into one pipe-separated text line, picking a
 * formatter from the document's root element name. A root of nfd is read as a batch receipt and
 * gives a "Protocolo" line. A root of tbnfd is read as a query result and gives an "NFSe" line. A
 * RetNfseEasy document is deserialized and rendered as its error text, and any other root yields a
 * fixed -1046 error line that carries the received XML inside a CDATA section.
 */
using System;
using System.Xml.Serialization;
using RenriDex.FrameWork;
using System.IO;

namespace RenriDex.ValterelV10
{
    internal class ProtocoloValterelV10
    {
        internal static object LoadObject(string value, Type objType)
        {
            // The serializer is built before the empty check, so a null or empty value still needs
            // a serializable type but returns null without reading anything.
            var xs = new XmlSerializer(objType);
            if (!string.IsNullOrEmpty(value))
            {
                TextReader tr = new StringReader(value);
                return xs.Deserialize(tr);
            }
            return null;
        }
        internal static string GetProtocolo(string xmlRetorno)
        {
            var retorno = string.Empty;
            // ObterXmlRoot supplies only the root element's name. Matching is case-sensitive, so
            // "NFD" falls through to the default error line.
            switch (ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno))
            {
                case "nfd":
                    return retRecepcionarNfseResposta(xmlRetorno);
                case "tbnfd":
                    return retConsultarNfseResposta(xmlRetorno);
                case "RetNfseEasy":
                    // The cast assumes the XML deserializes to RetNfseEasy; a document with that
                    // root but an incompatible shape throws out of GetProtocolo.
                    var retorno2 = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return retorno2.MsgErrToStringTxt();
                default:
                    RetNfseEasy temp = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return temp.MsgErrToStringTxt();
            }
        }
        private static string retRecepcionarNfseResposta(string xml)
        {
            string temp = string.Empty;
            const string sep = "|";
            var xdoc = System.Xml.Linq.XDocument.Parse(xml);
            var raiz = xdoc.Root;
            var envLoteEl = raiz.Element("recibo");
            if (envLoteEl != null)
            {
                // Once recibo exists, both codrecibo and datahora must exist; a missing child
                // makes Element return null and .Value throws NullReferenceException.
                var numProtocolo = envLoteEl.Element("codrecibo").Value;
                var DataReceb = envLoteEl.Element("datahora").Value;
                // The date comes before the receipt number, e.g. codrecibo 123 and datahora D give
                // "Protocolo|1|D|123|".
                temp = "Protocolo" + sep +
                        "1" + sep +
                        DataReceb + sep +
                        numProtocolo + sep;
            }
            else
            {
                temp = "Protocolo||||";
            }
            return temp;
        }
        private static string retConsultarNfseResposta(string xml)
        {
            string temp = string.Empty;
            const string sep = "|";
            var xdoc = System.Xml.Linq.XDocument.Parse(xml);
            var raiz = xdoc.Root;
            // The null-conditional chain makes a missing level anywhere in
            // nfdok/NewDataSet/NOTA_FISCAL fall back to the empty "Protocolo||||" line instead of
            // throwing.
            var envLoteEl = raiz.Element("nfdok")?.Element("NewDataSet")?.Element("NOTA_FISCAL");
            if (envLoteEl == null)
                return "Protocolo||||";
            // NumeroNota, ChaveValidacao and DataEmissao are required and throw if absent, while
            // CodigoSerie and NumeroRps become empty. For example, note 10, key K, date D, no
            // series and RPS 5 give "NFSe|10|K|D|||5||||".
            temp = "NFSe" + sep +
                    envLoteEl.Element("NumeroNota").Value + sep +
                    envLoteEl.Element("ChaveValidacao").Value + sep +
                    envLoteEl.Element("DataEmissao").Value + sep + sep +
                    (envLoteEl.Element("CodigoSerie") != null ? envLoteEl.Element("CodigoSerie").Value : "") + sep +
                    (envLoteEl.Element("NumeroRps") != null ? envLoteEl.Element("NumeroRps").Value : "") + sep + sep + sep + sep;

            return temp;
        }
    }
}
