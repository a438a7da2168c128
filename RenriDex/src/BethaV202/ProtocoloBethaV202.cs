/*
 * Turns the XML replies of an NFS-e web service into lines of pipe-separated text. GetProtocolo
 * reads the reply's root element name and passes the XML to one ret* method. That method
 * deserializes the XML with LoadObject into the matching generated class and walks its Item or
 * Items choice. Each record becomes a line that starts with a tag such as Protocolo, NFSe,
 * Cancelamento or MensagemRetorno, followed by fields that each end with the csv separator.
 * ProcessarMensagemRetorno and ProcessarListaMensagemRetorno are shared, so error rows keep one
 * layout across the reply types that use them.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using log4net;

using SharedUtils;
using RenriDex.FrameWork;
using System.ServiceModel;

namespace RenriDex.BethaV202
{ 
    /// <summary>
    /// All members are static, so callers use the class without an instance; GetProtocolo is the
    /// entry point and the other methods are helpers it calls.
    /// </summary>
    internal class ProtocoloBethaV202 : ProjetoBase
    {
        internal static readonly ILog log = LogManager.GetLogger("ProtocoloBethaV202");
        /// <summary>
        /// Ends every output field, including the last one on a line. For example, a row with two
        /// values looks like "Tag|a|b|". Changing this value changes the format that every consumer
        /// of these lines has to split.
        /// </summary>
        private const String csv = "|";

        /// <summary>
        /// Deserializes the XML text into an instance of objType with XmlSerializer. A null or
        /// empty value returns null rather than throwing. Malformed XML, or XML whose root does not
        /// match objType, lets the serializer's exception escape to the caller.
        /// </summary>
        internal static Object LoadObject(String value, Type objType)
        {
            var xmlSerializer = new XmlSerializer(objType);
            if (!String.IsNullOrEmpty(value))
            {
                var reader = new StringReader(value);
                return (xmlSerializer.Deserialize(reader));
            }
            return null;
        }

        /// <summary>
        /// Builds one MensagemRetorno line per message. A null array yields an empty string and no
        /// placeholder, which differs from ProcessarListaMensagemRetorno.
        /// </summary>
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {

            string _erroConsulta = string.Empty;
            if (tcMsgRet == null) return "";

            foreach (var msgRetorno in tcMsgRet)
            {
                // A real row is written when Codigo or Correcao is non-empty, or when Mensagem is
                // non-empty. Only a message with all three fields empty falls to the placeholder
                // row below.
                if (!(String.IsNullOrEmpty(msgRetorno.Codigo) && String.IsNullOrEmpty(msgRetorno.Correcao)) || !String.IsNullOrEmpty(msgRetorno.Mensagem))
                {
                    // Line breaks are removed from Mensagem and Correcao but not from Codigo, so
                    // each message fits on one output line. For example, Codigo "E10", Mensagem
                    // "a\r\nb" and a null Correcao give "MensagemRetorno|E10|ab||".
                    _erroConsulta +=
                        "MensagemRetorno" +
                        csv +
                        msgRetorno.Codigo +
                        csv +
                        (msgRetorno.Mensagem != null ? msgRetorno.Mensagem.Replace("\r\n", "").Replace("\n", "").Replace("\r", "") : string.Empty) +
                        csv +
                        (msgRetorno.Correcao != null ? msgRetorno.Correcao.Replace("\r\n", "").Replace("\n", "").Replace("\r", "") : string.Empty) +
                        csv +
                        Environment.NewLine;
                }
                else
                {
                    // A fixed row in the normal four-field shape, so consumers still receive a
                    // line when the service returned a message with no content.
                    _erroConsulta +=
                        "MensagemRetorno" +
                        csv +
                        "<Codigo>Nenhum" +
                        csv +
                        "<Mensagem>Vazia" +
                        csv +
                        "<Correcao>Vazia...Retorno do Município sem informações." +
                        csv +
                        Environment.NewLine;
                }
            }
            return _erroConsulta;
        }

        /// <summary>
        /// Expects a non-null list object. When the list holds no MensagemRetorno array, it writes
        /// the placeholder row instead of returning an empty string.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            string _erroConsulta = string.Empty;
                if (lmr.MensagemRetorno != null)
                {
                    _erroConsulta += ProcessarMensagemRetorno(lmr.MensagemRetorno);
                }
                else
                {
                    _erroConsulta +=
                        "MensagemRetorno" +
                        csv +
                        "<Codigo>Nenhum" +
                        csv +
                        "<Mensagem>Vazia" +
                        csv +
                        "<Correcao>Vazia...Retorno do Município sem informações." +
                        csv +
                        Environment.NewLine;
                }
            return _erroConsulta;
        }

        /// <summary>
        /// Produces an optional Protocolo line followed by any error rows. Empty XML makes
        /// LoadObject return null, and the result is then an empty string.
        /// </summary>
        protected static string retEnviarLoteRpsResposta(string xml)
        {
            string _protocolo = string.Empty;
            string _erroProc = string.Empty;

            string numProtocolo = string.Empty;
            string dataRecebimento = string.Empty;
            string numeroLote = string.Empty;

            EnviarLoteRpsResposta _enviarLoteRpsResposta = (EnviarLoteRpsResposta)LoadObject(xml, typeof(EnviarLoteRpsResposta));

            if (_enviarLoteRpsResposta != null)
            {
                // Items and ItemsElementName are parallel arrays from an XML choice. The counter i
                // keeps the value at Items[i] paired with the element name that says how to cast
                // it.
                var i = 0;
                foreach (var choiceType in _enviarLoteRpsResposta.ItemsElementName)
                {
                    switch (choiceType)
                    {
                        case ItemsChoiceType3.DataRecebimento:
                            // The cast assumes the DataRecebimento entry was deserialized as a
                            // DateTime, which the element name guarantees for this choice.
                            dataRecebimento = ConvertUtils.FormatDate((DateTime)_enviarLoteRpsResposta.Items[i]);
                            break;
                        case ItemsChoiceType3.NumeroLote:
                            numeroLote = _enviarLoteRpsResposta.Items[i].ToString();
                            break;
                        case ItemsChoiceType3.Protocolo:
                            numProtocolo = _enviarLoteRpsResposta.Items[i].ToString();
                            break;
                        case ItemsChoiceType3.ListaMensagemRetorno:
                            _erroProc += ProcessarMensagemRetorno(((ListaMensagemRetorno)_enviarLoteRpsResposta.Items[i]).MensagemRetorno);
                            break;
                    }
                    i++;
                }
            }
            // The Protocolo row is written only if at least one of the three values is non-empty.
            // Its field order is lote, data, protocolo, which differs from the order in which the
            // values were read.
            if ((numProtocolo + dataRecebimento + numeroLote).Length > 0)
                _protocolo += "Protocolo" + csv + numeroLote + csv + dataRecebimento + csv + numProtocolo + csv + Environment.NewLine;

            return _protocolo + _erroProc;
        }

        /// <summary>
        /// Expects non-empty XML, because resposta is used without a null check. The output order
        /// is the Protocolo row, then the NFSe row, then message rows.
        /// </summary>
        protected static string retEnviarLoteRpsSincronoResposta(string xml)
        {
            string _protocolo = string.Empty;
            string _erroProc = string.Empty;
            string _nfse = string.Empty;

            EnviarLoteRpsSincronoResposta resposta = (EnviarLoteRpsSincronoResposta)LoadObject(xml, typeof(EnviarLoteRpsSincronoResposta));

            // Protocolo or NumeroLote may be null. String concatenation turns null into empty
            // text, so the length test below still works.
            var numProtocolo = resposta.Protocolo;
            // DataRecebimentoSpecified tells whether the optional date was present in the XML.
            // Without it, the default DateTime would be formatted as if it were real.
            var dataRecebimento = resposta.DataRecebimentoSpecified ? ConvertUtils.FormatDate(resposta.DataRecebimento) : "";
            var numeroLote = resposta.NumeroLote;

            if (resposta.Item is EnviarLoteRpsSincronoRespostaListaNfse) //Nfse gerada com sucesso!!!
            {
                tcCompNfse ccnfse = ((EnviarLoteRpsSincronoRespostaListaNfse)resposta.Item).CompNfse;
                // NFSe row layout: Numero, CodigoVerificacao, DataEmissao, RPS Tipo, Serie,
                // Numero, then cancellation date, NfseSubstituida and NfseSubstituidora. The code
                // assumes the whole path down to IdentificacaoRps is present.
                _nfse += "NFSe" +
                        csv +
                        ccnfse.Nfse.InfNfse.Numero +
                        csv +
                        ccnfse.Nfse.InfNfse.CodigoVerificacao +
                        csv +
                        ConvertUtils.FormatDate(ccnfse.Nfse.InfNfse.DataEmissao) +
                        csv +
                        ccnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo +
                        csv +
                        ccnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie +
                        csv +
                        ccnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero +
                        csv;
                // The cancellation date column is always emitted. It is left empty when there is
                // no confirmation, so the following columns keep their positions.
                if ((ccnfse.NfseCancelamento != null) && (ccnfse.NfseCancelamento.Confirmacao != null))
                    _nfse += ConvertUtils.FormatDate(ccnfse.NfseCancelamento.Confirmacao.DataHora) + csv;
                else _nfse += csv;

                _nfse += ccnfse.Nfse.InfNfse.NfseSubstituida + csv;
                // As with the cancellation date, an empty field stands in for a missing
                // replacement note, so the row has a constant column count.
                if ((ccnfse.NfseSubstituicao != null) && (ccnfse.NfseSubstituicao.SubstituicaoNfse != null))
                    _nfse += (ccnfse.NfseSubstituicao.SubstituicaoNfse).NfseSubstituidora + csv;
                else _nfse += csv;
                _nfse += Environment.NewLine;

                // Alerts that come with a successfully generated note go through the same
                // formatter as errors. A null alert list adds nothing.
                _erroProc += ProcessarMensagemRetorno(((EnviarLoteRpsSincronoRespostaListaNfse)resposta.Item).ListaMensagemAlertaRetorno);
            }
            else if (resposta.Item is ListaMensagemRetornoLote)
            {
                // One MensagemRetornoLote row per message: RPS Tipo, Serie, Numero, Codigo,
                // Mensagem. Unlike ProcessarMensagemRetorno, line breaks in Mensagem are kept
                // here.
                foreach (tcMensagemRetornoLote MensagemRetorno in ((ListaMensagemRetornoLote)resposta.Item).MensagemRetorno)
                {
                    // The (object) cast gives both branches of the conditional a common type,
                    // since Tipo is not a string. A missing IdentificacaoRps leaves its three RPS
                    // columns empty.
                    _erroProc +=
                        "MensagemRetornoLote" +
                        csv +
                        (MensagemRetorno.IdentificacaoRps != null ? (object)MensagemRetorno.IdentificacaoRps.Tipo : string.Empty) +
                        csv +
                        (MensagemRetorno.IdentificacaoRps != null ? MensagemRetorno.IdentificacaoRps.Serie : string.Empty) +
                        csv +
                        (MensagemRetorno.IdentificacaoRps != null ? MensagemRetorno.IdentificacaoRps.Numero : string.Empty) +
                        csv +
                        MensagemRetorno.Codigo +
                        csv +
                        MensagemRetorno.Mensagem +
                        csv +
                        Environment.NewLine;
                }

            }
            else if (resposta.Item is ListaMensagemRetorno)
            {
                _erroProc += ProcessarListaMensagemRetorno((ListaMensagemRetorno)resposta.Item);
            }

            // Same Protocolo rule and field order as in retEnviarLoteRpsResposta. It is applied
            // after the Item branches, but the row is still placed first in the result.
            if ((numProtocolo + dataRecebimento + numeroLote).Length > 0)
                _protocolo += "Protocolo" + csv + numeroLote + csv + dataRecebimento + csv + numProtocolo + csv + Environment.NewLine;

            return _protocolo + _nfse + _erroProc;
        }

        /// <summary>
        /// Returns message rows first, then one NFSe row per note in the lot. No Protocolo row is
        /// produced for this reply.
        /// </summary>
        protected static string retConsultarLoteRpsResposta(string xml)
        {
            string _protocolo = string.Empty;
            string _erroProc = string.Empty;
            string _nfse = string.Empty;

            ConsultarLoteRpsResposta consultarLoteRpsResposta = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));
            
            if (consultarLoteRpsResposta.Item is ListaMensagemRetorno)
            {
                _erroProc += ProcessarListaMensagemRetorno((ListaMensagemRetorno)consultarLoteRpsResposta.Item);
            }
            else if (consultarLoteRpsResposta.Item is ListaMensagemRetornoLote)
            {
                // Same MensagemRetornoLote layout as in the synchronous send reply. Keep the two
                // in step if the format changes.
                foreach (tcMensagemRetornoLote MensagemRetorno in ((ListaMensagemRetornoLote)consultarLoteRpsResposta.Item).MensagemRetorno)
                {
                    _erroProc +=
                        "MensagemRetornoLote" +
                        csv +
                        (MensagemRetorno.IdentificacaoRps != null ? (object)MensagemRetorno.IdentificacaoRps.Tipo : string.Empty) +
                        csv +
                        (MensagemRetorno.IdentificacaoRps != null ? MensagemRetorno.IdentificacaoRps.Serie : string.Empty) +
                        csv +
                        (MensagemRetorno.IdentificacaoRps != null ? MensagemRetorno.IdentificacaoRps.Numero : string.Empty) +
                        csv +
                        MensagemRetorno.Codigo +
                        csv +
                        MensagemRetorno.Mensagem +
                        csv +
                        Environment.NewLine;
                }
            }
            else if (consultarLoteRpsResposta.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                // Each CompNfse in the list gives one NFSe line with the ten-column layout shared
                // by the synchronous send and the single-note query.
                foreach (var ccnfse in ((ConsultarLoteRpsRespostaListaNfse)consultarLoteRpsResposta.Item).CompNfse)
                {
                    _nfse +=
                        "NFSe" + csv +
                        ccnfse.Nfse.InfNfse.Numero + csv +
                        ccnfse.Nfse.InfNfse.CodigoVerificacao + csv +
                        ConvertUtils.FormatDate(ccnfse.Nfse.InfNfse.DataEmissao) + csv +
                        ccnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
                        ccnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
                        ccnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;

                    // Empty placeholders for the missing cancellation date and replacement note
                    // keep the column count fixed.
                    if ((ccnfse.NfseCancelamento != null) && (ccnfse.NfseCancelamento.Confirmacao != null))
                        _nfse += ConvertUtils.FormatDate(ccnfse.NfseCancelamento.Confirmacao.DataHora) + csv;
                    else _nfse += csv;

                    _nfse += ccnfse.Nfse.InfNfse.NfseSubstituida + csv;

                    if ((ccnfse.NfseSubstituicao != null) && (ccnfse.NfseSubstituicao.SubstituicaoNfse != null))
                        _nfse += (ccnfse.NfseSubstituicao.SubstituicaoNfse).NfseSubstituidora + csv;
                    else _nfse += csv;

                    _nfse += Environment.NewLine;
                }
            }

            return _erroProc + _nfse;
        }

        /// <summary>
        /// Handles the reply to a query for a single note by RPS. Item is either an error list or
        /// one tcCompNfse, which gives at most one NFSe line.
        /// </summary>
        protected static string retConsultarNfseRpsResposta(string xml)
        {
            string _protocolo = string.Empty;
            String _erroProc = string.Empty;
            String _nfse = string.Empty;

            ConsultarNfseRpsResposta resposta = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

            if (resposta.Item is ListaMensagemRetorno)
            {
                _erroProc += ProcessarListaMensagemRetorno((ListaMensagemRetorno)resposta.Item);
            }
            else if (resposta.Item is tcCompNfse)
            {
                tcCompNfse ccnfse = ((tcCompNfse)resposta.Item);

                _nfse += 
                    "NFSe" + csv +
                    ccnfse.Nfse.InfNfse.Numero + csv +
                    ccnfse.Nfse.InfNfse.CodigoVerificacao + csv +
                    ConvertUtils.FormatDate(ccnfse.Nfse.InfNfse.DataEmissao) + csv +
                    ccnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
                    ccnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
                    ccnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;
                // Same cancellation and replacement columns as in the lot query, so consumers can
                // parse either reply with one layout.
                if ((ccnfse.NfseCancelamento != null) && (ccnfse.NfseCancelamento.Confirmacao != null))
                    _nfse += ConvertUtils.FormatDate(ccnfse.NfseCancelamento.Confirmacao.DataHora) + csv;
                else _nfse += csv;

                _nfse += ccnfse.Nfse.InfNfse.NfseSubstituida + csv;
                if ((ccnfse.NfseSubstituicao != null) && (ccnfse.NfseSubstituicao.SubstituicaoNfse != null))
                    _nfse += (ccnfse.NfseSubstituicao.SubstituicaoNfse).NfseSubstituidora + csv;
                else _nfse += csv;
                _nfse += Environment.NewLine;
            }
            return _erroProc + _nfse;
        }

        /// <summary>
        /// Returns either message rows or a single Cancelamento row. Any Item that is not a
        /// ListaMensagemRetorno is cast straight to tcRetCancelamento.
        /// </summary>
        protected static string retCancelarNfseResposta(string xml)
        {
            string _erroProc = string.Empty;
            String _nfse = string.Empty;

            CancelarNfseResposta resposta = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));
            var lmr = resposta.Item as ListaMensagemRetorno;
            if (lmr != null)
            {
                _erroProc += ProcessarListaMensagemRetorno(lmr);
            }
            else
            {
                tcRetCancelamento rc = (tcRetCancelamento)resposta.Item;

                // A missing Confirmacao means the cancellation data did not deserialize. Instead
                // of a Cancelamento row, a fixed error row with code 999 is written.
                if (rc.NfseCancelamento.Confirmacao != null)
                {
                    // Cancelamento row layout: DataHora, CodigoCancelamento, the CpfCnpj choice
                    // value, InscricaoMunicipal, note Numero, CodigoMunicipio. The code assumes
                    // that Pedido and IdentificacaoNfse are present.
                    _nfse +=
                        "Cancelamento" +
                        csv +
                        ConvertUtils.FormatDate(rc.NfseCancelamento.Confirmacao.DataHora) +
                        csv +
                        rc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento +
                        csv +
                        rc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item +
                        csv +
                        rc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal +
                        csv +
                        rc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero +
                        csv +
                        rc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio +
                        csv +
                        Environment.NewLine;
                }
                else
                {
                    // This row replaces _nfse instead of appending to it, has no trailing newline,
                    // and does not end with the separator.
                    _nfse =
                        "MensagemRetorno" + csv + "999" + csv + "Objeto ConfirmacaoCancelamento não serializou a resposta do WS" + csv + " Verifique a mensagem de retorno do WS no registro do Log e acione o suporte.";
                }
            }
            return _erroProc + _nfse;
        }

        /// <summary>
        /// Produces a layout different from the other replies. The NFSe row carries the RPS
        /// emission date and NfseSubstituida, and cancellation and replacement come as separate
        /// Cancelamento and NfseSubstituicao lines instead of extra columns.
        /// </summary>
        protected static string retGerarNfseResposta(string xml)
        {
            string _protocolo = string.Empty;
            String _erroProc = string.Empty;
            String _nfse = string.Empty;

            GerarNfseResposta resposta = (GerarNfseResposta)LoadObject(xml, typeof(GerarNfseResposta));

            if (resposta.Item is GerarNfseRespostaListaNfse)
            {
                tcCompNfse ccnfse = ((GerarNfseRespostaListaNfse)resposta.Item).CompNfse;

                // A ListaNfse without CompNfse still lets the alert loop below run, so alerts
                // alone can be returned.
                if (ccnfse != null)
                {

                    // Nine columns: Numero, CodigoVerificacao, DataEmissao, RPS Tipo, Serie,
                    // Numero, RPS DataEmissao, NfseSubstituida. The row ends with a newline,
                    // because cancellation data follows on its own line.
                    _nfse +=
                    "NFSe" + csv +
                    ccnfse.Nfse.InfNfse.Numero + csv +
                    ccnfse.Nfse.InfNfse.CodigoVerificacao + csv +
                    ConvertUtils.FormatDate(ccnfse.Nfse.InfNfse.DataEmissao) + csv +
                    ccnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
                    ccnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
                    ccnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv +
                    ConvertUtils.FormatDate(ccnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao) + csv +
                    ccnfse.Nfse.InfNfse.NfseSubstituida + csv +
                    Environment.NewLine;

                    // A Cancelamento line is added only when a confirmation exists. Its columns
                    // match the one written by retCancelarNfseResposta.
                    if ((ccnfse.NfseCancelamento != null) && (ccnfse.NfseCancelamento.Confirmacao != null))
                    {
                        _nfse +=
                            "Cancelamento" +
                            csv +
                            ConvertUtils.FormatDate(ccnfse.NfseCancelamento.Confirmacao.DataHora) +
                            csv +
                            ccnfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento +
                            csv +
                            ccnfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item +
                            csv +
                            ccnfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal +
                            csv +
                            ccnfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero +
                            csv +
                            ccnfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio +
                            csv +
                            Environment.NewLine;
                    }
                    // A separate line carrying only the number of the note that replaced this one.
                    if ((ccnfse.NfseSubstituicao != null) && (ccnfse.NfseSubstituicao.SubstituicaoNfse != null))
                    {
                        _nfse +=
                            "NfseSubstituicao" +
                            csv +
                            ccnfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora +
                            csv +
                            Environment.NewLine;
                    }
                }

                // Alerts are written as received, without line breaks, so each alert stays on one
                // line. A null Mensagem or Correcao becomes an empty field.
                tcMensagemRetorno[] tcmsg = ((GerarNfseRespostaListaNfse)resposta.Item).ListaMensagemAlertaRetorno;
                // Unlike ProcessarMensagemRetorno, each alert here gives a row even when all its
                // fields are empty, and no placeholder row is used.
                if (tcmsg != null)
                {
                    foreach (var msg in tcmsg)
                    {
                        _erroProc +=
                            "MensagemRetorno" +
                            csv +
                            msg.Codigo +
                            csv +
                            (msg.Mensagem ?? "").Replace("\r\n", "").Replace("\n", "").Replace("\r", "") +
                            csv +
                            (msg.Correcao ?? "").Replace("\r\n", "").Replace("\n", "").Replace("\r", "") +
                            csv +
                            Environment.NewLine;
                    }
                }
            }
            // This is a separate if, not an else-if. It cannot overlap the branch above, because
            // Item has only one runtime type.
            if (resposta.Item is ListaMensagemRetorno)
            {
                _erroProc += ProcessarListaMensagemRetorno((ListaMensagemRetorno)resposta.Item);
            }
            return _protocolo + _nfse + _erroProc;
        }

        /// <summary>
        /// Retorna o protocolo a partir do XML
        /// </summary>
        /// <param name="xmlRetorno"></param>
        /// <returns>protocolo</returns>
        internal static String GetProtocolo(String xmlRetorno)
        {
            // Stays empty only if the chosen parser returns nothing. Every switch branch assigns a
            // value.
            String retorno = string.Empty;

            // The root element name picks the parser. Each case string has to match the root of
            // the XML that the target type's XmlSerializer expects.
            var rootXml = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);
            switch (rootXml)
            {
                case "GerarNfseResposta":
                    retorno = retGerarNfseResposta(xmlRetorno);
                    break;
                case "EnviarLoteRpsResposta":
                    retorno = retEnviarLoteRpsResposta(xmlRetorno);
                    break;
                case "EnviarLoteRpsSincronoResposta":
                    retorno = retEnviarLoteRpsSincronoResposta(xmlRetorno);
                    break;
                case "ConsultarLoteRpsResposta":
                    retorno = retConsultarLoteRpsResposta(xmlRetorno);
                    break;
                case "ConsultarNfseRpsResposta":
                    retorno = retConsultarNfseRpsResposta(xmlRetorno);
                    break;
                case "CancelarNfseResposta":
                    retorno = retCancelarNfseResposta(xmlRetorno);
                    break;
                case "RetNfseEasy":
                    // Replies already in the framework's own error format are deserialized and
                    // rendered by that type's own text conversion.
                    var msgEasy = (RenriDex.FrameWork.RetNfseEasy)LoadObject(xmlRetorno, typeof(RenriDex.FrameWork.RetNfseEasy));
                    retorno = msgEasy.MsgErrToStringTxt();
                    break;
                default:
                    // Unknown roots are not rejected. An error message with code -1046 is built,
                    // and the raw reply is appended inside a CDATA section so the caller can still
                    // see it.
                    var msgNaoImplementada =
                        new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1046|" +
                            "Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", 
                            " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");

                    retorno = msgNaoImplementada.MsgErrToStringTxt();
                    break;
            }

            return retorno;
        }

        /// <summary>
        /// Rebuilds the tree using local names only, recursing into every child. A leaf keeps its
        /// text value. Attributes are not copied, and text that sits beside child elements is
        /// dropped, because only Elements() is visited.
        /// </summary>
        private static XElement StripNameSpace(XElement root)
        {
            XName name = root.Name.LocalName;
            object content;

            if (!root.HasElements)
                content = root.Value;
            else
                content = from el in root.Elements()
                          select StripNameSpace(el);

            // A single XElement can take the lazy query as content: the query is enumerated at
            // construction and each stripped child is added in document order.
            return new XElement(name, content);
        }
    }
}
