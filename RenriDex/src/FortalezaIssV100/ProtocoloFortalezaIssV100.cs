/*
 * Converts NFS-e response XML into pipe-separated text lines, one record per line. GetProtocolo
 * dispatches on the root element name. Most converters deserialize into generated types with
 * LoadObject, while the cancellation reply is walked node by node with XmlDocument. Error lists
 * run through ProcessarListaMensagemRetorno and ProcessarMensagemRetorno, which write a
 * placeholder line for empty messages. Each converter joins its protocol, situation, NFSe,
 * cancellation and message lines in a fixed order, and a csv separator follows every field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;
using RenriDex.FrameWork;
using SharedUtils;

namespace RenriDex.FortalezaIssV100
{
    /// <summary>
    /// All members are static, and the only shared value is the csv separator.
    /// </summary>
    internal class ProtocoloFortalezaIssV100: ProjetoBase
    {
        /// <summary>
        /// Null or empty input returns null. A root that does not match objType makes Deserialize
        /// throw InvalidOperationException.
        /// </summary>
        private static object LoadObject(string value, Type objType)
        {
            XmlSerializer serializer = new XmlSerializer(objType);

            if (!String.IsNullOrEmpty(value))
            {
                StringReader read = new StringReader(value);
                return serializer.Deserialize(read);
            }

            return null;
        }
        /// <summary>
        /// Works like LoadObject but is fixed to RetNfseEasy.
        /// </summary>
        private static object LoadObjectRetNfseEasy(string value)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(RetNfseEasy));

            if (!String.IsNullOrEmpty(value))
            {
                StringReader read = new StringReader(value);
                return serializer.Deserialize(read);
            }

            return null;
        }
        
        /// <summary>
        /// Does not accept null, because foreach over a null sequence throws
        /// NullReferenceException, so the guard in ProcessarListaMensagemRetorno is needed. An
        /// empty sequence returns an empty string. Each element gives one line, and line breaks in
        /// Mensagem and Correcao are removed because quebradeLinha is empty.
        /// </summary>
        private static string ProcessarMensagemRetorno(IEnumerable<tcMensagemRetorno> tcMsgRet)
        {
            string ret = String.Empty;
            string quebradeLinha = String.Empty;

            foreach (tcMensagemRetorno mens in tcMsgRet)
            {
                if (!String.IsNullOrEmpty(mens.Codigo) || !String.IsNullOrEmpty(mens.Correcao) || !String.IsNullOrEmpty(mens.Mensagem))
                {
                    // A missing Mensagem or Correcao is written as an empty field.
                    ret += "MensagemRetorno" + csv + mens.Codigo + csv + (mens.Mensagem ?? String.Empty).Replace("\r\n", quebradeLinha).Replace("\n", quebradeLinha).Replace("\r", quebradeLinha) + csv +
                           (mens.Correcao != null ? mens.Correcao.Replace("\r\n", quebradeLinha).Replace("\n", quebradeLinha).Replace("\r", quebradeLinha) : String.Empty) + csv +
                           Environment.NewLine;
                }
                else
                {
                    ret += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv + "<Correcao>Vazia...Retorno do Município sem informações." + csv +
                           Environment.NewLine;

                }
            }

            return ret;
        }
        /// <summary>
        /// A null MensagemRetorno yields the placeholder line, so an error list that is present but
        /// empty still produces one record.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            string ret = String.Empty;

            if (lmr.MensagemRetorno != null)
            {
                ret += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                ret += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv + "<Correcao>Vazia...Retorno do Município sem informações." + csv + Environment.NewLine;
            }

            return ret;
        }
        /// <summary>
        /// Produces 'Protocolo|NumeroLote|DataRecebimento|Protocolo|' followed by any message
        /// lines.
        /// </summary>
        private static string retEnviarLoteRpsResposta(string xml)
        {
            string ret = String.Empty;
            string mensagensRetorno = String.Empty;

            // The text passes through FormatarUtils.TrocarUTF16_UTF8 before it is deserialized.
            xml = FormatarUtils.TrocarUTF16_UTF8(xml);

            EnviarLoteRpsResposta objLoteRpsResposta = (EnviarLoteRpsResposta)LoadObject(xml, typeof(EnviarLoteRpsResposta));
            string protocolo = String.Empty;
            string dataRecebimento = String.Empty;
            string numeroLote = String.Empty;

            // Items and ItemsElementName are parallel arrays from an XML choice. The name at index
            // i tells which element Items[i] came from, which matters because Protocolo and
            // NumeroLote are both strings. Items must be non-null.
            for (int i = 0; i < objLoteRpsResposta.Items.Length; i++)
            {
                switch (objLoteRpsResposta.ItemsElementName[i])
                {
                    case ItemsChoiceType3.Protocolo:
                        protocolo = (string)objLoteRpsResposta.Items[i];
                        break;
                    case ItemsChoiceType3.DataRecebimento:
                        // DataRecebimento arrives as a DateTime and is written through
                        // ConvertUtils.FormatDate.
                        if (!String.IsNullOrEmpty(((DateTime)objLoteRpsResposta.Items[i]).ToString(CultureInfo.InvariantCulture))) dataRecebimento = ConvertUtils.FormatDate((DateTime)objLoteRpsResposta.Items[i]);
                        break;
                    case ItemsChoiceType3.NumeroLote:
                        numeroLote = (string)objLoteRpsResposta.Items[i];
                        break;
                    case ItemsChoiceType3.ListaMensagemRetorno:
                        mensagensRetorno += ProcessarListaMensagemRetorno((ListaMensagemRetorno)objLoteRpsResposta.Items[i]);
                        break;
                }
            }

            // The Protocolo line is written when any one of the three values was found. For
            // example, finding only NumeroLote '12' gives 'Protocolo|12|||'.
            if (protocolo.Length + dataRecebimento.Length + numeroLote.Length > 0)
                ret += "Protocolo" + csv + numeroLote + csv + dataRecebimento + csv + protocolo + csv + Environment.NewLine;

            return ret + mensagensRetorno;
        }
        /// <summary>
        /// Builds one Situacao line from the items in document order. String items are appended
        /// after 'Situacao|', then the sbyte situation code follows with its description, and
        /// message lines come after that line.
        /// </summary>
        private static string retConsultarSituacaoLoteRpsResposta(string xml)
        {
            string retorno = String.Empty;
            // For a string item '15' and code 4, the line is 'Situacao|15|4|Processado com
            // Sucesso|' plus a newline.
            string ret1 = "Situacao" + csv;
            string ret2 = String.Empty;
            string ret3 = String.Empty;

            ConsultarSituacaoLoteRpsResposta objSituacao = (ConsultarSituacaoLoteRpsResposta)LoadObject(xml, typeof(ConsultarSituacaoLoteRpsResposta));
            // A null Items array leaves only 'Situacao|' and a newline.
            if (objSituacao.Items != null)
            {
                for (int i = 0; i < objSituacao.Items.Length; i++)
                {
                    if (objSituacao.Items[i] is ListaMensagemRetorno)
                    {
                        ret2 += ProcessarListaMensagemRetorno((ListaMensagemRetorno)objSituacao.Items[i]);
                    }
                    else if (objSituacao.Items[i] is string)
                    {
                        // An empty string is written as a single space, giving 'Situacao| |'.
                        ret1 += (!String.IsNullOrEmpty(objSituacao.Items[i].ToString()) ? objSituacao.Items[i] : " ") + csv;
                    }
                    else if (objSituacao.Items[i] is sbyte)
                    {
                        // Codes 1 to 4 get a description, and any other value is written alone, so
                        // 7 gives '7|'.
                        switch (objSituacao.Items[i].ToString())
                        {
                            case "1":
                                ret3 += "1" + csv + "Não Recebido" + csv;
                                break;
                            case "2":
                                ret3 += "2" + csv + "Não Processado" + csv;
                                break;
                            case "3":
                                ret3 += "3" + csv + "Processado com Erro" + csv;
                                break;
                            case "4":
                                ret3 += "4" + csv + "Processado com Sucesso" + csv;
                                break;

                            default:
                                ret3 += objSituacao.Items[i] + csv;
                                break;
                        }

                        // ret3 accumulates across sbyte items, so retorno holds every code seen so
                        // far plus one newline.
                        retorno = ret3 + Environment.NewLine;
                    }
                }
            }

            // With no sbyte item, "Situacao|..." still ends with a newline before any message lines.
            return ret1 + (retorno.Length > 0 ? retorno : Environment.NewLine) + ret2;
        }
        /// <summary>
        /// Error lines come first, then one NFSe line per CompNfse. In this layout, the RPS
        /// identification sits directly under InfNfse.
        /// </summary>
        private static string retConsultarLoteRpsResposta(string xml)
        {
            string ret = String.Empty;
            string mensagemRet = String.Empty;

            ConsultarLoteRpsResposta objLoteRps = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));
            if (objLoteRps.Item is ListaMensagemRetorno)
            {
                mensagemRet += ProcessarListaMensagemRetorno((ListaMensagemRetorno)objLoteRps.Item);
            }
            else if (objLoteRps.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                foreach (tcCompNfse NF in ((ConsultarLoteRpsRespostaListaNfse) objLoteRps.Item).CompNfse)
                {
                    ret += "NFSe" + csv + NF.Nfse.InfNfse.Numero + csv + // Número
                           NF.Nfse.InfNfse.CodigoVerificacao + csv + // CodigoVerificação
                           ConvertUtils.FormatDate(NF.Nfse.InfNfse.DataEmissao) + csv + // Data de emissão
                           NF.Nfse.InfNfse.IdentificacaoRps.Tipo + csv + // Tipo da NF
                           NF.Nfse.InfNfse.IdentificacaoRps.Serie + csv + // Série da NF
                           NF.Nfse.InfNfse.IdentificacaoRps.Numero + csv; // Número da NF

                    // Both NfseCancelamento and Confirmacao must be non-null for the date to be
                    // written, and InfConfirmacaoCancelamento is then expected to be present.
                    if (NF.NfseCancelamento != null && NF.NfseCancelamento.Confirmacao != null)// Cancelamento
                        ret += ConvertUtils.FormatDate(NF.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.DataHora) + csv;
                    else ret += csv;

                    ret += NF.Nfse.InfNfse.NfseSubstituida + csv;  // Nota Exercício

                    if (NF.NfseSubstituicao != null && NF.NfseSubstituicao.SubstituicaoNfse != null)
                        ret += NF.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else ret += csv;

                    ret += Environment.NewLine;
                }
            }

            return mensagemRet + ret;
        }

        /// <summary>
        /// Parses the cancellation reply by position instead of through a generated type. The first
        /// child of the root counts as success only when its text is exactly 'true'.
        /// </summary>
        private static string retCancelarNfseResposta(string xml)
        {
            // PreserveWhitespace false drops whitespace-only text nodes, which the
            // FirstChild/NextSibling walk would otherwise count as children. A null XmlResolver
            // keeps LoadXml from resolving external DTDs or entities.
            XmlDocument xmlRetorno = new XmlDocument
                                         {
                                             PreserveWhitespace = false,
                                             XmlResolver = null
                                         };
            xmlRetorno.LoadXml(xml);

            XmlElement root = xmlRetorno.DocumentElement;
            string ret = String.Empty;

            if (root != null)
            {
                XmlNode node = root.FirstChild;

                // On success the line is 'Cancelamento|', then the second child's text (or
                // 'InvalidDateTime ' when it is missing), then five empty fields. A second child
                // 'X', for example, gives 'Cancelamento|X||||||'.
                if (node != null && node.InnerText == "true")
                {
                    ret = "Cancelamento" + csv;
                    node = node.NextSibling;
                    ret += node != null ? node.InnerText + csv : "InvalidDateTime " + csv;
                    ret += csv + csv + csv + csv + csv + Environment.NewLine;
                    // Steps to the third child, which is the message list.
                    if (node != null)
                        node = node.NextSibling;
                }
                else
                {
                    // On failure the message list is the first child that holds elements.
                    while (node != null && !(node.FirstChild is XmlElement))
                        node = node.NextSibling;
                }

                // The node reached is written as one 'MensagemRetorno|' line, with each child's
                // InnerText as a field. Only this one node is read, so later siblings are ignored.
                if (node != null)
                {
                    ret += "MensagemRetorno" + csv;
                    foreach (XmlNode child in node)
                        ret += child.InnerText + csv;

                    ret += Environment.NewLine;
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns either the error lines or one NFSe line for the single tcCompNfse. Any other
        /// Item type gives an empty string.
        /// </summary>
        private static string retConsultarNfseRpsResposta(string xml)
        {
            string ret = String.Empty;
            string retorno = String.Empty;

            ConsultarNfseRpsResposta objConsultarNfseRpsResposta = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

            if (objConsultarNfseRpsResposta.Item is ListaMensagemRetorno)
                ret = ProcessarListaMensagemRetorno((ListaMensagemRetorno)objConsultarNfseRpsResposta.Item);

            else if (objConsultarNfseRpsResposta.Item is tcCompNfse)
            {
                tcCompNfse CompNfseRPS = (tcCompNfse)objConsultarNfseRpsResposta.Item;
                retorno += "NFSe" + csv + CompNfseRPS.Nfse.InfNfse.Numero + csv +  // Número
                           CompNfseRPS.Nfse.InfNfse.CodigoVerificacao + csv + // CodigoVerificação
                           ConvertUtils.FormatDate(CompNfseRPS.Nfse.InfNfse.DataEmissao) + csv + // Data de emissão
                           CompNfseRPS.Nfse.InfNfse.IdentificacaoRps.Tipo + csv + // Tipo da NF
                           CompNfseRPS.Nfse.InfNfse.IdentificacaoRps.Serie + csv + // Série da NF
                           CompNfseRPS.Nfse.InfNfse.IdentificacaoRps.Numero + csv; // Número da NF

                if (CompNfseRPS.NfseCancelamento != null && CompNfseRPS.NfseCancelamento.Confirmacao != null)// Cancelamento
                    retorno += ConvertUtils.FormatDate(CompNfseRPS.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.DataHora) + csv;
                else retorno += csv;

                retorno += CompNfseRPS.Nfse.InfNfse.NfseSubstituida + csv;  // Nota Exercício

                if (CompNfseRPS.NfseSubstituicao != null && CompNfseRPS.NfseSubstituicao.SubstituicaoNfse != null)
                    retorno += CompNfseRPS.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else retorno += csv;

                retorno += Environment.NewLine;
            }

            return ret + retorno;
        }

        /// <summary>
        /// Chooses the converter by the string ProcessarLicencaEasy.ObterXmlRoot returns. Each
        /// supported root needs its own case here.
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            switch (ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno))
            {
                case "EnviarLoteRpsResposta":
                    return retEnviarLoteRpsResposta(xmlRetorno);
                case "ConsultarSituacaoLoteRpsResposta":
                    return retConsultarSituacaoLoteRpsResposta(xmlRetorno);
                case "ConsultarLoteRpsResposta":
                    return retConsultarLoteRpsResposta(xmlRetorno);
                case "CancelarNfseResposta":
                    return retCancelarNfseResposta(xmlRetorno);
                case "ConsultarNfseRpsResposta":
                    return retConsultarNfseRpsResposta(xmlRetorno);
            
        #region RetNfseEasy - Projeto Base
                case "RetNfseEasy":
                    RetNfseEasy RetEasy = (RetNfseEasy)LoadObjectRetNfseEasy(xmlRetorno);
                    return RetEasy.MsgErrToStringTxt();
            #endregion
                // An unhandled root returns a MensagemNfseEasy record with code -1046, carrying
                // the received XML in a CDATA section.
                default:
                    RetNfseEasy Ret = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |",
                                                      " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return Ret.MsgErrToStringTxt();
            }
        }

        /// <summary>
        /// Separator written after every field, so each line ends with '|'.
        /// </summary>
        private static string csv = "|";
    }
}
