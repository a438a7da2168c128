/*
 * Turns the XML replies of an RPS/Nfse web service into pipe-delimited text lines. GetProtocolo
 * reads the root element name of the reply and hands the XML to one ret* method. That method
 * deserializes it through LoadObject into the matching generated type and walks its items. Each
 * method builds lines that start with a record label such as Protocolo, Situacao, NFSe or
 * Cancelamento, puts csv between fields and ends each line with a trailing separator. Error lists
 * go through ProcessarListaMensagemRetorno and ProcessarMensagemRetorno, and all members are
 * static, sharing only the csv separator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using log4net;
using log4net.Repository.Hierarchy;
using nsBHISSV10;
using RenriDex.FrameWork;
using SharedUtils;

namespace RenriDex.BHISSV10
{
    internal class ProtocoloBHISSV10 : ProjetoBase
    {
        /// <summary>
        /// Separator placed between and after every field of each output line. The labels such as
        /// "MensagemRetorno|" hard-code the same character, so changing this value alone would mix
        /// two separators in one line.
        /// </summary>
        private static string csv = "|";

        /// <summary>
        /// Creates an XmlSerializer for objType on every call and deserializes value into it. Null
        /// or empty text yields null instead of an object, and the caller casts the result to the
        /// type it expects.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            XmlSerializer xmls = new XmlSerializer(objType);

            if (!String.IsNullOrEmpty(value))
            {
                StringReader sr = new StringReader(value);
                return xmls.Deserialize(sr);
            }
            return null;
        }


        /// <summary>
        /// Emits one line per entry of tcMsgRet, in array order, with the fields code, message and
        /// correction. Line breaks inside the message and correction are removed because val is
        /// empty, so each entry stays on one line.
        /// </summary>
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            string retorno = string.Empty;
            string val = string.Empty;
            foreach (tcMensagemRetorno tcret in tcMsgRet)
            {
                // An entry is written in full unless code, correction and message are all empty.
                // For example, Codigo "E10", Mensagem "Erro\r\nlote" and Correcao null give
                // "MensagemRetorno|E10|Errolote|<Correcao>Vazia|". An all-empty entry still yields
                // the fixed placeholder line, so there is one line per entry.
                if (!((String.IsNullOrEmpty(tcret.Codigo)) && (String.IsNullOrEmpty(tcret.Correcao))) || !String.IsNullOrEmpty(tcret.Mensagem))
                    retorno += "MensagemRetorno|" + tcret.Codigo
                        + csv + (tcret.Mensagem ?? string.Empty).Replace("\r\n", val).Replace("\n", val).Replace("\r", val)
                        + csv + (String.IsNullOrWhiteSpace(tcret.Correcao) ? "<Correcao>Vazia" :
                                 tcret.Correcao.Replace("\r\n", val).Replace("\n", val).Replace("\r", val))
                        + csv + Environment.NewLine;
                else
                    retorno += "MensagemRetorno|<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações.|" + Environment.NewLine;
            }
            return retorno;
        }


        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            string retorno = string.Empty;
            // A list with no MensagemRetorno array gets the same placeholder line as an all-empty
            // entry, so a list always produces at least one line.
            if (lmr.MensagemRetorno!=null)
                retorno += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            else
                retorno += "MensagemRetorno|<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações.|" + Environment.NewLine;
            return retorno;
        }

        /// <summary>
        /// Handles the reply to a batch submission by collecting protocol, receipt date and batch
        /// number from the choice items, plus any error lists. The Protocolo line is returned
        /// before the message lines.
        /// </summary>
        private static string retEnviarLoteRpsResposta(string xml)
        {
            string result = string.Empty;
            string msg = string.Empty;

            EnviarLoteRpsResposta enviarLoteRpsResposta = (EnviarLoteRpsResposta)LoadObject(xml, typeof(EnviarLoteRpsResposta));
            string protocolo = string.Empty;
            string dtrecebimento = string.Empty;
            string numeroLote = string.Empty;

            for (int i = 0; i < enviarLoteRpsResposta.Items.Length; i++)
            {
                // ItemsElementName is read at the same index as Items because the element name,
                // not the value's type, tells which field a value is. Protocolo and NumeroLote are
                // both strings.
                switch (enviarLoteRpsResposta.ItemsElementName[i])
                {
                    case ItemsChoiceType3.Protocolo:
                        protocolo = (string)enviarLoteRpsResposta.Items[i];
                        break;

                    case ItemsChoiceType3.DataRecebimento:
                        dtrecebimento = ConvertUtils.FormatDate((DateTime)enviarLoteRpsResposta.Items[i]);
                        break;

                    case ItemsChoiceType3.NumeroLote:
                        numeroLote = (string)enviarLoteRpsResposta.Items[i];
                        break;

                    case ItemsChoiceType3.ListaMensagemRetorno:
                        msg +=ProcessarListaMensagemRetorno((ListaMensagemRetorno)enviarLoteRpsResposta.Items[i]);
                        break;
                }
            }
            // The Protocolo line is written only if at least one of the three values is non-empty,
            // in the order batch number, date, protocol. For example, lote "5", protocolo "ABC"
            // and no date give "Protocolo|5||ABC|". A reply holding only messages returns just the
            // messages.
            if ((protocolo + dtrecebimento + numeroLote).Length > 0)
                result += "Protocolo|" + numeroLote
                    + csv + dtrecebimento
                    + csv + protocolo + csv +
                    Environment.NewLine;

            return result + msg;
        }


        /// <summary>
        /// Handles the reply to a batch status query. Unlike its siblings, it tells items apart by
        /// runtime type alone, taking a string as the batch number and an sbyte as the status code.
        /// </summary>
        private static string retConsultarSituacaoLoteRpsResposta(string xml)
        {
            string result = string.Empty;
            string s = "Situacao|{0}|{1}|{2}|";
            string msg = string.Empty;
            string numerolote = string.Empty;
            string situacaolote = string.Empty;
            string descsit = string.Empty;

            ConsultarSituacaoLoteRpsResposta consultarSituacaoLoteRpsResposta = (ConsultarSituacaoLoteRpsResposta)LoadObject(xml, typeof(ConsultarSituacaoLoteRpsResposta));

            foreach (object item in consultarSituacaoLoteRpsResposta.Items)
            {
                if (item is ListaMensagemRetorno)
                    msg += ProcessarListaMensagemRetorno(
                           (ListaMensagemRetorno)item);
                else if (item is string)
                    numerolote = !string.IsNullOrEmpty(item.ToString()) ? item.ToString() : " ";
                else if (item is SByte)
                    switch (item.ToString())
                    {
                        case "1":
                            situacaolote = "1";
                            descsit = "Não Recebido";
                            break;

                        case "2":
                            situacaolote = "2";
                            descsit = "Não Processado";
                            break;

                        case "3":
                            situacaolote = "3";
                            descsit = "Processado com Erro";
                            break;

                        case "4":
                            situacaolote = "4";
                            descsit = "Processado com Sucesso";
                            break;
                    }
            }
            // Messages come first, then one Situacao line with no trailing newline. For example,
            // lote "12" with status 4 gives "Situacao|12|4|Processado com Sucesso|". The Situacao
            // line is written even when the reply held no status.
            result = msg + String.Format(s, numerolote, situacaolote, descsit);
            return result;
        }


        /// <summary>
        /// Handles the reply to a batch query, where Item holds one of three choices: an error
        /// list, per-RPS error messages, or the list of issued Nfse. Message lines are placed
        /// before Nfse lines in the result.
        /// </summary>
        private static string retConsultarLoteRpsResposta(string xml)
        {
            string result = string.Empty;
            string msg = string.Empty;

            ConsultarLoteRpsResposta consultarLoteRpsResposta = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));

            if (consultarLoteRpsResposta.Item is ListaMensagemRetorno)
                msg +=ProcessarListaMensagemRetorno((ListaMensagemRetorno)consultarLoteRpsResposta.Item);
            else if (consultarLoteRpsResposta.Item is ListaMensagemRetornoLote)
            {
                // Each per-RPS error becomes one MensagemRetornoLote line with RPS type, series,
                // number, code and message. Unlike ProcessarMensagemRetorno, line breaks in the
                // message are kept as they are.
                foreach (var tmrl in ((ListaMensagemRetornoLote)consultarLoteRpsResposta.Item).MensagemRetorno)
                    msg += "MensagemRetornoLote" + csv + tmrl.IdentificacaoRps.Tipo + csv +tmrl.IdentificacaoRps.Serie +  csv + tmrl.IdentificacaoRps.Numero + csv + tmrl.Codigo + csv + tmrl.Mensagem + csv + Environment.NewLine;
            }
            else if (consultarLoteRpsResposta.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                foreach (var lnfse in ((ConsultarLoteRpsRespostaListaNfse)consultarLoteRpsResposta.Item).CompNfse)
                {
                    // Each NFSe line has nine fields: number, verification code, issue date, RPS
                    // type, series and number, cancellation date, replaced Nfse and replacing
                    // Nfse. The empty branches below still append a separator, so field positions
                    // stay fixed.
                    result += "NFSe" + csv + lnfse.Nfse.InfNfse.Numero +
                                csv + lnfse.Nfse.InfNfse.CodigoVerificacao +
                                csv + ConvertUtils.FormatDate(lnfse.Nfse.InfNfse.DataEmissao) +
                                csv + lnfse.Nfse.InfNfse.IdentificacaoRps.Tipo +
                                csv + lnfse.Nfse.InfNfse.IdentificacaoRps.Serie +
                                csv + lnfse.Nfse.InfNfse.IdentificacaoRps.Numero +
                                csv;
                    // The cancellation date is written only when both the cancellation and its
                    // confirmation exist.
                    if (lnfse.NfseCancelamento != null && lnfse.NfseCancelamento.Confirmacao != null)
                        result += ConvertUtils.FormatDate(lnfse.NfseCancelamento.Confirmacao.DataHora) + csv;
                    else
                        result += csv;
                    result += lnfse.Nfse.InfNfse.NfseSubstituida + csv;
                    if (lnfse.NfseSubstituicao != null && lnfse.NfseSubstituicao.SubstituicaoNfse != null)
                        result += lnfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else
                        result += csv;
                    result += Environment.NewLine;
                }
            }

            return msg + result;
        }

        /// <summary>
        /// Handles the reply to a cancellation request. Anything other than an error list is
        /// treated as a RetCancelamento, and only its first NfseCancelamento entry is reported.
        /// </summary>
        private static string retCancelarNfseResposta(string xml)
        {
            string result = string.Empty;

            CancelarNfseResposta cancelarNfseResposta = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));
            if (cancelarNfseResposta.Item is ListaMensagemRetorno)
                result = ProcessarListaMensagemRetorno((ListaMensagemRetorno)
                                                        cancelarNfseResposta.Item);
            else
            {
                RetCancelamento retCancelamento = (RetCancelamento)cancelarNfseResposta.Item;
                tcCancelamentoNfse cnf = retCancelamento.NfseCancelamento[0];
                // The Cancelamento line holds the confirmation date-time and the cancellation
                // code. It then holds the cancelled Nfse's Cnpj, municipal registration, number
                // and municipality code, all read from the confirmed request.
                result = "Cancelamento|" + ConvertUtils.FormatDate(cnf.Confirmacao.DataHora)
                        + csv + cnf.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento
                        + csv + cnf.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj
                        + csv + cnf.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal
                        + csv + cnf.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero
                        + csv + cnf.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio
                        + csv + Environment.NewLine;
            }
            return result;
        }

        /// <summary>
        /// Handles the reply to a query by RPS, using the same NFSe line layout as
        /// retConsultarLoteRpsResposta but for a single tcCompNfse. An Item of any other type
        /// produces an empty string.
        /// </summary>
        private static string retConsultarNfseRpsResposta(string xml)
        {
            string result = string.Empty;
            string resultb = String.Empty;
            string resultc = string.Empty;

            ConsultarNfseRpsResposta consultarNfseRpsResposta = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));
            if (consultarNfseRpsResposta.Item is ListaMensagemRetorno)
                result = ProcessarListaMensagemRetorno((ListaMensagemRetorno)
                                                        consultarNfseRpsResposta.Item);
            else if (consultarNfseRpsResposta.Item is tcCompNfse)
            {
                var cnf = (tcCompNfse)consultarNfseRpsResposta.Item;
                resultb += "NFSe" + csv + cnf.Nfse.InfNfse.Numero +
                                        csv + cnf.Nfse.InfNfse.CodigoVerificacao +
                                        csv + ConvertUtils.FormatDate(cnf.Nfse.InfNfse.DataEmissao) +
                                        csv + cnf.Nfse.InfNfse.IdentificacaoRps.Tipo +
                                        csv + cnf.Nfse.InfNfse.IdentificacaoRps.Serie +
                                        csv + cnf.Nfse.InfNfse.IdentificacaoRps.Numero +
                                        csv;
                if (cnf.NfseCancelamento != null && cnf.NfseCancelamento.Confirmacao != null)
                    resultb += ConvertUtils.FormatDate(cnf.NfseCancelamento.Confirmacao.DataHora) + csv;
                else
                    resultb += csv;
                resultb += cnf.Nfse.InfNfse.NfseSubstituida + csv;
                if (cnf.NfseSubstituicao != null && cnf.NfseSubstituicao.SubstituicaoNfse != null)
                    resultb += cnf.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else
                    resultb += csv;
                resultb += Environment.NewLine;
            }

            // At most one of result and resultb is filled, since the branches above exclude each
            // other.
            return result + resultb + resultc;
        }

        /// <summary>
        /// Picks the parser by the root element name of xmlRetorno and returns its text.
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            string raizxml = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);

            switch (raizxml)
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
                // A RetNfseEasy root is deserialized and formatted by its own MsgErrToStringTxt.
                case "RetNfseEasy":
                    var msgErr = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return msgErr.MsgErrToStringTxt();
                // Any other root yields code -1046, built as a RetNfseEasy with the received XML
                // wrapped in a CDATA section in the second argument. Its text comes from
                // MsgErrToStringTxt, as in the case above.
                default:
                    RetNfseEasy msgEasy = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |"," Retornando Xml recebido do municipio <![CDATA["+xmlRetorno+"]]>");
                    return msgEasy.MsgErrToStringTxt();
            }
        }
    }
}
