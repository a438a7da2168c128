/*
 * Turns an XML response from the Nota Imperial web service into pipe-separated text lines.
 * GetProtocolo picks a converter by the response's root name, and each converter deserializes the
 * XML with LoadObject into its response type. On success a converter builds a fixed-layout record;
 * on failure it writes one MensagemRetorno line per returned message. Unknown roots fall back to a
 * RetNfseEasy error text that carries the original XML.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace RenriDex.NotaImperial
{
    class ProtocoloNotaImperial : ProjetoBase
    {
        /// <summary>
        /// Field separator shared by every format string below, so all output lines use the same
        /// delimiter.
        /// </summary>
        private static string csv = "|";

        /// <summary>
        /// Retorna os Protocolos no formato CSV
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            // The value ObterXmlRoot returns for the response is compared with four known names;
            // any other value goes to the default branch.
            switch (FrameWork.ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno))
            {
                case "Sdt_ProcessarpsOut":
                    return ProcessarSdtProcessarpsOut(xmlRetorno);
                case "SDT_ConsultaNotasProtocoloOut":
                    return ProcessarSdtConsultaNotasProtocoloOut(xmlRetorno);
                case "Sdt_RetornoCancelaNFE":
                    return ProcessarSdtRetornoCancelaNfe(xmlRetorno);
                case "RetNfseEasy":
                    // Here the response is already in the RetNfseEasy shape, so it is deserialized
                    // and that object renders its own text.
                    FrameWork.RetNfseEasy nfse = (FrameWork.RetNfseEasy)LoadObject(xmlRetorno, typeof(FrameWork.RetNfseEasy));
                    return nfse.MsgErrToStringTxt();
                default:
                    // Unsupported responses still yield text: a fixed error line (code -1046) plus
                    // the received XML wrapped in a CDATA section.
                    FrameWork.RetNfseEasy ret = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return ret.MsgErrToStringTxt();
            }
        }

        internal static object LoadObject(string value, Type objType)
        {
            XmlSerializer xs = new XmlSerializer(objType);
            // A null or empty value returns null without reading anything; deserialization errors
            // in a non-empty value propagate to the caller.
            if(!string.IsNullOrEmpty(value))
            {
                StringReader sr = new StringReader(value);
                // The reader rejects documents that contain a DTD and resolves no external
                // resources.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(sr, settings))
                {
                    return xs.Deserialize(reader);
                }
            }
            return null;    
        }

        #region ProcessarNotaImperial

        /// <summary>
        /// Converte a resposta do web service da Nota Imperial de enviodelote3.0 no formato txt.
        /// </summary>
        /// <param name="xml">XML retorno do webservice de Webservice_gera_nfse_envia_lote_030</param>
        /// <returns>txt</returns>
        private static string ProcessarSdtProcessarpsOut(string xml)
        {
            wsNotaImperial.Sdt_ProcessarpsOut retorno = (wsNotaImperial.Sdt_ProcessarpsOut)LoadObject(xml, typeof(wsNotaImperial.Sdt_ProcessarpsOut));

            // Retorno decides between the success record and the message list.
            if (retorno.Retorno)
            {
                // The date is the local machine's current date, not a value from the response. For
                // protocol 123 the output is "Protocolo||yyyy-MM-dd|123|", with no trailing
                // newline.
                return string.Format("Protocolo{2}{2}{0}{2}{1}{2}", DateTime.Now.ToString("yyyy-MM-dd"), retorno.Protocolo, csv);
            }
            else
            {
                string msgTxt = string.Empty;
                foreach (var item in retorno.Messages)
                {
                    // Each message becomes one line, e.g. Id 5 and Description "X" give
                    // "MensagemRetorno|5|X||" followed by a newline. An empty Messages list yields
                    // an empty string.
                    msgTxt += string.Format("MensagemRetorno{2}{0}{2}{1}{2}{2}", item.Id, item.Description, csv) + Environment.NewLine;
                }

                return msgTxt;
            }
        }

        /// <summary>
        /// Converte a resposta do web service da Nota Imperial de consultanotaprotocolo no formato txt.
        /// </summary>
        /// <param name="xml">XML retorno do webservice de Webservice_gera_nfse03_consulta020</param>
        /// <returns>txt</returns>
        private static string ProcessarSdtConsultaNotasProtocoloOut(string xml)
        {
            wsNotaImperial.SDT_ConsultaNotasProtocoloOut retorno = (wsNotaImperial.SDT_ConsultaNotasProtocoloOut)LoadObject(xml, typeof(wsNotaImperial.SDT_ConsultaNotasProtocoloOut));

            if (retorno.Retorno)
            {
                // Invoices are appended in the order of XML_Notas.Reg20; with no entries the
                // result is an empty string.
                string msgTxt = string.Empty;

                foreach (var item in retorno.XML_Notas.Reg20)
                {
                    // Layout is "NFSe|NumNf|CodVernf|DtEmiNf||SerRps|NumRps|||". Field positions
                    // are fixed by the empty slots, and each invoice ends with a line
                    // break.
                    msgTxt += string.Format("NFSe{5}{0}{5}{1}{5}{2}{5}{5}{3}{5}{4}{5}{5}{5}", item.NumNf, item.CodVernf, item.DtEmiNf, item.SerRps, item.NumRps, csv) + Environment.NewLine;
                }

                return msgTxt;
            }
            else
            {
                string msgTxt = string.Empty;
                foreach (var item in retorno.Messages)
                {
                    // Same message layout as the send-batch converter, so callers parse errors
                    // identically.
                    msgTxt += string.Format("MensagemRetorno{2}{0}{2}{1}{2}{2}", item.Id, item.Description, csv) + Environment.NewLine;
                }

                return msgTxt;
            }
        }

        /// <summary>
        /// Converte a resposta do web service da Nota Imperial de cancelanfe no formato txt.
        /// </summary>
        /// <param name="xml">XML retorno do webservice de Webservice_gera_nfse_cancela_nfe_030</param>
        /// <returns>txt</returns>
        private static string ProcessarSdtRetornoCancelaNfe(string xml)
        {
            wsNotaImperial.Sdt_RetornoCancelaNFE retorno = (wsNotaImperial.Sdt_RetornoCancelaNFE)LoadObject(xml, typeof(wsNotaImperial.Sdt_RetornoCancelaNFE));

            if (retorno.Retorno)
            {
                // Only the local conversion date is filled in: "Cancelamento|" + date + "||||||",
                // six trailing separators and no newline.
                return string.Format("Cancelamento{1}{0}{1}{1}{1}{1}{1}{1}", DateTime.Now.ToString("yyyy-MM-dd"), csv);
            }
            else
            {
                string msgTxt = string.Empty;
                foreach (var item in retorno.Messages)
                {
                    // Failure text uses the same MensagemRetorno layout as the other two
                    // converters.
                    msgTxt += string.Format("MensagemRetorno{2}{0}{2}{1}{2}{2}", item.Id, item.Description, csv) + Environment.NewLine;
                }

                return msgTxt;
            }
        }

        #endregion
    }
}
