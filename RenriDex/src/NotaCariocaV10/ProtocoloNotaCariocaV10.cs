/*
 * Turns XML replies from a municipal electronic service-invoice (NFS-e) service into
 * pipe-delimited text lines. GetProtocolo reads the root element name through
 * ProcessarLicencaEasy.ObterXmlRoot and hands the XML to one handler per reply type. Each handler
 * deserializes it with LoadObject into the matching nsNotaCariocaV10 type and appends fields
 * separated by the shared csv delimiter. Error lists in a reply go through
 * ProcessarListaMensagemRetorno and ProcessarMensagemRetorno, which emit one "MensagemRetorno"
 * line per message. An unrecognised root name produces a fixed error line that carries the raw
 * XML.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Data.SqlClient;
using SharedUtils;
using RenriDex.FrameWork;

namespace RenriDex.NotaCariocaV10 {
    internal class ProtocoloNotaCariocaV10 : ProjetoBase {
        /// <summary>
        /// Field delimiter shared by every handler. Literals such as "MensagemRetorno|" and
        /// "|&lt;Mensagem&gt;Vazia" write the pipe directly, so changing this value changes only
        /// part of the output.
        /// </summary>
        private static string csv = "|";

        /// <summary>
        /// Returns null for a null or empty string, and callers cast and dereference the result
        /// without checking it. DTDs are ignored and the resolver is null, so no external entity or
        /// DTD is fetched while reading. Malformed XML, or a root element that does not match
        /// objType, makes Deserialize throw InvalidOperationException.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            XmlSerializer serializer = new XmlSerializer(objType);
            if (!string.IsNullOrEmpty(value))
            {
                StringReader reader = new StringReader(value);
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.DtdProcessing = DtdProcessing.Ignore;
                settings.XmlResolver = null;
                using (XmlReader xmlReader = XmlReader.Create(reader, settings))
                {
                    return serializer.Deserialize(xmlReader);
                }
            }
            return null;
        }

        /// <summary>
        /// Writes one line per message, "MensagemRetorno|Codigo|Mensagem|Correcao|". Line breaks
        /// inside Mensagem and Correcao are replaced with the empty enter string, so each message
        /// stays on one text line. A null field becomes a placeholder such as
        /// "&lt;Mensagem&gt;Vazia". A message whose three fields are all empty gets the fixed
        /// "&lt;Codigo&gt;Nenhum" line. Example: Codigo "E10", Mensagem "A\r\nB", Correcao null
        /// gives "MensagemRetorno|E10|AB|&lt;Correcao&gt;Vazia|" plus a newline.
        /// </summary>
        private static string ProcessarMensagemRetorno(nsNotaCariocaV10.tcMensagemRetorno[] tcMsgRet)
        {
            string tstr = String.Empty;
            string enter = String.Empty;

            foreach (nsNotaCariocaV10.tcMensagemRetorno tc in tcMsgRet)
            {
                if (!string.IsNullOrEmpty(tc.Codigo) || !string.IsNullOrEmpty(tc.Correcao) || !string.IsNullOrEmpty(tc.Mensagem))
                {
                    tstr += "MensagemRetorno|" + tc.Codigo;
                    tstr += csv + (tc.Mensagem != null ? tc.Mensagem.Replace("\r\n", enter).Replace("\n", enter).Replace("\r", enter) : "<Mensagem>Vazia");
                    tstr += csv + (tc.Correcao != null ? tc.Correcao.Replace("\r\n", enter).Replace("\n", enter).Replace("\r", enter) : "<Correcao>Vazia");
                    tstr += csv + Environment.NewLine;
                }
                else
                {
                    tstr += "MensagemRetorno|<Codigo>Nenhum";
                    tstr += "|<Mensagem>Vazia";
                    tstr += "|<Correcao>Vazia...Retorno do Município sem informações.";
                    tstr += "|" + Environment.NewLine;
                }
            }
            return tstr;
        }
        /// <summary>
        /// A list with no MensagemRetorno array yields the same fixed "&lt;Codigo&gt;Nenhum" line,
        /// so the caller still gets a line. lmr itself must not be null.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(nsNotaCariocaV10.ListaMensagemRetorno lmr)
        {
            string tstr = string.Empty;
            if (lmr.MensagemRetorno != null)
            {
                tstr += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                tstr += "MensagemRetorno|<Codigo>Nenhum";
                tstr += "|<Mensagem>Vazia";
                tstr += "|<Correcao>Vazia...Retorno do Município sem informações.";
                tstr += "|" + Environment.NewLine;
            }
            return tstr;
        }

        /// <summary>
        /// Output is "Protocolo|NumeroLote|DataRecebimento|Protocolo|" followed by any message
        /// lines. The Protocolo line is written only when at least one of the three values is
        /// non-empty, and the field order differs from the order the cases are read.
        /// </summary>
        private static string retEnviarLoteRpsResposta(string xml)
        {
            string tstr = String.Empty;
            string mensagens = String.Empty;

            nsNotaCariocaV10.EnviarLoteRpsResposta resposta = (nsNotaCariocaV10.EnviarLoteRpsResposta)LoadObject(xml, typeof(nsNotaCariocaV10.EnviarLoteRpsResposta));

            string protocolo = string.Empty;
            string dtReceb = string.Empty;
            string nloteR = string.Empty;
            // Items and ItemsElementName are parallel arrays. The element name at the same index
            // says which cast is valid for Items[pos]. A repeated element overwrites the earlier
            // value, while message lists accumulate.
            for (int pos = 0; pos < resposta.Items.Length; pos++)
            {
                switch (resposta.ItemsElementName[pos])
                {
                    case nsNotaCariocaV10.ItemsChoiceType3.Protocolo:
                        protocolo = (string)resposta.Items[pos];
                        break;
                    case nsNotaCariocaV10.ItemsChoiceType3.DataRecebimento:
                        if (!String.IsNullOrEmpty(((DateTime)resposta.Items[pos]).ToString())) dtReceb = ConvertUtils.FormatDate((DateTime)resposta.Items[pos]); break;
                    case nsNotaCariocaV10.ItemsChoiceType3.NumeroLote:
                        nloteR = (string)resposta.Items[pos];
                        break;

                    case nsNotaCariocaV10.ItemsChoiceType3.ListaMensagemRetorno:
                        mensagens += ProcessarListaMensagemRetorno((nsNotaCariocaV10.ListaMensagemRetorno)resposta.Items[pos]);
                        break;
                }
            }
            if ((protocolo + dtReceb + nloteR).Length > 0)
                tstr += "Protocolo|" + nloteR + csv + dtReceb + csv + protocolo + csv + Environment.NewLine;

            return tstr + mensagens;
        }
        /// <summary>
        /// tstr starts as a bare newline, so a reply without a situation code still ends the
        /// "Situacao|" line before the messages. The situation fields are appended after the lot
        /// fields on that same line, because tlote itself carries no newline.
        /// </summary>
        private static string retConsultarSituacaoLoteRpsResposta(string xml)
        {
            string tstr = Environment.NewLine;
            string tlote = "Situacao|";
            string mensagens = String.Empty;
            string situacao1 = String.Empty;

            nsNotaCariocaV10.ConsultarSituacaoLoteRpsResposta resposta = (nsNotaCariocaV10.ConsultarSituacaoLoteRpsResposta)LoadObject(xml, typeof(nsNotaCariocaV10.ConsultarSituacaoLoteRpsResposta));

            for (int pos = 0; pos < resposta.Items.Length; pos++)
            {
                if (resposta.Items[pos] is nsNotaCariocaV10.ListaMensagemRetorno)
                {
                    mensagens += ProcessarListaMensagemRetorno((nsNotaCariocaV10.ListaMensagemRetorno)resposta.Items[pos]);
                    continue;
                }

                // Each string item is written with a trailing delimiter, and an empty one becomes
                // a single space, so the column count stays fixed.
                if (resposta.Items[pos] is string)
                {
                    tlote += !string.IsNullOrEmpty(resposta.Items[pos].ToString()) ? resposta.Items[pos].ToString() + csv : " " + csv;
                    continue;
                }

                // The situation code arrives as SByte and is written as the code plus a
                // description. For example, 4 becomes "4|Processado com Sucesso|". Any other value
                // is written bare.
                if (resposta.Items[pos] is SByte)
                {
                    switch (resposta.Items[pos].ToString())
                    {
                        case "1":
                            situacao1 += "1" + csv + "Não Recebido" + csv;
                            break;
                        case "2":
                            situacao1 += "2" + csv + "Não Processado" + csv;
                            break;
                        case "3":
                            situacao1 += "3" + csv + "Processado com Erro" + csv;
                            break;
                        case "4":
                            situacao1 += "4" + csv + "Processado com Sucesso" + csv;
                            break;
                        default:
                            situacao1 += resposta.Items[pos] + csv;
                            break;
                    }
                    // tstr is replaced here, not appended to, but situacao1 accumulates, so
                    // several codes would all land on one line.
                    tstr = situacao1 + Environment.NewLine;
                    continue;
                }
            }

            return tlote + tstr + mensagens;
        }
        /// <summary>
        /// Messages are placed before NFS-e lines in the result. If Item is neither an error list
        /// nor an NFS-e list, the result is empty.
        /// </summary>
        private static string retConsultarLoteRpsResposta(string xml)
        {
            string tstr = String.Empty;
            string mensagens = String.Empty;

            nsNotaCariocaV10.ConsultarLoteRpsResposta resposta = (nsNotaCariocaV10.ConsultarLoteRpsResposta)LoadObject(xml, typeof(nsNotaCariocaV10.ConsultarLoteRpsResposta));

            if (resposta.Item is nsNotaCariocaV10.ListaMensagemRetorno)
            {
                mensagens += ProcessarListaMensagemRetorno((nsNotaCariocaV10.ListaMensagemRetorno)resposta.Item);
            }
            else if (resposta.Item is nsNotaCariocaV10.ConsultarLoteRpsRespostaListaNfse)
            {
                // Each NFS-e line is
                // "NFSe|Numero|CodigoVerificacao|DataEmissao|Tipo|Serie|NumeroRps|DataCancelamento|NfseSubstituida|NfseSubstituidora|".
                foreach (nsNotaCariocaV10.tcCompNfse cnfse in ((nsNotaCariocaV10.ConsultarLoteRpsRespostaListaNfse)resposta.Item).CompNfse)
                {
                    tstr += "NFSe" + csv + cnfse.Nfse.InfNfse.Numero + csv + cnfse.Nfse.InfNfse.CodigoVerificacao + csv + ConvertUtils.FormatDate(cnfse.Nfse.InfNfse.DataEmissao) + csv;
                    tstr += cnfse.Nfse.InfNfse.IdentificacaoRps.Tipo + csv + cnfse.Nfse.InfNfse.IdentificacaoRps.Serie + csv + cnfse.Nfse.InfNfse.IdentificacaoRps.Numero + csv;

                    // A missing cancellation or substitution still writes an empty field, so later
                    // columns keep their positions.
                    if (cnfse.NfseCancelamento != null && cnfse.NfseCancelamento.Confirmacao != null)
                        tstr += ConvertUtils.FormatDate(cnfse.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv;
                    else
                        tstr += csv;

                    tstr += cnfse.Nfse.InfNfse.NfseSubstituida + csv;

                    if (cnfse.NfseSubstituicao != null && cnfse.NfseSubstituicao.SubstituicaoNfse != null)
                        tstr += cnfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else
                        tstr += csv;

                    tstr += Environment.NewLine;
                }
            }
            return mensagens + tstr;
        }
        /// <summary>
        /// Any Item that is not an error list is cast to tcCancelamentoNfse, so another type throws
        /// InvalidCastException.
        /// </summary>
        private static string retCancelarNfseResposta(string xml)
        {
            string tstr = String.Empty;

            nsNotaCariocaV10.CancelarNfseResposta resposta = (nsNotaCariocaV10.CancelarNfseResposta)LoadObject(xml, typeof(nsNotaCariocaV10.CancelarNfseResposta));

            if (resposta.Item is nsNotaCariocaV10.ListaMensagemRetorno)
            {
                tstr += ProcessarListaMensagemRetorno((nsNotaCariocaV10.ListaMensagemRetorno)resposta.Item);
            }
            else
            {
                nsNotaCariocaV10.tcCancelamentoNfse cnfse = (nsNotaCariocaV10.tcCancelamentoNfse)resposta.Item;
                // The success line holds the cancellation date, code, CNPJ, municipal
                // registration, NFS-e number and municipality code. Confirmacao, Pedido and
                // InfPedidoCancelamento are dereferenced without null checks.
                tstr = "Cancelamento|" + ConvertUtils.FormatDate(cnfse.Confirmacao.DataHoraCancelamento) + csv + cnfse.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv;
                tstr += cnfse.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj + csv + cnfse.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv;
                tstr += cnfse.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv + cnfse.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv + Environment.NewLine;
            }
            return tstr;
        }
        /// <summary>
        /// Uses the same NFS-e column layout as retConsultarLoteRpsResposta, but for a single
        /// tcCompNfse. Only one of tstr and linhaNfse gets filled, so the result is either the
        /// messages or one NFS-e line, or empty for any other Item type.
        /// </summary>
        private static string retConsultarNfseRpsResposta(string xml)
        {
            string tstr = String.Empty;
            string linhaNfse = String.Empty;

            nsNotaCariocaV10.ConsultarNfseRpsResposta resposta = (nsNotaCariocaV10.ConsultarNfseRpsResposta)LoadObject(xml, typeof(nsNotaCariocaV10.ConsultarNfseRpsResposta));

            if (resposta.Item is nsNotaCariocaV10.ListaMensagemRetorno)
            {
                tstr = ProcessarListaMensagemRetorno((nsNotaCariocaV10.ListaMensagemRetorno)resposta.Item);
            }
            else if (resposta.Item is nsNotaCariocaV10.tcCompNfse)
            {
                nsNotaCariocaV10.tcCompNfse cnfse = (nsNotaCariocaV10.tcCompNfse)resposta.Item;
                linhaNfse += "NFSe" + csv + cnfse.Nfse.InfNfse.Numero + csv + cnfse.Nfse.InfNfse.CodigoVerificacao + csv + ConvertUtils.FormatDate(cnfse.Nfse.InfNfse.DataEmissao) + csv;
                linhaNfse += cnfse.Nfse.InfNfse.IdentificacaoRps.Tipo + csv + cnfse.Nfse.InfNfse.IdentificacaoRps.Serie + csv + cnfse.Nfse.InfNfse.IdentificacaoRps.Numero + csv;

                if (cnfse.NfseCancelamento != null && cnfse.NfseCancelamento.Confirmacao != null)
                    linhaNfse += ConvertUtils.FormatDate(cnfse.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv;
                else
                    linhaNfse += csv;

                linhaNfse += cnfse.Nfse.InfNfse.NfseSubstituida + csv;

                if (cnfse.NfseSubstituicao != null && cnfse.NfseSubstituicao.SubstituicaoNfse != null)
                    linhaNfse += cnfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else
                    linhaNfse += csv;

                linhaNfse += Environment.NewLine;
            }
            return tstr + linhaNfse;
        }

        /// <summary>
        /// The switch compares the root name exactly, including case.
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            string xmlNome = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);
            switch (xmlNome)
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
                    // A reply whose root is RetNfseEasy is deserialized into that type and
                    // rendered through its own MsgErrToStringTxt.
                    RetNfseEasy rr = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return rr.MsgErrToStringTxt();
                default:
                    // An unsupported root name still returns text rather than throwing. The text
                    // is a MensagemNfseEasy line with code -1046, plus the received XML inside a
                    // CDATA section.
                    RetNfseEasy nr = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return nr.MsgErrToStringTxt();
            }
        }

    }
}
