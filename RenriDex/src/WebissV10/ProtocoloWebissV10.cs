/*
 * Turns an XML reply from the WEBISS v1.0 NFS-e web service into pipe-delimited text lines, one
 * line per record, each field ending in a pipe. GetProtocolo reads the root element name and hands
 * the whole XML to the matching ret* method. That method deserializes it with LoadObject, then
 * builds record lines such as NFSe, Cancelamento, Protocolo, Situacao or MensagemRetorno. Error
 * lists from every response type go through ProcessarListaMensagemRetorno and
 * ProcessarMensagemRetorno, so all error rows share one layout. No state is kept between calls
 * apart from the constant separator.
 */
namespace RenriDex.WebissV10
{
    using RenriDex.FrameWork;
    using SharedUtils;
    using System;
    using System.IO;
    using System.Xml.Serialization;

    /// <summary>
    /// Every member is static, so no instance is needed to convert a reply.
    /// </summary>
    internal class ProtocoloWebissV10 : ProjetoBase
    {
        /// <summary>
        /// Appended after each field. The record prefixes such as "MensagemRetorno|" and
        /// "Cancelamento|" write the pipe literally, so changing this value would not change them.
        /// </summary>
        private static string csv = "|";

        /// <summary>
        /// Builds an XmlSerializer for objType and reads value as XML of that type. A null or empty
        /// value gives null, and malformed XML makes Deserialize throw, which reaches the caller.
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
        /// Writes one row per entry, as MensagemRetorno|Codigo|Mensagem|Correcao|. Codigo keeps any
        /// line breaks it has.
        /// </summary>
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            string str = string.Empty;
            string newValue = string.Empty;
            foreach (tcMensagemRetorno tcMensagemRetorno in tcMsgRet)
            {
                if ((!string.IsNullOrEmpty(tcMensagemRetorno.Codigo) || !string.IsNullOrEmpty(tcMensagemRetorno.Correcao)) || !string.IsNullOrEmpty(tcMensagemRetorno.Mensagem))
                {
                    // Line breaks are removed from Mensagem and Correcao so each message stays on
                    // one output line. A null Mensagem or Correcao gives an empty field.
                    str = str + "MensagemRetorno|" + tcMensagemRetorno.Codigo + csv + ((tcMensagemRetorno.Mensagem == null) ? string.Empty : tcMensagemRetorno.Mensagem.Replace("\r\n", newValue).Replace("\n", newValue).Replace("\r", newValue)) + csv + ((tcMensagemRetorno.Correcao == null) ? string.Empty : tcMensagemRetorno.Correcao.Replace("\r\n", newValue).Replace("\n", newValue).Replace("\r", newValue)) + csv + Environment.NewLine;
                }
                else
                {
                    // An entry whose three fields are all null or empty still gives a row, a fixed
                    // placeholder, so the reader can tell a blank reply from no reply.
                    str = str + "MensagemRetorno|<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações.|" + Environment.NewLine;
                }
            }
            return str;
        }

        /// <summary>
        /// A null MensagemRetorno array gives the same placeholder row. An empty array gives an
        /// empty string, because the loop has nothing to do.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            string str = string.Empty;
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

        /// <summary>
        /// The reply's Item is one of three kinds. A message list returns its rows at once. Per-RPS
        /// batch errors and NFS-e lists are handled below, and any other kind returns an empty
        /// string.
        /// </summary>
        private static string retConsultarLoteRpsResposta(string xml)
        {
            string str = string.Empty;
            string str2 = string.Empty;
            ConsultarLoteRpsResposta item = (ConsultarLoteRpsResposta) LoadObject(xml, typeof(ConsultarLoteRpsResposta));
            if (item.Item is ListaMensagemRetorno)
            {
                str2 = str2 + ProcessarListaMensagemRetorno((ListaMensagemRetorno) item.Item);
                return (str + str2);
            }
            if (item.Item is ListaMensagemRetornoLote)
            {
                foreach (tcMensagemRetornoLote tcMensagemRetornoLote in ((ListaMensagemRetornoLote) item.Item).MensagemRetorno)
                {
                    // Row layout is MensagemRetornoLote|Tipo|Serie|Numero|Codigo|Mensagem|. When
                    // IdentificacaoRps is null, the three RPS fields are empty, giving for example
                    // MensagemRetornoLote||||E10|texto|.
                    str2 = str2 + "MensagemRetornoLote" + csv + (tcMensagemRetornoLote.IdentificacaoRps != null ? (object)tcMensagemRetornoLote.IdentificacaoRps.Tipo : string.Empty) + csv + (tcMensagemRetornoLote.IdentificacaoRps != null ? (object)tcMensagemRetornoLote.IdentificacaoRps.Serie : string.Empty) + csv + (tcMensagemRetornoLote.IdentificacaoRps != null ? (object)tcMensagemRetornoLote.IdentificacaoRps.Numero : string.Empty) + csv + tcMensagemRetornoLote.Codigo + csv + tcMensagemRetornoLote.Mensagem + csv + Environment.NewLine;
                }
                return (str + str2);
            }
            if (item.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                foreach (tcCompNfse tcCompNfse in ((ConsultarLoteRpsRespostaListaNfse) item.Item).CompNfse)
                {
                    // Starts an NFSe row with seven fields:
                    // NFSe|Numero|CodigoVerificacao|DataEmissao|RpsTipo|RpsSerie|RpsNumero|. The
                    // cancellation date, the replaced note and the replacing note follow, for ten
                    // fields in all.
                    str = str + "NFSe" + csv + tcCompNfse.Nfse.InfNfse.Numero + csv + tcCompNfse.Nfse.InfNfse.CodigoVerificacao + csv + ConvertUtils.FormatDate(tcCompNfse.Nfse.InfNfse.DataEmissao) + csv + tcCompNfse.Nfse.InfNfse.IdentificacaoRps.Tipo + csv + tcCompNfse.Nfse.InfNfse.IdentificacaoRps.Serie + csv + tcCompNfse.Nfse.InfNfse.IdentificacaoRps.Numero + csv;
                    if ((tcCompNfse.NfseCancelamento != null) && (tcCompNfse.NfseCancelamento.Confirmacao != null))
                    {
                        str = str + ConvertUtils.FormatDate(tcCompNfse.NfseCancelamento.Confirmacao.DataHora) + csv;
                    }
                    else
                    {
                        // A missing cancellation still writes a separator, so the later fields
                        // keep their positions.
                        str = str + csv;
                    }
                    str = str + tcCompNfse.Nfse.InfNfse.NfseSubstituida + csv;
                    if ((tcCompNfse.NfseSubstituicao != null) && (tcCompNfse.NfseSubstituicao.SubstituicaoNfse != null))
                    {
                        str = str + tcCompNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    }
                    else
                    {
                        // Likewise, an empty separator stands in for a missing replacing note, so
                        // every NFSe row has the same number of fields.
                        str = str + csv;
                    }
                    str = str + Environment.NewLine;
                }
            }
            return (str + str2);
        }

        /// <summary>
        /// Any Item that is not a message list is cast to RetCancelamento, and a different type
        /// throws InvalidCastException.
        /// </summary>
        private static string retCancelarNfseResposta(string xml)
        {
            string str = string.Empty;
            CancelarNfseResposta item = (CancelarNfseResposta) LoadObject(xml, typeof(CancelarNfseResposta));
            if (item.Item is ListaMensagemRetorno)
            {
                str = str + ProcessarListaMensagemRetorno((ListaMensagemRetorno) item.Item);
            }
            else
            {
                RetCancelamento item2 = (RetCancelamento) item.Item;
                foreach (tcCancelamentoNfse tcCancelamentoNfse in item2.NfseCancelamento)
                {
                    // Row layout is
                    // Cancelamento|DataHora|CodigoCancelamento|Cnpj|InscricaoMunicipal|Numero|CodigoMunicipio|,
                    // read from the confirmed cancellation request.
                    str = str + "Cancelamento|" + ConvertUtils.FormatDate(tcCancelamentoNfse.Confirmacao.DataHora) + csv + tcCancelamentoNfse.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv + tcCancelamentoNfse.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj + csv + tcCancelamentoNfse.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv + tcCancelamentoNfse.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv + tcCancelamentoNfse.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv + Environment.NewLine;
                }
            }
            return str;
        }

        /// <summary>
        /// Handles a single note looked up by RPS and uses the same ten-field NFSe row as the batch
        /// query. An Item that is neither a message list nor a tcCompNfse gives an empty string.
        /// </summary>
        private static string retConsultarNfseRpsResposta(string xml)
        {
            string str = string.Empty;
            string str2 = string.Empty;
            ConsultarNfseRpsResposta item = (ConsultarNfseRpsResposta) LoadObject(xml, typeof(ConsultarNfseRpsResposta));
            if (item.Item is ListaMensagemRetorno)
            {
                str = ProcessarListaMensagemRetorno((ListaMensagemRetorno) item.Item);
            }
            else if (item.Item is tcCompNfse)
            {
                tcCompNfse item2 = (tcCompNfse) item.Item;
                str2 = str2 + "NFSe" + csv + item2.Nfse.InfNfse.Numero + csv + item2.Nfse.InfNfse.CodigoVerificacao + csv + ConvertUtils.FormatDate(item2.Nfse.InfNfse.DataEmissao) + csv + item2.Nfse.InfNfse.IdentificacaoRps.Tipo + csv + item2.Nfse.InfNfse.IdentificacaoRps.Serie + csv + item2.Nfse.InfNfse.IdentificacaoRps.Numero + csv;
                if ((item2.NfseCancelamento != null) && (item2.NfseCancelamento.Confirmacao != null))
                {
                    str2 = str2 + ConvertUtils.FormatDate(item2.NfseCancelamento.Confirmacao.DataHora) + csv;
                }
                else
                {
                    str2 = str2 + csv;
                }
                str2 = str2 + item2.Nfse.InfNfse.NfseSubstituida + csv;
                if ((item2.NfseSubstituicao != null) && (item2.NfseSubstituicao.SubstituicaoNfse != null))
                {
                    str2 = str2 + item2.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                }
                else
                {
                    str2 = str2 + csv;
                }
                str2 = str2 + Environment.NewLine;
            }
            return (str + str2);
        }

        /// <summary>
        /// Items and ItemsElementName are parallel arrays, so the element name at index i says how
        /// to cast Items[i]. Values are collected first and the Protocolo row is written after the
        /// loop.
        /// </summary>
        private static string retEnviarLoteRpsResposta(string xml)
        {
            string str = string.Empty;
            string str2 = string.Empty;
            EnviarLoteRpsResposta loadObject = (EnviarLoteRpsResposta) LoadObject(xml, typeof(EnviarLoteRpsResposta));
            string protocolo = string.Empty;
            string sDhRecbto = string.Empty;
            string lote = string.Empty;
            for (int i = 0; i < loadObject.Items.Length; i++)
            {
                switch (loadObject.ItemsElementName[i])
                {
                    case ItemsChoiceLoteRpsResposta.Protocolo:
                        protocolo = (string) loadObject.Items[i];
                        break;

                    case ItemsChoiceLoteRpsResposta.DataRecebimento:
                        if (!string.IsNullOrEmpty(((DateTime) loadObject.Items[i]).ToString()))
                        {
                            sDhRecbto = ConvertUtils.FormatDate((DateTime) loadObject.Items[i]);
                        }
                        break;

                    case ItemsChoiceLoteRpsResposta.NumeroLote:
                        lote = (string) loadObject.Items[i];
                        break;

                    case ItemsChoiceLoteRpsResposta.ListaMensagemRetorno:
                        str2 = str2 + ProcessarListaMensagemRetorno((ListaMensagemRetorno) loadObject.Items[i]);
                        break;
                }
            }
            // The row is written only when at least one of the three values is non-empty. Its
            // field order is lote, date, protocol, which differs from the order of the switch
            // cases.
            if ((protocolo + sDhRecbto + lote).Length > 0)
            {
                str = str + "Protocolo|" + lote + csv + sDhRecbto + csv + protocolo + csv + Environment.NewLine;
            }
            return (str + str2);
        }

        /// <summary>
        /// Items may mix strings, sbyte status codes and message lists. The result is the Situacao
        /// text, then the status fields on one line, then any message rows.
        /// </summary>
        private static string retConsultarSituacaoLoteRpsResposta(string xml)
        {
            string str = string.Empty;
            string str2 = "Situacao|";
            string str3 = string.Empty;
            string str4 = string.Empty;
            ConsultarSituacaoLoteRpsResposta loadObject = (ConsultarSituacaoLoteRpsResposta) LoadObject(xml, typeof(ConsultarSituacaoLoteRpsResposta));
            foreach (object obj2 in loadObject.Items)
            {
                if (obj2 is ListaMensagemRetorno)
                {
                    // A message list clears the "Situacao|" prefix along with any strings already
                    // added. Strings that come after it are appended with no prefix.
                    str2 = string.Empty;
                    str3 = str3 + ProcessarListaMensagemRetorno((ListaMensagemRetorno) obj2);
                }
                else if (obj2 is string)
                {
                    // An empty string is written as a single space, so the field stays visible
                    // between pipes.
                    str2 = str2 + ((string.IsNullOrEmpty(obj2.ToString()) ? " " : ((string) obj2)) + csv);
                }
                else if (obj2 is sbyte)
                {
                    // Codes 1 to 4 are written as code and description, for example 4 gives
                    // "4|Processado com Sucesso|". Any other code is written alone.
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
                    // str4 keeps growing, so str always holds every status field so far followed
                    // by one newline, not one line per code.
                    str = str4 + Environment.NewLine;
                }
            }
            return (((str2 + str) + str3));
        }

        internal static string GetProtocolo(string xmlRetorno)
        {
            // ObterXmlRoot gives the root element name, and that name alone picks the parser. The
            // whole XML string is passed on unchanged.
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
                {
                    // This reply is already in the internal error format, so it is deserialized
                    // and its messages are formatted directly.
                    RetNfseEasy loadObject = (RetNfseEasy) LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return loadObject.MsgErrToStringTxt();
                }
                
                default:
                {
                    // Any other root gives a MensagemNfseEasy line with code -1046. The received
                    // XML is wrapped in CDATA and placed in the second field.
                    RetNfseEasy naoImplementado = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return naoImplementado.MsgErrToStringTxt();
                }
            }
        }
    }
}
