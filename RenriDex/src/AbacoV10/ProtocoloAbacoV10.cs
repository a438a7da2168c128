/*
 * Turns XML responses from a municipal NFS-e web service into pipe-delimited text lines.
 * GetProtocolo reads the root element name and hands the XML to one ret... method per response
 * type. Each of these deserializes the XML into its generated class through LoadObject, walks the
 * result, and builds lines such as "Protocolo|...", "Situacao|...", "NFSe|..." or
 * "Cancelamento|...". Error lists go through ProcessarListaMensagemRetorno and
 * ProcessarMensagemRetorno, which write one "MensagemRetorno|" line per message. Every field is
 * followed by the shared csv separator.
 */
using System;
using System.Xml;
using System.IO;
using System.ServiceModel;
using System.Xml.Serialization;
using SharedUtils;
using nsAbacoV10;

namespace RenriDex.AbacoV10
{
    internal class ProtocoloAbacoV10 : ProjetoBase
    {
        /// <summary>
        /// Builds an XmlSerializer for objType and deserializes the whole string. A null or empty
        /// value returns null without being read, and every caller casts the result straight to its
        /// response class.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            XmlSerializer xs = new XmlSerializer(objType);

            if (!String.IsNullOrEmpty(value))
            {
                TextReader textReader = new StringReader(value);

                return xs.Deserialize(textReader);
            }

            return null;
        }

        /// <summary>
        /// Separator written after every field, so each output line ends in "|" before its newline.
        /// </summary>
        private static string csv = "|";

        /// <summary>
        /// Writes code, message and correction for each message. Line breaks in message and
        /// correction are replaced with str_replace, which is empty, so each message stays on a
        /// single line. Example: Codigo "E10", Mensagem "a\r\nb" and a null Correcao give
        /// "MensagemRetorno|E10|ab||".
        /// </summary>
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            string protocolo = String.Empty;
            string str_replace = String.Empty;

            foreach (tcMensagemRetorno tcmr in tcMsgRet)
            {
                // The condition is false only when code, correction and message are all empty.
                // Only that case writes the fixed placeholder line.
                if (!(String.IsNullOrEmpty(tcmr.Codigo) && String.IsNullOrEmpty(tcmr.Correcao)) || !String.IsNullOrEmpty(tcmr.Mensagem))
                {
                    protocolo += "MensagemRetorno|" + tcmr.Codigo + csv +
                          (tcmr.Mensagem != null ? tcmr.Mensagem.Replace("\r\n", str_replace).Replace("\n", str_replace).Replace("\r", str_replace) : String.Empty) + csv +
                          (tcmr.Correcao != null ? tcmr.Correcao.Replace("\r\n", str_replace).Replace("\n", str_replace).Replace("\r", str_replace) : String.Empty) + csv +
                          Environment.NewLine;
                }
                else
                {
                    protocolo += "MensagemRetorno|<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações.|" + Environment.NewLine;
                }
            }

            return protocolo;
        }

        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            string protocolo = String.Empty;
            // A missing MensagemRetorno array produces the same placeholder line as a message with
            // every field empty.
            if (lmr.MensagemRetorno != null)
            {
                protocolo += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                protocolo += "MensagemRetorno|<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações.|" + Environment.NewLine;
            }
            return protocolo;
        }

        private static string retEnviarLoteRpsResposta(string xml)
        {
            string protocolo = String.Empty;
            string mensagens = String.Empty;

            // Items and ItemsElementName are parallel arrays. The enum value at index i names the
            // element that Items[i] came from, and that decides which cast below is valid.
            EnviarLoteRpsResposta conv_ret = (EnviarLoteRpsResposta)LoadObject(xml, typeof(EnviarLoteRpsResposta));
            string Protocolo = String.Empty;
            string DataRecebimento = String.Empty;
            string NumeroLote = String.Empty;

            for (int i = 0; i < conv_ret.Items.Length; i++)
            {
                switch (conv_ret.ItemsElementName[i])
                {
                    case ItemsChoiceType3.Protocolo:
                        Protocolo = (string)conv_ret.Items[i];
                        break;

                    case ItemsChoiceType3.DataRecebimento:
                        if (!String.IsNullOrEmpty(((DateTime)conv_ret.Items[i]).ToString()))
                            DataRecebimento = ConvertUtils.FormatDate((DateTime)conv_ret.Items[i]);
                        break;
                    case ItemsChoiceType3.NumeroLote:
                        NumeroLote = (string)conv_ret.Items[i];
                        break;

                    case ItemsChoiceType3.ListaMensagemRetorno:
                        mensagens += ProcessarListaMensagemRetorno((ListaMensagemRetorno)conv_ret.Items[i]);
                        break;
                }
            }

            // The header line is written only if at least one of the three values was found. Its
            // columns are always NumeroLote, DataRecebimento, Protocolo, whatever order the XML
            // used, and any messages follow after it.
            if ((Protocolo + DataRecebimento + NumeroLote).Length > 0)
                protocolo += "Protocolo|" + NumeroLote + csv +
                                    DataRecebimento + csv +
                                    Protocolo + csv + Environment.NewLine;

            return protocolo + mensagens;
        }

        private static string retConsultarSituacaoLoteRpsResposta(string xml)
        {
            string protocolo = String.Empty;
            // Header that collects every string item. It is cleared when a ListaMensagemRetorno is
            // met, but string items that come later are still appended to the cleared value.
            string titulo = "Situacao|";
            string dados = String.Empty;
            string dados2 = String.Empty;

            ConsultarSituacaoLoteRpsResposta conv_ret = (ConsultarSituacaoLoteRpsResposta)LoadObject(xml, typeof(ConsultarSituacaoLoteRpsResposta));

            foreach (object o in conv_ret.Items)
            {
                if (o is ListaMensagemRetorno)
                {
                    dados += ProcessarListaMensagemRetorno((ListaMensagemRetorno)o);
                    titulo = String.Empty;
                }
                else if (o is string)
                {
                    // An empty string item becomes " |", so the column is kept and later fields do
                    // not shift.
                    titulo = titulo + ((!String.IsNullOrEmpty(o.ToString())) ? (o + csv) : (" " + csv));
                }
                else if (o is sbyte)
                {
                    // Situation codes 1 to 4 get a label after the number; any other value is
                    // written as the number alone. Example: 3 gives "3|Processado com Erro|".
                    switch (o.ToString())
                    {
                        case "1":
                            dados2 = dados2 + "1" + csv + "Não Recebido" + csv;
                            break;
                        case "2":
                            dados2 = dados2 + "2" + csv + "Não Processado" + csv;
                            break;
                        case "3":
                            dados2 = dados2 + "3" + csv + "Processado com Erro" + csv;
                            break;
                        case "4":
                            dados2 = dados2 + "4" + csv + "Processado com Sucesso" + csv;
                            break;

                        default:
                            dados2 = dados2 + o + csv;
                            break;
                    }

                    // The value is assigned, not appended. Because dados2 accumulates, the last
                    // assignment holds every situation seen so far.
                    protocolo = dados2 + Environment.NewLine;
                }
            }

            // Output order is header fields, then the situation line, then messages. Example: a
            // string item "15" and situation 4 give "Situacao|15|4|Processado com Sucesso|" plus a
            // newline.
            return titulo + protocolo + dados;
        }

        private static string retConsultarLoteRpsResposta(string xml)
        {
            string protocolo = String.Empty;
            string dados = String.Empty;

            ConsultarLoteRpsResposta conv_ret = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));

            // The response item is either an error list or an NFS-e list. Any other type leaves
            // both parts empty and returns an empty string.
            if (conv_ret.Item is ListaMensagemRetorno)
            {
                dados += ProcessarListaMensagemRetorno((ListaMensagemRetorno)conv_ret.Item);
            }
            else if (conv_ret.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                foreach (tcCompNfse nfse in ((ConsultarLoteRpsRespostaListaNfse)conv_ret.Item).CompNfse)
                {
                    // One line per NFS-e with ten fields: the tag, then number, verification code,
                    // emission date, RPS type, series, RPS number, cancellation date, replaced
                    // note and replacing note.
                    protocolo += "NFSe" + csv +
                                      nfse.Nfse.InfNfse.Numero + csv +
                                      nfse.Nfse.InfNfse.CodigoVerificacao + csv +
                                      ConvertUtils.FormatDate(nfse.Nfse.InfNfse.DataEmissao) + csv +
                                      nfse.Nfse.InfNfse.IdentificacaoRps.Tipo + csv +
                                      nfse.Nfse.InfNfse.IdentificacaoRps.Serie + csv +
                                      nfse.Nfse.InfNfse.IdentificacaoRps.Numero + csv;

                    // The cancellation date is written only when both NfseCancelamento and its
                    // Confirmacao exist; otherwise a bare separator keeps the column count.
                    if (nfse.NfseCancelamento != null && nfse.NfseCancelamento.Confirmacao != null)
                        protocolo += ConvertUtils.FormatDate(nfse.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv;
                    else
                        protocolo += csv;

                    protocolo += nfse.Nfse.InfNfse.NfseSubstituida + csv;

                    if (nfse.NfseSubstituicao != null && nfse.NfseSubstituicao.SubstituicaoNfse != null)
                        protocolo += nfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else
                        protocolo += csv;

                    protocolo += Environment.NewLine;
                }
            }
            // Messages come first and NFS-e lines after, though only one of the two is filled for
            // a given response.
            return dados + protocolo;
        }

        private static string retCancelarNfseResposta(string xml)
        {
            string protocolo = String.Empty;

            CancelarNfseResposta conv_ret = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));

            if (conv_ret.Item is ListaMensagemRetorno)
            {
                protocolo += ProcessarListaMensagemRetorno((ListaMensagemRetorno)conv_ret.Item);
            }
            else
            {
                // Any item that is not an error list is cast directly to tcCancelamentoNfse. Its
                // confirmation path gives date, cancellation code, CNPJ, municipal registration,
                // note number and municipality code.
                tcCancelamentoNfse nfse = (tcCancelamentoNfse)conv_ret.Item;
                protocolo += "Cancelamento|" +
                                   ConvertUtils.FormatDate(nfse.Confirmacao.DataHoraCancelamento) + csv +
                                   nfse.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv +
                                   nfse.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj + csv +
                                   nfse.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv +
                                   nfse.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv +
                                   nfse.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv +
                                   Environment.NewLine;
            }

            return protocolo;
        }

        private static string retConsultarNfseRpsResposta(string xml)
        {
            string protocolo = String.Empty;
            string nfse_s = String.Empty;

            ConsultarNfseRpsResposta conv_ret = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

            if (conv_ret.Item is ListaMensagemRetorno)
            {
                // The error list and the single NFS-e exclude each other, so one of protocolo and
                // nfse_s stays empty in the returned concatenation.
                protocolo = ProcessarListaMensagemRetorno((ListaMensagemRetorno)conv_ret.Item);
            }
            else if (conv_ret.Item is tcCompNfse)
            {
                // Same ten-field layout as each line built in retConsultarLoteRpsResposta, so
                // callers can parse both responses the same way.
                tcCompNfse nfse = (tcCompNfse)conv_ret.Item;

                nfse_s += "NFSe" + csv +
                          nfse.Nfse.InfNfse.Numero + csv +
                          nfse.Nfse.InfNfse.CodigoVerificacao + csv +
                          ConvertUtils.FormatDate(nfse.Nfse.InfNfse.DataEmissao) + csv +
                          nfse.Nfse.InfNfse.IdentificacaoRps.Tipo + csv +
                          nfse.Nfse.InfNfse.IdentificacaoRps.Serie + csv +
                          nfse.Nfse.InfNfse.IdentificacaoRps.Numero + csv;

                if (nfse.NfseCancelamento != null && nfse.NfseCancelamento.Confirmacao != null)
                    nfse_s += ConvertUtils.FormatDate(nfse.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv;
                else
                    nfse_s += csv;

                nfse_s += nfse.Nfse.InfNfse.NfseSubstituida + csv;

                if (nfse.NfseSubstituicao != null && nfse.NfseSubstituicao.SubstituicaoNfse != null)
                    nfse_s += nfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else
                    nfse_s += csv;

                nfse_s += Environment.NewLine;
            }

            return protocolo + nfse_s;
        }

        internal static string GetProtocolo(string xmlRetorno)
        {
            // Dispatches on the root element name from ObterXmlRoot. The name must match one of
            // the case labels exactly or the default branch is taken.
            switch (FrameWork.ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno))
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
                    // The root is the program's own error response: it is deserialized into
                    // RetNfseEasy and rendered as text by MsgErrToStringTxt.
                    FrameWork.RetNfseEasy retNfseEasy = (FrameWork.RetNfseEasy)LoadObject(xmlRetorno, typeof(FrameWork.RetNfseEasy));
                    return retNfseEasy.MsgErrToStringTxt();

                default:
                    // Unknown roots produce an error line with code -1046. The received XML is
                    // embedded in a CDATA section in the second argument, so the caller still gets
                    // the raw municipal response.
                    FrameWork.RetNfseEasy retNfseEasy99 = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return retNfseEasy99.MsgErrToStringTxt();
            }
        }
    }
}
