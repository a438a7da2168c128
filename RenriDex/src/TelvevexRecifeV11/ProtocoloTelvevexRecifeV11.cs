/*
 * Turns the XML replies of a municipal service-invoice web service into pipe-separated text, one
 * record per line. GetProtocolo reads the reply's root element name and passes the whole XML to
 * the matching ret* method. That method deserializes the XML into its reply class with LoadObject
 * and builds its lines with the csv separator. Any reply may carry return messages, and these go
 * through ProcessarListaMensagemRetorno and ProcessarMensagemRetorno, which write one
 * "MensagemRetorno" line per message. A reply with an unknown root is wrapped in a RetNfseEasy
 * error whose text contains the received XML.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using RenriDex.FrameWork;

namespace RenriDex.TelvevexRecifeV11
{
    class ProtocoloTelvevexRecifeV11 : ProjetoBase
    {
        /// <summary>
        /// Builds a new XmlSerializer for objType on every call and deserializes the whole string
        /// into that type. A null or empty value skips deserialization and returns null, which the
        /// caller receives as its reply object.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            var ser = new XmlSerializer(objType);
            if (!String.IsNullOrEmpty(value))
            {
                var reader = new StringReader(value);
                return ser.Deserialize(reader);
            }

            return null;
        }

        /// <summary>
        /// Writes each message as "MensagemRetorno|Codigo|Mensagem|Correcao|" plus a newline. For
        /// example, code "E10", message "Lote\r\ninválido" and a null correction give
        /// "MensagemRetorno|E10|Loteinválido||".
        /// </summary>
        private static String ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
           var tmpRetorno = string.Empty;
            var tmpVazia = string.Empty;
            foreach (var mensagem in tcMsgRet)
            {
                if ((!string.IsNullOrEmpty(mensagem.Codigo)) || (!string.IsNullOrEmpty(mensagem.Correcao)) || !string.IsNullOrEmpty(mensagem.Mensagem))
                {
                    // Line breaks are removed from the message and correction because each entry
                    // must stay on a single output line. A null message or correction becomes an
                    // empty field.
                    tmpRetorno += "MensagemRetorno" + csv +
                                  mensagem.Codigo + csv +
                                  (mensagem.Mensagem != null ? mensagem.Mensagem.Replace("\r\n", tmpVazia).Replace("\n", tmpVazia).Replace("\r", tmpVazia) : string.Empty) + csv +
                                  (mensagem.Correcao != null ? mensagem.Correcao.Replace("\r\n", tmpVazia).Replace("\n", tmpVazia).Replace("\r", tmpVazia) : string.Empty) + csv +
                                  Environment.NewLine;
                }
                else
                {
                    // When code, message and correction are all null or empty, placeholder text
                    // fills the line, so each array entry still yields exactly one line.
                    tmpRetorno += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv+"<Correcao>Vazia...Retorno do Município sem informações."+csv+Environment.NewLine;
                }
            }
            return tmpRetorno;
        }

        /// <summary>
        /// A list whose message array is null gets the same placeholder line as an empty message,
        /// so this method never returns an empty string.
        /// </summary>
        private static String ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            var retorno = string.Empty;
            if (lmr.MensagemRetorno != null)
            {
                retorno += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                retorno += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv + "<Correcao>Vazia...Retorno do Município sem informações." + csv + Environment.NewLine;
            }
            return retorno;
        }

        /// <summary>
        /// Handles a sequence of lists in order and joins each list's lines as the single-list
        /// overload would. An empty sequence gives an empty string.
        /// </summary>
        private static String ProcessarListaMensagemRetorno(IEnumerable<ListaMensagemRetorno> lmr)
        {
            var retorno = string.Empty;

            foreach (var listaMensagemRetorno in lmr)
            {
                if (listaMensagemRetorno.MensagemRetorno != null)
                {
                    retorno += ProcessarMensagemRetorno(listaMensagemRetorno.MensagemRetorno);
                }
                else
                {
                    retorno += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv +
                               "<Correcao>Vazia...Retorno do Município sem informações." + csv + Environment.NewLine;
                }
            }
            return retorno;
        }

        /// <summary>
        /// The reply is an XML choice: Items holds the values and ItemsElementName, at the same
        /// index, names the element each value came from, so the loop reads the two arrays in
        /// pairs.
        /// </summary>
        private static string retEnviarLoteRpsResposta(string xml)
        {
            var tmpResult = string.Empty;
            var tmpRetorno = string.Empty;

            var response = (EnviarLoteRpsResposta) LoadObject(xml, typeof (EnviarLoteRpsResposta));

            var protocolo = string.Empty;
            var dataRecebimento = string.Empty;
            var numLote = string.Empty;

            for (var i = 0; i < response.Items.Length; i++)
            {
                switch (response.ItemsElementName[i])
                {
                    case ItemsChoiceType3.Protocolo:
                        protocolo = (string)(response.Items)[i];
                        break;
                    case ItemsChoiceType3.DataRecebimento:
                        // The date item is a DateTime and is turned into text by
                        // SharedUtils.ConvertUtils.FormatDate before being stored.
                        if (!string.IsNullOrEmpty((response.Items[i]).ToString())) dataRecebimento = SharedUtils.ConvertUtils.FormatDate((DateTime)(response.Items)[i]);
                        break;
                    case ItemsChoiceType3.NumeroLote:
                        numLote = (string)(response.Items)[i];
                        break;
                    case ItemsChoiceType3.ListaMensagemRetorno:
                        // Message lines are collected apart from the protocol fields so they can
                        // be placed after the protocol line, whatever their position in the XML.
                        tmpRetorno += ProcessarListaMensagemRetorno((ListaMensagemRetorno)(response.Items)[i]);
                        break;
                }
            }

            // The protocol line is written only when lot number, date or protocol is non-empty.
            // Its columns are lot number, date, protocol. For example, lot "15" and protocol "ABC"
            // with no date give "Protocolo|15||ABC|".
            if ((protocolo + dataRecebimento + numLote).Length > 0)
                tmpResult += "Protocolo" + csv + numLote + csv + dataRecebimento + csv + protocolo + csv + Environment.NewLine;

            return tmpResult + tmpRetorno;
        }

        /// <summary>
        /// Items are told apart by runtime type rather than by element name. Strings extend the
        /// header line that starts with "Situacao|", an sbyte is the lot status code, and message
        /// lists go to linha3.
        /// </summary>
        private static string retConsultarSituacaoLoteRpsResposta(string xml)
        {
            string linha1 = "Situacao|";
            string linha2 = string.Empty;
            string linha3 = string.Empty;
            var retorno = string.Empty;

            var response = (ConsultarSituacaoLoteRpsResposta)LoadObject(xml, typeof(ConsultarSituacaoLoteRpsResposta));

            for (var i = 0; i < response.Items.Length; i++)
            {
                if (response.Items[i] is ListaMensagemRetorno)
                {
                    linha3 += ProcessarListaMensagemRetorno((ListaMensagemRetorno)response.Items[i]);
                }
                else if (response.Items[i] is string)
                {
                    // An empty string is written as a single space, so its column is still present
                    // in the header line.
                    linha1 += !string.IsNullOrEmpty(response.Items[i].ToString()) ? response.Items[i] + csv : " " + csv;
                }
                else if (response.Items[i] is sbyte)
                {
                    // Codes 1 to 4 are written as the code followed by a status text. For example,
                    // protocol "15" and status 4 give "Situacao|15|4|Processado com Sucesso|".
                    switch (response.Items[i].ToString())
                    {
                        case "1":
                            linha2 += "1" + csv + "Não Recebido" + csv;
                            break;
                        case "2":
                            linha2 += "2" + csv + "Não Processado" + csv;
                            break;
                        case "3":
                            linha2 += "3" + csv + "Processado com Erro" + csv;
                            break;
                        case "4":
                            linha2 += "4" + csv + "Processado com Sucesso" + csv;
                            break;
                        // Any other code is written alone with no description column.
                        default:
                            linha2 += response.Items[i] + csv;
                            break;
                    }
                    // retorno is reassigned from linha2 after each status item, so it holds all
                    // status text seen so far followed by one newline.
                    retorno = linha2 + Environment.NewLine;
                }
            }

            // Status text comes first and message lines last, whatever order the items had in the
            // XML. A reply with no status gives the message lines alone.
            return (retorno.Length > 0 ? linha1 + retorno : string.Empty) + linha3;
        }

        /// <summary>
        /// Item is either a message list or a list of invoices; any other type gives an empty
        /// string. Each invoice gives one "NFSe" line: number, verification code, issue date, RPS
        /// type, series and number, then cancellation date, substituted invoice and substituting
        /// invoice.
        /// </summary>
        private static string retConsultarLoteRpsResposta(string xml)
        {
            var retorno = string.Empty;
            var tmpRetorno = string.Empty;

            var response = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));

            if (response.Item is ListaMensagemRetorno)
            {
                tmpRetorno += ProcessarListaMensagemRetorno((ListaMensagemRetorno)response.Item);
            }
            else if (response.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                foreach (tcCompNfse nfse in ((ConsultarLoteRpsRespostaListaNfse)response.Item).CompNfse)
                {
                    retorno += "NFSe" + csv + nfse.Nfse.InfNfse.Numero + csv + nfse.Nfse.InfNfse.CodigoVerificacao + csv +
                               SharedUtils.ConvertUtils.FormatDate(nfse.Nfse.InfNfse.DataEmissao) + csv +
                               nfse.Nfse.InfNfse.IdentificacaoRps.Tipo + csv + nfse.Nfse.InfNfse.IdentificacaoRps.Serie + csv +
                               nfse.Nfse.InfNfse.IdentificacaoRps.Numero + csv;
                    // The cancellation date has no separator of its own here; the csv added next
                    // closes that column, so it is left empty when no confirmation exists.
                    if (nfse.NfseCancelamento != null && nfse.NfseCancelamento.Confirmacao != null)
                        retorno += SharedUtils.ConvertUtils.FormatDate(nfse.NfseCancelamento.Confirmacao.DataHoraCancelamento);
                    // The separators on this line and before the newline are written
                    // unconditionally, so every invoice line has the same number of columns
                    // whether or not the optional fields exist.
                    retorno += csv + nfse.Nfse.InfNfse.NfseSubstituida + csv;
                    if (nfse.NfseSubstituicao != null && nfse.NfseSubstituicao.SubstituicaoNfse != null)
                            retorno += nfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora;
                    retorno += csv+Environment.NewLine;
                }
            }
            return tmpRetorno + retorno;
        }

        /// <summary>
        /// Any Item that is not a message list is cast to tcCancelamentoNfse. It gives one
        /// "Cancelamento" line: cancellation time, cancellation code, CNPJ, municipal registration,
        /// invoice number and municipality code.
        /// </summary>
        private static string retCancelarNfseResposta(string xml)
        {
            var retorno = string.Empty;

            var response = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));

            if (response.Item is ListaMensagemRetorno)
            {
                retorno += ProcessarListaMensagemRetorno((ListaMensagemRetorno)response.Item);
            }
            else
            {
                var canc = (tcCancelamentoNfse)response.Item;

                retorno = "Cancelamento" + csv + SharedUtils.ConvertUtils.FormatDate(canc.Confirmacao.DataHoraCancelamento) + csv +
                          canc.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv +
                          canc.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj + csv +
                          canc.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv +
                          canc.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv +
                          canc.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv +
                          Environment.NewLine;
            }

            return retorno;
        }

        /// <summary>
        /// Builds the same column layout as one invoice line of retConsultarLoteRpsResposta. The
        /// result is the message lines, the invoice line, or an empty string for any other Item
        /// type.
        /// </summary>
        private static string retConsultarNfseRpsResposta(string xml)
        {
            var retorno = string.Empty;
            var tmpRetorno = string.Empty;

            var response = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

            if (response.Item is ListaMensagemRetorno)
            {
                retorno = ProcessarListaMensagemRetorno((ListaMensagemRetorno)response.Item);
            }
            else if (response.Item is tcCompNfse)
            {
                var comp = ((tcCompNfse)response.Item);

                tmpRetorno += "NFSe" + csv + comp.Nfse.InfNfse.Numero + csv + comp.Nfse.InfNfse.CodigoVerificacao + csv +
                               SharedUtils.ConvertUtils.FormatDate(comp.Nfse.InfNfse.DataEmissao) + csv +
                               comp.Nfse.InfNfse.IdentificacaoRps.Tipo + csv + comp.Nfse.InfNfse.IdentificacaoRps.Serie + csv +
                               comp.Nfse.InfNfse.IdentificacaoRps.Numero + csv;

                // Both branches add a separator, so a missing cancellation confirmation leaves an
                // empty column instead of shifting the later fields.
                if (comp.NfseCancelamento != null && comp.NfseCancelamento.Confirmacao != null)
                    tmpRetorno += SharedUtils.ConvertUtils.FormatDate(comp.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv;
                else
                    tmpRetorno += csv;
                tmpRetorno += comp.Nfse.InfNfse.NfseSubstituida + csv;
                if (comp.NfseSubstituicao != null && comp.NfseSubstituicao.SubstituicaoNfse != null)
                    tmpRetorno += comp.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else
                    tmpRetorno += csv;
                tmpRetorno += Environment.NewLine;
            }
            return retorno + tmpRetorno;
        }

        /// <summary>
        /// ProcessarLicencaEasy.ObterXmlRoot supplies the root name that selects the handler. Each
        /// known name maps to exactly one ret* method, and the full reply XML is passed to it
        /// unchanged.
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            var xmlRoot = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);

            switch (xmlRoot)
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
                case "RetNfseEasy":
                    // A RetNfseEasy reply is deserialized and rendered by its own
                    // MsgErrToStringTxt instead of the csv builders.
                    var retPortalEasy = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return retPortalEasy.MsgErrToStringTxt();
                default:

                    // For any other root, an error with code -1046 is returned. The received XML
                    // is placed inside a CDATA section, so the caller still gets the raw reply
                    // within the text output.
                    var naoImplementado = new RetNfseEasy(
                                            "MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado " +
                                            "para esta chamada. Caso necessite, acione a Mivilia. |",
                                            " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return naoImplementado.MsgErrToStringTxt();
            }
        }

        /// <summary>
        /// Every line builder uses this separator. The literals "Situacao|" and the -1046 message
        /// spell the pipe directly, so changing this value alone would mix two separators in the
        /// output.
        /// </summary>
        private static readonly string csv = "|";
    }
}
