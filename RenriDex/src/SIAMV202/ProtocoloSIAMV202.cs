/*
 * Turns XML responses from the NFS-e web service into pipe-separated text lines. GetProtocolo
 * reads the root element's name and sends the XML to one ret* method per response type. Each of
 * these deserializes the XML through LoadObject, checks the runtime type of the response's Item,
 * and appends tagged lines such as NFSe, Cancelamento, Protocolo, MensagemRetorno or
 * MensagemRetornoLote. Error lists go through ProcessarListaMensagemRetorno and
 * ProcessarMensagemRetorno, which flatten each message onto one line. A root with no handler
 * yields a fixed MensagemNfseEasy line that wraps the received XML.
 */
namespace RenriDex.SIAMV202
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using RenriDex.FrameWork;
    using SharedUtils;

    internal class ProtocoloSIAMV202 : ProjetoBase
    {
        /// <summary>
        /// This hides the inherited csv field, so every csv in this class binds to this copy. It
        /// holds the same "|" separator as the base.
        /// </summary>
        private static string csv = "|";

        /// <summary>
        /// Deserializes value as objType and returns null for null or empty input. Each ret* method
        /// reads .Item from the result right away, so each needs non-empty XML whose root matches
        /// the type it asks for.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            XmlSerializer serializer = new XmlSerializer(objType);

            if (!string.IsNullOrEmpty(value))
            {
                StringReader text = new StringReader(value);

                // DTD processing is ignored and no XmlResolver is set, so DOCTYPE declarations are
                // skipped and no external resources are fetched while reading.
                return serializer.Deserialize(XmlReader.Create(text, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));
            }

            return null;
        }

        /// <summary>
        /// Writes one line per message in the form MensagemRetorno|Codigo|Mensagem|Correcao|. For
        /// example, Codigo "E1" with Mensagem "Falha\r\nX" and Correcao null gives
        /// "MensagemRetorno|E1|FalhaX||". A null array returns "", and an empty array also gives ""
        /// because the loop never runs.
        /// </summary>
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            string xmlFormatado = string.Empty;
            string vazio = string.Empty;

            if (tcMsgRet == null)
                return "";

            foreach (var mensagem in tcMsgRet)
            {
                // A message with all three fields empty gets the fixed placeholder line instead.
                // Every input entry therefore still yields exactly one output line.
                if (!string.IsNullOrEmpty(mensagem.Codigo) || !string.IsNullOrEmpty(mensagem.Correcao) || !string.IsNullOrEmpty(mensagem.Mensagem))
                {
                    // Within Mensagem and Correcao, "\r\n" is removed first so the pair goes as a
                    // unit, then any lone "\n" or "\r". This keeps each message on one output
                    // line.
                    xmlFormatado += "MensagemRetorno|" + mensagem.Codigo + csv + (mensagem.Mensagem != null ? mensagem.Mensagem.Replace("\r\n", vazio).Replace("\n", vazio).Replace("\r", vazio) : string.Empty) + csv + (mensagem.Correcao != null ? mensagem.Correcao.Replace("\r\n", vazio).Replace("\n", vazio).Replace("\r", vazio) : string.Empty) + csv + Environment.NewLine;
                }
                else
                {
                    xmlFormatado += "MensagemRetorno|<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações." + "|" + Environment.NewLine;
                }
            }
            return xmlFormatado;
        }

        /// <summary>
        /// lmr itself must be non-null. When its MensagemRetorno array is null, this writes the
        /// placeholder line, whereas ProcessarMensagemRetorno returns "" for a null array.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            string retorno = string.Empty;

            if (lmr.MensagemRetorno != null)
                retorno += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            else
                retorno += "MensagemRetorno|<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações." + "|" + Environment.NewLine;

            return retorno;
        }

        /// <summary>
        /// Builds the synchronous batch result in this order: an optional Protocolo line, then the
        /// NFSe lines, then the alert or error lines. Each NFSe line reads
        /// NFSe|Numero|CodigoVerificacao|DataEmissao|RpsTipo|RpsSerie|RpsNumero|DataCancelamento|NfseSubstituida|NfseSubstituidora|.
        /// </summary>
        private static string retEnviarLoteRpsResposta(string xml)
        {
            string sRetorno = string.Empty;

            EnviarLoteRpsSincronoResposta retEnviarLoteRps = (EnviarLoteRpsSincronoResposta)LoadObject(xml, typeof(EnviarLoteRpsSincronoResposta));

            string vazio = string.Empty;

            string sMsgRetorno = vazio;

            string linha = "|";

            string sNfse = vazio;

            string protocolo = retEnviarLoteRps.Protocolo;
            // The date is written only when DataRecebimentoSpecified is set, in the form
            // yyyy-MM-ddTHH:mm:ss; otherwise it is empty. This keeps a default DateTime out of the
            // output.
            string dataRecebimento = retEnviarLoteRps.DataRecebimentoSpecified ? retEnviarLoteRps.DataRecebimento.ToString("yyyy-MM-ddTHH:mm:ss") : "";
            string numeroLote = retEnviarLoteRps.NumeroLote;

            if (retEnviarLoteRps.Item is EnviarLoteRpsSincronoRespostaListaNfse)
            {
                // Each invoice goes on its own line; the newline ending the last one is added
                // after the loop.
                foreach (var compNse in ((EnviarLoteRpsSincronoRespostaListaNfse)retEnviarLoteRps.Item).CompNfse)
                {
                    if (sNfse.Length > 0)
                        sNfse += Environment.NewLine;

                    sNfse +=
                        "NFSe" + linha +
                        compNse.Nfse.InfNfse.Numero + linha +
                        compNse.Nfse.InfNfse.CodigoVerificacao + linha +
                        ConvertUtils.FormatDate(compNse.Nfse.InfNfse.DataEmissao) + linha +
                        compNse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + linha +
                        compNse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + linha +
                        compNse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + linha;

                    // With no cancellation confirmation, only the separator is written. The column
                    // stays empty and the later fields keep their positions.
                    if (compNse.NfseCancelamento != null && compNse.NfseCancelamento.Confirmacao != null)
                        sNfse += ConvertUtils.FormatDate(compNse.NfseCancelamento.Confirmacao.DataHora) + linha;
                    else
                        sNfse += linha;

                    sNfse += compNse.Nfse.InfNfse.NfseSubstituida + linha;

                    // As with the cancellation date, a missing substitution leaves an empty
                    // NfseSubstituidora column rather than shortening the line.
                    if (compNse.NfseSubstituicao != null && compNse.NfseSubstituicao.SubstituicaoNfse != null)
                        sNfse += (compNse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora) + linha;
                    else
                        sNfse += linha;
                }
                sNfse += Environment.NewLine;

                // Alerts that come with a successful batch use the same MensagemRetorno format as
                // errors. A null alert list adds nothing.
                sMsgRetorno += ProcessarMensagemRetorno(((EnviarLoteRpsSincronoRespostaListaNfse)retEnviarLoteRps.Item).ListaMensagemAlertaRetorno);
            }
            else if (retEnviarLoteRps.Item is ListaMensagemRetornoLote)
            {

                // One MensagemRetornoLote|Tipo|Serie|Numero|Codigo|Mensagem| line per batch
                // message. When IdentificacaoRps is null, the three RPS columns are left empty.
                // The (object) cast gives both branches of each conditional a common type.
                foreach (var retornoLote in ((ListaMensagemRetornoLote)retEnviarLoteRps.Item).MensagemRetorno)
                {
                    sMsgRetorno +=
                        "MensagemRetornoLote" + linha +
                        (retornoLote.IdentificacaoRps != null ? (object)retornoLote.IdentificacaoRps.Tipo : string.Empty) + linha +
                        (retornoLote.IdentificacaoRps != null ? (object)retornoLote.IdentificacaoRps.Serie : string.Empty) + linha +
                        (retornoLote.IdentificacaoRps != null ? (object)retornoLote.IdentificacaoRps.Numero : string.Empty) + linha +
                        retornoLote.Codigo + linha +
                        retornoLote.Mensagem + linha +
                        Environment.NewLine;
                }
            }
            else if (retEnviarLoteRps.Item is ListaMensagemRetorno)
            {
                // Only one branch of this chain can run, because Item holds a single object.
                sMsgRetorno += ProcessarListaMensagemRetorno(((ListaMensagemRetorno)retEnviarLoteRps.Item));
            }

            // This line is written when any of the three values is non-empty; null values
            // concatenate as "". For example, protocolo "123" with no date and no lote gives
            // "Protocolo|||123|".
            if ((protocolo + dataRecebimento + numeroLote).Length > 0)
                sRetorno += "Protocolo|" + numeroLote + linha + dataRecebimento + linha + protocolo + linha + Environment.NewLine;

            return sRetorno + sNfse + sMsgRetorno;
        }

        /// <summary>
        /// Reads a batch query response. Unlike retEnviarLoteRpsResposta, messages come before NFSe
        /// lines, and there is no Protocolo line. The NFSe columns match retEnviarLoteRpsResposta.
        /// An Item of any other type, or null, yields "".
        /// </summary>
        private static string retConsultarLoteRpsResposta(string xml)
        {
            string sRetorno = string.Empty;

            string sMsgRetorno = string.Empty;

            ConsultarLoteRpsResposta retConsultaLoteRps = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));

            if (retConsultaLoteRps.Item is ListaMensagemRetorno)
            {
                sMsgRetorno += ProcessarListaMensagemRetorno(((ListaMensagemRetorno)retConsultaLoteRps.Item));
            }
            else if (retConsultaLoteRps.Item is ListaMensagemRetornoLote)
            {
                foreach (var retornoLote in ((ListaMensagemRetornoLote)retConsultaLoteRps.Item).MensagemRetorno)
                {
                    // The layout matches the MensagemRetornoLote lines in
                    // retEnviarLoteRpsResposta, with csv in place of the local linha variable.
                    sMsgRetorno +=
                        "MensagemRetornoLote" + csv +
                        (retornoLote.IdentificacaoRps != null ? (object)retornoLote.IdentificacaoRps.Tipo : string.Empty) + csv +
                        (retornoLote.IdentificacaoRps != null ? (object)retornoLote.IdentificacaoRps.Serie : string.Empty) + csv +
                        (retornoLote.IdentificacaoRps != null ? (object)retornoLote.IdentificacaoRps.Numero : string.Empty) + csv +
                        retornoLote.Codigo + csv +
                        retornoLote.Mensagem + csv +
                        Environment.NewLine;
                }
            }
            else if (retConsultaLoteRps.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                foreach (var compNse in ((ConsultarLoteRpsRespostaListaNfse)retConsultaLoteRps.Item).CompNfse)
                {
                    // Every NFSe line is ended inside the loop, so each invoice, the last
                    // included, ends with a newline.
                    sRetorno +=
                        "NFSe" + csv +
                        compNse.Nfse.InfNfse.Numero + csv +
                        compNse.Nfse.InfNfse.CodigoVerificacao + csv +
                        ConvertUtils.FormatDate(compNse.Nfse.InfNfse.DataEmissao) + csv +
                        compNse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
                        compNse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
                        compNse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;

                    if (compNse.NfseCancelamento != null && compNse.NfseCancelamento.Confirmacao != null)
                        sRetorno += ConvertUtils.FormatDate(compNse.NfseCancelamento.Confirmacao.DataHora) + csv;
                    else
                        sRetorno += csv;

                    sRetorno += compNse.Nfse.InfNfse.NfseSubstituida + csv;

                    if (compNse.NfseSubstituicao != null && compNse.NfseSubstituicao.SubstituicaoNfse != null)
                        sRetorno += (compNse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora) + csv;
                    else
                        sRetorno += csv;

                    sRetorno += Environment.NewLine;
                }
            }

            return sMsgRetorno + sRetorno;
        }

        /// <summary>
        /// Reads a query response for a single RPS. Item is either an error list or one tcCompNfse,
        /// which is written as a single NFSe line with the same ten columns used in the batch
        /// methods. Any other Item yields "".
        /// </summary>
        private static string retConsultarNfseRpsResposta(string xml)
        {
            string sRetorno = string.Empty;

            string sMsgRetorno = string.Empty;

            ConsultarNfseRpsResposta retConsultaNfseRps = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));


            if (retConsultaNfseRps.Item is ListaMensagemRetorno)
            {
                sMsgRetorno += ProcessarListaMensagemRetorno(((ListaMensagemRetorno)retConsultaNfseRps.Item));
            }
            else if (retConsultaNfseRps.Item is tcCompNfse)
            {
                var compNse = (tcCompNfse)retConsultaNfseRps.Item;

                sRetorno +=
                    "NFSe" + csv +
                    compNse.Nfse.InfNfse.Numero + csv +
                    compNse.Nfse.InfNfse.CodigoVerificacao + csv +
                    ConvertUtils.FormatDate(compNse.Nfse.InfNfse.DataEmissao) + csv +
                    compNse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
                    compNse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
                    compNse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;

                // The cancellation date column stays empty when there is no confirmation, so the
                // later columns stay aligned.
                if (compNse.NfseCancelamento != null && compNse.NfseCancelamento.Confirmacao != null)
                    sRetorno += ConvertUtils.FormatDate(compNse.NfseCancelamento.Confirmacao.DataHora) + csv;
                else
                    sRetorno += csv;

                sRetorno += compNse.Nfse.InfNfse.NfseSubstituida + csv;

                if (compNse.NfseSubstituicao != null && compNse.NfseSubstituicao.SubstituicaoNfse != null)
                    sRetorno += (compNse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora) + csv;
                else
                    sRetorno += csv;

                sRetorno += Environment.NewLine;
            }

            return sMsgRetorno + sRetorno;
        }

        /// <summary>
        /// Any Item that is not a ListaMensagemRetorno is cast to tcRetCancelamento. That cast
        /// throws InvalidCastException for other types, and the chain below requires every level
        /// down to IdentificacaoNfse to be present.
        /// </summary>
        private static string retCancelarNfseResposta(string xml)
        {
            string sRetorno = string.Empty;

            CancelarNfseResposta retCancelaNfse = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));

            if (retCancelaNfse.Item is ListaMensagemRetorno)
            {
                sRetorno += ProcessarListaMensagemRetorno(((ListaMensagemRetorno)retCancelaNfse.Item));
            }
            else
            {
                var item = (tcRetCancelamento)retCancelaNfse.Item;

                // Writes
                // Cancelamento|DataHora|CodigoCancelamento|CpfCnpj|InscricaoMunicipal|Numero|CodigoMunicipio|
                // on one line.
                sRetorno +=
                    "Cancelamento|" +
                    ConvertUtils.FormatDate(item.NfseCancelamento.Confirmacao.DataHora) + csv +
                    item.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv +
                    item.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + csv +
                    item.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv +
                    item.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv +
                    item.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv +
                    Environment.NewLine;
            }

            return sRetorno;
        }

        /// <summary>
        /// Reads the response to a single-invoice request. Output order is the NFSe line, then
        /// optional Cancelamento and NfseSubstituicao lines, then alerts, then errors. This NFSe
        /// line differs from the query methods: NfseSubstituida comes fifth, followed by the RPS
        /// identification, the RPS DataEmissao, Status and Competencia.
        /// </summary>
        private static string retGerarNfseResposta(string xml)
        {
            string retorno = string.Empty;
            string sMsgRetorno = string.Empty;
            string sMsgAlerta = string.Empty;

            GerarNfseResposta retGerarNfse = (GerarNfseResposta)LoadObject(xml, typeof(GerarNfseResposta));

            if (retGerarNfse.Item is GerarNfseRespostaListaNfse)
            {
                var compNfse = ((GerarNfseRespostaListaNfse)retGerarNfse.Item).CompNfse;

                // When CompNfse is null, no invoice lines are written, but the alert list below is
                // still read.
                if (compNfse != null)
                {
                    retorno +=
                        "NFSe" + csv +
                        compNfse.Nfse.InfNfse.Numero + csv +
                        compNfse.Nfse.InfNfse.CodigoVerificacao + csv +
                        ConvertUtils.FormatDate(compNfse.Nfse.InfNfse.DataEmissao) + csv +
                        compNfse.Nfse.InfNfse.NfseSubstituida + csv +
                        compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
                        compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
                        compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv +
                        ConvertUtils.FormatDate(compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao) + csv +
                        compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.Status + csv +
                        ConvertUtils.FormatDate(compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Competencia) + csv +
                        Environment.NewLine;

                    // Cancellation details go on their own Cancelamento line, in the same layout
                    // as retCancelarNfseResposta, instead of as a column of the NFSe line.
                    if (compNfse.NfseCancelamento != null && compNfse.NfseCancelamento.Confirmacao != null)
                    {
                        retorno +=
                            "Cancelamento" + csv +
                            ConvertUtils.FormatDate(compNfse.NfseCancelamento.Confirmacao.DataHora) + csv +
                            compNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv +
                            compNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + csv +
                            compNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv +
                            compNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv +
                            compNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv +
                            Environment.NewLine;
                    }

                    if (compNfse.NfseSubstituicao != null && compNfse.NfseSubstituicao.SubstituicaoNfse != null)
                    {
                        // The replacing invoice number gets its own NfseSubstituicao line, written
                        // only when SubstituicaoNfse is present.
                        retorno +=
                            "NfseSubstituicao" + csv + compNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv +
                            Environment.NewLine;
                    }
                }

                // Alert messages are written as MensagemRetorno lines; line breaks are removed from
                // Mensagem and Correcao so each alert stays on one output line.
                var listaMsgAlerta = ((GerarNfseRespostaListaNfse)retGerarNfse.Item).ListaMensagemAlertaRetorno;

                if (listaMsgAlerta != null)
                {
                    foreach (var msgAlerta in listaMsgAlerta)
                        sMsgAlerta += "MensagemRetorno" + csv + msgAlerta.Codigo + csv
                                    + (msgAlerta.Mensagem ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv
                                    + (msgAlerta.Correcao ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv + Environment.NewLine;
                }
            }

            // This is a separate if rather than an else, but Item has a single runtime type, so at
            // most one of the two branches adds output.
            if (retGerarNfse.Item is ListaMensagemRetorno)
            {
                sMsgRetorno += ProcessarListaMensagemRetorno(((ListaMensagemRetorno)retGerarNfse.Item));
            }

            return retorno + sMsgAlerta + sMsgRetorno;
        }

        /// <summary>
        /// Chooses the formatter from the root element name returned by
        /// ProcessarLicencaEasy.ObterXmlRoot. The string switch matches names exactly, case
        /// included, so a root that differs only in case falls to the default branch.
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            var retornoXmlRoot = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);

            switch (retornoXmlRoot)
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

                case "RetNfseEasy":
                    // A RetNfseEasy response is deserialized and formatted by its own
                    // MsgErrToStringTxt rather than by a method of this class.
                    RetNfseEasy retNfseEasy = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return retNfseEasy.MsgErrToStringTxt();

                default:

                    // For roots with no handler, the received XML is put unchanged inside a CDATA
                    // section in the second message, and the fixed first line is returned through
                    // MsgErrToStringTxt.
                    var retorno = new RetNfseEasy(
                        "MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |",
                        " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");

                    return retorno.MsgErrToStringTxt();
            }

        }
    }
}
