/*
 * Turns XML replies from a municipal NFS-e web service into pipe-separated text lines.
 * GetProtocolo reads the root element name and hands the XML to one of four parsers. Each parser
 * deserializes the XML through LoadObject into a generated reply type and builds lines such as
 * "Protocolo|...", "Situacao|..." or "NFSe|...". All four parsers add "MensagemRetorno|..." lines
 * through ProcessarListaMensagemRetorno. The only shared state is the separator held in csv.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using SharedUtils;
using System.ServiceModel;
using System.Web.Services.Protocols;
using log4net;

namespace RenriDex.SalvadorBAV10
{
    internal class ProtocoloSalvadorBAV10
    {
        #region Métodos Internos

        /// <summary>
        /// Returns null when value is null or empty. Otherwise it returns an instance of objType
        /// read by a new XmlSerializer, and callers cast that result straight to the reply type
        /// they expect.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            XmlSerializer serializer = new XmlSerializer(objType);
            if (!string.IsNullOrEmpty(value))
            {
                StringReader reader = new StringReader(value);
                return serializer.Deserialize(reader);
            }
            return null;
        }

        /// <summary>
        /// Field separator for every output line. Each line ends with a trailing separator before
        /// Environment.NewLine.
        /// </summary>
        private static string csv = "|";

        /// <summary>
        /// Writes one "MensagemRetorno|Codigo|Mensagem|Correcao|" line per message, so the output
        /// has as many message lines as the array has entries. Line breaks inside Mensagem and
        /// Correcao are replaced with the empty vChrTmp, which keeps each message on one line. For
        /// example, "Erro\r\nno campo" becomes "Errono campo".
        /// </summary>
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            string xRetorno = string.Empty;
            string vChrTmp = string.Empty;
            foreach (tcMensagemRetorno mr in tcMsgRet)
            {
                // A message is printed as-is when any one of its three fields is non-empty. Null
                // fields among them then concatenate as empty text. A message with all three
                // fields empty gets the fixed placeholder line instead.
                if ((!string.IsNullOrEmpty(mr.Codigo)) || (!string.IsNullOrEmpty(mr.Correcao)) || (!string.IsNullOrEmpty(mr.Mensagem)))
                {
                    xRetorno += "MensagemRetorno" + csv + mr.Codigo + csv + (mr.Mensagem != null ? mr.Mensagem.Replace("\r\n", vChrTmp).Replace("\n", vChrTmp).Replace("\r", vChrTmp) : string.Empty) + csv + (mr.Correcao != null ? mr.Correcao.Replace("\r\n", vChrTmp).Replace("\n", vChrTmp).Replace("\r", vChrTmp) : string.Empty) + csv + Environment.NewLine;
                }
                else { xRetorno += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv + "<Correcao>Vazia...Retorno do Município sem informações." + csv + Environment.NewLine; }
            }
            return xRetorno;
        }

        /// <summary>
        /// A list with no MensagemRetorno array still yields one line, the same placeholder that
        /// ProcessarMensagemRetorno uses for an empty message.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            string xRetorno = string.Empty;
            if (lmr.MensagemRetorno != null)
            {
                xRetorno += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else { xRetorno += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv + "<Correcao>Vazia...Retorno do Município sem informações." + csv + Environment.NewLine; }
            return xRetorno;
        }

        /// <summary>
        /// Items and ItemsElementName are parallel arrays from the XML choice element. The name at
        /// index i decides how Items[i] is cast. Message lines are collected separately and are
        /// appended after the Protocolo line.
        /// </summary>
        private static string retEnviarLoteRpsResposta(string xml)
        {
            string result = string.Empty;
            string DetalheMsgRet = string.Empty;
            EnviarLoteRpsResposta retorno = (EnviarLoteRpsResposta)LoadObject(xml, typeof(EnviarLoteRpsResposta));
            string vProtocolo = string.Empty;
            string vDatPro = string.Empty;
            string vNroLot = string.Empty;
            for (int i = 0; i < retorno.Items.Length; i++)
            {
                switch (retorno.ItemsElementName[i])
                {
                    case ItemsChoiceType3.Protocolo:
                        vProtocolo = (string)retorno.Items[i];
                        break;
                    case ItemsChoiceType3.DataRecebimento:
                        // The date is formatted only when its string form is non-empty; otherwise
                        // vDatPro stays empty.
                        if (!string.IsNullOrEmpty(retorno.Items[i].ToString())) vDatPro = ConvertUtils.FormatDate((DateTime)retorno.Items[i]);
                        break;
                    case ItemsChoiceType3.NumeroLote:
                        vNroLot = (string)retorno.Items[i];
                        break;
                    case ItemsChoiceType3.ListaMensagemRetorno:
                        DetalheMsgRet += ProcessarListaMensagemRetorno((ListaMensagemRetorno)retorno.Items[i]);
                        break;
                }
            }
            // The Protocolo line is written only if at least one of the three values is non-empty.
            // Its field order is lot number, date, protocol. For example, lot "15" and protocol
            // "ABC" give "Protocolo|15|<date>|ABC|".
            if ((vProtocolo + vDatPro + vNroLot).Length > 0) result += "Protocolo" + csv + vNroLot + csv + vDatPro + csv + vProtocolo + csv + Environment.NewLine;
            result += DetalheMsgRet;
            return result;
        }

        /// <summary>
        /// Items mixes three kinds of entry. Strings go onto the Situacao line, sbyte values become
        /// a status code and label, and message lists are gathered into result2.
        /// </summary>
        private static string retConsultarSituacaoLoteRpsResposta(string xml)
        {
            string result = string.Empty;
            string result1 = "Situacao" + csv;
            string result2 = string.Empty;
            string result3 = string.Empty;

            ConsultarSituacaoLoteRpsResposta retorno = (ConsultarSituacaoLoteRpsResposta)LoadObject(xml, typeof(ConsultarSituacaoLoteRpsResposta));
            for (int i = 0; i < retorno.Items.Length; i++)
            {
                if (retorno.Items[i] is ListaMensagemRetorno)
                {
                    result2 += ProcessarListaMensagemRetorno((ListaMensagemRetorno)retorno.Items[i]);
                }
                else if (retorno.Items[i] is string)
                {
                    // An empty string still takes a column, written as a single space, so the
                    // positions of the later fields do not shift.
                    result1 += (!string.IsNullOrEmpty(retorno.Items[i].ToString()) ? retorno.Items[i] + csv : " " + csv);
                }
                else if (retorno.Items[i] is sbyte)
                {
                    // Status values 1 to 4 get a code and a Portuguese label. For example, 3
                    // yields "3|Processado com Erro|", while an unlisted value such as 5 yields
                    // only "5|".
                    switch (retorno.Items[i].ToString())
                    {
                        case "1":
                            result3 += "1" + csv + "Não Recebido" + csv;
                            break;
                        case "2":
                            result3 += "2" + csv + "Não Processado" + csv;
                            break;
                        case "3":
                            result3 += "3" + csv + "Processado com Erro" + csv;
                            break;
                        case "4":
                            result3 += "4" + csv + "Processado com Sucesso" + csv;
                            break;
                        default:
                            result3 += retorno.Items[i].ToString() + csv;
                            break;
                    }
                    // result is reassigned from result3 each time, so if several status values
                    // appear, their fields build up on one line that ends with a single newline.
                    result = result3 + Environment.NewLine;
                }
            }
            // The Situacao fields and the status share one line, and message lines follow it. A
            // reply with no status, such as an error reply, gives the message lines alone.
            result1 = (result.Length > 0 ? result1 + result : string.Empty) + result2;
            return result1;
        }

        /// <summary>
        /// Item holds either a message list or a list of NFS-e, never both. The message lines come
        /// first in the returned text, and any NFSe lines follow, one per CompNfse entry.
        /// </summary>
        private static string retConsultarLoteRpsResposta(string xml)
        {
            string result = string.Empty;
            string retMsg = string.Empty;
            ConsultarLoteRpsResposta retorno = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));

            if (retorno.Item is ListaMensagemRetorno)
            {
                retMsg += ProcessarListaMensagemRetorno((ListaMensagemRetorno)retorno.Item);
            }
            else if (retorno.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                foreach (tcCompNfse cc in ((ConsultarLoteRpsRespostaListaNfse)retorno.Item).CompNfse)
                {
                    // The columns are Numero, CodigoVerificacao, the formatted DataEmissao, then
                    // the RPS Tipo, Serie and Numero.
                    result += "NFSe" + csv + cc.Nfse.InfNfse.Numero + csv + cc.Nfse.InfNfse.CodigoVerificacao + csv + ConvertUtils.FormatDate(cc.Nfse.InfNfse.DataEmissao) + csv + cc.Nfse.InfNfse.IdentificacaoRps.Tipo + csv
                                + cc.Nfse.InfNfse.IdentificacaoRps.Serie + csv + cc.Nfse.InfNfse.IdentificacaoRps.Numero + csv;
                    // This extra separator leaves an empty column between the RPS number and
                    // NfseSubstituida, which keeps the column layout fixed.
                    result += csv;
                    result += cc.Nfse.InfNfse.NfseSubstituida + csv;
                    // When there is no substitution block, an empty column stands in place of
                    // NfseSubstituidora, so every NFSe line has the same number of fields.
                    if (cc.NfseSubstituicao != null && cc.NfseSubstituicao.SubstituicaoNfse != null)
                        result += cc.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else result += csv;
                    result += Environment.NewLine;
                }
            }
            
            return retMsg + result;
        }

        /// <summary>
        /// Builds the same NFSe line layout as retConsultarLoteRpsResposta, but for a single
        /// tcCompNfse. If Item is neither a message list nor a tcCompNfse, the result is an empty
        /// string.
        /// </summary>
        private static string retConsultarNfseRpsResposta(string xml)
        {
            string retMsg = string.Empty;
            string result = string.Empty;
            ConsultarNfseRpsResposta retorno = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

            if (retorno.Item is ListaMensagemRetorno)
            {
                retMsg = ProcessarListaMensagemRetorno((ListaMensagemRetorno)retorno.Item);
            }
            else if (retorno.Item is tcCompNfse)
            {
                tcCompNfse tc = (tcCompNfse)retorno.Item;
                result += "NFSe" + csv + tc.Nfse.InfNfse.Numero + csv + tc.Nfse.InfNfse.CodigoVerificacao + csv 
                    + ConvertUtils.FormatDate(tc.Nfse.InfNfse.DataEmissao) + csv + tc.Nfse.InfNfse.IdentificacaoRps.Tipo 
                    + csv + tc.Nfse.InfNfse.IdentificacaoRps.Serie + csv + tc.Nfse.InfNfse.IdentificacaoRps.Numero + csv;
                result += csv;
                result += tc.Nfse.InfNfse.NfseSubstituida + csv;
                if (tc.NfseSubstituicao != null && tc.NfseSubstituicao.SubstituicaoNfse != null)
                    result += tc.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else result += csv;
                result += Environment.NewLine;
            }
            return retMsg + result;
        }

        /// <summary>
        /// ObterXmlRoot gives the root element name, and that name chooses the parser. A
        /// RetNfseEasy root means the reply is already in the framework's own error format, so it
        /// is deserialized and printed through MsgErrToStringTxt.
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            switch (RenriDex.FrameWork.ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno))
            {
                case "EnviarLoteRpsResposta":
                    return retEnviarLoteRpsResposta(xmlRetorno);

                case "ConsultarSituacaoLoteRpsResposta":
                    return retConsultarSituacaoLoteRpsResposta(xmlRetorno);

                case "ConsultarLoteRpsResposta":
                    return retConsultarLoteRpsResposta(xmlRetorno);
    
                case "ConsultarNfseRpsResposta":                    
                    return retConsultarNfseRpsResposta(xmlRetorno);

                case "RetNfseEasy":
                    RenriDex.FrameWork.RetNfseEasy RetEasy = (RenriDex.FrameWork.RetNfseEasy)LoadObject(xmlRetorno, typeof(RenriDex.FrameWork.RetNfseEasy));
                    return RetEasy.MsgErrToStringTxt();

                default:
                    // For any other root, this builds a RetNfseEasy with the fixed code -1046
                    // message. The received XML is wrapped in CDATA so it passes through
                    // unchanged, and it is then converted the same way as in the RetNfseEasy case.
                    RenriDex.FrameWork.RetNfseEasy RetEasy2 = new RenriDex.FrameWork.RetNfseEasy(@"MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return RetEasy2.MsgErrToStringTxt();
            }
        }
        #endregion
    }
}
