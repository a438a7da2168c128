using System;
using System.IO;
using System.Xml;
using SharedUtils;
using nsNotaCariocaV10;
using RenriDex.FrameWork;
using System.Xml.Serialization;

namespace RenriDex
{
    /// <summary>
    /// Converts the tax authority's XML replies into pipe-separated text lines, one line per
    /// record, each ending in a trailing separator before the newline.
    /// </summary>
    class ProtocoloGovBRV104 : ProjetoBase
    {
        /// <summary>
        /// Field separator for every output line; a value that itself contains "|" is written as is
        /// and shifts the fields after it.
        /// </summary>
        private static string csv = "|";

        /// <summary>
        /// Returns null for a null or empty reply, so every caller that dereferences the result
        /// throws on empty input.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            XmlSerializer xsIn = new XmlSerializer(objType);
            if (!String.IsNullOrEmpty(value))
            {
                StringReader stringReader = new StringReader(value);
                return xsIn.Deserialize(stringReader);
            }

            return null;
        }

        /// <summary>
        /// Writes one MensagemRetorno line per message; line breaks inside Mensagem and Correcao
        /// are removed so each message stays on a single line.
        /// </summary>
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            String strSaida = string.Empty;
            String strConverte = string.Empty;
            foreach (tcMensagemRetorno mensagem in tcMsgRet)
            {
                // Any one non-empty field is enough to take this branch, so a missing Mensagem
                // is written as an empty field.
                if (((!string.IsNullOrEmpty(mensagem.Codigo)) || (!string.IsNullOrEmpty(mensagem.Correcao))) || (!string.IsNullOrEmpty(mensagem.Mensagem)))
                {
                    strSaida += "MensagemRetorno" + csv + mensagem.Codigo + csv +
                        (mensagem.Mensagem != null ? mensagem.Mensagem.Replace("\r\n", strConverte).Replace("\n", strConverte).Replace("\r", strConverte) : string.Empty) + csv +
                        (mensagem.Correcao != null ? mensagem.Correcao.Replace("\r\n", strConverte).Replace("\n", strConverte).Replace("\r", strConverte) : string.Empty) + csv + Environment.NewLine;
                }
                else
                {
                    // A message with all three fields empty still yields a placeholder line, so
                    // the client sees that the reply carried no information.
                    strSaida += "MensagemRetorno" + csv + "<Codigo>" + "Nenhum" + csv + "<Mensagem>" + "Vazia" + csv + "<Correcao>" + "Vazia"
                    + "...Retorno do Município sem informações." + csv + Environment.NewLine;
                }
            }
            return strSaida;
        }

        /// <summary>
        /// A list without messages yields the same placeholder line as an all-empty message.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            string strSaida = string.Empty;

            if (lmr.MensagemRetorno != null)
            {
                strSaida += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                strSaida += "MensagemRetorno" + csv + "<Codigo>" + "Nenhum" + csv + "<Mensagem>" + "Vazia" + csv + "<Correcao>" + "Vazia"
                + "...Retorno do Município sem informações." + csv + Environment.NewLine;
            }

            return strSaida;
        }

        /// <summary>
        /// Output is the Protocolo line (if any field was present) followed by the message lines,
        /// regardless of the order the elements arrived in.
        /// </summary>
        private static string retEnviarLoteRpsResposta(string xml)
        {
            string strSaida = string.Empty;
            String strSaidaMensagemRetorno = string.Empty;

            EnviarLoteRpsResposta EnviarLoteRpsResposta = (EnviarLoteRpsResposta)LoadObject(xml, typeof(EnviarLoteRpsResposta));

            String sProtocolo = string.Empty;
            String strDataRecebimento = string.Empty;
            String sLote = string.Empty;

            // ItemsElementName runs parallel to Items; the name at index x tells which element
            // Items[x] holds, and the two arrays must have the same length.
            nsNotaCariocaV10.ItemsChoiceType3[] ic1 = EnviarLoteRpsResposta.ItemsElementName;
            for (int x = 0; x < (EnviarLoteRpsResposta).Items.Length; x++)
            {
                switch (ic1[x])
                {
                    case nsNotaCariocaV10.ItemsChoiceType3.Protocolo:
                        sProtocolo = (string)(EnviarLoteRpsResposta.Items[x]);
                        break;
                    case nsNotaCariocaV10.ItemsChoiceType3.DataRecebimento:
                        // The date text is tested before the cast; DataRecebimento is expected to
                        // hold a DateTime.
                        if (!String.IsNullOrEmpty((EnviarLoteRpsResposta.Items[x]).ToString()))
                            strDataRecebimento = ConvertUtils.FormatDate((DateTime)(EnviarLoteRpsResposta.Items[x]));
                        break;
                    case nsNotaCariocaV10.ItemsChoiceType3.NumeroLote:
                        sLote = (string)(EnviarLoteRpsResposta.Items[x]);
                        break;
                    case nsNotaCariocaV10.ItemsChoiceType3.ListaMensagemRetorno:
                        // The message list is read from the same index as its element name.
                        strSaidaMensagemRetorno += ProcessarListaMensagemRetorno((ListaMensagemRetorno)(EnviarLoteRpsResposta.Items[x]));
                        break;
                }
            }

            // The line is skipped only when protocol, date and batch number are all empty, and
            // fields come in the order batch, date, protocol.
            if ((sProtocolo + strDataRecebimento + sLote).Length > 0)
                strSaida += "Protocolo" + csv + sLote + csv + strDataRecebimento + csv + sProtocolo + csv + Environment.NewLine;

            return strSaida + strSaidaMensagemRetorno;
        }

        /// <summary>
        /// The Situacao line is always written, even when it holds only the protocol and the
        /// message lines follow.
        /// </summary>
        private static string retConsultarSituacaoLoteRpsResposta(string xml)
        {

            String strSaida = string.Empty;
            String strSaidaMensagemRetorno = string.Empty;

            String sProtocolo = string.Empty;
            String sSituacaoLote = string.Empty;

            ConsultarSituacaoLoteRpsResposta ConsultarSituacaoLoteRpsResposta = (ConsultarSituacaoLoteRpsResposta)LoadObject(xml, typeof(ConsultarSituacaoLoteRpsResposta));

            for (int x = 0; x < (ConsultarSituacaoLoteRpsResposta).Items.Length; x++)
            {
                if (ConsultarSituacaoLoteRpsResposta.Items[x] is ListaMensagemRetorno)
                {
                    strSaidaMensagemRetorno += ProcessarListaMensagemRetorno((ListaMensagemRetorno)(ConsultarSituacaoLoteRpsResposta.Items[x]));
                }
                else if (ConsultarSituacaoLoteRpsResposta.Items[x] is string)
                {
                    if (!String.IsNullOrEmpty(ConsultarSituacaoLoteRpsResposta.Items[x].ToString()))
                        sProtocolo = (ConsultarSituacaoLoteRpsResposta.Items[x]).ToString();
                }
                else if (ConsultarSituacaoLoteRpsResposta.Items[x] is SByte)
                {

                    if (!String.IsNullOrEmpty((ConsultarSituacaoLoteRpsResposta.Items[x]).ToString()))
                    {
                        switch ((ConsultarSituacaoLoteRpsResposta.Items[x].ToString()))
                        {
                            case "1":
                                sSituacaoLote = sSituacaoLote + "1" + csv + "Não Recebido" + csv;
                                break;
                            case "2":
                                sSituacaoLote = sSituacaoLote + "2" + csv + "Não Processado" + csv;
                                break;
                            case "3":
                                sSituacaoLote = sSituacaoLote + "3" + csv + "Processado com Erro" + csv;
                                break;
                            case "4":
                                sSituacaoLote = sSituacaoLote + "4" + csv + "Processado com Sucesso" + csv;
                                break;
                            default:
                                sSituacaoLote = sSituacaoLote + ConsultarSituacaoLoteRpsResposta.Items[x] + csv;
                                break;
                        }

                        // Each status overwrites the line, but sSituacaoLote keeps growing, so a
                        // second status appends to the first.
                        strSaida = sSituacaoLote + Environment.NewLine;
                    }
                }

            }
            // With no status, the line ends after the protocol field and the message lines follow.
            return ("Situacao" + csv + sProtocolo + csv + (strSaida.Length > 0 ? strSaida : Environment.NewLine) + strSaidaMensagemRetorno);
        }

        /// <summary>
        /// Messages come before the NFSe lines; a reply with neither gives an empty string.
        /// </summary>
        private static string retConsultarLoteRpsResposta(string xml)
        {

            String strSaida = string.Empty;
            String strSaidaMensagemRetorno = string.Empty;

            ConsultarLoteRpsResposta consultarLoteRpsResposta = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));

            if (consultarLoteRpsResposta.Item is ListaMensagemRetorno)
            {
                strSaidaMensagemRetorno += ProcessarListaMensagemRetorno((ListaMensagemRetorno)(consultarLoteRpsResposta.Item));
            }
            else if (consultarLoteRpsResposta.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                // Each NFSe line has ten fields: number, check code, issue date, RPS type, series,
                // RPS number, cancellation date, replaced note, replacing note.
                foreach (tcCompNfse item in ((ConsultarLoteRpsRespostaListaNfse)consultarLoteRpsResposta.Item).CompNfse)
                {
                    strSaida += "NFSe" + csv + item.Nfse.InfNfse.Numero + csv + item.Nfse.InfNfse.CodigoVerificacao + csv +
                                ConvertUtils.FormatDate(item.Nfse.InfNfse.DataEmissao) + csv + item.Nfse.InfNfse.IdentificacaoRps.Tipo + csv + item.Nfse.InfNfse.IdentificacaoRps.Serie
                                + csv + item.Nfse.InfNfse.IdentificacaoRps.Numero + csv;

                    // An empty field is kept when there is no cancellation so the column positions
                    // stay fixed.
                    if ((item.NfseCancelamento != null) && (item.NfseCancelamento.Confirmacao != null))
                        strSaida += ConvertUtils.FormatDate(item.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv;
                    else
                        strSaida += csv;

                    strSaida += item.Nfse.InfNfse.NfseSubstituida + csv;

                    // An empty field is kept when there is no substitution, for the same fixed
                    // column layout.
                    if ((item.NfseSubstituicao != null) && (item.NfseSubstituicao.SubstituicaoNfse != null))
                        strSaida += item.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else
                        strSaida += csv;

                    strSaida += Environment.NewLine;
                }
            }
            return (strSaidaMensagemRetorno + strSaida);
        }

        /// <summary>
        /// Any item that is not a message list is taken to be a cancellation confirmation; another
        /// type fails the cast.
        /// </summary>
        private static string retCancelarNfseResposta(string xml)
        {

            String strSaida = string.Empty;

            CancelarNfseResposta cancelarNfseResposta = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));

            if (cancelarNfseResposta.Item is ListaMensagemRetorno)
            {
                strSaida += ProcessarListaMensagemRetorno((ListaMensagemRetorno)(cancelarNfseResposta.Item));
            }
            else
            {
                tcCancelamentoNfse confirmacaoCancelamento = (tcCancelamentoNfse)cancelarNfseResposta.Item;

                // The cancellation time is written with its default ToString rather than
                // FormatDate, unlike the other date fields.
                strSaida += "Cancelamento" + csv + confirmacaoCancelamento.Confirmacao.DataHoraCancelamento + csv + confirmacaoCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento
                + csv + confirmacaoCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj + csv + confirmacaoCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal
                + csv + confirmacaoCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv + confirmacaoCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv + Environment.NewLine;
            }

            return strSaida;
        }

        /// <summary>
        /// Same field layout as one NFSe line from the batch query, for a single note looked up by
        /// RPS.
        /// </summary>
        private static string retConsultarNfseRpsResposta(string xml)
        {

            String strSaida = string.Empty;
            String strSaidaMensagemRetorno = string.Empty;

            ConsultarNfseRpsResposta ConsultarNfseRpsResposta = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

            if (ConsultarNfseRpsResposta.Item is ListaMensagemRetorno)
            {
                strSaidaMensagemRetorno = ProcessarListaMensagemRetorno((ListaMensagemRetorno)(ConsultarNfseRpsResposta.Item));
            }
            else if (ConsultarNfseRpsResposta.Item is tcCompNfse)
            {
                tcCompNfse item = (tcCompNfse)ConsultarNfseRpsResposta.Item;

                strSaida += "NFSe" + csv + item.Nfse.InfNfse.Numero + csv + item.Nfse.InfNfse.CodigoVerificacao + csv +
                            ConvertUtils.FormatDate(item.Nfse.InfNfse.DataEmissao) + csv + item.Nfse.InfNfse.IdentificacaoRps.Tipo + csv + item.Nfse.InfNfse.IdentificacaoRps.Serie
                            + csv + item.Nfse.InfNfse.IdentificacaoRps.Numero + csv;

                if ((item.NfseCancelamento != null) && (item.NfseCancelamento.Confirmacao != null))
                    strSaida += ConvertUtils.FormatDate(item.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv;
                else
                    strSaida += csv;

                strSaida += item.Nfse.InfNfse.NfseSubstituida + csv;

                if ((item.NfseSubstituicao != null) && (item.NfseSubstituicao.SubstituicaoNfse != null))
                    strSaida += item.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else
                    strSaida += csv;

                strSaida += Environment.NewLine;
            }
            return (strSaidaMensagemRetorno + strSaida);
        }

        /// <summary>
        /// Chooses the converter by the XML root element name; an unknown root yields error -1046
        /// with the received XML HTML-encoded and embedded in the detail.
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            String strTxtRecebido = string.Empty;
            String xmlRoot = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);

            switch (xmlRoot)
            {
                case "EnviarLoteRpsResposta":
                    strTxtRecebido = retEnviarLoteRpsResposta(xmlRetorno);
                    break;
                case "ConsultarSituacaoLoteRpsResposta":
                    strTxtRecebido = retConsultarSituacaoLoteRpsResposta(xmlRetorno);
                    break;
                case "ConsultarLoteRpsResposta":
                    strTxtRecebido = retConsultarLoteRpsResposta(xmlRetorno);
                    break;
                case "CancelarNfseResposta":
                    strTxtRecebido = retCancelarNfseResposta(xmlRetorno);
                    break;
                case "ConsultarNfseRpsResposta":
                    strTxtRecebido = retConsultarNfseRpsResposta(xmlRetorno);
                    break;
                // A reply already in the program's own error format is passed through without
                // conversion.
                case "RetNfseEasy":
                    RetNfseEasy objRetNfseEasy = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return objRetNfseEasy.MsgErrToStringTxt();
                default:
                    String detail = " Retornando Xml recebido do municipio <![CDATA[" + System.Web.HttpUtility.HtmlEncode(xmlRetorno) + "]]";
                    var retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |",
                        detail);
                    return retNfseEasy.MsgErrToStringTxt();
            }
            return strTxtRecebido;
        }
    }
}
