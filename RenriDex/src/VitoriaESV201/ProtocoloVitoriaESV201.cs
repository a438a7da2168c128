/*
 * Turns an XML response into pipe-delimited text lines, one record per line. GetProtocolo reads
 * the root element name through ProcessarLicencaEasy.ObterXmlRoot and hands the XML to the ret*
 * method for that root. Each ret* method deserializes with LoadObject into the matching response
 * type, then branches on the runtime type of its Item to decide which records to write. Message
 * lists go through ProcessarListaMensagemRetorno and ProcessarMensagemRetorno, which write a
 * placeholder line when a message is empty. The only state shared across methods is the static csv
 * separator.
 */
using System;
using System.IO;
using SharedUtils;
using nsVitoriaESV21;
using RenriDex.FrameWork;
using System.Xml.Serialization;
using log4net;

namespace RenriDex.VitoriaESV201
{
    /// <summary>
    /// Classe para converter o xml de retorno em um formato próprio
    /// não separar os blocos em linha e colocar um enter no final
    /// </summary>
    class ProtocoloVitoriaESV201 : ProjetoBase
    {
        /// <summary>
        /// Field separator used by every record builder. Each record puts it after its tag and
        /// after every field, so a line ends with a separator right before the newline. Changing it
        /// changes every output line at once.
        /// </summary>
        private static string csv = "|";

        #region LoadXML

        /// <summary>
        /// Builds a new XmlSerializer for objType on every call. It returns null for null or empty
        /// input, and otherwise the deserialized object, which the caller casts to its response
        /// type. XmlSerializer.Deserialize throws InvalidOperationException when the text is not
        /// XML of the expected shape.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            XmlSerializer serializer = new XmlSerializer(objType);
            // The empty check comes first, so an empty response gives null instead of being read
            // as XML.
            if (!String.IsNullOrEmpty(value))
            {
                StringReader reader = new StringReader(value);
                return serializer.Deserialize(reader);
            }
            else
                return null;
        }

        #endregion

        #region ProcessarMensagemRetorno
        /// <summary>
        /// Processar uma sequencia de mensagem, utilizado pelo cancelar ja q nao pega o xml completo (nao tem as tags pai).
        /// </summary>
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            string result = string.Empty;
            string newLineReplace = string.Empty;

            // A null array gives an empty string with no placeholder line.
            // ProcessarListaMensagemRetorno differs here: it writes the placeholder when its inner
            // array is null.
            if (tcMsgRet == null) return "";

            foreach (tcMensagemRetorno mr in tcMsgRet)
            {
                // One non-empty field out of Codigo, Correcao and Mensagem is enough to write a
                // real line. Codigo is written as received, with no newline removal.
                if (!String.IsNullOrEmpty(mr.Codigo) || !String.IsNullOrEmpty(mr.Correcao) || !String.IsNullOrEmpty(mr.Mensagem))
                {
                    // Line breaks inside Mensagem and Correcao are removed, so one message always
                    // stays on one output line. A null Mensagem or Correcao becomes an empty
                    // field. Example output: "MensagemRetorno|E10|texto|corr|" plus a newline.
                    result += "MensagemRetorno" + csv + mr.Codigo + csv + (mr.Mensagem != null ? mr.Mensagem.Replace("\r\n", newLineReplace).Replace("\n", newLineReplace).Replace("\r", newLineReplace) : string.Empty) + csv + (mr.Correcao != null ? mr.Correcao.Replace("\r\n", newLineReplace).Replace("\n", newLineReplace).Replace("\r", newLineReplace) : string.Empty) + csv + Environment.NewLine;
                }
                else
                {
                    // When all three fields are empty, a fixed placeholder record is written, so
                    // every array entry still yields exactly one line. For example, an array of
                    // two entries where one is blank gives one real line and one placeholder line.
                    result += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv + "<Correcao>Vazia...Retorno do Município sem informações." + csv + Environment.NewLine;
                }
            }
            return result;
        }
        /// <summary>
        /// Processar uma listaMensagemRetorno de mensagens.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            // lmr is dereferenced right away, so it must not be null. Callers only pass it after a
            // successful type check on Item.
            string result = string.Empty;

            // A list element with no MensagemRetorno entries gets the same placeholder line that
            // ProcessarMensagemRetorno writes for a blank entry.
            if (lmr.MensagemRetorno != null)
            {
                result += ProcessarMensagemRetorno(lmr.MensagemRetorno);

            }
            else
            {
                result += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv + "<Correcao>Vazia...Retorno do Município sem informações." + csv + Environment.NewLine;
            }
            return result;
        }

        #endregion

        #region Metodos de processamento/conversao

        /// <summary>
        /// Three buffers keep the output order fixed: the Protocolo line, then the NFSe line, then
        /// message lines. This holds even though the Protocolo line is built last.
        /// </summary>
        private static string retEnviarLoteRpsResposta(string xml)
        {
            string result = string.Empty;
            string resultErrors = string.Empty;
            string resultNfse = string.Empty;

            EnviarLoteRpsSincronoResposta retornolote = (EnviarLoteRpsSincronoResposta)LoadObject(xml, typeof(EnviarLoteRpsSincronoResposta));
            string protocolo = retornolote.Protocolo;
            // The Specified flag is the XmlSerializer convention for an optional value-type
            // element. When it is false, DataRecebimento holds a default value, so an empty field
            // is written instead. When it is true, the date is written as year-month-day, a
            // literal T, then hour:minute:second.
            string data = retornolote.DataRecebimentoSpecified ? retornolote.DataRecebimento.ToString("yyyy-MM-ddTHH:mm:ss") : "";
            string numLote = retornolote.NumeroLote;

            // Item holds one of three choices. If it matches none of them, only the Protocolo line
            // (if any) is returned.
            if (retornolote.Item is EnviarLoteRpsSincronoRespostaListaNfse)
            {
                tcCompNfse compNfse = ((EnviarLoteRpsSincronoRespostaListaNfse)retornolote.Item).CompNfse;

                // NFSe record layout: Numero, CodigoVerificacao, emission date, RPS Tipo, Serie
                // and Numero, cancellation date, NfseSubstituida, NfseSubstituidora. The same
                // nine-field layout is built in retConsultarLoteRpsResposta and
                // retConsultarNfseRpsResposta, so a layout change must be made in all three.
                resultNfse += "NFSe"
                            + csv + compNfse.Nfse.InfNfse.Numero
                            + csv + compNfse.Nfse.InfNfse.CodigoVerificacao
                            + csv + ConvertUtils.FormatDate(compNfse.Nfse.InfNfse.DataEmissao)
                            + csv + compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo
                            + csv + compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie
                            + csv + compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;

                // When there is no confirmed cancellation, a bare separator is appended. This
                // keeps the field position, so a reader sees an empty field between two pipes
                // rather than a shifted column.
                if (compNfse.NfseCancelamento != null && compNfse.NfseCancelamento.ConfirmacaoCancelamento != null)
                    resultNfse += ConvertUtils.FormatDate(compNfse.NfseCancelamento.ConfirmacaoCancelamento.DataHora) + csv;
                else
                    resultNfse += csv;

                resultNfse += compNfse.Nfse.InfNfse.NfseSubstituida + csv;

                // Same position-keeping rule for the substituting NFSe number. Both the outer and
                // inner objects must be present to write a value.
                if (compNfse.NfseSubstituicao != null && compNfse.NfseSubstituicao.SubstituicaoNfse != null)
                    resultNfse += compNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else
                    resultNfse += csv;

                resultNfse += Environment.NewLine;

                // Alert messages that come with the NFSe go to the error buffer and appear after
                // the NFSe line. A null alert array adds nothing.
                resultErrors += ProcessarMensagemRetorno(
                                    ((EnviarLoteRpsSincronoRespostaListaNfse)retornolote.Item).ListaMensagemAlertaRetorno);
            }
            else if (retornolote.Item is ListaMensagemRetornoLote)
            {
                // Each lot message becomes one MensagemRetornoLote line. The RPS Tipo, Serie and
                // Numero are blank when IdentificacaoRps is absent. The casts to object let both
                // branches of each conditional share one type.
                foreach (tcMensagemRetornoLote currMsgRetLote in ((ListaMensagemRetornoLote)retornolote.Item).MensagemRetorno)
                {
                    resultErrors += "MensagemRetornoLote"
                                 + csv + (currMsgRetLote.IdentificacaoRps != null ? (object)currMsgRetLote.IdentificacaoRps.Tipo : string.Empty)
                                 + csv + (currMsgRetLote.IdentificacaoRps != null ? (object)currMsgRetLote.IdentificacaoRps.Serie : string.Empty)
                                 + csv + (currMsgRetLote.IdentificacaoRps != null ? (object)currMsgRetLote.IdentificacaoRps.Numero : string.Empty)
                                 + csv + currMsgRetLote.Codigo
                                 + csv + currMsgRetLote.Mensagem
                                 + csv + Environment.NewLine;
                }
            }
            else if (retornolote.Item is ListaMensagemRetorno)
            {
                resultErrors += ProcessarListaMensagemRetorno((ListaMensagemRetorno)retornolote.Item);
            }

            // Null strings concatenate as empty, so the Protocolo line is skipped only when all
            // three values are null or empty. Its field order is lot number, reception date, then
            // protocol.
            if (protocolo + data + numLote != String.Empty)
                result += "Protocolo" + csv + numLote + csv + data + csv + protocolo + csv + Environment.NewLine;

            return result + resultNfse + resultErrors;
        }

        /// <summary>
        /// Unlike retEnviarLoteRpsResposta, messages are returned before the NFSe lines here. Every
        /// CompNfse in the list gets its own line.
        /// </summary>
        private static string retConsultarLoteRpsResposta(string xml)
        {
            string result = string.Empty;
            string resultErrors = string.Empty;

            ConsultarLoteRpsResposta retornolote = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));
            if (retornolote.Item is ListaMensagemRetorno)
            {
                resultErrors += ProcessarListaMensagemRetorno((ListaMensagemRetorno)retornolote.Item);
            }
            else if (retornolote.Item is ListaMensagemRetornoLote)
            {
                foreach (tcMensagemRetornoLote currMsgRetLote in ((ListaMensagemRetornoLote)retornolote.Item).MensagemRetorno)
                {
                    resultErrors += "MensagemRetornoLote"
                                 + csv + (currMsgRetLote.IdentificacaoRps != null ? (object)currMsgRetLote.IdentificacaoRps.Tipo : string.Empty)
                                 + csv + (currMsgRetLote.IdentificacaoRps != null ? (object)currMsgRetLote.IdentificacaoRps.Serie : string.Empty)
                                 + csv + (currMsgRetLote.IdentificacaoRps != null ? (object)currMsgRetLote.IdentificacaoRps.Numero : string.Empty)
                                 + csv + currMsgRetLote.Codigo
                                 + csv + currMsgRetLote.Mensagem
                                 + csv + Environment.NewLine;
                }
            }
            else if (retornolote.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                // Each entry uses the shared nine-field NFSe layout, with empty fields kept for a
                // missing cancellation or substitution.
                foreach (tcCompNfse item in ((ConsultarLoteRpsRespostaListaNfse)retornolote.Item).CompNfse)
                {
                    result += "NFSe"
                            + csv + item.Nfse.InfNfse.Numero
                            + csv + item.Nfse.InfNfse.CodigoVerificacao
                            + csv + ConvertUtils.FormatDate(item.Nfse.InfNfse.DataEmissao)
                            + csv + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo
                            + csv + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie
                            + csv + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;

                    if (item.NfseCancelamento != null && item.NfseCancelamento.ConfirmacaoCancelamento != null)
                        result += ConvertUtils.FormatDate(item.NfseCancelamento.ConfirmacaoCancelamento.DataHora) + csv;
                    else
                        result += csv;

                    result += item.Nfse.InfNfse.NfseSubstituida + csv;

                    if (item.NfseSubstituicao != null && item.NfseSubstituicao.SubstituicaoNfse != null)
                        result += item.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else
                        result += csv;

                    result += Environment.NewLine;
                }
            }

            return resultErrors + result;
        }

        /// <summary>
        /// The response carries either a message list or a single tcCompNfse. Any other Item leaves
        /// both buffers empty, and the result is an empty string.
        /// </summary>
        private static string retConsultarNfseRpsResposta(string xml)
        {
            string result = string.Empty;
            string resultErrors = string.Empty;

            // The NFSe line is built from the same nested path as in the other query methods.
            // Every level down to IdentificacaoRps is dereferenced without checks.
            ConsultarNfseRpsResposta retornolote = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));
            if (retornolote.Item is ListaMensagemRetorno)
            {
                resultErrors += ProcessarListaMensagemRetorno((ListaMensagemRetorno)retornolote.Item);
            }
            else if (retornolote.Item is tcCompNfse)
            {
                tcCompNfse compNfse = (tcCompNfse)retornolote.Item;

                result += "NFSe"
                        + csv + compNfse.Nfse.InfNfse.Numero
                        + csv + compNfse.Nfse.InfNfse.CodigoVerificacao
                        + csv + ConvertUtils.FormatDate(compNfse.Nfse.InfNfse.DataEmissao)
                        + csv + compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo
                        + csv + compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie
                        + csv + compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;

                if (compNfse.NfseCancelamento != null && compNfse.NfseCancelamento.ConfirmacaoCancelamento != null)
                    result += ConvertUtils.FormatDate(compNfse.NfseCancelamento.ConfirmacaoCancelamento.DataHora) + csv;
                else
                    result += csv;

                result += compNfse.Nfse.InfNfse.NfseSubstituida + csv;

                if (compNfse.NfseSubstituicao != null && compNfse.NfseSubstituicao.SubstituicaoNfse != null)
                    result += compNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else
                    result += csv;

                result += Environment.NewLine;
            }

            return resultErrors + result;
        }

        /// <summary>
        /// Only two shapes are handled. Anything that is not a ListaMensagemRetorno is cast to
        /// tcRetCancelamento, so a different type raises InvalidCastException at the cast.
        /// </summary>
        private static string retCancelarNfseResposta(string xml)
        {
            string result = string.Empty;

            CancelarNfseResposta retornolote = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));
            if (retornolote.Item is ListaMensagemRetorno)
            {
                result += ProcessarListaMensagemRetorno((ListaMensagemRetorno)retornolote.Item);
            }
            else
            {
                tcRetCancelamento retCancelamento = (tcRetCancelamento)retornolote.Item;
                // The Cancelamento record has six fields, all taken from the confirmed
                // cancellation request. CpfCnpj.Item is the choice value holding whichever of CPF
                // or CNPJ was sent.
                result += "Cancelamento"
                        + csv + ConvertUtils.FormatDate(retCancelamento.NfseCancelamento.ConfirmacaoCancelamento.DataHora)//datahoracanc
                        + csv + retCancelamento.NfseCancelamento.ConfirmacaoCancelamento.PedidoCancelamento.InfPedidoCancelamento.CodigoCancelamento//motivocanc
                        + csv + retCancelamento.NfseCancelamento.ConfirmacaoCancelamento.PedidoCancelamento.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item//cnpjcanc
                        + csv + retCancelamento.NfseCancelamento.ConfirmacaoCancelamento.PedidoCancelamento.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal//incmuncanc
                        + csv + retCancelamento.NfseCancelamento.ConfirmacaoCancelamento.PedidoCancelamento.InfPedidoCancelamento.IdentificacaoNfse.Numero//nfsecanc
                        + csv + retCancelamento.NfseCancelamento.ConfirmacaoCancelamento.PedidoCancelamento.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio//cmuncanc
                        + csv + Environment.NewLine;
            }

            return result;
        }

        /// <summary>
        /// Unlike the other converters, the NFSe record here puts NfseSubstituida fourth and adds
        /// the RPS date, RPS status and competence date. A cancellation and a substitution become
        /// separate Cancelamento and NfseSubstituicao lines instead of fields.
        /// </summary>
        private static string retGerarNfseResposta(string xml)
        {
            string result = string.Empty;
            string resultErrors = string.Empty;

            GerarNfseResposta retornoNfse = (GerarNfseResposta)LoadObject(xml, typeof(GerarNfseResposta));
            if (retornoNfse.Item is GerarNfseRespostaListaNfse)
            {
                tcCompNfse compNfse = ((GerarNfseRespostaListaNfse)retornoNfse.Item).CompNfse;
                // A missing CompNfse skips every NFSe-related line. The alert list below is still
                // read from the same list element.
                if (compNfse != null)
                {
                    result += "NFSe" + csv + compNfse.Nfse.InfNfse.Numero
                        + csv + compNfse.Nfse.InfNfse.CodigoVerificacao
                        + csv + ConvertUtils.FormatDate(compNfse.Nfse.InfNfse.DataEmissao)
                        + csv + compNfse.Nfse.InfNfse.NfseSubstituida /*substituida*/
                        + csv + compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo
                        + csv + compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie
                        + csv + compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero
                        + csv + ConvertUtils.FormatDate(compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao)/*data emissao rps*/
                        + csv + compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.Status/*statusrps*/
                        + csv + ConvertUtils.FormatDate(compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Competencia)/*data compet*/
                        + csv + Environment.NewLine;

                    // The Cancelamento line has the same six-field layout as
                    // retCancelarNfseResposta, so a reader can parse both with one routine.
                    if (compNfse.NfseCancelamento != null && compNfse.NfseCancelamento.ConfirmacaoCancelamento != null)
                    {
                        result += "Cancelamento"
                            + csv + ConvertUtils.FormatDate(compNfse.NfseCancelamento.ConfirmacaoCancelamento.DataHora)
                            + csv + compNfse.NfseCancelamento.ConfirmacaoCancelamento.PedidoCancelamento.InfPedidoCancelamento.CodigoCancelamento
                            + csv + compNfse.NfseCancelamento.ConfirmacaoCancelamento.PedidoCancelamento.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item
                            + csv + compNfse.NfseCancelamento.ConfirmacaoCancelamento.PedidoCancelamento.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal
                            + csv + compNfse.NfseCancelamento.ConfirmacaoCancelamento.PedidoCancelamento.InfPedidoCancelamento.IdentificacaoNfse.Numero
                            + csv + compNfse.NfseCancelamento.ConfirmacaoCancelamento.PedidoCancelamento.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio
                            + csv + Environment.NewLine;
                    }
                    // Written only when both the substitution wrapper and its inner element exist.
                    // The line holds just the number of the substituting NFSe.
                    if (compNfse.NfseSubstituicao != null && compNfse.NfseSubstituicao.SubstituicaoNfse != null)
                    {
                        result += "NfseSubstituicao"
                            + csv + compNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora
                            + csv + Environment.NewLine;
                    }
                }

                // Alerts are read even when CompNfse was null. A null array adds no lines, and no
                // placeholder is written.
                tcMensagemRetorno[] listaMsgsRetorno = ((GerarNfseRespostaListaNfse)retornoNfse.Item).ListaMensagemAlertaRetorno;
                if (listaMsgsRetorno != null)
                {
                    // Warnings are written directly here, and Correcao may be empty; line breaks
                    // are removed from Mensagem and Correcao so each warning stays on one line.
                    foreach (tcMensagemRetorno msgRet in listaMsgsRetorno)
                        resultErrors += "MensagemRetorno"
                            + csv + msgRet.Codigo
                            + csv + (msgRet.Mensagem ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty)
                            + csv + (msgRet.Correcao ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty)
                            + csv + Environment.NewLine;
                }
            }
            else if (retornoNfse.Item is ListaMensagemRetorno)
            {
                // An error-only response produces only message lines, with the placeholder when
                // the list is empty.
                resultErrors += ProcessarListaMensagemRetorno((ListaMensagemRetorno)retornoNfse.Item);
            }

            // NFSe, cancellation and substitution lines come first, followed by all message lines.
            return result + resultErrors;


        }

        #endregion

        #region GetProtocolo
        /// <summary>
        /// Entry point for conversion. It matches the root name as an exact, case-sensitive string,
        /// so a root that differs only in case or namespace prefix falls to the default branch.
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            string queryRoot = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);

            switch (queryRoot)
            {
                case "GerarNfseResposta":
                    return retGerarNfseResposta(xmlRetorno);

                case "EnviarLoteRpsSincronoResposta":
                    return retEnviarLoteRpsResposta(xmlRetorno);

                case "ConsultarLoteRpsResposta":
                    return retConsultarLoteRpsResposta(xmlRetorno);

                case "ConsultarNfseRpsResposta":
                    return retConsultarNfseRpsResposta(xmlRetorno);

                case "CancelarNfseResposta":
                    return retCancelarNfseResposta(xmlRetorno);

                // This response type carries its own formatting. Its MsgErrToStringTxt output is
                // returned unchanged.
                case "RetNfseEasy":
                    RetNfseEasy msgRetNfseEasy = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return msgRetNfseEasy.MsgErrToStringTxt();

                default:
                    // For any other root, a RetNfseEasy is built with a fixed message record and
                    // the received XML wrapped in a CDATA section. This way the caller still gets
                    // text back, and the original response is included in it.
                    RetNfseEasy naoImplementado = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return naoImplementado.MsgErrToStringTxt();
            }
        }

        #endregion
        #region Constructors
        /// <summary>
        /// Every member here is static, so an instance carries no state beyond what ProjetoBase
        /// holds.
        /// </summary>
        public ProtocoloVitoriaESV201() { }
        #endregion
    }
}
