/*
 * Turns XML responses from a municipal NFS-e web service into pipe-separated text lines.
 * GetProtocolo reads the root element name of the XML and hands the text to one Ret* method per
 * response type. Each of those methods deserializes the XML through LoadObject and builds lines
 * such as "Protocolo|...", "NFSe|...", "MensagemRetorno|..." or "Cancelamento|...". Message lists
 * go through ProcessarListaMensagemRetorno and ProcessarMensagemRetorno, which write a placeholder
 * line when the service sent no usable message. The class holds no instance state; only the static
 * logger and the separator constant are shared.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using RenriDex.FrameWork;


namespace RenriDex.PortalFacilV202
{
    #region Classe responsável por retornar o protocolo resposta para o consumidor
    
    class ProtocoloPortalFacilV202 : ProjetoBase
    {
        internal static readonly log4net.ILog log = log4net.LogManager.GetLogger("ProtocoloPortalFacilV202");

        /// <summary>
        /// Separator written between fields and also after the last field, so every generated line
        /// ends with "|" before its newline.
        /// </summary>
        const string Csv = "|";


        /// <summary>
        /// Returns the deserialized object, or null when the text is null or empty, so callers must
        /// be ready for a null result. Each caller casts the result to the same type it passed in.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            XmlSerializer objSer = new XmlSerializer(objType);
            if (!string.IsNullOrEmpty(value))
            {
                StringReader xmlReader = new StringReader(value);
                return objSer.Deserialize(xmlReader);
            }
            return null;
        }


        /// <summary>
        /// Writes one "MensagemRetorno|Codigo|Mensagem|Correcao|" line per array entry and returns
        /// "" for a null array. Line breaks inside Mensagem and Correcao are removed so that each
        /// message stays on a single output line.
        /// </summary>
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {

            string MsgRet = string.Empty;
            // Replacement text for line breaks; because it is empty, "\r\n", "\n" and "\r" are
            // deleted rather than turned into spaces.
            string enter = string.Empty;

            if (tcMsgRet == null)
                return "";

            foreach (var retornomunic in tcMsgRet)
            {
                // An entry is written as is when it has a Codigo, a Correcao or a Mensagem; only
                // an entry with all three null or empty falls to the placeholder. Example: Codigo
                // "E10" with the other two null gives "MensagemRetorno|E10|||".
                if (!((string.IsNullOrEmpty(retornomunic.Codigo)) && (string.IsNullOrEmpty(retornomunic.Correcao))) || (!string.IsNullOrEmpty(retornomunic.Mensagem)))
                {
                    MsgRet = MsgRet + "MensagemRetorno" + Csv +
                            retornomunic.Codigo + Csv +
                            ((retornomunic.Mensagem == null) ? string.Empty : retornomunic.Mensagem.Replace("\r\n", enter).Replace("\n", enter).Replace("\r", enter)) + Csv +
                            ((retornomunic.Correcao == null) ? string.Empty : retornomunic.Correcao.Replace("\r\n", enter).Replace("\n", enter).Replace("\r", enter)) + Csv + Environment.NewLine;
                }
                else
                {
                    // Placeholder for an entry with no content; it keeps the same four-field shape
                    // as a normal line, so readers that split on "|" still find the record type
                    // first.
                    MsgRet = MsgRet + "MensagemRetorno" + Csv +
                            "<Codigo>Nenhum" + Csv +
                            "<Mensagem>Vazia" + Csv +
                            "<Correcao>Vazia" + "..." + "Retorno do Município sem informações." + Csv + Environment.NewLine;

                }
            }
            return MsgRet;
        }

        /// <summary>
        /// The argument must not be null, since its MensagemRetorno property is read directly. When
        /// that array is missing, the same placeholder line is written, so a message list always
        /// produces at least one line.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {

            string MsgRet = string.Empty;
            if (lmr.MensagemRetorno != null)
            {
                MsgRet = MsgRet + ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                MsgRet = MsgRet + "MensagemRetorno" + Csv +
                        "<Codigo>Nenhum" + Csv +
                        "<Mensagem>Vazia" + Csv +
                        "<Correcao>Vazia" + "..." + "Retorno do Município sem informações." + Csv + Environment.NewLine;
            }
            return MsgRet;
        }
        #endregion
        #region Retorno do lote do Portal Fácil V202 - EnviarLoteRps

        /// <summary>
        /// Handles the asynchronous lot submission response, whose content arrives as two parallel
        /// arrays: ItemsElementName[i] names the element and Items[i] holds its value.
        /// </summary>
        protected static string RetEnviarLoteRpsResposta(string xml)
        {
            string Protocolo = string.Empty;
            string xmlerro = string.Empty;
            string NumeroProtocolo = string.Empty;
            string numlote = string.Empty;
            string DataEnvio = string.Empty;
            string csv = "|";
            string Retorno = string.Empty;

            EnviarLoteRpsResposta objEnviarLoteRpsResposta = (EnviarLoteRpsResposta)ProtocoloPortalFacilV202.LoadObject(xml, typeof(EnviarLoteRpsResposta));

            if (objEnviarLoteRpsResposta != null)
            {
                // Position in Items that matches the current ItemsElementName entry; both arrays
                // are walked in step.
                int i = 0;
                foreach (var item in objEnviarLoteRpsResposta.ItemsElementName)
                {
                    try
                    {
                        switch (item)
                        {
                            case ItemsChoiceType3.DataRecebimento:
                                // Items is typed as object, so the receipt date is unboxed from
                                // DateTime before formatting.
                                DataEnvio = SharedUtils.ConvertUtils.FormatDate((DateTime)objEnviarLoteRpsResposta.Items[i]);
                                break;
                            case ItemsChoiceType3.NumeroLote:
                                numlote = objEnviarLoteRpsResposta.Items[i].ToString();
                                break;
                            case ItemsChoiceType3.Protocolo:
                                NumeroProtocolo = objEnviarLoteRpsResposta.Items[i].ToString();
                                break;
                            case ItemsChoiceType3.ListaMensagemRetorno:
                                // Message text collects across every ListaMensagemRetorno entry
                                // and is placed after the protocol line.
                                xmlerro = xmlerro + ProcessarMensagemRetorno(((ListaMensagemRetorno)objEnviarLoteRpsResposta.Items[i]).MensagemRetorno);
                                break;
                        }
                    }
                    finally
                    {
                        i++;
                    }
                }
            }

            // The protocol line is written when at least one of the three values is non-empty.
            // Fields go in the order lot, date, protocol. Example: only lot "15" gives
            // "Protocolo|15|||".
            if ((NumeroProtocolo + DataEnvio + numlote).Length > 0)
                Protocolo = Protocolo + "Protocolo" + csv + numlote + csv + DataEnvio + csv + NumeroProtocolo + csv + Environment.NewLine;

            Retorno = Protocolo + xmlerro;

            return Retorno;
        }
        #endregion
        #region Retorno do lote de EnviarLoteRpsSincrono do Portal Fácil V202

        /// <summary>
        /// Handles the synchronous submission response, where the lot data are plain properties.
        /// Item holds either NFSe results, per-RPS errors or a general message list; any other
        /// value leaves both sections empty. The output order is protocol line, then NFSe lines,
        /// then messages.
        /// </summary>
        protected static string RetEnviarLoteRpsSincronoResposta(string xml)
        {
            string Protocolo = string.Empty;
            string nfse = string.Empty;
            string xmlerro = string.Empty;
            string csv = "|";
            string Retorno = string.Empty;

            EnviarLoteRpsSincronoResposta objEnviarLoteRpsSincronoResposta = (EnviarLoteRpsSincronoResposta)ProtocoloPortalFacilV202.LoadObject(xml, typeof(EnviarLoteRpsSincronoResposta));
            string NumeroProtocolo = objEnviarLoteRpsSincronoResposta.Protocolo;
            // The date is formatted only when the Specified flag is set, because XmlSerializer
            // uses that flag to mark a value type that was present in the XML.
            string DataEnvio = (objEnviarLoteRpsSincronoResposta.DataRecebimentoSpecified ? SharedUtils.ConvertUtils.FormatDate(objEnviarLoteRpsSincronoResposta.DataRecebimento) : "");
            string numlote = (objEnviarLoteRpsSincronoResposta.NumeroLote);

            if (objEnviarLoteRpsSincronoResposta.Item is EnviarLoteRpsSincronoRespostaListaNfse)
            {

                foreach (var item in ((EnviarLoteRpsSincronoRespostaListaNfse)objEnviarLoteRpsSincronoResposta.Item).CompNfse)
                {
                    // Each NFSe line has ten fields: number, verification code, issue date, RPS
                    // type, series and number, cancellation date, replaced NFSe, and replacing
                    // NFSe. A missing cancellation or substitution still writes its separator, so
                    // the column positions stay fixed.
                    nfse += "NFSe" + Csv + item.Nfse.InfNfse.Numero + Csv + item.Nfse.InfNfse.CodigoVerificacao + Csv + SharedUtils.ConvertUtils.FormatDate(item.Nfse.InfNfse.DataEmissao) + Csv + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + Csv + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + Csv + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + Csv;
                    nfse += ((item.NfseCancelamento != null) && (item.NfseCancelamento.Confirmacao != null) ? SharedUtils.ConvertUtils.FormatDate(item.NfseCancelamento.Confirmacao.DataHora) + Csv : Csv);
                    nfse += item.Nfse.InfNfse.NfseSubstituida + Csv;
                    nfse += ((item.NfseSubstituicao != null) && (item.NfseSubstituicao.SubstituicaoNfse != null) ? item.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + Csv : Csv);
                    nfse += Environment.NewLine;
                }
                // Alerts attached to a successful lot are written after the NFSe lines; a null
                // alert array adds nothing.
                xmlerro = xmlerro + ProcessarMensagemRetorno(((EnviarLoteRpsSincronoRespostaListaNfse)objEnviarLoteRpsSincronoResposta.Item).ListaMensagemAlertaRetorno);

            }
            else if (objEnviarLoteRpsSincronoResposta.Item is ListaMensagemRetornoLote)
            {
                foreach (var item in ((ListaMensagemRetornoLote)objEnviarLoteRpsSincronoResposta.Item).MensagemRetorno)
                {
                    // One line per rejected RPS:
                    // "MensagemRetornoLote|Tipo|Serie|Numero|Codigo|Mensagem|".
                    xmlerro += "MensagemRetornoLote" + Csv + item.IdentificacaoRps.Tipo + Csv + item.IdentificacaoRps.Serie + Csv + item.IdentificacaoRps.Numero + Csv + item.Codigo + Csv + item.Mensagem + Csv + Environment.NewLine;
                }
            }
            else if (objEnviarLoteRpsSincronoResposta.Item is ListaMensagemRetorno)
            {
                xmlerro = xmlerro + ProcessarListaMensagemRetorno((ListaMensagemRetorno)objEnviarLoteRpsSincronoResposta.Item);
            }

            if ((NumeroProtocolo + DataEnvio + numlote).Length > 0)
                Protocolo = Protocolo + "Protocolo" + csv + numlote + csv + DataEnvio + csv + NumeroProtocolo + csv + Environment.NewLine;
            Retorno = Protocolo + nfse + xmlerro;

            return Retorno;
        }
        #endregion

        #region Retorno da consulta do lote do Portal Fácil V202 - ProcessarRetornoLoteRPS

        /// <summary>
        /// Handles the lot query response, which has no protocol line. Message lines are returned
        /// before NFSe lines, which is the reverse of the synchronous submission order.
        /// </summary>
        protected static string RetConsultarLoteRpsResposta(string xml)
        {
            string nfse = string.Empty;
            string xmlerro = string.Empty;
            const string CSV = "|";


            ConsultarLoteRpsResposta ConsultaLoteRpsResp = (ConsultarLoteRpsResposta)ProtocoloPortalFacilV202.LoadObject(xml, typeof(ConsultarLoteRpsResposta));

            if (ConsultaLoteRpsResp.Item is ListaMensagemRetorno)
            {
                xmlerro = xmlerro + ProcessarListaMensagemRetorno((ListaMensagemRetorno)ConsultaLoteRpsResp.Item);
            }
            else if (ConsultaLoteRpsResp.Item is ListaMensagemRetornoLote)
            {
                foreach (var item in ((ListaMensagemRetornoLote)ConsultaLoteRpsResp.Item).MensagemRetorno)
                {
                    xmlerro += "MensagemRetornoLote" + CSV + item.IdentificacaoRps.Tipo + CSV + item.IdentificacaoRps.Serie + CSV + item.IdentificacaoRps.Numero + CSV + item.Codigo + CSV + item.Mensagem + CSV + Environment.NewLine;
                }
            }
            else if (ConsultaLoteRpsResp.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                foreach (var item in ((ConsultarLoteRpsRespostaListaNfse)ConsultaLoteRpsResp.Item).CompNfse)
                {
                    // Uses the same ten-field NFSe layout as the synchronous response, so one
                    // reader can parse both.
                    nfse += "NFSe" + CSV + item.Nfse.InfNfse.Numero + CSV + item.Nfse.InfNfse.CodigoVerificacao + CSV + 
                            SharedUtils.ConvertUtils.FormatDate(item.Nfse.InfNfse.DataEmissao) + CSV +
                            item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + CSV + 
                            item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + CSV + 
                            item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + CSV;
                    nfse += ((item.NfseCancelamento != null) && (item.NfseCancelamento.Confirmacao != null) ? SharedUtils.ConvertUtils.FormatDate(item.NfseCancelamento.Confirmacao.DataHora) + CSV : CSV);
                    nfse += item.Nfse.InfNfse.NfseSubstituida + CSV;
                    nfse += ((item.NfseSubstituicao != null) && (item.NfseSubstituicao.SubstituicaoNfse != null) ? item.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + CSV : CSV);
                    nfse += Environment.NewLine;
                    
                }
            }
            return xmlerro + nfse;
        }
        #endregion

        #region Retorno do cancelamento de NFSe do Portal Fácil V202 - CancelarNfse

        /// <summary>
        /// Handles the cancellation response. Item is either a validation message list or a
        /// cancellation result. Any Item that is not a ListaMensagemRetorno is cast to
        /// tcRetCancelamento.
        /// </summary>
        protected static string RetCancelarNfseResposta(string xml)
        {
            string Retorno = string.Empty;
            const string CSV = "|";
            CancelarNfseResposta objCancelarNfseResposta = (CancelarNfseResposta)ProtocoloPortalFacilV202.LoadObject(xml, typeof(CancelarNfseResposta));

            // Verificando se não retornou erro de Validacao/Schema
            var ListaMensagem = objCancelarNfseResposta.Item as ListaMensagemRetorno;
            if (ListaMensagem != null)
            {
                Retorno = Retorno + ProcessarListaMensagemRetorno(ListaMensagem);
            }
            else
            {
                // Verificando se Retorno do Cancelamento é válido
                var retCancelamento = (tcRetCancelamento)objCancelarNfseResposta.Item;
                // When a confirmation is present, a single "Cancelamento" line is built with date,
                // cancellation code, CPF/CNPJ, municipal registration, NFSe number and
                // municipality code.
                if (retCancelamento.NfseCancelamento.Confirmacao != null)
                {
                    Retorno = Retorno + "Cancelamento" + CSV + SharedUtils.ConvertUtils.FormatDate(retCancelamento.NfseCancelamento.Confirmacao.DataHora) + CSV +
                        retCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + CSV +
                        retCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + CSV +
                        retCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + CSV +
                        retCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + CSV +
                        retCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + CSV + Environment.NewLine;
                }
                else
                {
                    // Objeto Retorno serializado vazio "null"
                    Retorno = "MensagemRetorno|999|" + "Objeto ConfirmacaoCancelamento não serializou a resposta do WS" +
                        "| Verifique a mensagem de retorno do WS no registro do Log e acione o suporte.";
                }
            }

            return Retorno;
        }
        #endregion

        /// <summary>
        /// Chooses the converter by the root element name, so each case string must match the root
        /// element exactly. RetNfseEasy documents use their own text conversion. Any other root
        /// yields a RetNfseEasy error with code -1046 that carries the received XML inside a CDATA
        /// section, so the caller always gets text back.
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            string TipoDocumento = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);
            switch (TipoDocumento)
            {
                case "EnviarLoteRpsResposta":
                    return RetEnviarLoteRpsResposta(xmlRetorno);
                case "EnviarLoteRpsSincronoResposta":
                    return RetEnviarLoteRpsSincronoResposta(xmlRetorno);
                case "ConsultarLoteRpsResposta":
                    return RetConsultarLoteRpsResposta(xmlRetorno);
                case "CancelarNfseResposta":
                    return RetCancelarNfseResposta(xmlRetorno);
                case "RetNfseEasy":
                    RetNfseEasy ret = (RetNfseEasy)ProtocoloPortalFacilV202.LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return ret.MsgErrToStringTxt();
                default:
                    RetNfseEasy RetError = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |",
                                                           " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return RetError.MsgErrToStringTxt();
            }
        }

    }
}
