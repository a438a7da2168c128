/*
 * Turns Londrina XML replies into the pipe-separated text lines used by the text interface.
 * GetProtocolo picks a converter by the root name returned from ObterXmlRoot: error arrays, note
 * results, note mirrors and RetNfseEasy errors. Any other root becomes a -1046 error that embeds
 * the received XML. Missing elements become empty fields, so each line keeps its field count.
 */
namespace RenriDex.LondrinaV10
{
    using FrameWork;
    using System;
    using System.Linq;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    using System.Web;
    using System.IO;

    internal class ProtocoloLondrinaV10 : ProjetoBase
    {
        /// <summary>
        /// Field separator; every field, including the last, is followed by one.
        /// </summary>
        private static string csv = "|";


        internal static string GetProtocolo(string xmlRetorno)
        {
            string msgRetorno;
            var xmlConvertido = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);
            switch (xmlConvertido)
            {
                case "ArrayOfTcEstruturaDescricaoErros":
                    XDocument msgErrosDoc = XDocument.Parse(xmlRetorno);
                    msgRetorno = ProcessarMensagemRetorno(msgErrosDoc.Root);
                    break;

                case "tcRetornoNota":
                    XDocument rpsDoc = XDocument.Parse(xmlRetorno);
                    msgRetorno = ProcessarRetornoNota(rpsDoc.Root);
                    break;

                case "EspelhoNfse":
                    XDocument espelhoDoc = XDocument.Parse(xmlRetorno);
                    msgRetorno = ProcessarEspelhoNfse(espelhoDoc.Root);
                    break;
                case "RetNfseEasy":
                    var retNfseEasy = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    msgRetorno = retNfseEasy.MsgErrToStringTxt();
                    break;
                default:
                    var erroNaoImplementado = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    msgRetorno = erroNaoImplementado.MsgErrToStringTxt();
                    break;
            }
            return msgRetorno;
        }

        /// <summary>
        /// Deserializes value into objType. It returns null for a null or empty string, and
        /// deserialization errors propagate to the caller.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            XmlSerializer serializer = new XmlSerializer(objType);

            if (!string.IsNullOrEmpty(value))
            {
                TextReader textReader = new StringReader(value);
                return serializer.Deserialize(textReader);
            }
            return null;
        }

        /// <summary>
        /// Writes one line per child element, in the form
        /// MensagemRetorno|id|DescricaoErro|DescricaoProcesso|. For example, id 10 with error X and
        /// process Y gives MensagemRetorno|10|X|Y|. An empty array gives an empty string. Lookups
        /// use names without a namespace, so they only match children in no namespace.
        /// </summary>
        private static string ProcessarMensagemRetorno(XElement xe)
        {
            var msgRetorno = string.Empty;

            var msgRetornoList = xe.Elements();
            foreach (var msgRetornoX in msgRetornoList)
            {
                XElement idX = msgRetornoX.Element(XName.Get("id"));
                string id = idX != null ? idX.Value : string.Empty;

                XElement descricaoErroX = msgRetornoX.Element(XName.Get("DescricaoErro"));
                string descricaoErro = descricaoErroX != null ? descricaoErroX.Value : string.Empty;

                XElement descricaoProcessoX = msgRetornoX.Element(XName.Get("DescricaoProcesso"));
                string descricaoProcesso = descricaoProcessoX != null ? descricaoProcessoX.Value : string.Empty;

                msgRetorno +=
                    "MensagemRetorno" + csv +
                    id + csv +
                    descricaoErro + csv +
                    descricaoProcesso + csv +
                    Environment.NewLine;
            }

            return msgRetorno;
        }

        /// <summary>
        /// A non-empty autenticidade marks an issued note. It produces an NFSe line (number,
        /// verification code, then eight empty fields) followed by a MensagemRetorno line with code
        /// 0 and the print link. Without autenticidade, the reply is treated as a cancellation,
        /// with the note number in the fifth field after the Cancelamento tag.
        /// </summary>
        private static string ProcessarRetornoNota(XElement xe)
        {
            XElement numeroNFSeX = xe.Element(XName.Get("Nota"));
            string numeroNFSe = numeroNFSeX != null ? numeroNFSeX.Value : string.Empty;

            XElement cvNFSeX = xe.Element(XName.Get("autenticidade"));
            string cvNFSe = cvNFSeX != null ? cvNFSeX.Value : string.Empty;

            if (!string.IsNullOrEmpty(cvNFSe))
            {
                string msgRetornoNota =
                  "NFSe" + csv +
                  numeroNFSe + csv +
                  cvNFSe + csv +
                  string.Empty + csv +     // dataEmissao
                  string.Empty + csv +     // link
                  string.Empty + csv +     // numeroRPS
                  string.Empty + csv +     // serieRPS
                  string.Empty + csv +     // tipoRPS
                  string.Empty + csv +     // dataEmissaoRPS
                  string.Empty + csv +     // naturezaOperacao
                  string.Empty + csv;

                XElement linkX = xe.Element(XName.Get("LinkImpressao"));
                string redireciona = linkX != null ? linkX.Value : string.Empty;

                // HtmlDecode turns entities such as &amp; in the link back into plain characters.
                string msgRetorno =
                  "MensagemRetorno" + csv +
                  "0" + csv +
                  HttpUtility.HtmlDecode(redireciona) + csv;

                return msgRetornoNota + Environment.NewLine + msgRetorno;
            }
            else
            {
                return
                  "Cancelamento" + csv +
                  string.Empty + csv +          // Codigo de cancelamento
                  string.Empty + csv +          // Data de cancelamento
                  string.Empty + csv +          // ID Transacao
                  string.Empty + csv +          // Numero da nota
                  numeroNFSe + csv +            // Numero da nota cancelada
                  string.Empty + csv;           // ID Transacao cancelada
            }
        }

        /// <summary>
        /// Matches by local name across all descendants, so namespaces are ignored and the first
        /// Numero, CodigoVerificacao or DataEmissao in document order is used, at whatever depth it
        /// sits.
        /// </summary>
        private static string ProcessarEspelhoNfse(XElement xe)
        {
            var NumeroNFSe = xe.Descendants().FirstOrDefault(d => d.Name.LocalName == "Numero");
            var CodigoVerificacaoNFSe = xe.Descendants().FirstOrDefault(d => d.Name.LocalName == "CodigoVerificacao");
            var DataEmissaoNFSe = xe.Descendants().FirstOrDefault(d => d.Name.LocalName == "DataEmissao");

            // Retorno NFSE
            string msgRetornoNota =
                "NFSe" + csv +
                (NumeroNFSe != null ? NumeroNFSe.Value : string.Empty) + csv +
                (CodigoVerificacaoNFSe != null ? CodigoVerificacaoNFSe.Value : string.Empty) + csv +
                (DataEmissaoNFSe != null ? DataEmissaoNFSe.Value : string.Empty) + csv +
                string.Empty + csv +     // Link da Nota
                string.Empty + csv +     // Numero do Rps
                string.Empty + csv +     // Serie do Rps
                string.Empty + csv +     // Tipo do Rps
                string.Empty + csv +     // Data de emissão do Rps
                string.Empty + csv;      // Natureza da operação 

            return msgRetornoNota;
        }
    }

}
