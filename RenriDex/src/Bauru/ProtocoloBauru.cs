/*
 * Converts the XML replies returned by the Bauru operations into the program's pipe-separated text
 * lines. GetProtocolo reads the root element name, strips namespaces and dispatches on that name.
 * A message array becomes one MensagemRetorno line per message, and a note reply becomes an NFSe
 * line plus a print-link line, or a Cancelamento line. Note data becomes an NFSe line, with an
 * extra line when the note is cancelled, and a RetNfseEasy error is deserialized and rendered as
 * text. Any other root yields a -1046 error whose text embeds the received XML in a CDATA section.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using SharedUtils;
using System.Web;
using System.Xml.Serialization;
using System.IO;
using RenriDex.FrameWork;
using RenriDex.Entidades.Generico;

namespace RenriDex.Bauru
{
    class ProtocoloBauru : ProjetoBase
    {
        /// <summary>
        /// Field separator for every text line; each field, including the last, is followed by it,
        /// so every line ends with '|'.
        /// </summary>
        private static string csv = "|";

        internal static string GetProtocolo(string xmlRetorno)
        {
            // The root name is read from the text as received, before namespace stripping, and it
            // selects the branch below.
            var strRootName = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);

            // Namespaces are removed so that the handlers can find children by plain names such as
            // "Nota" and "id".
            xmlRetorno = Util.StripNameSpace(XElement.Parse(xmlRetorno)).ToString();
            switch (strRootName)
            {
                case "ArrayOfTcEstruturaDescricaoErros":
                    return ProcessarMensagemRetorno(XDocument.Parse(xmlRetorno).Root);
                case "tcRetornoNota":
                    return ProcessarRetornoNota(XDocument.Parse(xmlRetorno).Root);
                case "tcDadosNota":
                    return ProcessarDadosNota(XDocument.Parse(xmlRetorno).Root);
                case "RetNfseEasy":
                    // The stripped XML is deserialized back into RetNfseEasy so that its own text
                    // rendering can be reused.
                    var retNfseEasy = (RetNfseEasy) LoadObject(xmlRetorno, typeof (RetNfseEasy));
                    return retNfseEasy.MsgErrToStringTxt();
                default:
                    var objReturn = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |",
                            " Retornando Xml recebido do municipio <![CDATA["+xmlRetorno+"]]>");
                    return objReturn.MsgErrToStringTxt();
            }
        }

        #region Metodos Privados

        /// <summary>
        /// Deserializes value into objType with XmlSerializer. Null or empty input returns null,
        /// while malformed XML makes Deserialize throw InvalidOperationException.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            var xmlSerializer = new XmlSerializer(objType);
            if (!string.IsNullOrEmpty(value))
            {
                TextReader reader = new StringReader(value);
                return xmlSerializer.Deserialize(reader);
            }
            return null;
        }

        /// <summary>
        /// Emits one line per child of the root in the form
        /// MensagemRetorno|id|DescricaoErro|DescricaoProcesso|, with an empty field for each
        /// missing child. For example, an element holding only DescricaoErro "X" gives
        /// "MensagemRetorno||X||", and an empty array returns an empty string.
        /// </summary>
        private static string ProcessarMensagemRetorno(XElement xe)
        {
            string strConteudo = string.Empty;

            foreach (XElement element in xe.Elements())
            {
                var idElement = element.Element("id");
                string id = idElement != null ? idElement.Value : string.Empty;

                var descricaoElement = element.Element("DescricaoErro");
                string descricao = descricaoElement != null ? descricaoElement.Value : string.Empty;

                var correcaoElement = element.Element("DescricaoProcesso");
                string correcao = correcaoElement != null ? correcaoElement.Value : string.Empty;

                strConteudo += "MensagemRetorno" + csv
                                                 + id + csv
                                                 + descricao + csv
                                                 + correcao + csv
                                                 + Environment.NewLine;
            }

            return strConteudo;
        }

        /// <summary>
        /// A non-empty autenticidade marks an issued note: Nota 15 with code ABC gives
        /// "NFSe|15|ABC|" plus the current time and five empty fields, followed by a
        /// MensagemRetorno|0|link| line. Without it the reply is read as a cancellation, and only
        /// the note number is written, in the fifth field after the Cancelamento tag.
        /// </summary>
        private static string ProcessarRetornoNota(XElement xe)
        {
            var nFSeElement = xe.Element("Nota");
            string nFSe = nFSeElement != null ? nFSeElement.Value : string.Empty;

            var autenticidadeElement =xe.Element("autenticidade");
            string autenticidade = autenticidadeElement != null ? autenticidadeElement.Value : string.Empty;

            if (!string.IsNullOrEmpty(autenticidade))
            {

                // The fourth field is the local time of conversion, formatted with the current
                // culture; it is not a time taken from the reply.
                var txtProtocolo = "NFSe" + csv
                                           + nFSe + csv
                                           + autenticidade + csv
                                           + DateTime.Now + csv
                                           + string.Empty + csv
                                           + string.Empty + csv
                                           + string.Empty + csv
                                           + string.Empty + csv
                                           + string.Empty + csv;

                var linkImpressaoElement = xe.Element("LinkImpressao");
                var linkImpressao = linkImpressaoElement != null ? linkImpressaoElement.Value : string.Empty;

                // The link is HTML-decoded because it can arrive with entities such as "&amp;" in
                // its query string.
                var urlImpressao = "MensagemRetorno" + csv + "0" + csv
                                + HttpUtility.HtmlDecode(linkImpressao) + csv;
                return txtProtocolo
                                  + Environment.NewLine
                                  + urlImpressao;
            }
            else
            {
                return "Cancelamento" + csv
                        + string.Empty + csv
                        + string.Empty + csv
                        + string.Empty + csv
                        + string.Empty + csv
                        + nFSe + csv
                        + string.Empty + csv;
            }
        }

        /// <summary>
        /// Searches all descendants by local name, so matches are found at any depth and regardless
        /// of namespace, and the first match wins. After the NFSe tag the fields are the note
        /// number, the authenticity code, dt_conversao, an empty field, serie_rps, num_rps and two
        /// more empty fields.
        /// </summary>
        private static string ProcessarDadosNota(XElement xe)
        {
            var nFSeElement = xe.Descendants().FirstOrDefault(d => d.Name.LocalName == "nota");
            string nFSe = nFSeElement != null ? nFSeElement.Value : string.Empty;

            var autenticidadeElement = xe.Descendants().FirstOrDefault(d => d.Name.LocalName == "autenticidade");
            string autenticidade = autenticidadeElement != null ? autenticidadeElement.Value : string.Empty;

            var dataEmissaoNfseElement = xe.Descendants().FirstOrDefault(d => d.Name.LocalName == "dt_conversao");
            var dataEmissaoNfse = dataEmissaoNfseElement != null ? dataEmissaoNfseElement.Value : string.Empty;

            var serieRpsElement = xe.Descendants().FirstOrDefault(d => d.Name.LocalName == "serie_rps");
            var serieRps = serieRpsElement != null ? serieRpsElement.Value : string.Empty;

            var numeroRpsElement = xe.Descendants().FirstOrDefault(d => d.Name.LocalName == "num_rps");
            var numeroRps = numeroRpsElement != null ? numeroRpsElement.Value : string.Empty;

            var txtProtocolo = "NFSe" + csv
                               + nFSe + csv
                               + autenticidade + csv
                               + dataEmissaoNfse + csv
                               + string.Empty + csv
                               + serieRps + csv
                               + numeroRps + csv
                               + string.Empty + csv
                               + string.Empty + csv;


            var statusElement = xe.Descendants().FirstOrDefault(d => d.Name.LocalName == "StatusNFe");

            // Because of ToUpper, "Cancelada" in any letter case also appends the cancellation
            // message line.
            if (statusElement != null && statusElement.Value.ToUpper() == "CANCELADA")
            {
                txtProtocolo += Environment.NewLine + "MensagemRetorno|0|A nota está cancelada.||";
            }
            return txtProtocolo;

        }
        #endregion
    }
}
