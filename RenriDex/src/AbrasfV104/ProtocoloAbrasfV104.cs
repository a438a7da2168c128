/*
 * Turns XML responses from a municipal service-invoice web service into pipe-delimited text
 * records. GetProtocolo reads the root element name and sends the XML to the matching handler.
 * Each handler deserializes the XML with LoadObject into a generated nsNotaCariocaV10 type and
 * builds lines such as "Protocolo|…", "NFSe|…", "Cancelamento|…" or "MensagemRetorno|…". Message
 * lists go through ProcessarListaMensagemRetorno and then ProcessarMensagemRetorno, which write a
 * placeholder line when there is nothing to report. The only shared state is the csv separator,
 * and an unknown root becomes an error text that wraps the received XML in CDATA.
 */
using System;
using System.Xml;
using RenriDex;
using System.IO;
using System.Security;
using nsNotaCariocaV10;
using RenriDex.FrameWork;
using System.Xml.Serialization;
using SharedUtils;

namespace RenriDex.AbrasfV104
{
    class ProtocoloAbrasfV104 : ProjetoBase
    {
        /// <summary>
        /// Separator placed after every field, including the last one, so a record looks like
        /// "Protocolo|12|…|" and then a newline.
        /// </summary>
        private static string csv = "|";

        #region - MÉTODOS

        /// <summary>
        /// Builds an XmlSerializer for objType and deserializes the string. Null or empty input
        /// returns null, and every handler below dereferences the result at once, so it needs
        /// non-empty XML. Malformed XML makes Deserialize throw InvalidOperationException.
        /// </summary>
        internal static object LoadObject(string value, System.Type objType)
        {
            System.Xml.Serialization.XmlSerializer serializer;
            serializer = new System.Xml.Serialization.XmlSerializer(objType);

            if (!string.IsNullOrEmpty(value))
            {
                System.IO.TextReader reader;
                reader = new System.IO.StringReader(value);

                return serializer.Deserialize(reader);
            }
            else
                return null;
        }

        /// <summary>
        /// Writes one "MensagemRetorno|code|message|correction|" line per entry. CR and LF are
        /// removed from the message and the correction so that each entry stays on one text line.
        /// </summary>
        private static string ProcessarMensagemRetorno(nsNotaCariocaV10.tcMensagemRetorno[] tcMsgRet)
        {
            string retorno = string.Empty;
            string vazio = string.Empty;
            foreach (nsNotaCariocaV10.tcMensagemRetorno mensagem in tcMsgRet)
            {
                // The condition is false only when code, correction and message are all null or
                // empty. Only that case gets the placeholder line. An entry with just a message,
                // for example, is still printed with an empty code field.
                if (!(string.IsNullOrEmpty(mensagem.Codigo) && string.IsNullOrEmpty(mensagem.Correcao)) || !string.IsNullOrEmpty(mensagem.Mensagem))
                {
                    retorno += "MensagemRetorno" + csv +
                               mensagem.Codigo + csv +
                               (mensagem.Mensagem != null ? mensagem.Mensagem.Replace("\r\n", vazio).Replace("\n", vazio).Replace("\r", vazio) : string.Empty) + csv +
                               (mensagem.Correcao != null ? mensagem.Correcao.Replace("\r\n", vazio).Replace("\n", vazio).Replace("\r", vazio) : string.Empty) + csv +
                              System.Environment.NewLine;
                }
                else
                {
                    retorno += "MensagemRetorno" + csv +
                               "<Codigo>Nenhum" + csv +
                               "<Mensagem>Vazia" + csv +
                               "<Correcao>Vazia..." + "Retorno do Município sem informações." + csv +
                              System.Environment.NewLine;
                }
            }
            return retorno;
        }

        /// <summary>
        /// When the list element has no MensagemRetorno array, this writes the same placeholder
        /// line, so the caller always gets at least one line from a message list.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(nsNotaCariocaV10.ListaMensagemRetorno lmr)
        {
            string retorno = string.Empty;
            if (lmr.MensagemRetorno != null)
            {
                retorno += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                retorno += "MensagemRetorno" + csv +
                               "<Codigo>Nenhum" + csv +
                               "<Mensagem>Vazia" + csv +
                               "<Correcao>Vazia..." + "Retorno do Município sem informações." + csv +
                              System.Environment.NewLine;
            }

            return retorno;
        }

        /// <summary>
        /// Handles the batch-submission response. Items and ItemsElementName are parallel arrays
        /// from an XML choice, so index i pairs a value with its element name, and that name
        /// decides which cast is used.
        /// </summary>
        private static string retEnviarLoteRpsResposta(string xml)
        {
            string protocolo = string.Empty;
            string listaMensagemRetorno = string.Empty;
            nsNotaCariocaV10.EnviarLoteRpsResposta RetLoteRps =
                (nsNotaCariocaV10.EnviarLoteRpsResposta)ProtocoloAbrasfV104.LoadObject(xml, typeof(nsNotaCariocaV10.EnviarLoteRpsResposta));

            string numeroProtocolo = string.Empty;
            string dataHora = string.Empty;
            string numeroLote = string.Empty;
            for (int i = 0; i < (RetLoteRps.Items.Length); i++)
            {
                switch (RetLoteRps.ItemsElementName[i])
                {
                    case ItemsChoiceType3.Protocolo:
                        numeroProtocolo = ((string)RetLoteRps.Items[i]);
                        break;
                    case ItemsChoiceType3.DataRecebimento:
                        if (!string.IsNullOrEmpty(((System.DateTime)RetLoteRps.Items[i]).ToString()))
                            dataHora = ConvertUtils.FormatDate((System.DateTime)RetLoteRps.Items[i]);
                        break;
                    case ItemsChoiceType3.NumeroLote:
                        numeroLote = ((string)RetLoteRps.Items[i]);
                        break;
                    case ItemsChoiceType3.ListaMensagemRetorno:
                        listaMensagemRetorno += ProcessarListaMensagemRetorno((nsNotaCariocaV10.ListaMensagemRetorno)RetLoteRps.Items[i]);
                        break;
                }
            }
            // The Protocolo line is written only if at least one of the three values is non-empty.
            // Its field order is lot number, date, protocol number, which is not the order they
            // are read in. Any message lines follow it.
            if ((numeroProtocolo + dataHora + numeroLote).Length > 0)
                protocolo += "Protocolo" + csv +
                       numeroLote + csv +
                       dataHora + csv +
                       numeroProtocolo + csv +
                       System.Environment.NewLine;

            return protocolo + listaMensagemRetorno;
        }

        /// <summary>
        /// Handles the lot-status response by the runtime type of each item. Non-empty strings are
        /// appended as "value|", a message list is formatted, and an sbyte is treated as the status
        /// code.
        /// </summary>
        private static string retConsultarSituacaoLoteRpsResposta(string xml)
        {
            string protocolo = string.Empty;
            string situacao = string.Empty;
            string listaMensagemRetorno = string.Empty;
            string resultado = string.Empty;
            nsNotaCariocaV10.ConsultarSituacaoLoteRpsResposta sitLoteRps =
                (nsNotaCariocaV10.ConsultarSituacaoLoteRpsResposta)ProtocoloAbrasfV104.LoadObject(xml, typeof(nsNotaCariocaV10.ConsultarSituacaoLoteRpsResposta));

            foreach (Object item in sitLoteRps.Items)
            {
                if (item is nsNotaCariocaV10.ListaMensagemRetorno)
                {
                    listaMensagemRetorno += ProcessarListaMensagemRetorno((nsNotaCariocaV10.ListaMensagemRetorno)item);
                }
                else if (item is string)
                {
                    // Empty strings are skipped entirely, so they add no separator to situacao.
                    if (!string.IsNullOrEmpty(item.ToString()))
                        situacao += (!String.IsNullOrEmpty(item.ToString()) ? item + csv : " " + csv);
                }
                else if (item is SByte)
                {
                    // Codes 1 to 4 get their number plus a description. For example, an sbyte 4
                    // gives "4|Processado com Sucesso|". Any other code gives only "code|".
                    switch (item.ToString())
                    {
                        case "1":
                            resultado += "1" + csv + "Não Recebido" + csv;
                            break;
                        case "2":
                            resultado += "2" + csv + "Não Processado" + csv;
                            break;
                        case "3":
                            resultado += "3" + csv + "Processado com Erro" + csv;
                            break;
                        case "4":
                            resultado += "4" + csv + "Processado com Sucesso" + csv;
                            break;
                        default:
                            resultado += item + csv;
                            break;
                    }
                    // protocolo is replaced while resultado keeps growing, so with several sbyte
                    // items the final line holds all of their codes in order.
                    protocolo = resultado + System.Environment.NewLine;
                }
            }
            // Output order is the string fields first (without a newline of their own), then the
            // status line, then the messages.
            return situacao + protocolo + listaMensagemRetorno;
        }

        /// <summary>
        /// Handles the lot query. Item is either a message list or a list of invoices, and each
        /// CompNfse becomes one NFSe line.
        /// </summary>
        private static string retConsultarLoteRpsResposta(string xml)
        {
            string nf = string.Empty;
            string listaMensagemRetorno = string.Empty;
            nsNotaCariocaV10.ConsultarLoteRpsResposta LoteRps =
                (nsNotaCariocaV10.ConsultarLoteRpsResposta)ProtocoloAbrasfV104.LoadObject(xml, typeof(nsNotaCariocaV10.ConsultarLoteRpsResposta));

            if (LoteRps.Item is nsNotaCariocaV10.ListaMensagemRetorno)
            {
                listaMensagemRetorno += ProcessarListaMensagemRetorno((nsNotaCariocaV10.ListaMensagemRetorno)LoteRps.Item);
            }
            else if (LoteRps.Item is nsNotaCariocaV10.ConsultarLoteRpsRespostaListaNfse)
            {
                foreach (nsNotaCariocaV10.tcCompNfse compNfse in ((nsNotaCariocaV10.ConsultarLoteRpsRespostaListaNfse)LoteRps.Item).CompNfse)
                {
                    // Fields in order: number, verification code, issue date, RPS type, series,
                    // RPS number, cancellation date, replaced invoice, replacing invoice. A
                    // missing cancellation or substitution leaves an empty field but keeps its
                    // separator, so every line has the same column count.
                    nf += "NFSe" + csv +
                          compNfse.Nfse.InfNfse.Numero + csv +
                          compNfse.Nfse.InfNfse.CodigoVerificacao + csv +
                          ConvertUtils.FormatDate(compNfse.Nfse.InfNfse.DataEmissao) + csv +
                          compNfse.Nfse.InfNfse.IdentificacaoRps.Tipo + csv +
                          compNfse.Nfse.InfNfse.IdentificacaoRps.Serie + csv +
                          compNfse.Nfse.InfNfse.IdentificacaoRps.Numero + csv;
                    if (compNfse.NfseCancelamento != null &&
                        compNfse.NfseCancelamento.Confirmacao != null)
                        nf += ConvertUtils.FormatDate(compNfse.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv;
                    else
                        nf += csv;
                    nf += compNfse.Nfse.InfNfse.NfseSubstituida + csv;
                    if (compNfse.NfseSubstituicao != null &&
                        compNfse.NfseSubstituicao.SubstituicaoNfse != null)
                        nf += compNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else
                        nf += csv;
                    nf += System.Environment.NewLine;
                }
            }
            // Messages come before invoices here, which is the reverse of the order in
            // retEnviarLoteRpsResposta.
            return listaMensagemRetorno + nf;
        }

        /// <summary>
        /// Any Item that is not a message list is cast directly to tcCancelamentoNfse, and every
        /// nested object in the confirmation chain is dereferenced without null checks.
        /// </summary>
        private static string retCancelarNfseResposta(string xml)
        {
            string retorno = string.Empty;
            nsNotaCariocaV10.CancelarNfseResposta CancelarNfseResp =
                (nsNotaCariocaV10.CancelarNfseResposta)ProtocoloAbrasfV104.LoadObject(xml, typeof(nsNotaCariocaV10.CancelarNfseResposta));

            if (CancelarNfseResp.Item is nsNotaCariocaV10.ListaMensagemRetorno)
            {
                retorno += ProcessarListaMensagemRetorno((nsNotaCariocaV10.ListaMensagemRetorno)CancelarNfseResp.Item);
            }
            else
            {
                nsNotaCariocaV10.tcCancelamentoNfse tcCanc =
                        (nsNotaCariocaV10.tcCancelamentoNfse)CancelarNfseResp.Item;
                // The literal already includes the first separator. The fields are cancellation
                // date, cancellation code, CNPJ, municipal registration, invoice number and
                // municipality code.
                retorno += "Cancelamento|" +
                           ConvertUtils.FormatDate(tcCanc.Confirmacao.DataHoraCancelamento) + csv +
                           tcCanc.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv +
                           tcCanc.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj + csv +
                           tcCanc.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv +
                           tcCanc.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv +
                           tcCanc.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv +
                          System.Environment.NewLine;
            }
            return retorno;
        }

        /// <summary>
        /// Handles the RPS query, which carries a single tcCompNfse. It uses the same NFSe line
        /// layout as retConsultarLoteRpsResposta. If Item is neither expected type, the result is
        /// an empty string.
        /// </summary>
        private static string retConsultarNfseRpsResposta(string xml)
        {
            string listaMensagemRetorno = string.Empty;
            string nf = string.Empty;
            nsNotaCariocaV10.ConsultarNfseRpsResposta ConsultarNfseRpsResp =
                (nsNotaCariocaV10.ConsultarNfseRpsResposta)ProtocoloAbrasfV104.LoadObject(xml, typeof(nsNotaCariocaV10.ConsultarNfseRpsResposta));

            if (ConsultarNfseRpsResp.Item is nsNotaCariocaV10.ListaMensagemRetorno)
            {
                listaMensagemRetorno = ProcessarListaMensagemRetorno((nsNotaCariocaV10.ListaMensagemRetorno)ConsultarNfseRpsResp.Item);
            }
            else if (ConsultarNfseRpsResp.Item is nsNotaCariocaV10.tcCompNfse)
            {
                nsNotaCariocaV10.tcCompNfse compNfse = (nsNotaCariocaV10.tcCompNfse)ConsultarNfseRpsResp.Item;
                nf +=  "NFSe" + csv +
                          compNfse.Nfse.InfNfse.Numero + csv +
                          compNfse.Nfse.InfNfse.CodigoVerificacao + csv +
                          ConvertUtils.FormatDate(compNfse.Nfse.InfNfse.DataEmissao) + csv +
                          compNfse.Nfse.InfNfse.IdentificacaoRps.Tipo + csv +
                          compNfse.Nfse.InfNfse.IdentificacaoRps.Serie + csv +
                          compNfse.Nfse.InfNfse.IdentificacaoRps.Numero + csv;
                    if (compNfse.NfseCancelamento != null &&
                        compNfse.NfseCancelamento.Confirmacao != null)
                        nf += ConvertUtils.FormatDate(compNfse.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv;
                    else
                        nf += csv;
                    nf += compNfse.Nfse.InfNfse.NfseSubstituida + csv;
                    if (compNfse.NfseSubstituicao != null &&
                        compNfse.NfseSubstituicao.SubstituicaoNfse != null)
                        nf += compNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else
                        nf += csv;
                    nf += System.Environment.NewLine;
            }
            return listaMensagemRetorno + nf;
        }

        internal static string GetProtocolo(string xmlRetorno)
        {
            // The root element name is matched against the case labels by exact string comparison.
            string rootName = RenriDex.FrameWork.ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);
            switch (rootName)
            {
                case "EnviarLoteRpsResposta":
                    return ProtocoloAbrasfV104.retEnviarLoteRpsResposta(xmlRetorno);
                case "ConsultarSituacaoLoteRpsResposta":
                    return ProtocoloAbrasfV104.retConsultarSituacaoLoteRpsResposta(xmlRetorno);
                case "ConsultarLoteRpsResposta":
                    return ProtocoloAbrasfV104.retConsultarLoteRpsResposta(xmlRetorno);
                case "CancelarNfseResposta":
                    return ProtocoloAbrasfV104.retCancelarNfseResposta(xmlRetorno);
                case "ConsultarNfseRpsResposta":
                    return ProtocoloAbrasfV104.retConsultarNfseRpsResposta(xmlRetorno);
                case "RetNfseEasy":
                    // A response already in the RetNfseEasy shape is deserialized and rendered
                    // with its own text formatter, without going through the invoice handlers.
                    RenriDex.FrameWork.RetNfseEasy r = (RenriDex.FrameWork.RetNfseEasy)ProtocoloAbrasfV104.LoadObject(xmlRetorno, typeof(RenriDex.FrameWork.RetNfseEasy));
                    return r.MsgErrToStringTxt();
                default:
                    // An unrecognized root is wrapped in a RetNfseEasy carrying error code -1046,
                    // with the original XML inside CDATA, and is then rendered the same way as a
                    // RetNfseEasy response.
                    RenriDex.FrameWork.RetNfseEasy ret = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |",
                        " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return ret.MsgErrToStringTxt();
            }
        }
        #endregion
    }
}
