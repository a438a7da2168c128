/*
 * Turns an NFS-e web service XML reply into pipe-separated text lines. GetProtocolo reads the root
 * element name and passes the whole XML to one ret method. That method deserializes it through
 * LoadObject into the matching reply type and writes one record per line. Each record starts with
 * a tag such as Protocolo, Situacao, NFSe or Cancelamento and ends with a trailing separator.
 * Error lists in any reply go through a ProcessarListaMensagemRetorno overload into
 * ProcessarMensagemRetorno, which gives MensagemRetorno lines. The static csv separator is the
 * only state the methods share, and a root with no converter produces a RetNfseEasy error text
 * that carries the raw XML.
 */
using System;
using RenriDex.FrameWork;
using SharedUtils;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.Xml.Schema;
using RenriDex.wsSimplISSV10;

namespace RenriDex.SimplISSV10
{
    /// <summary>
    /// Every member is static, so callers use GetProtocolo directly and need no instance.
    /// </summary>
    public class ProtocoloSimplISSV10 : ProjetoBase
    {
        #region variables

        /// <summary>
        /// Separator written after every value, including the last one on a line, so a record with
        /// n values has n+1 separators counting the one after the tag; for example,
        /// Protocolo|15|d|ABC| has three values and four separators.
        /// </summary>
        static string csv = "|";
        #endregion variables

        #region Protocolos

        /// <summary>
        /// Builds a new XmlSerializer for objType on each call and reads value through a
        /// StringReader. Null or empty input returns null without parsing, so a caller that uses
        /// the result at once needs a non-empty reply. Malformed XML or a root element that does
        /// not match objType makes Deserialize throw InvalidOperationException.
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
        /// Writes one MensagemRetorno line per array entry, in array order. The real fields are
        /// written unless Codigo, Correcao and Mensagem are all null or empty, and only then is the
        /// fixed placeholder line used. For example, Codigo E10, Mensagem a CRLF b and Correcao
        /// null give MensagemRetorno|E10|ab|| followed by a newline. An empty array gives an empty
        /// string.
        /// </summary>
        static String ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            String Mensagem = String.Empty;
            // Replacement for line breaks; because it is empty, breaks are deleted and a
            // multi-line text stays inside one output record.
            String acharNewLine = String.Empty;
            foreach (tcMensagemRetorno mensagemRetorno in tcMsgRet)
            {
                if (!(string.IsNullOrEmpty(mensagemRetorno.Codigo) && string.IsNullOrEmpty(mensagemRetorno.Correcao)) || !string.IsNullOrEmpty(mensagemRetorno.Mensagem))
                {
                    // CRLF pairs are removed before any lone LF or CR, so every break style
                    // disappears without leaving a stray character. A null Mensagem or Correcao
                    // becomes an empty column rather than being skipped.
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
        /// When the list carries no MensagemRetorno array, this writes the single placeholder line
        /// so the caller still sees a message record. An empty but present array gives no lines at
        /// all.
        /// </summary>
        static String ProcessarListaMensagemRetorno(EnviarLoteRpsRespostaListaMensagemRetorno lmr)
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

        /// <summary>
        /// Same rule as the overload above, for the list type used in lot query replies.
        /// </summary>
        static String ProcessarListaMensagemRetorno(ConsultarLoteRpsRespostaListaMensagemRetorno lmr)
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

        /// <summary>
        /// Same rule, for the list type used in lot status replies.
        /// </summary>
        static String ProcessarListaMensagemRetorno(ConsultarSituacaoLoteRpsRespostaListaMensagemRetorno lmr)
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

        /// <summary>
        /// Same rule, for the list type used in cancellation replies.
        /// </summary>
        static String ProcessarListaMensagemRetorno(CancelarNfseRespostaListaMensagemRetorno lmr)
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

        /// <summary>
        /// Same rule, for the list type used in RPS query replies.
        /// </summary>
        static String ProcessarListaMensagemRetorno(ConsultarNfseRpsRespostaListaMensagemRetorno lmr)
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


        /// <summary>
        /// Produces at most one Protocolo line, followed by any message lines. Items and
        /// ItemsElementName are parallel arrays filled by XmlSerializer's choice mapping, so the
        /// name at index i tells how to cast Items[i]. A later element of the same kind overwrites
        /// an earlier Protocolo, DataRecebimento or NumeroLote, while message lists accumulate.
        /// </summary>
        static String retEnviarLoteRpsResposta(String xml)
        {
            String Retorno = string.Empty;
            String Mensagem = string.Empty;

            // Of the reply converters here, only this one passes the XML through
            // FormatarUtils.TrocarUTF16_UTF8 before deserializing.
            xml = FormatarUtils.TrocarUTF16_UTF8(xml);

            EnviarLoteRpsResposta enviarLoteResposta = (EnviarLoteRpsResposta)LoadObject(xml, typeof(EnviarLoteRpsResposta));

            String NumeroLote = String.Empty;
            String DataRecebimento = String.Empty;
            String Protocolo = String.Empty;

            // An empty xml makes LoadObject return null, and the member access here then throws
            // NullReferenceException.
            for (Int32 i = 0; i < enviarLoteResposta.Items.Length; i++)
            {
                switch (enviarLoteResposta.ItemsElementName[i])
                {
                    case ItemsChoiceType3.Protocolo:
                        Protocolo = (String)enviarLoteResposta.Items[i];
                        break;

                    case ItemsChoiceType3.DataRecebimento:
                        // DateTime.ToString never returns an empty string, so every
                        // DataRecebimento item is formatted by ConvertUtils.FormatDate.
                        if (!string.IsNullOrEmpty(((DateTime)enviarLoteResposta.Items[i]).ToString()))
                            DataRecebimento = SharedUtils.ConvertUtils.FormatDate((DateTime)enviarLoteResposta.Items[i]);
                        break;

                    case ItemsChoiceType3.NumeroLote:
                        NumeroLote = (String)enviarLoteResposta.Items[i];
                        break;

                    case ItemsChoiceType3.ListaMensagemRetorno:
                        Mensagem += ProcessarListaMensagemRetorno((EnviarLoteRpsRespostaListaMensagemRetorno)enviarLoteResposta.Items[i]);
                        break;
                }
            }

            // The line is written when any of the three values is non-empty, in the order
            // NumeroLote, DataRecebimento, Protocolo. For example, lot 15 and protocol ABC give
            // Protocolo|15|date|ABC|.
            if ((Protocolo + DataRecebimento + NumeroLote).Length > 0)
                Retorno += "Protocolo" + csv +
                           NumeroLote + csv +
                           DataRecebimento + csv +
                           Protocolo + csv +
                           Environment.NewLine;

            return Retorno + Mensagem;
        }

        /// <summary>
        /// String items are collected into Dados, sbyte status codes into Situacao, and message
        /// lists into Mensagem. The parts are then joined in the order Dados, Retorno, Mensagem. A
        /// reply with no items returns just Situacao| with no line break.
        /// </summary>
        static String retConsultarSituacaoLoteRpsResposta(String xml)
        {
            String Retorno = string.Empty, Dados = "Situacao" + csv;
            String Mensagem = string.Empty;
            String Situacao = string.Empty;

            ConsultarSituacaoLoteRpsResposta consultarSituacaoLoteRpsResposta = (ConsultarSituacaoLoteRpsResposta)LoadObject(xml, typeof(ConsultarSituacaoLoteRpsResposta));

            foreach (Object cslr in consultarSituacaoLoteRpsResposta.Items)
            {
                if (cslr is ConsultarSituacaoLoteRpsRespostaListaMensagemRetorno)
                {
                    // A message list clears Dados, which drops the Situacao| prefix and any string
                    // values read before it. Strings that come after the list are still appended,
                    // but without the prefix.
                    Dados = string.Empty;

                    Mensagem += ProcessarListaMensagemRetorno((ConsultarSituacaoLoteRpsRespostaListaMensagemRetorno)cslr);
                }
                else if (cslr is string)
                {
                    // An empty string still takes a column, written as a space, so readers that go
                    // by position stay aligned: items L1 and an empty string give Situacao|L1| |.
                    Dados += (!string.IsNullOrEmpty(cslr.ToString()) ? cslr + csv : " " + csv);
                }
                else if (cslr is sbyte)
                {
                    // Codes 1 to 4 get a description after the number. Any other value is written
                    // as its number alone, so 7 gives 7|.
                    switch (cslr.ToString())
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
                            Situacao += cslr + csv;
                            break;
                    }

                    // Retorno is reassigned from the accumulated Situacao, so with several status
                    // items it holds all of them on one line, ending in a single newline.
                    Retorno = Situacao + Environment.NewLine;
                }
            }

            return Dados + Retorno + Mensagem;
        }

        /// <summary>
        /// Returns message lines first, then one NFSe line per CompNfse entry. An Item of any other
        /// type, or a null Item, gives an empty string. Each NFSe line has nine fields after the
        /// tag: note number, verification code, issue date, RPS type, series, RPS number,
        /// cancellation date, NfseSubstituida and NfseSubstituidora.
        /// </summary>
        static String retConsultarLoteRpsResposta(String xml)
        {
            String Mensagem = string.Empty, Retorno = string.Empty;

            ConsultarLoteRpsResposta consultarLoteRpsResposta = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));

            if (consultarLoteRpsResposta.Item is ConsultarLoteRpsRespostaListaMensagemRetorno)
            {
                Mensagem += ProcessarListaMensagemRetorno((ConsultarLoteRpsRespostaListaMensagemRetorno)consultarLoteRpsResposta.Item);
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

                    // The cancellation date is written only when NfseCancelamento and its
                    // Confirmacao both exist. Otherwise the separator alone keeps the column, so
                    // an uncancelled note with RPS number 7 shows 7|| before the NfseSubstituida
                    // field.
                    if (conNfse.NfseCancelamento != null && conNfse.NfseCancelamento.Confirmacao != null) Retorno += SharedUtils.ConvertUtils.FormatDate(conNfse.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv; else Retorno += csv;

                    Retorno += conNfse.Nfse.InfNfse.NfseSubstituida + csv;

                    // The same empty-column rule applies to the replacing note number, so every
                    // line has the same field count.
                    if (conNfse.NfseSubstituicao != null && conNfse.NfseSubstituicao.SubstituicaoNfse != null) Retorno += conNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv; else Retorno += csv;

                    Retorno += Environment.NewLine;
                }
            }

            return Mensagem + Retorno;
        }

        /// <summary>
        /// A message list gives MensagemRetorno lines. Any other Item is cast to tcCancelamentoNfse
        /// and written as one Cancelamento line with the cancellation date, cancellation code, and
        /// the Cnpj, InscricaoMunicipal, Numero and CodigoMunicipio of the note.
        /// </summary>
        static String retCancelarNfseResposta(String xml)
        {
            String Retorno = string.Empty;
            CancelarNfseResposta cancelarNfseResposta = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));

            if (cancelarNfseResposta.Item is CancelarNfseRespostaListaMensagemRetorno)
            {
                Retorno += ProcessarListaMensagemRetorno((CancelarNfseRespostaListaMensagemRetorno)cancelarNfseResposta.Item);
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
        /// line in the same nine-field layout used for lot queries. Any other Item gives an empty
        /// string.
        /// </summary>
        static String retConsultarNfseRpsResposta(String xml)
        {
            String Retorno = string.Empty, Dados = string.Empty;
            ConsultarNfseRpsResposta consultarNfseRpsResposta = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

            if (consultarNfseRpsResposta.Item is ConsultarNfseRpsRespostaListaMensagemRetorno)
            {
                Retorno += ProcessarListaMensagemRetorno((ConsultarNfseRpsRespostaListaMensagemRetorno)consultarNfseRpsResposta.Item);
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
