/*
 * Turns an XML reply from a municipal service-invoice (NFS-e) web service into pipe-separated text
 * lines. GetProtocolo reads the root element name and dispatches to one ret* method per reply
 * type. Most of these deserialize the reply into generated types through LoadObject and join the
 * fields with csv, one newline per record. Before lot and RPS queries are deserialized,
 * CorrigeTagsDataTime and ProcessarCompNfse rewrite their date tags in the raw XML. Cancellation
 * replies are read by element position from an XmlDocument, and every message list goes through
 * ProcessarListaMensagemRetorno, which writes MensagemRetorno lines.
 */
using nsGinfes30;
using RenriDex;
using RenriDex.FrameWork;
using SharedUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace RenriDex.GinfesV30
{
   internal class ProtocoloGinfesV30 : ProjetoBase
    {
        /// <summary>
        /// Field separator added after every field, so each record line ends with a trailing "|"
        /// just before its newline.
        /// </summary>
        private static string csv = "|";

    /// <summary>
    /// XmlTextReader that reports a fixed types namespace whenever the current node has none. This
    /// lets XmlSerializer match replies that omit namespace declarations to the generated classes;
    /// nodes that carry a namespace keep their own.
    /// </summary>
    private class GinfesV30ForcedXmlTextReader : XmlTextReader
    {
        public GinfesV30ForcedXmlTextReader(TextReader reader)
            : base(reader)
        {
            // With a null resolver, no external DTDs or entities are fetched while the reply is
            // read.
            XmlResolver = null;
        }

        public override string NamespaceURI
        {
            get
            {
                return string.IsNullOrEmpty(base.NamespaceURI) ? "http://www.ginfes.com.br/tipos_v03.xsd" : base.NamespaceURI;
            }
        }
    }


    //------------------------------------------------------------------------
      private static object LoadObject(string value, Type objType)
        {
            // Builds a serializer for the requested type. Null or empty text returns null instead
            // of throwing, and callers cast the result directly.
            XmlSerializer serializer = new XmlSerializer(objType);
            if (!string.IsNullOrEmpty(value))
            {
                StringReader sReader = new StringReader(value);
                return serializer.Deserialize(new GinfesV30ForcedXmlTextReader(sReader));
            }
            return null;
        }


        /// <summary>
        /// Unlike LoadObject, this reads through a plain StringReader, so no default namespace is
        /// supplied and RetNfseEasy must match the namespaces exactly as written.
        /// </summary>
        private static object LoadObjectRetNfseEasy(string value)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(RetNfseEasy));
            if (!string.IsNullOrEmpty(value))
            {
                StringReader sReader = new StringReader(value);
                return serializer.Deserialize(sReader);                
            }
            return null;
        }


        //------------------------------------------------------------------------
        private static string ProcessarMensagemRetorno(IEnumerable<tcMensagemRetorno> tcMsgRet)
        {
            // Builds one line per message, in the form
            // "MensagemRetorno|Codigo|Mensagem|Correcao|". An empty sequence returns an empty
            // string.
            string str = string.Empty;
            string replaceWith = string.Empty;
            foreach (tcMensagemRetorno retorno in tcMsgRet)
            {
                // A message whose three fields are all null or empty still produces a line, a
                // fixed placeholder, so the count of lines matches the count of messages.
                if (!string.IsNullOrEmpty(retorno.Codigo) || !string.IsNullOrEmpty(retorno.Correcao) || !string.IsNullOrEmpty(retorno.Mensagem))
                {
                    // Line breaks are removed from Mensagem and Correcao so each message stays on
                    // one output line. For example, Codigo "E4" with Mensagem "Lote\r\ninvalido"
                    // gives "MensagemRetorno|E4|Loteinvalido||".
                    str = str + "MensagemRetorno|" + retorno.Codigo + csv + ((retorno.Mensagem != null) ? retorno.Mensagem.Replace("\r\n", replaceWith).Replace("\n", replaceWith).Replace("\r", replaceWith) : string.Empty) + csv + ((retorno.Correcao != null) ? retorno.Correcao.Replace("\r\n", replaceWith).Replace("\n", replaceWith).Replace("\r", replaceWith) : string.Empty) + csv + Environment.NewLine;
                }
                else
                {
                    str = str + "MensagemRetorno|<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações.|" + Environment.NewLine;
                }
            }
            return str;
        }
        
        //------------------------------------------------------------------------
        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            string str = string.Empty;
            // A null array gives the placeholder line, while an empty array gives an empty string.
            if (lmr.MensagemRetorno != null)
            {
                str += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                str = str + "MensagemRetorno|<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações.|" + Environment.NewLine;
            }
            return str;
        }
        //------------------------------------------------------------------------
        private static string retEnviarLoteRpsResposta(string xml)
        {
            string str = string.Empty;
            string str2 = string.Empty;
            // Only this reply type passes through FormatarUtils.TrocarUTF16_UTF8 before it is
            // deserialized.
            xml = FormatarUtils.TrocarUTF16_UTF8(xml);
            EnviarLoteRpsResposta resposta = (EnviarLoteRpsResposta)LoadObject(xml, typeof(EnviarLoteRpsResposta));
            string protocolo = string.Empty;
            string dataRecebimento = string.Empty;
            string numeroLote = string.Empty;
            // Items and ItemsElementName are parallel arrays from an XML choice. The element name
            // at index i decides how Items[i] is cast, and unlisted names are skipped.
            for (int i = 0; i < resposta.Items.Length; i++)
            {
                switch (resposta.ItemsElementName[i])
                {
                    case ItemsChoiceType3.Protocolo:
                        protocolo = (string)resposta.Items[i];
                        break;

                    case ItemsChoiceType3.DataRecebimento:
                        if (!string.IsNullOrEmpty(((DateTime)resposta.Items[i]).ToString(CultureInfo.InvariantCulture)))
                            dataRecebimento = ConvertUtils.FormatDate((DateTime)resposta.Items[i]);
                        break;

                    case ItemsChoiceType3.NumeroLote:
                        numeroLote = (string)resposta.Items[i];
                        break;

                    case ItemsChoiceType3.ListaMensagemRetorno:
                        str2 += ProcessarListaMensagemRetorno((ListaMensagemRetorno)resposta.Items[i]);
                        break;
                }
            }
            // The Protocolo line is written only when at least one of the three values was found.
            // Its field order is lot, receipt date, then protocol. For example, lot "10" with
            // protocol "ABC" and no date gives "Protocolo|10||ABC|". Message lines follow it.
            if ((protocolo + dataRecebimento + numeroLote).Length > 0)
                str = str + "Protocolo|" + numeroLote + csv + dataRecebimento + csv + protocolo + csv + Environment.NewLine;
            return (str + str2);
        }
        //------------------------------------------------------------------------
        private static string retConsultarSituacaoLoteRpsResposta(string xml)
        {
            string str = string.Empty;
            // str2 starts with the Situacao label, and each string item is appended to it as a
            // field; an empty string becomes a single space. When a message list appears, str2 is
            // cleared, which drops the label and any strings gathered before it.
            string str2 = "Situacao|";
            string str3 = string.Empty;
            string str4 = string.Empty;
            ConsultarSituacaoLoteRpsResposta resposta = (ConsultarSituacaoLoteRpsResposta)LoadObject(xml, typeof(ConsultarSituacaoLoteRpsResposta));
            if (resposta.Items != null)
            {
                foreach (object obj2 in resposta.Items)
                {
                    if (obj2 is ListaMensagemRetorno)
                    {
                        str3 += ProcessarListaMensagemRetorno((ListaMensagemRetorno)obj2);
                        str2 = string.Empty;
                    }
                    else if (obj2 is string)
                        str2 = str2 + (!string.IsNullOrEmpty(obj2.ToString()) ? (obj2 + csv) : (" " + csv));
                    else if (obj2 is SByte)
                    {
                        // The sbyte status code is written as the code followed by its
                        // description. Codes outside 1–4 are written as the bare number. Each
                        // status item adds to str4, and str is rebuilt with a single newline after
                        // it.
                        switch (obj2.ToString())
                        {
                            case "1":
                                str4 = str4 + "1" + csv + "Não Recebido" + csv;
                                break;

                            case "2":
                                str4 = str4 + "2" + csv + "Não Processado" + csv;
                                break;

                            case "3":
                                str4 = str4 + "3" + csv + "Processado com Erro" + csv;
                                break;

                            case "4":
                                str4 = str4 + "4" + csv + "Processado com Sucesso" + csv;
                                break;

                            default:
                                str4 = str4 + obj2 + csv;
                                break;
                        }
                        str = str4 + Environment.NewLine;
                    }
                }
            }
            // There is no newline after str2, so the status continues the same line. For example,
            // Items "L1", "P9" and (sbyte)4 give "Situacao|L1|P9|4|Processado com Sucesso|"
            // followed by a newline.
            return (str2 + str + str3);
        }
        //------------------------------------------------------------------------
        private static string retConsultarLoteRpsResposta(string xml)
        {
            string str = string.Empty;
            string str2 = string.Empty;
            ConsultarLoteRpsResposta resposta = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));
            // Item is either a message list or an NFS-e list. Any other value returns an empty
            // string.
            if (resposta.Item is ListaMensagemRetorno)
            {
                str2 += ProcessarListaMensagemRetorno((ListaMensagemRetorno)resposta.Item);
            }
            else if (resposta.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                // Writes one NFSe line per CompNfse with these fields in order: Numero,
                // CodigoVerificacao, DataEmissao, RPS Tipo, RPS Serie, RPS Numero, cancellation
                // date, NfseSubstituida and NfseSubstituidora. Consumers read the fields by
                // position.
                foreach (tcCompNfse nfse in ((ConsultarLoteRpsRespostaListaNfse)resposta.Item).CompNfse)
                {
                    str = str + "NFSe" + csv + nfse.Nfse.InfNfse.Numero + csv + nfse.Nfse.InfNfse.CodigoVerificacao + csv + ConvertUtils.FormatDate(nfse.Nfse.InfNfse.DataEmissao) + csv + nfse.Nfse.InfNfse.IdentificacaoRps.Tipo + csv + nfse.Nfse.InfNfse.IdentificacaoRps.Serie + csv + nfse.Nfse.InfNfse.IdentificacaoRps.Numero + csv;
                    if ((nfse.NfseCancelamento != null) && (nfse.NfseCancelamento.Confirmacao != null))
                    {
                        str = str + ConvertUtils.FormatDate(nfse.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.DataHora) + csv;
                    }
                    else
                    {
                        // An absent cancellation still writes an empty field, which keeps the
                        // later columns in place.
                        str = str + csv;
                    }
                    str = str + nfse.Nfse.InfNfse.NfseSubstituida + csv;
                    if ((nfse.NfseSubstituicao != null) && (nfse.NfseSubstituicao.SubstituicaoNfse != null))
                    {
                        str = str + nfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    }
                    else
                    {
                        str = str + csv;
                    }
                    str = str + Environment.NewLine;
                }
            }
            // Message lines come before the NFSe lines.
            return (str2 + str);
        }
        //------------------------------------------------------------------------
        private static string retCancelarNfseResposta(string xml)
        {

            // This reply is read by position rather than by deserialization. The root's first
            // child is the success flag, its next sibling is the cancellation date, and the
            // sibling after that holds the messages.
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.PreserveWhitespace = false;
            doc.LoadXml(xml);
            XmlElement rootNode = doc.DocumentElement;            
            string str2 = string.Empty;
            if (rootNode != null)
            {
                XmlNode node3;
                XmlNode node2 = rootNode.FirstChild;
                // Only the exact text "true" counts as success; any other value skips the
                // Cancelamento line but still looks for messages.
                if (node2.InnerText == "true")
                {
                    str2 = "Cancelamento" + csv;
                    node3 = node2.NextSibling;
                    // When the date node is missing, the line starts with the "InvalidDateTime "
                    // field and has no Cancelamento label.
                    str2 = (node3 != null) ? (str2 + node3.InnerText + csv) : ("InvalidDateTime " + csv);
                    // Five empty fields pad the cancellation line after the date.
                    str2 = str2 + string.Empty + csv + string.Empty + csv + string.Empty + csv + string.Empty + csv + string.Empty + csv + Environment.NewLine;
                }
                else
                {
                    node3 = node2.NextSibling;
                }
                if (node3 != null)
                {
                    // The third child's children become the fields of a single MensagemRetorno
                    // line. For example, children holding "E1", "x" and "" give
                    // "MensagemRetorno|E1|x||".
                    node3 = node3.NextSibling;
                    if (node3 != null)
                    {
                        str2 = str2 + "MensagemRetorno" + csv;
                        foreach (XmlNode node in node3)
                        {
                            str2 = str2 + node.InnerText + csv;
                        }
                        str2 = str2 + Environment.NewLine;
                    }
                }
            }
            else
            {
                // With no root element, the result is a -1000 message line that carries the whole
                // received XML inside a CDATA section.
                str2 = str2 + "MensagemRetorno" + csv + "-1000" + csv + "Ocorreu algum erro na formatacao dos dados, retornando Xml recebido da PM. <![CDATA[" + xml + "]]>" + Environment.NewLine;
            }
            return str2;
        }
        //------------------------------------------------------------------------
        private static string retConsultarNfseRpsResposta(string xml)
        {
            string str = string.Empty;
            string str2 = string.Empty;
            // Item is either a message list, which goes to str, or a single CompNfse, which goes
            // to str2. The NFSe line has the same column layout as in retConsultarLoteRpsResposta.
            ConsultarNfseRpsResposta resposta = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));
            if (resposta.Item is ListaMensagemRetorno)
            {
                str = ProcessarListaMensagemRetorno((ListaMensagemRetorno)resposta.Item);
            }
            else if (resposta.Item is tcCompNfse)
            {
                tcCompNfse item = (tcCompNfse)resposta.Item;
                str2 = str2 + "NFSe" + csv + item.Nfse.InfNfse.Numero + csv + item.Nfse.InfNfse.CodigoVerificacao + csv + ConvertUtils.FormatDate(item.Nfse.InfNfse.DataEmissao) + csv + item.Nfse.InfNfse.IdentificacaoRps.Tipo + csv + item.Nfse.InfNfse.IdentificacaoRps.Serie + csv + item.Nfse.InfNfse.IdentificacaoRps.Numero + csv;
                if ((item.NfseCancelamento != null) && (item.NfseCancelamento.Confirmacao != null))
                {
                    str2 = str2 + ConvertUtils.FormatDate(item.NfseCancelamento.Confirmacao.InfConfirmacaoCancelamento.DataHora) + csv;
                }
                else
                {
                    str2 = str2 + csv;
                }
                str2 = str2 + item.Nfse.InfNfse.NfseSubstituida + csv;
                if ((item.NfseSubstituicao != null) && (item.NfseSubstituicao.SubstituicaoNfse != null))
                {
                    str2 = str2 + item.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                }
                else
                {
                    str2 = str2 + csv;
                }
                str2 = str2 + Environment.NewLine;
            }
            return (str + str2);
        }

        //======================================================================


        //------------------------------------------------------------------------
        private static string CorrigeTagsDataTime(string _xml, string _path)
        {
            // Loads the reply, rewrites its date tags in place and returns the re-serialized XML.
            // With "ListaNfse", the root's first child is the list and each of its children is one
            // CompNfse. With "CompNfse", the root's first child is the CompNfse itself. Any other
            // _path returns the document re-serialized with no changes.
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.PreserveWhitespace = false;
            doc.LoadXml(_xml);
            XmlElement rootNode = doc.DocumentElement;
            XmlNode node3 = rootNode.FirstChild; //ConsultarLoteRpsRespostaListaNfse
            if (_path.Equals("ListaNfse"))
            {
                XmlNodeList chilCompNfse = node3.ChildNodes;
                foreach (XmlNode compNfse2 in chilCompNfse)
                {
                    ProcessarCompNfse(compNfse2);
                }//foreach (XmlNode compNfse2 in chilCompNfse)
                
            }//if (_path.Equals("ListaNfse"))
            else if (_path.Equals("CompNfse"))
            {
                ProcessarCompNfse(node3);                
            }

            // InnerXml serializes the edited document. Because whitespace was not preserved on
            // load, the result can differ in layout from the input.
            _xml = doc.InnerXml.Trim();

            return _xml;
        }//private static string CorrigeTagsDataTime(string str)

        //------------------------------------------------------------------------
        private static void ProcessarCompNfse(XmlNode compNfse)
        {

            // Walks two levels down from the CompNfse node. The prefix of the node found there is
            // reused to build the prefixed names searched for below, such as "ns1:DataEmissao".
            XmlNode node1 = compNfse.FirstChild.FirstChild;
            string sPrefix = node1.Prefix; // "ns1"

            CultureInfo cInfo = CultureInfo.InvariantCulture;
            DateTime dtDeterminada;

            //ns1:DataEmissao
            XmlNode nodDataEmissao1 = XmlUtils.FindXmlNode(node1, sPrefix + ":DataEmissao");
            if (nodDataEmissao1 != null)
            {
                // Parsed with the invariant culture. On success the text is rewritten through
                // FormatDate; on failure the error is logged and a fixed date and time replaces
                // the text, so later deserialization still finds a value.
                if (DateTime.TryParse(nodDataEmissao1.InnerText, cInfo, DateTimeStyles.None, out dtDeterminada))
                {
                    nodDataEmissao1.InnerText = ConvertUtils.FormatDate(dtDeterminada);                    
                }
                else
                {
                    ProjetoBase.Log.Error(string.Format("Formato recebido difere do modelo manual ABRASF. Recebido DataEmissao[{0}].Gravando 2000-01-01.", nodDataEmissao1.InnerText));
                    nodDataEmissao1.InnerText = "2001-01-01T00:00:00";
                }
            }//if (nodDataEmissao != null)

            //ns1:DataEmissaoRps
            XmlNode nodDataEmissaoRP = XmlUtils.FindXmlNode(node1, sPrefix + ":DataEmissaoRps");
            if (nodDataEmissaoRP != null)
            {

                // Same handling as DataEmissao, except the fallback value is a date with no time.
                if (DateTime.TryParse(nodDataEmissaoRP.InnerText, cInfo, DateTimeStyles.None, out dtDeterminada))
                {
                    nodDataEmissaoRP.InnerText = ConvertUtils.FormatDate(dtDeterminada);
                }
                else
                {
                    ProjetoBase.Log.Error(string.Format("Formato recebido difere do modelo manual ABRASF. Recebido DataEmissao[{0}]. Gravando 2000-01-01", nodDataEmissaoRP.InnerText));
                    nodDataEmissaoRP.InnerText = "2001-01-01";
                }
            }//if (xmlNodeDER != null)

            //ns1:Competencia
            XmlNode nodDataComp = XmlUtils.FindXmlNode(node1, sPrefix + ":Competencia");
            if (nodDataComp != null)
            {

                // hh is Competencia with separators removed, and its length selects which case
                // below handles it.
                string hh = nodDataComp.InnerText;
                hh = hh
                    .Replace("-", "")
                    .Replace("/", "")
                    .Replace(":", "")
                    .Trim();

                // Separators are stripped only to count digits; the date itself is still parsed
                // from the original text. So "2015-03-05" counts as 8 digits and is parsed as is,
                // while "20150305" also counts as 8 and, when the original text does not parse,
                // is read as YYYYMMDD before falling back to today's local date.
                if (hh.Length == 8) //YYYYMMDD -> temos problemas no sql boy se data no formato YYYYMMDD!
                {
                    if (DateTime.TryParse(nodDataComp.InnerText, cInfo, DateTimeStyles.None, out dtDeterminada)
                        || DateTime.TryParseExact(hh, "yyyyMMdd", cInfo, DateTimeStyles.None, out dtDeterminada))
                    {
                        nodDataComp.InnerText = ConvertUtils.FormatDate(dtDeterminada);
                    }
                    else
                    {
                        ProjetoBase.Log.Error(string.Format("Formato recebido difere do modelo manual ABRASF. Recebido DataEmissao[{0}]. Substituido por DATA LOCAL YYYY-MM-DD.", nodDataComp.InnerText));
                        nodDataComp.InnerText = DateTime.Now.ToString("yyyy-MM-dd");
                    }

                }//if (nodDataEmissaoRP.InnerText.Length == 8)
                else if (hh.Length == 6) //YYYYMM
                {
                    // Six digits are read as year and month, and the day is set to the first. For
                    // example, "2015/03" becomes "201503", then "2015-03-01". The digits are not
                    // checked as a valid date.
                    string yyyy = string.Empty;
                    string mm = string.Empty;
                    string dd = string.Empty;

                    yyyy = hh.Substring(0, 4);
                    mm = hh.Substring(4, 2);
                    dd = "01";

                    nodDataComp.InnerText = yyyy + "-" + mm + "-" + dd;
                }//if (nodDataEmissaoRP.InnerText.Length == 6)
                else if (hh.Length == 15) // 15 , antigas usaram esse padrao 20150305000000000000 na 3.0
                {
                    // Only the first eight digits are used. For example, "2015-03-05 00:00:00"
                    // strips to "20150305 000000", which has 15 characters because the space
                    // survives, and becomes "2015-03-05".
                    string yyyy = string.Empty;
                    string mm = string.Empty;
                    string dd = string.Empty;

                    yyyy = hh.Substring(0, 4);
                    mm = hh.Substring(4, 2);
                    dd = hh.Substring(6, 2);

                    nodDataComp.InnerText = yyyy + "-" + mm + "-" + dd;
                }
                else
                {
                    // Any other length is logged and replaced with a fixed date.
                    ProjetoBase.Log.Error(string.Format("Valor DATE recebido na tag 'Competencia' não segue padrao ABRASF. Recebido[{0}]. Gravando 2000-01-01.", nodDataComp.InnerText));
                    nodDataComp.InnerText = "2000-01-01";
                }
            }

        }//private static void ProcessarCompNfse(XmlNode compNfse)


        //------------------------------------------------------------------------
        internal static string GetProtocolo(string xmlRetorno)
        {
            // Chooses the handler by root element name. The two query replies that carry NFS-e
            // data have their date tags rewritten first. RetNfseEasy formats itself, and an
            // unknown root produces a -1046 message that carries the raw XML in CDATA.
            switch (ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno))
            {
                case "EnviarLoteRpsResposta":

                    return retEnviarLoteRpsResposta(xmlRetorno);

                case "ConsultarSituacaoLoteRpsResposta":

                    return retConsultarSituacaoLoteRpsResposta(xmlRetorno);

                case "ConsultarLoteRpsResposta":
                    
                    // Date normalization has to happen before deserialization, so the serializer
                    // sees the rewritten date text.
                    xmlRetorno = CorrigeTagsDataTime(xmlRetorno, "ListaNfse");                    
                    return retConsultarLoteRpsResposta(xmlRetorno);

                case "CancelarNfseResposta":

                    return retCancelarNfseResposta(xmlRetorno);

                case "ConsultarNfseRpsResposta":

                    xmlRetorno = CorrigeTagsDataTime(xmlRetorno, "CompNfse");
                    return retConsultarNfseRpsResposta(xmlRetorno);

                case "RetNfseEasy":


                    // Uses the loader without a forced namespace and then returns the object's own
                    // text rendering.
                    RetNfseEasy e = (RetNfseEasy)LoadObjectRetNfseEasy(xmlRetorno);
                    return e.MsgErrToStringTxt();
                    

                default:
                    // The second argument embeds the whole received reply inside a CDATA section.
                    RetNfseEasy e1 = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return e1.MsgErrToStringTxt();
            }
        }       
    }
}
