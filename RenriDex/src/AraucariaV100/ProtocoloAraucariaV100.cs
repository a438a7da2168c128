/*
 * Converts XML responses from a municipal NFS-e web service into pipe-delimited text lines.
 * GetProtocolo is the entry point: it matches the value ProcessarLicencaEasy.ObterXmlRoot returns
 * for the XML against known response names and hands the XML to one handler. Each handler
 * deserializes the XML through LoadObject into its response type, then builds records such as
 * Protocolo, Situacao, NFSe or Cancelamento. Message lists inside any response go through
 * ProcessarListaMensagemRetorno and ProcessarMensagemRetorno, which produce MensagemRetorno lines.
 * Every field is followed by the shared csv separator, and each record ends with
 * Environment.NewLine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using SharedUtils;
using RenriDex.FrameWork;

namespace RenriDex.AraucariaV100
{
    internal class ProtocoloAraucariaV100 : ProjetoBase
    {
        /// <summary>
        /// The serializer is built for objType even when value is empty, and null comes back for
        /// null or empty input. Every handler dereferences the result straight away, so each
        /// handler needs non-empty XML. Malformed XML makes XmlSerializer.Deserialize throw
        /// InvalidOperationException.
        /// </summary>
        internal static Object LoadObject(string value, Type objType)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(objType);
            if (!string.IsNullOrEmpty(value))
            {
                StringReader stringReader = new StringReader(value);
                return xmlSerializer.Deserialize(stringReader);
            }
            return null;
        }
        /// <summary>
        /// Appended after every field, including the last, so each record ends in "|" before the
        /// newline.
        /// </summary>
        static string csv = "|";

        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            string retorno = string.Empty;
            string semEnter = string.Empty;

            foreach (var msg in tcMsgRet)
            {
                // A filled line is written when Codigo or Correcao is non-empty, or when Mensagem
                // is non-empty. The placeholder line is written only when all three are empty.
                if (!(string.IsNullOrEmpty(msg.Codigo) && string.IsNullOrEmpty(msg.Correcao)) || (!string.IsNullOrEmpty(msg.Mensagem)))
                {
                    // "\r\n" is replaced before lone "\n" and "\r", so line breaks are removed
                    // from the text. Example: Codigo "E10", Mensagem "A\r\nB" and Correcao null
                    // give "MensagemRetorno|E10|AB||".
                    retorno += "MensagemRetorno|" + msg.Codigo + csv + (msg.Mensagem != null ? msg.Mensagem.Replace("\r\n", semEnter).Replace("\n", semEnter).Replace("\r", semEnter) : string.Empty) + csv + (msg.Correcao != null ? msg.Correcao.Replace("\r\n", semEnter).Replace("\n", semEnter).Replace("\r", semEnter) : string.Empty) + csv + Environment.NewLine;
                }
                else
                {
                    retorno += "MensagemRetorno|<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações.|" + Environment.NewLine;
                }
            }

            return retorno;
        }

        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            string retorno = string.Empty;

            // A list with no messages still yields one placeholder line, so the caller always gets
            // at least one MensagemRetorno record from a list.
            if (lmr.MensagemRetorno != null)
            {
                retorno += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                retorno += "MensagemRetorno|<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações.|" + Environment.NewLine;
            }

            return retorno;
        }

        private static string retEnviarLoteRpsResposta(string xml)
        {
            string resposta = string.Empty;
            string erros = string.Empty;

            EnviarLoteRpsResposta lr = ((EnviarLoteRpsResposta)LoadObject(xml, typeof(EnviarLoteRpsResposta)));

            string protocolo = string.Empty;
            string dataRecebimento = string.Empty;
            string numeroLote = string.Empty;
            // Items and ItemsElementName are parallel arrays. The tag at index i tells which
            // element Items[i] holds, and that tag chooses the cast used for it.
            for (int i = 0; i < lr.Items.Length; i++)
            {
                switch (lr.ItemsElementName[i])
                {
                    case ItemsChoiceType3.Protocolo:
                        protocolo = (string)lr.Items[i];
                        break;
                    case ItemsChoiceType3.DataRecebimento:
                        dataRecebimento = ConvertUtils.FormatDate((DateTime)lr.Items[i]);
                        break;
                    case ItemsChoiceType3.NumeroLote:
                        numeroLote = (string)lr.Items[i];
                        break;
                    case ItemsChoiceType3.ListaMensagemRetorno:
                        // Appends rather than assigns, so every message list in the response
                        // contributes its lines.
                        erros += ProcessarListaMensagemRetorno((ListaMensagemRetorno)lr.Items[i]);
                        break;
                    default:
                        break;
                }
            }

            // The Protocolo line is written only if at least one of the three values was found.
            // Its fields are in the order lot number, receipt date, protocol, which differs from
            // the order they are read in.
            if ((protocolo + dataRecebimento + numeroLote).Length > 0)
                resposta += "Protocolo|" + numeroLote + csv + dataRecebimento + csv + protocolo + csv + Environment.NewLine;

            // The protocol line comes before any message lines.
            return resposta + erros;
        }

        private static string retConsultarSituacaoLoteRpsResposta(string xml)
        {
            string retorno = string.Empty;
            string situacao = "Situacao|{0}|{1}|{2}|";
            
            string numlote = string.Empty;
            string codSit = string.Empty;
            string desSit = string.Empty;

            ConsultarSituacaoLoteRpsResposta csltres = ((ConsultarSituacaoLoteRpsResposta)LoadObject(xml, typeof(ConsultarSituacaoLoteRpsResposta)));

            // Items are told apart by runtime type: a string is taken as the lot number, and an
            // sbyte is taken as the situation code.
            foreach (object item in csltres.Items)
            {
                if (item is ListaMensagemRetorno)
                {
                    retorno += ProcessarListaMensagemRetorno((ListaMensagemRetorno)item);
                }
                else if (item is string)
                {
                    // An empty lot number becomes a single space, so its field is never blank.
                    numlote = !string.IsNullOrEmpty(item.ToString()) ? item.ToString() : " ";
                }
                else if (item is sbyte)
                {
                    // Codes 1 to 4 map to fixed descriptions. Any other value leaves codSit and
                    // desSit empty.
                    switch (item.ToString())
                    {
                        case "1":
                            codSit = "1";
                            desSit = "Não Recebido";
                            break;

                        case "2":
                            codSit = "2";
                            desSit = "Não Processado";
                            break;

                        case "3":
                            codSit = "3";
                            desSit = "Processado com Erro";
                            break;

                        case "4":
                            codSit = "4";
                            desSit = "Processado com Sucesso";
                            break;
                        default:
                            break;
                    }
                }
            }

            // The Situacao line is always first, even when nothing was found. Example: lot "123"
            // with code 4 gives "Situacao|123|4|Processado com Sucesso|". A response holding only
            // messages gives "Situacao||||" followed by the message lines.
            return string.Format(situacao, numlote, codSit, desSit) + Environment.NewLine + retorno;
        }

        private static string retConsultarLoteRpsResposta(string xml)
        {
            string resposta = string.Empty;
            string erros = string.Empty;

            ConsultarLoteRpsResposta clrps = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));

            // Item is either a message list or a list of notes. Any other type produces an empty
            // result.
            if (clrps.Item is ListaMensagemRetorno)
            {
                erros += ProcessarListaMensagemRetorno((ListaMensagemRetorno)clrps.Item);
            }
            else if (clrps.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                // Writes one NFSe line per CompNfse. The fields are number, verification code,
                // emission date, RPS type, series, RPS number, cancellation date, substituted note
                // and substituting note.
                foreach (tcCompNfse item in ((ConsultarLoteRpsRespostaListaNfse)clrps.Item).CompNfse)
                {
                    resposta += "NFSe" + csv +
                                item.Nfse.InfNfse.Numero + csv +
                                item.Nfse.InfNfse.CodigoVerificacao + csv +
                                ConvertUtils.FormatDate(item.Nfse.InfNfse.DataEmissao) + csv +
                                item.Nfse.InfNfse.IdentificacaoRps.Tipo + csv +
                                item.Nfse.InfNfse.IdentificacaoRps.Serie + csv +
                                item.Nfse.InfNfse.IdentificacaoRps.Numero + csv;

                    // An empty field stands in for a missing cancellation confirmation, so every
                    // NFSe line keeps the same column count.
                    if ((item.NfseCancelamento != null) && (item.NfseCancelamento.Confirmacao != null))
                        resposta += ConvertUtils.FormatDate(item.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv;
                    else
                        resposta += csv;
                    resposta += item.Nfse.InfNfse.NfseSubstituida + csv;
                    // The same rule applies to the substituting note: a missing value still takes
                    // one column.
                    if ((item.NfseSubstituicao != null) && (item.NfseSubstituicao.SubstituicaoNfse != null))
                        resposta += item.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else
                        resposta += csv;
                    resposta += Environment.NewLine;

                }
            }

            // Here the message lines come before the NFSe lines.
            return erros + resposta;
        }

        private static string retCancelarNfseResposta(string xml)
        {
            string retorno = string.Empty;

            CancelarNfseResposta cnr = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));

            // Any Item that is not a message list is cast to tcCancelamentoNfse. If Item is
            // another type, that cast throws InvalidCastException.
            if (cnr.Item is ListaMensagemRetorno)
            {
                retorno = ProcessarListaMensagemRetorno((ListaMensagemRetorno)cnr.Item);
            }
            else
            {
                var item = (tcCancelamentoNfse)cnr.Item;
                // The Cancelamento line holds the cancellation time followed by the cancellation
                // code, CNPJ, municipal registration, note number and municipality code taken from
                // the original request.
                retorno = "Cancelamento|" + ConvertUtils.FormatDate(item.Confirmacao.DataHoraCancelamento) + csv
                    + item.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv
                    + item.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj + csv
                    + item.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv
                    + item.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv
                    + item.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv
                    + Environment.NewLine;
            }

            return retorno;
        }

        private static string retConsultarNfseRpsResposta(string xml)
        {
            string resposta = string.Empty;

            string nfse = string.Empty;

            string erros = string.Empty;

            ConsultarNfseRpsResposta crps = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

            // Unlike the lot query, this response holds at most one tcCompNfse. It is written with
            // the same NFSe column layout as retConsultarLoteRpsResposta.
            if (crps.Item is ListaMensagemRetorno)
            {
                resposta = ProcessarListaMensagemRetorno((ListaMensagemRetorno)crps.Item);
            }
            else if (crps.Item is tcCompNfse)
            {
                tcCompNfse item = (tcCompNfse)crps.Item;
                nfse += "NFSe" + csv +
                            item.Nfse.InfNfse.Numero + csv +
                            item.Nfse.InfNfse.CodigoVerificacao + csv +
                            ConvertUtils.FormatDate(item.Nfse.InfNfse.DataEmissao) + csv +
                            item.Nfse.InfNfse.IdentificacaoRps.Tipo + csv +
                            item.Nfse.InfNfse.IdentificacaoRps.Serie + csv +
                            item.Nfse.InfNfse.IdentificacaoRps.Numero + csv;

                if ((item.NfseCancelamento != null) && (item.NfseCancelamento.Confirmacao != null))
                    nfse += ConvertUtils.FormatDate(item.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv;
                else
                    nfse += csv;
                nfse += item.Nfse.InfNfse.NfseSubstituida + csv;

                if ((item.NfseSubstituicao != null) && (item.NfseSubstituicao.SubstituicaoNfse != null))
                    nfse += item.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else
                    nfse += csv;

                nfse += Environment.NewLine;
            }

            // Only one of resposta and nfse is filled, depending on which branch ran.
            return resposta + nfse + erros;
        }

        internal static string GetProtocolo(string xmlRetorno)
        {
            // The result of ObterXmlRoot must match one of the case labels exactly for a specific
            // handler to run.
            string protRetorno = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);

            switch (protRetorno)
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
                    {
                        // This response type formats its own text through MsgErrToStringTxt
                        // instead of using the pipe layout built in this class.
                        var rne = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                        return rne.MsgErrToStringTxt();
                    }

                default:
                    {
                        // For unsupported responses, an error line with code -1046 is returned,
                        // and the received XML is wrapped in a CDATA section so the caller still
                        // gets the raw content.
                        var rne = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                        return rne.MsgErrToStringTxt();
                    }
            }
        }
    }
}
