/*
 * Turns an XML reply into a pipe-delimited text protocol. GetProtocolo picks a branch by the root
 * element name. A "retorno" document is deserialized and its NFS-e fields are joined, and a
 * "RetNfseEasy" document is deserialized and rendered by its own text method. Any other root
 * yields a fixed error message carrying the received XML. LoadObject is the shared deserializer
 * for both parsed branches.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using RenriDex.FrameWork;

namespace RenriDex.AtendenetV2
{
    internal class ProtocoloAtendenetV2 : ProjetoBase
    {
        /// <summary>
        /// Appended after every field, so each output line ends with a trailing "|".
        /// </summary>
        private static string csv = "|";

        internal static object LoadObject(string value, System.Type objType)
        {
            XmlSerializer xs = new XmlSerializer(objType);

            // Null or empty input returns null without creating a reader.
            if (!string.IsNullOrEmpty(value))
            {
                StringReader sr = new StringReader(value);
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs are ignored and no resolver is set, so external entities in the reply are
                // not fetched.
                settings.DtdProcessing = DtdProcessing.Ignore;
                settings.XmlResolver = null;

                using (XmlReader reader = XmlReader.Create(sr, settings))
                {
                    return xs.Deserialize(reader);
                }
            }
            else
            {
                return null;
            }
        }

        static string retEnviarLoteRpsResposta(string xml)
        {
            string prot = string.Empty;
            nsAtendenetV2.retorno retornoAtendenetV2 = (nsAtendenetV2.retorno)LoadObject(xml, typeof(nsAtendenetV2.retorno));

            prot = "Retorno" + csv;
            // Without a mensagem element the code field is skipped entirely, so later fields shift
            // one position left, e.g. "Retorno|123|..." instead of "Retorno|E1|123|...".
            if (retornoAtendenetV2.mensagem != null) prot += retornoAtendenetV2.mensagem.codigo + csv;
            prot += retornoAtendenetV2.numero_nfse + csv;
            prot += retornoAtendenetV2.serie_nfse + csv;
            prot += retornoAtendenetV2.data_nfse + csv;
            prot += retornoAtendenetV2.hora_nfse + csv;
            prot += retornoAtendenetV2.link_nfse + csv;
            prot += retornoAtendenetV2.cod_verificador_autenticidade + csv;

            return prot;
        }

        internal static string GetProtocolo(string xmlRetorno)
        {
            string xmlRoot = RenriDex.FrameWork.ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);

            switch (xmlRoot)
            {
                case "retorno":
                    return retEnviarLoteRpsResposta(xmlRetorno);
                case "RetNfseEasy":
                    RetNfseEasy retNfseEasy = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return retNfseEasy.MsgErrToStringTxt();
                default:
                    // The raw municipal reply is wrapped in CDATA so its markup stays literal
                    // inside the message.
                    RetNfseEasy retNfse = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return retNfse.MsgErrToStringTxt();
            }

        }


    }
}
