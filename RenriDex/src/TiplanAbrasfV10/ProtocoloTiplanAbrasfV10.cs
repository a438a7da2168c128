/*
 * Turns an NFS-e web service XML reply into pipe-separated text lines. GetProtocolo reads the root
 * element name and passes the XML to one ret method, which deserializes it through LoadObject into
 * the matching reply type. That method writes one record per line, tagged Protocolo, Situacao,
 * NFSe or Cancelamento and ending with a trailing separator. Every reply shares the single
 * ListaMensagemRetorno type, and its entries become MensagemRetorno lines through
 * ProcessarListaMensagemRetorno and ProcessarMensagemRetorno. The static csv separator is the only
 * shared state, and a root with no converter produces a RetNfseEasy error text that carries the
 * raw XML.
 */
using System;
using nsTiplanAbrasfV10;
using System.Collections;
using System.Collections.Generic;
using RenriDex.FrameWork;
using SharedUtils;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.Xml.Schema;

namespace RenriDex.TiplanAbrasfV10
{
    /// <summary>
    /// Every member is static; code in the same assembly calls GetProtocolo directly without
    /// creating an instance.
    /// </summary>
    internal class ProtocoloTiplanAbrasfV10 : ProjetoBase
    {
        #region variables

        /// <summary>
        /// Separator written after every value, including the last one on a line, so a record with
        /// n values has n+1 separators counting the one after the tag.
        /// </summary>
        static string csv = "|";
        #endregion variables

        #region Protocolos

        /// <summary>
        /// Builds a new XmlSerializer for objType on each call. Null or empty input returns null
        /// without parsing, and the ret methods then throw NullReferenceException on their first
        /// member access. XML whose root does not match objType makes Deserialize throw
        /// InvalidOperationException.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            XmlSerializer serializer = new XmlSerializer(objType);
            if (!string.IsNullOrEmpty(value))
            {
                TextReader reader = new StringReader(value);
                return serializer.Deserialize(reader);
            }
            else
                return null;
        }

        /// <summary>
        /// Writes one MensagemRetorno line per entry. The placeholder line is used only when
        /// Codigo, Correcao and Mensagem are all null or empty. For example, Codigo E10, Mensagem a
        /// CRLF b and Correcao null give MensagemRetorno|E10|ab||.
        /// </summary>
        static String ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            String Mensagem = String.Empty;
            // Empty replacement text, so line breaks inside a message are deleted and each record
            // stays on one output line.
            String acharNewLine = String.Empty;
            foreach (tcMensagemRetorno mensagemRetorno in tcMsgRet)
            {
                if (!(string.IsNullOrEmpty(mensagemRetorno.Codigo) && string.IsNullOrEmpty(mensagemRetorno.Correcao)) || !string.IsNullOrEmpty(mensagemRetorno.Mensagem))
                {
                    // CRLF pairs are removed before any lone LF or CR, so no break style leaves a
                    // stray character. A null field becomes an empty column.
                    Mensagem += "MensagemRetorno" + csv +
                                mensagemRetorno.Codigo + csv +
                                ((object)mensagemRetorno.Mensagem != null ? mensagemRetorno.Mensagem.Replace("\r\n", acharNewLine).Replace("\n", acharNewLine).Replace("\r", acharNewLine) : string.Empty) + csv +
                                ((object)mensagemRetorno.Correcao != null ? mensagemRetorno.Correcao.Replace("\r\n", acharNewLine).Replace("\n", acharNewLine).Replace("\r", acharNewLine) : string.Empty) + csv +
                                Environment.NewLine;
                }
                else
                {
                    Mensagem += "MensagemRetorno" + csv +
                                "<Codigo>Nenhum" + csv +
                                "<Mensagem>Vazia" + csv +
                                "<Correcao>Vazia...Retorno do Município sem informações." + csv +
                                Environment.NewLine;
                }
            }
            return Mensagem;
        }

        /// <summary>
        /// A list with no MensagemRetorno array still yields one placeholder line. An empty array
        /// yields nothing.
        /// </summary>
        static String ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            String Mensagem = String.Empty;

            if (lmr.MensagemRetorno != null)
            {
                Mensagem += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                Mensagem += "MensagemRetorno" + csv +
                            "<Codigo>Nenhum" + csv +
                            "<Mensagem>Vazia" + csv +
                            "<Correcao>Vazia...Retorno do Município sem informações." + csv +
                            Environment.NewLine;
            }
            return Mensagem;
        }

        static String ProcessarListaMensagemRetorno(IEnumerable<ListaMensagemRetorno> lmr)
        {
            String Mensagem = String.Empty;

            foreach (ListaMensagemRetorno l in lmr)
            {
                if (l.MensagemRetorno != null)
                {
                    Mensagem += ProcessarMensagemRetorno(l.MensagemRetorno);
                }
                else
                {
                    Mensagem += "MensagemRetorno" + csv +
                                "<Codigo>Nenhum" + csv +
                                "<Mensagem>Vazia" + csv +
                                "<Correcao>Vazia...Retorno do Município sem informações." + csv +
                                Environment.NewLine;
                }
            }

            return Mensagem;
        }

        /// <summary>
        /// Produces at most one Protocolo line, followed by any message lines. A later element of
        /// the same kind overwrites an earlier value, while message lists accumulate.
        /// </summary>
        static String retEnviarLoteRpsResposta(String xml)
        {
            String Retorno = string.Empty;
            String Mensagem = string.Empty;

            EnviarLoteRpsResposta enviarLoteResposta = (EnviarLoteRpsResposta)LoadObject(xml, typeof(EnviarLoteRpsResposta));

            String NumeroLote = String.Empty;
            String DataRecebimento = String.Empty;
            String Protocolo = String.Empty;

            // Items and ItemsElementName are parallel arrays from XmlSerializer's choice mapping;
            // the name at index i decides the cast applied to Items[i].
            for (Int32 i = 0; i < enviarLoteResposta.Items.Length; i++)
            {
                switch (enviarLoteResposta.ItemsElementName[i])
                {
                    case ItemsChoiceType3.Protocolo:
                        Protocolo = (String)enviarLoteResposta.Items[i];
                        break;

                    case ItemsChoiceType3.DataRecebimento:
                        // DateTime.ToString never returns an empty string, so every
                        // DataRecebimento item is formatted.
                        if (!string.IsNullOrEmpty(((DateTime)enviarLoteResposta.Items[i]).ToString()))
                            DataRecebimento = SharedUtils.ConvertUtils.FormatDate((DateTime)enviarLoteResposta.Items[i]);
                        break;

                    case ItemsChoiceType3.NumeroLote:
                        NumeroLote = (String)enviarLoteResposta.Items[i];
                        break;

                    case ItemsChoiceType3.ListaMensagemRetorno:
                        Mensagem += ProcessarListaMensagemRetorno((ListaMensagemRetorno)enviarLoteResposta.Items[i]);
                        break;
                }
            }

            // The line is written when any of the three values is non-empty, in the order
            // NumeroLote, DataRecebimento, Protocolo; for example, Protocolo|15|date|ABC|.
            if ((Protocolo + DataRecebimento + NumeroLote).Length > 0)
                Retorno += "Protocolo" + csv +
                           NumeroLote + csv +
                           DataRecebimento + csv +
                           Protocolo + csv +
                           Environment.NewLine;

            return Retorno + Mensagem;
        }

        /// <summary>
        /// The output starts with "Situacao|", followed by every string item in order. The status
        /// code and its description come next, then a newline, then any message lines. Dados has no
        /// newline of its own, so the status continues the same text line. A reply with no status
        /// code gives the message lines alone.
        /// </summary>
        static String retConsultarSituacaoLoteRpsResposta(String xml)
        {
            String Retorno = string.Empty, Dados = "Situacao" + csv;
            String Mensagem = string.Empty;
            String Situacao = string.Empty;


            ConsultarSituacaoLoteRpsResposta consultarSituacaoLoteRpsResposta = (ConsultarSituacaoLoteRpsResposta)LoadObject(xml, typeof(ConsultarSituacaoLoteRpsResposta));

            for (Int32 i = 0; i < consultarSituacaoLoteRpsResposta.Items.Length; i++)
            {
                if (consultarSituacaoLoteRpsResposta.Items[i] is ListaMensagemRetorno)
                {
                    // Message lists only add to Mensagem; Dados and the status text are left as
                    // they are.
                    Mensagem += ProcessarListaMensagemRetorno((ListaMensagemRetorno)consultarSituacaoLoteRpsResposta.Items[i]);
                }
                else if (consultarSituacaoLoteRpsResposta.Items[i] is string)
                {
                    // An empty string still takes a column, written as a space: items L1 and an
                    // empty string give Situacao|L1| |.
                    Dados += (!string.IsNullOrEmpty(consultarSituacaoLoteRpsResposta.Items[i].ToString()) ? consultarSituacaoLoteRpsResposta.Items[i] + csv : " " + csv);
                }
                else if (consultarSituacaoLoteRpsResposta.Items[i] is sbyte)
                {
                    // Codes 1 to 4 get a description after the number; any other value is written
                    // as its number alone, so 7 gives 7|.
                    switch (consultarSituacaoLoteRpsResposta.Items[i].ToString())
                    {
                        case "1":
                            Situacao += "1" + csv + "Não Recebido" + csv;
                            break;

                        case "2":
                            Situacao += "2" + csv + "Não Processado" + csv;
                            break;

                        case "3":
                            Situacao += "3" + csv + "Processado com Erro" + csv;
                            break;

                        case "4":
                            Situacao += "4" + csv + "Processado com Sucesso" + csv;
                            break;

                        default:
                            Situacao += consultarSituacaoLoteRpsResposta.Items[i].ToString() + csv;
                            break;
                    }

                    // Reassigned from the accumulated Situacao, so several status items end up
                    // together on one line.
                    Retorno = Situacao + Environment.NewLine;
                }
            }

            return (Retorno.Length > 0 ? Dados + Retorno : string.Empty) + Mensagem;
        }

        /// <summary>
        /// Returns message lines first, then one NFSe line per CompNfse entry. An Item of any other
        /// type gives an empty string. Each line has nine fields after the tag: note number,
        /// verification code, issue date, RPS type, series, RPS number, cancellation date,
        /// NfseSubstituida and NfseSubstituidora.
        /// </summary>
        static String retConsultarLoteRpsResposta(String xml)
        {
            String Mensagem = string.Empty, Retorno = string.Empty;

            ConsultarLoteRpsResposta consultarLoteRpsResposta = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));

            if (consultarLoteRpsResposta.Item is ListaMensagemRetorno)
            {
                Mensagem += ProcessarListaMensagemRetorno((ListaMensagemRetorno)consultarLoteRpsResposta.Item);
            }
            else if (consultarLoteRpsResposta.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                ConsultarLoteRpsRespostaListaNfse ConsLote = (ConsultarLoteRpsRespostaListaNfse)consultarLoteRpsResposta.Item;

                foreach (tcCompNfse conNfse in ConsLote.CompNfse)
                {
                    Retorno += "NFSe" + csv +
                               conNfse.Nfse.InfNfse.Numero + csv +
                               conNfse.Nfse.InfNfse.CodigoVerificacao + csv +
                               SharedUtils.ConvertUtils.FormatDate(conNfse.Nfse.InfNfse.DataEmissao) + csv +
                               conNfse.Nfse.InfNfse.IdentificacaoRps.Tipo + csv +
                               conNfse.Nfse.InfNfse.IdentificacaoRps.Serie + csv +
                               conNfse.Nfse.InfNfse.IdentificacaoRps.Numero + csv;

                    // Only the date is conditional. The separator that follows it is written
                    // unconditionally on the next line, so an uncancelled note still keeps the
                    // empty column, as in 7||.
                    if (conNfse.NfseCancelamento != null && conNfse.NfseCancelamento.Confirmacao != null) Retorno += SharedUtils.ConvertUtils.FormatDate(conNfse.NfseCancelamento.Confirmacao.DataHoraCancelamento);

                    Retorno += csv + conNfse.Nfse.InfNfse.NfseSubstituida + csv;

                    // The separator on the next line closes this column whether or not a replacing
                    // note exists, keeping the field count fixed.
                    if (conNfse.NfseSubstituicao != null && conNfse.NfseSubstituicao.SubstituicaoNfse != null) Retorno += conNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora;

                    Retorno += csv + Environment.NewLine;
                }
            }

            return Mensagem + Retorno;
        }

        /// <summary>
        /// A message list gives MensagemRetorno lines. Any other Item is cast to tcCancelamentoNfse
        /// and written as one Cancelamento line with the cancellation date, code, and the Cnpj,
        /// InscricaoMunicipal, Numero and CodigoMunicipio of the note.
        /// </summary>
        static String retCancelarNfseResposta(String xml)
        {
            String Retorno = string.Empty;
            CancelarNfseResposta cancelarNfseResposta = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));

            if (cancelarNfseResposta.Item is ListaMensagemRetorno)
            {
                Retorno += ProcessarListaMensagemRetorno((ListaMensagemRetorno)cancelarNfseResposta.Item);
            }
            else
            {
                tcCancelamentoNfse cancelamento = (tcCancelamentoNfse)cancelarNfseResposta.Item;
                Retorno += "Cancelamento" + csv +
                           SharedUtils.ConvertUtils.FormatDate(cancelamento.Confirmacao.DataHoraCancelamento) + csv +
                           cancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv +
                           cancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj + csv +
                           cancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv +
                           cancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv +
                           cancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv +
                           Environment.NewLine;
            }

            return Retorno;
        }

        /// <summary>
        /// Depending on the Item's runtime type, this writes either message lines or a single NFSe
        /// line in the same nine-field layout as lot queries. Any other Item gives an empty string.
        /// </summary>
        static String retConsultarNfseRpsResposta(String xml)
        {
            String Retorno = string.Empty, Dados = string.Empty;
            ConsultarNfseRpsResposta consultarNfseRpsResposta = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

            if (consultarNfseRpsResposta.Item is ListaMensagemRetorno)
            {
                Retorno += ProcessarListaMensagemRetorno((ListaMensagemRetorno)consultarNfseRpsResposta.Item);
            }
            else if (consultarNfseRpsResposta.Item is tcCompNfse)
            {
                tcCompNfse conNfse = (tcCompNfse)consultarNfseRpsResposta.Item;
                Dados += "NFSe" + csv +
                         conNfse.Nfse.InfNfse.Numero + csv +
                         conNfse.Nfse.InfNfse.CodigoVerificacao + csv +
                         SharedUtils.ConvertUtils.FormatDate(conNfse.Nfse.InfNfse.DataEmissao) + csv +
                         conNfse.Nfse.InfNfse.IdentificacaoRps.Tipo + csv +
                         conNfse.Nfse.InfNfse.IdentificacaoRps.Serie + csv +
                         conNfse.Nfse.InfNfse.IdentificacaoRps.Numero + csv;

                // A missing cancellation or replacement still writes its separator, so the line
                // keeps nine fields.
                if (conNfse.NfseCancelamento != null && conNfse.NfseCancelamento.Confirmacao != null) Dados += SharedUtils.ConvertUtils.FormatDate(conNfse.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv; else Dados += csv;

                Dados += conNfse.Nfse.InfNfse.NfseSubstituida + csv;
                if (conNfse.NfseSubstituicao != null && conNfse.NfseSubstituicao.SubstituicaoNfse != null) Dados += conNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv; else Dados += csv;

                Dados += Environment.NewLine;
            }
            return Retorno + Dados;
        }

        /// <summary>
        /// Picks the converter from the root element name returned by
        /// ProcessarLicencaEasy.ObterXmlRoot. Each recognized name must match the root element of
        /// the type its converter deserializes, or Deserialize throws.
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            switch (ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno))
            {
                #region EnviarLoteRpsSincronoResposta

                case "EnviarLoteRpsResposta":
                    return retEnviarLoteRpsResposta(xmlRetorno);

                #endregion EnviarLoteRpsSincronoResposta

                #region ConsultarSituacaoLoteRpsResposta

                case "ConsultarSituacaoLoteRpsResposta":
                    return retConsultarSituacaoLoteRpsResposta(xmlRetorno);

                #endregion ConsultarSituacaoLoteRpsResposta

                #region ConsultarLoteRpsResposta

                case "ConsultarLoteRpsResposta":
                    return retConsultarLoteRpsResposta(xmlRetorno);

                #endregion ConsultarLoteRpsResposta

                #region CancelarNfseResposta

                case "CancelarNfseResposta":
                    return retCancelarNfseResposta(xmlRetorno);

                #endregion CancelarNfseResposta

                #region ConsultarNfseRpsResposta

                case "ConsultarNfseRpsResposta":
                    return retConsultarNfseRpsResposta(xmlRetorno);

                #endregion ConsultarNfseRpsResposta

                #region Ocorrencias Easy
                
                case "RetNfseEasy":

                    // The reply is deserialized into RetNfseEasy and formatted by that type's own
                    // MsgErrToStringTxt.
                    RetNfseEasy retNfseEasy = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));

                    return retNfseEasy.MsgErrToStringTxt();

                #endregion Ocorrencias Easy

                #region nao implementado...

                default:

                    // An unrecognized root is not parsed. The raw reply is placed in a CDATA
                    // section inside a RetNfseEasy error with code -1046, so the caller still gets
                    // text in the MensagemNfseEasy layout.
                    RetNfseEasy Ret = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");

                    return Ret.MsgErrToStringTxt();

                #endregion nao implementado
            }
        }
          
        #endregion Protocolos
    }
}
