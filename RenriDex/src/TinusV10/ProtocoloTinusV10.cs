using System;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.Reflection;

using log4net;

using SharedUtils;

using RenriDex.FrameWork;

using RenriDex.wsTinusV10CancelarNfse;
using RenriDex.wsTinusV10ConsultarLoteRps;
using RenriDex.wsTinusV10ConsultarNfsePorRps;
using RenriDex.wsTinusV10ConsultarSituacaoLoteRps;
using RenriDex.wsTinusV10RecepcionarLoteRps;

namespace RenriDex.TinusV10
{
    internal class ProtocoloTinusV10 : ProjetoBase
    {
        #region :: METODOS PARA CONVERTERXML ::

        private static string csv = "|";

		/// <summary>
		/// Deserializes into objType with DTD processing prohibited and no resolver, so input
		/// carrying a DOCTYPE is rejected rather than expanded. Null or empty input returns null
		/// before any parsing.
		/// </summary>
		internal static object LoadObject(string value, Type objType){
            XmlSerializer xSer = new XmlSerializer(objType);

            if (String.IsNullOrEmpty(value))
                return null;

            var sr = new StringReader(value);
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            return xSer.Deserialize(XmlReader.Create(sr, settings));
		}

        /// <summary>
        ///  Processar o retorno da mensagem que pode ser de erro ou de aviso
        /// </summary>
        /// <param name="tcMsgRet"> Lista de mensagens do tipo tcMsgRetorno[] </param>
        /// <returns> string no formato TXT </returns>        
		private static string ProcessarMensagemRetorno(object[] tcMsgRet)
		{
            string csv = ProtocoloTinusV10.csv;
            string newLine = Environment.NewLine;
            string aux = String.Empty;
            string retorno = String.Empty;


            foreach (var mr in tcMsgRet)
            {
                var reflectedListaMsg = mr.GetType();

                string codigo = reflectedListaMsg.InvokeMember("Codigo", BindingFlags.GetProperty, null, mr, null).ToString();
                string message = Convert.ToString(reflectedListaMsg.InvokeMember("Mensagem", BindingFlags.GetProperty, null, mr, null));
                // A missing Correcao becomes an empty column, so every line keeps the same number
                // of separators.
                string correcao = reflectedListaMsg.InvokeMember("Correcao", BindingFlags.GetProperty, null, mr, null) != null ? reflectedListaMsg.InvokeMember("Correcao", BindingFlags.GetProperty, null, mr, null).ToString() : String.Empty;

                if ((!String.IsNullOrEmpty(codigo)) || (!String.IsNullOrEmpty(message)))
                {
                    // aux is empty, so line breaks inside the text are stripped and each message
                    // stays on a single output line.
                    retorno = retorno + "MensagemRetorno" +
                                            csv + codigo +
                                            csv + message.Replace("\r\n", aux).Replace("\n", aux).Replace("\r", aux) +
                                            csv + correcao.Replace("\r\n", aux).Replace("\n", aux).Replace("\r", aux) +
                                            csv + newLine;
                }
                else
                {
                    // When both code and message are empty, a placeholder line with the same
                    // layout is written so the caller still sees one line per returned message.
                    retorno = retorno + "MensagemRetorno" +
                            csv + "<Codigo>Nenhum" +
                            csv + "<Mensagem>Vazia" +
                            csv + "<Correcao>Vazia...Retorno do Município" +
                            " sem informações." +
                            csv + newLine;
                }
            }
            return retorno;
        }

        private static string retEnviarLoteRpsResposta(String xml)
        {
            //EnviarLoteRpsResposta
            String retorno = String.Empty;
            String retornoErr = String.Empty;

            var resp = (EnviarLoteRpsResposta)LoadObject(xml, typeof(EnviarLoteRpsResposta));

            string csv = ProtocoloTinusV10.csv;
            string newLine = Environment.NewLine;

            var protocolo = String.Empty;
            var dtrecebimento = String.Empty;
            var nLote = String.Empty;

            protocolo = resp.Protocolo;

            if (resp.DataRecebimentoSpecified)
                dtrecebimento = ConvertUtils.FormatDate(resp.DataRecebimento);

            nLote = resp.NumeroLote;

            if (resp.ListaMensagemRetorno != null)
                retornoErr = retornoErr + ProcessarMensagemRetorno(resp.ListaMensagemRetorno);

            // The Protocolo line is written only if at least one of the three fields has content.
            // Its column order is lote, date, protocol, which differs from the order the fields
            // are read.
            if ((protocolo + dtrecebimento + nLote).Length > 0)
            {
                retorno = retorno + "Protocolo" +
                                    csv + nLote +
                                    csv + dtrecebimento +
                                    csv + protocolo +
                                    csv + newLine;
            }

            // Here the protocol line comes before any message lines. The consultation methods
            // below put the messages first.
            return retorno + retornoErr;
        }

        /// <summary>
        /// Output is "Situacao|lote|code|description|" followed by a newline and any message lines.
        /// For example, lote 123 with situation 4 gives "Situacao|123|4|Processado com Sucesso|".
        /// </summary>
        private static string retConsultarSituacaoLoteRpsResposta(String xml)
        {
            String retorno = "Situacao" + csv;
            String retornoErr = String.Empty;
            String retornoSit = String.Empty;

            var resp = (ConsultarSituacaoLoteRpsResposta)LoadObject(xml, typeof(ConsultarSituacaoLoteRpsResposta));
            switch (resp.Situacao)
            {
                case 1:
                    retornoSit = retornoSit + "1" + csv + "Não Recebido" + csv;
                    break;
                case 2:
                    retornoSit = retornoSit + "2" + csv + "Não Processado" + csv;
                    break;
                case 3:
                    retornoSit = retornoSit + "3" + csv + "Processado com Erro" + csv;
                    break;
                case 4:
                    retornoSit = retornoSit + "4" + csv + "Processado com Sucesso" + csv;
                    break;
                // Any situation outside 1 to 4 is reported as 3, "Processado com Erro".
                default:
                    retornoSit = retornoSit + "3" + csv + "Processado com Erro" + csv;
                    break;
            }

            string newLine = Environment.NewLine;

            // An empty lote number becomes a single space so the column is still present.
            var numLote = ((!String.IsNullOrEmpty(resp.NumeroLote)) ? resp.NumeroLote + csv : " " + csv);

            if (resp.ListaMensagemRetorno != null)
            {
                retornoErr = ProcessarMensagemRetorno(resp.ListaMensagemRetorno);
            }
            return retorno + numLote + retornoSit + newLine + retornoErr;

        }

        private static string retConsultarLoteRpsResposta(String xml)
        {
            String retorno = String.Empty;
            String retornoErr = String.Empty;

            var resp = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));

            if (resp.ListaMensagemRetorno != null)
                retornoErr = ProcessarMensagemRetorno(resp.ListaMensagemRetorno);

            if (resp.ListaNfse != null)
            {
                // Each NFSe line has a fixed layout: number, verification code, emission date, RPS
                // type, series and number, cancellation date, substituted NFSe and substituting
                // NFSe. Absent optional values leave an empty column.
                foreach (var nfseConsultaTO in resp.ListaNfse)
                {
                    retorno = retorno + "NFSe" +
                                            csv + nfseConsultaTO.Nfse.InfNfse.Numero +
                                            csv + nfseConsultaTO.Nfse.InfNfse.CodigoVerificacao +
                                            csv + ConvertUtils.FormatDate(nfseConsultaTO.Nfse.InfNfse.DataEmissao) +
                                            csv + nfseConsultaTO.Nfse.InfNfse.IdentificacaoRps.Tipo +
                                            csv + nfseConsultaTO.Nfse.InfNfse.IdentificacaoRps.Serie +
                                            csv + nfseConsultaTO.Nfse.InfNfse.IdentificacaoRps.Numero +
                                            csv;

                    if (nfseConsultaTO.NfseCancelamento != null && nfseConsultaTO.NfseCancelamento.Confirmacao != null)
                    {
                        retorno = retorno + ConvertUtils.FormatDate(nfseConsultaTO.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv;
                    }
                    else
                    {
                        // Not cancelled, so the cancellation-date column is left empty.
                        retorno = retorno + csv;
                    }
                    retorno = retorno + nfseConsultaTO.Nfse.InfNfse.NfseSubstituida + csv;
                    if (nfseConsultaTO.NfseSubstituicao != null && nfseConsultaTO.NfseSubstituicao.SubstituicaoNfse != null &&
                        !String.IsNullOrWhiteSpace(nfseConsultaTO.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora))
                    {
                        retorno = retorno + nfseConsultaTO.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    }
                    else
                    {
                        retorno = retorno + csv;
                    }

                    retorno = retorno + Environment.NewLine;
                }
            }
            // Message lines precede the NFSe lines.
            return retornoErr + retorno;
        }

        private static string retCancelarNfseResposta(String xml)
        {
            String retorno = String.Empty;
            String retornoErr = String.Empty;

            var resp = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));
            if (resp.ListaMensagemRetorno != null)
                retornoErr = retornoErr + ProcessarMensagemRetorno(resp.ListaMensagemRetorno);

            // A cancellation line is written only when the response carries a Cancelamento. The
            // columns are date, cancellation code, CNPJ, municipal registration, NFSe number and
            // municipality code.
            if (resp.Cancelamento != null)
            {
                var cancelamentoNfseTO = resp.Cancelamento;
                retorno = "Cancelamento" +
                                csv + ConvertUtils.FormatDate(cancelamentoNfseTO.Confirmacao.DataHoraCancelamento) +
                                csv + cancelamentoNfseTO.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento +
                                csv + cancelamentoNfseTO.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj +
                                csv + cancelamentoNfseTO.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal +
                                csv + cancelamentoNfseTO.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero +
                                csv + cancelamentoNfseTO.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio +
                                csv +
                                Environment.NewLine;
            }
            return retornoErr + retorno;
        }

        /// <summary>
        /// Uses the same column layout as an NFSe line in retConsultarLoteRpsResposta, but for the
        /// single CompNfse.
        /// </summary>
        private static string retConsultarNfsePorRpsResposta(String xml)
        {
            String retorno = String.Empty;
            String retornoErr = String.Empty;

            var resp = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

            if (resp.ListaMensagemRetorno != null)
                retornoErr = ProcessarMensagemRetorno(resp.ListaMensagemRetorno);

            if (resp.CompNfse != null)
            {
                var nfseConsultaRpsTO = resp.CompNfse;
                retorno = retorno + "NFSe" +
                                        csv + nfseConsultaRpsTO.Nfse.InfNfse.Numero +
                                        csv + nfseConsultaRpsTO.Nfse.InfNfse.CodigoVerificacao +
                                        csv + ConvertUtils.FormatDate(nfseConsultaRpsTO.Nfse.InfNfse.DataEmissao) +
                                        csv + nfseConsultaRpsTO.Nfse.InfNfse.IdentificacaoRps.Tipo +
                                        csv + nfseConsultaRpsTO.Nfse.InfNfse.IdentificacaoRps.Serie +
                                        csv + nfseConsultaRpsTO.Nfse.InfNfse.IdentificacaoRps.Numero +
                                        csv;

                if (nfseConsultaRpsTO.NfseCancelamento != null && nfseConsultaRpsTO.NfseCancelamento.Confirmacao != null)
                {
                    retorno = retorno + ConvertUtils.FormatDate(nfseConsultaRpsTO.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv;
                }
                else
                {
                    retorno = retorno + csv;
                }
                retorno = retorno + nfseConsultaRpsTO.Nfse.InfNfse.NfseSubstituida + csv;
                if (nfseConsultaRpsTO.NfseSubstituicao != null && nfseConsultaRpsTO.NfseSubstituicao.SubstituicaoNfse != null &&
                    !String.IsNullOrWhiteSpace(nfseConsultaRpsTO.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora))
                {
                    retorno = retorno + nfseConsultaRpsTO.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                }
                else
                {
                    retorno = retorno + csv;
                }

                retorno = retorno + Environment.NewLine;
            }

            return retornoErr + retorno;
        }

        /// <summary>
        /// Chooses the converter by the name of the root element of the returned XML.
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            var xmlRootElement = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);

            switch (xmlRootElement)
            {
                case "EnviarLoteRpsResposta":
                    return retEnviarLoteRpsResposta(xmlRetorno);

                case "ConsultarSituacaoLoteRpsResposta":
                    return retConsultarSituacaoLoteRpsResposta(xmlRetorno);

                case "ConsultarLoteRpsResposta":
                    return retConsultarLoteRpsResposta(xmlRetorno);

                case "ConsultarLoteRpsResult":
                    // The root is renamed so the ConsultarLoteRpsResposta type can deserialize it.
                    // Replace renames every occurrence of the text, including the closing tag.
                    return retConsultarLoteRpsResposta(xmlRetorno.Replace("ConsultarLoteRpsResult", "ConsultarLoteRpsResposta"));

                case "CancelarNfseResposta":
                    return retCancelarNfseResposta(xmlRetorno);

                case "ConsultarNfseRpsResposta":
                    return retConsultarNfsePorRpsResposta(xmlRetorno);

                case "RetNfseEasy":
                    // This document is already a message object and is only converted to its text
                    // form.
                    var retNfseX = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return retNfseX.MsgErrToStringTxt();

                default:
                    // Unrecognized roots produce message -1046 and return the received XML inside
                    // a CDATA section.
                    var retNfse = new RetNfseEasy(
                        "MensagemNfseEasy|-1046|" +
                        "Conversão de XML para TXT não implementado para esta chamada. " +
                        "Caso necessite, acione a Mivilia. |",
                        " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return retNfse.MsgErrToStringTxt();
            }
        }
        #endregion METODOS PARA CONVERTERXML::
    }
}
