/*
 * Turns XML replies from a municipal invoice web service into pipe-separated text lines.
 * GetProtocolo reads the root element name of a reply and hands the XML to one ret* method per
 * reply type. Each of those methods deserializes the XML into its generated class through
 * LoadObject, walks the single item or the choice arrays, and appends one line per record
 * (Protocolo, NFSe, Cancelamento, Situacao, MensagemRetorno, MensagemRetornoLote), each ending
 * with Environment.NewLine. Message lists all pass through ProcessarListaMensagemRetorno and
 * ProcessarMensagemRetorno, which write a fixed placeholder line when the service sent no content.
 * The only shared state is the constant separator and the logger.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Web.Services;
using System.Web.Services.Protocols;
using log4net;

using RenriDex.GeNfeV10;
using RenriDex.FrameWork;

namespace RenriDex.AbrasfV201
{
    /// <summary>
    /// All members are static and keep no per-call state, so the conversion methods can be called
    /// in any order; GetProtocolo is the entry point that picks among them.
    /// </summary>
    internal class ProtocoloAbrasfV201:ProjetoBase
    {
        internal static readonly ILog log = LogManager.GetLogger("ProtocoloVitoriaESV21");
        /// <summary>
        /// Field separator for every output line; it follows each field rather than preceding it,
        /// so a line with four fields carries four separators, e.g. "Protocolo|12|data|ABC|".
        /// </summary>
        private const string csv = "|";


        /// <summary>
        /// Builds an XmlSerializer for objType and deserializes the whole string into it, returning
        /// null for null or empty input. The reader is disposed in finally, so it is released even
        /// when Deserialize throws on XML that does not match objType. Callers cast the result to
        /// the type they asked for; all of them except retEnviarLoteRpsResposta dereference it at
        /// once, so they require non-empty XML.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            XmlSerializer serializer1 = new XmlSerializer(objType);
            if (string.IsNullOrEmpty(value))
                return null;
            StringReader stringReader = new StringReader(value);
            try
            {
                return serializer1.Deserialize(stringReader);
            }
            finally
            {
                stringReader.Dispose();
            }
        }
        /// <summary>
        /// Produces one line per element of the array and an empty string for a null array. Each
        /// line has the Codigo, Mensagem and Correcao fields, trimmed after line breaks are
        /// removed. Example: Codigo " E10 ", Mensagem "Falha\r\nX", Correcao null gives
        /// "MensagemRetorno|E10|FalhaX||" followed by a newline.
        /// </summary>
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            string txtFF = string.Empty;
            string empty = string.Empty;

            if (tcMsgRet == null)
                return "";

            foreach (tcMensagemRetorno retorno in tcMsgRet)
            {
                // An element counts as having content when any one of the three fields is
                // non-empty; only when all three are null or empty does it fall to the placeholder
                // line.
                if (!string.IsNullOrEmpty(retorno.Codigo) || !string.IsNullOrEmpty(retorno.Correcao) || !string.IsNullOrEmpty(retorno.Mensagem))
                {
                    // Line breaks are removed from the text so one message never spans more than
                    // one output line, which a line-based reader would split. Any of Mensagem,
                    // Codigo and Correcao may be null and is then written as an empty field.
                    string msg = (retorno.Mensagem ?? string.Empty).Replace("\r\n", empty).Replace("\n", empty).Replace("\r", empty);
                    string correcao = retorno.Correcao != null ? retorno.Correcao.Replace("\r\n", empty).Replace("\n", empty).Replace("\r", empty) : string.Empty;
                    txtFF = txtFF + "MensagemRetorno" + csv + (retorno.Codigo ?? string.Empty).Trim() + csv + msg.Trim() + csv + correcao.Trim() + csv + Environment.NewLine;
                }
                else
                {
                    // The placeholder keeps the same four-field layout, so a reader still sees a
                    // MensagemRetorno record with code, message and correction columns when the
                    // municipality returned an empty element.
                    txtFF += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv + "<Correcao>Vazia...Retorno do Município sem informações." + csv + Environment.NewLine;
                }
            }
            return txtFF;
        }
        /// <summary>
        /// Takes a non-null list wrapper. A wrapper without a MensagemRetorno array writes the same
        /// placeholder line as an empty element, while a present but zero-length array writes
        /// nothing.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            string txtFF = string.Empty;

            if (lmr.MensagemRetorno != null)
            {
                txtFF += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                txtFF += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv + "<Correcao>Vazia...Retorno do Município sem informações." + csv + Environment.NewLine;
            }
            return txtFF;
        }
        /// <summary>
        /// The reply is an XML choice: ItemsElementName names each entry and Items holds the value
        /// at the same position, so index pairs the two arrays. Null deserialization leaves every
        /// field empty and returns an empty string. Example: NumeroLote 12 and Protocolo ABC with
        /// no date give "Protocolo|12||ABC|" and then any message lines.
        /// </summary>
        protected static string retEnviarLoteRpsResposta(string xml)
        {
            string txtFF = string.Empty;
            string mensagens = string.Empty;
            string protocolo = string.Empty;
            string Data      = string.Empty;
            string nlote     = string.Empty;

            EnviarLoteRpsResposta enviarLoteRpsResposta = (EnviarLoteRpsResposta)LoadObject(xml, typeof(EnviarLoteRpsResposta));

            if (enviarLoteRpsResposta != null)
            {
                int index = 0;
                foreach (ItemsChoiceType3 item in enviarLoteRpsResposta.ItemsElementName)
                {
                    switch (item)
                    {
                        case ItemsChoiceType3.DataRecebimento:
                            // The DataRecebimento entry is cast to DateTime before formatting, so
                            // the value in Items at that position has to be a boxed DateTime or
                            // the cast throws.
                            Data = SharedUtils.ConvertUtils.FormatDate((DateTime)enviarLoteRpsResposta.Items[index]);
                            break;
                        case ItemsChoiceType3.NumeroLote:
                            nlote = enviarLoteRpsResposta.Items[index].ToString();
                            break;
                        case ItemsChoiceType3.Protocolo:
                            protocolo = enviarLoteRpsResposta.Items[index].ToString();
                            break;
                        case ItemsChoiceType3.ListaMensagemRetorno:
                            // Several ListaMensagemRetorno entries are concatenated in the order
                            // they appear in the reply.
                            mensagens = mensagens + ProcessarMensagemRetorno(((ListaMensagemRetorno)enviarLoteRpsResposta.Items[index]).MensagemRetorno);
                            break;
                    }
                    // index advances for every element name, including names no case handles, so
                    // Items stays aligned with ItemsElementName.
                    index++;
                }
            }
            // The Protocolo line is written when at least one of the three fields has text, and
            // its column order is lote number, date, protocol, not the order the entries arrive
            // in.
            if ((protocolo + Data + nlote).Length > 0)
                txtFF = txtFF + "Protocolo" + csv + nlote + csv + Data + csv + protocolo + csv + Environment.NewLine;

            return txtFF + mensagens;
        }

        /// <summary>
        /// The synchronous send reply carries exactly one of three item types. A note list yields a
        /// single NFSe line with number, verification code, issue date, RPS type, series and
        /// number, cancellation date, replaced note and replacing note, followed by any alert
        /// lines; lote or general error lists yield message lines. Note lines come before message
        /// lines, and an item of any other type gives an empty string.
        /// </summary>
        protected static string retEnviarLoteRpsSincronoResposta(string xml)
        {
            string txtFF       = string.Empty;
            string mensagens   = string.Empty;
            string ListaNota   = string.Empty;

            EnviarLoteRpsSincronoResposta resp = (EnviarLoteRpsSincronoResposta)LoadObject(xml, typeof(EnviarLoteRpsSincronoResposta));

            if (resp.Item is EnviarLoteRpsSincronoRespostaListaNfse)
            {
                tcCompNfse item = ((EnviarLoteRpsSincronoRespostaListaNfse)resp.Item).CompNfse;

                ListaNota = ListaNota + "NFSe" + csv 
                                      + item.Nfse.InfNfse.Numero + csv 
                                      + item.Nfse.InfNfse.CodigoVerificacao + csv 
                                      + SharedUtils.ConvertUtils.FormatDate(item.Nfse.InfNfse.DataEmissao) + csv 
                                      + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv
                                      + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv
                                      + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;

                // When there is no confirmed cancellation the column is still written empty, so
                // the later columns keep their positions.
                if (item.NfseCancelamento != null && item.NfseCancelamento.Confirmacao != null)
                    ListaNota += SharedUtils.ConvertUtils.FormatDate(item.NfseCancelamento.Confirmacao.DataHora) + csv;
                else
                    ListaNota += csv;

                ListaNota += item.Nfse.InfNfse.NfseSubstituida + csv;

                if (item.NfseSubstituicao != null && item.NfseSubstituicao.SubstituicaoNfse != null)
                    ListaNota += item.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else
                    ListaNota += csv;

                ListaNota += Environment.NewLine;

                // Mensagens de Alerta
                mensagens += ProcessarMensagemRetorno(((EnviarLoteRpsSincronoRespostaListaNfse)resp.Item).ListaMensagemAlertaRetorno);
            }
            else if (resp.Item is ListaMensagemRetornoLote)
            {
                // Each lote message becomes one line with RPS type, series and number, code and
                // message. The casts to object give both branches of each conditional one type,
                // which the language needs since the RPS fields are not strings; without
                // IdentificacaoRps the three columns stay empty. These fields are written as
                // received, without trimming or line-break removal.
                foreach (tcMensagemRetornoLote item in ((ListaMensagemRetornoLote)resp.Item).MensagemRetorno) {
                    mensagens = mensagens 
                                + "MensagemRetornoLote" + csv 
                                + (item.IdentificacaoRps != null ? (object)item.IdentificacaoRps.Tipo : string.Empty) + csv
                                + (item.IdentificacaoRps != null ? (object)item.IdentificacaoRps.Serie : string.Empty) + csv
                                + (item.IdentificacaoRps != null ? (object)item.IdentificacaoRps.Numero : string.Empty) + csv
                                + item.Codigo + csv
                                + item.Mensagem + csv
                                + Environment.NewLine;
                }
            }
            else if (resp.Item is ListaMensagemRetorno)
            {
                mensagens += ProcessarListaMensagemRetorno((ListaMensagemRetorno)resp.Item);
            }
            
            return txtFF + ListaNota + mensagens;
        }

        /// <summary>
        /// Lote query reply. A Situacao of 2 returns a fixed status line before Item is examined.
        /// Otherwise Item is a message list, a lote message list or a list of notes, and every note
        /// in the array gets a line in the same column layout as retEnviarLoteRpsSincronoResposta.
        /// Here message lines come before note lines, the reverse of the synchronous send.
        /// </summary>
        protected static string retConsultarLoteRpsResposta(string xml)
        {
            string txtFF      = string.Empty;
            string mensagens  = string.Empty;
            string ListaNota  = string.Empty;

            ConsultarLoteRpsResposta resp = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));

            // The fixed line is written with literal pipes instead of csv and keeps the Situacao
            // layout of code, label and an empty trailing field.
            if (resp.Situacao == (sbyte)2)
                return "Situacao|2|Não Processado||";
            else {
                if (resp.Item is ListaMensagemRetorno){
                    mensagens += ProcessarListaMensagemRetorno((ListaMensagemRetorno)resp.Item);
                }
                else if (resp.Item is ListaMensagemRetornoLote){
                    // Same MensagemRetornoLote layout as the synchronous send, with the
                    // missing-RPS case written out as three empty fields in a separate branch.
                    foreach (tcMensagemRetornoLote item in ((ListaMensagemRetornoLote)resp.Item).MensagemRetorno){
                        if (item.IdentificacaoRps != null){
                            mensagens = mensagens 
                                        + "MensagemRetornoLote" + csv 
                                        + item.IdentificacaoRps.Tipo + csv
                                        + item.IdentificacaoRps.Serie + csv
                                        + item.IdentificacaoRps.Numero + csv
                                        + item.Codigo + csv
                                        + item.Mensagem + csv
                                        + Environment.NewLine;
                        }else{
                            mensagens = mensagens
                                        + "MensagemRetornoLote" + csv
                                        + string.Empty + csv
                                        + string.Empty + csv
                                        + string.Empty + csv
                                        + item.Codigo + csv
                                        + item.Mensagem + csv
                                        + Environment.NewLine;
                        }
                    }

                }
                else if (resp.Item is ConsultarLoteRpsRespostaListaNfse)
                {
                    foreach (tcCompNfse item in ((ConsultarLoteRpsRespostaListaNfse)resp.Item).CompNfse)
                    {
                        ListaNota += "NFSe" + csv + item.Nfse.InfNfse.Numero + csv + item.Nfse.InfNfse.CodigoVerificacao + csv + SharedUtils.ConvertUtils.FormatDate(item.Nfse.InfNfse.DataEmissao) + csv;

                        // A note without DeclaracaoPrestacaoServico still gets three empty RPS
                        // columns, so the cancellation and replacement columns stay in place.
                        if (item.Nfse.InfNfse.DeclaracaoPrestacaoServico != null)
                        {
                            ListaNota = ListaNota
                                        + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv
                                        + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv
                                        + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;
                        }
                        else
                        {
                            ListaNota += string.Empty + csv + string.Empty + csv + string.Empty + csv;
                        }

                        if (item.NfseCancelamento != null && item.NfseCancelamento.Confirmacao != null)
                            ListaNota += SharedUtils.ConvertUtils.FormatDate(item.NfseCancelamento.Confirmacao.DataHora) + csv;
                        else
                            ListaNota += csv;

                        ListaNota += item.Nfse.InfNfse.NfseSubstituida + csv;

                        if (item.NfseSubstituicao != null && item.NfseSubstituicao.SubstituicaoNfse != null)
                            ListaNota += item.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                        else
                            ListaNota += csv;

                        ListaNota += Environment.NewLine;
                    }
                }

                return txtFF + mensagens + ListaNota;
            }

        }

        /// <summary>
        /// Query by RPS returns either a message list or one composed note. The note is written as
        /// one NFSe line in the same ten-column layout as the lote query; message lines follow it,
        /// and any other item type gives an empty string.
        /// </summary>
        protected static string retConsultarNfseRpsResposta(string xml)
        {
            string txtFF = string.Empty;
            string mensagens = string.Empty;

            ConsultarNfseRpsResposta consultarNfseRpsResposta = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

            if (consultarNfseRpsResposta.Item is ListaMensagemRetorno)
            {
                mensagens += ProcessarListaMensagemRetorno((ListaMensagemRetorno)consultarNfseRpsResposta.Item);
            }
            else if (consultarNfseRpsResposta.Item is tcCompNfse)
            {
                tcCompNfse item = (tcCompNfse)consultarNfseRpsResposta.Item;
                txtFF = txtFF + "NFSe" + csv + item.Nfse.InfNfse.Numero + csv + item.Nfse.InfNfse.CodigoVerificacao + csv + SharedUtils.ConvertUtils.FormatDate(item.Nfse.InfNfse.DataEmissao) + csv;

                txtFF = txtFF + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv
                              + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv
                              + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;

                if (item.NfseCancelamento != null && item.NfseCancelamento.Confirmacao != null)
                    txtFF = txtFF + SharedUtils.ConvertUtils.FormatDate(item.NfseCancelamento.Confirmacao.DataHora) + csv;
                else
                    txtFF = txtFF + csv;

                txtFF = txtFF + item.Nfse.InfNfse.NfseSubstituida + csv;

                if (item.NfseSubstituicao != null && item.NfseSubstituicao.SubstituicaoNfse != null)
                    txtFF = txtFF + item.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else
                    txtFF = txtFF + csv;

                txtFF = txtFF + Environment.NewLine;
            }
            return txtFF + mensagens;
        }

        /// <summary>
        /// Cancellation reply: Item is either a message list or, by the direct cast, a
        /// tcRetCancelamento; an item of any other type makes that cast throw InvalidCastException.
        /// A confirmed cancellation gives one Cancelamento line with date, cancellation code,
        /// CPF/CNPJ value, municipal registration, note number and municipality code.
        /// </summary>
        protected static string retCancelarNfseResposta(string xml)
        {
            string ListaNota = string.Empty;
            string mensagens = string.Empty;

            CancelarNfseResposta resp = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));
            // The as cast yields null instead of throwing, which is how the method tells the
            // message-list case from the cancellation case.
            ListaMensagemRetorno lmr = resp.Item as ListaMensagemRetorno;

            if (lmr != null)
                {
                mensagens += ProcessarListaMensagemRetorno(lmr);
                }
            else
                {
                tcRetCancelamento tpCancelamento = (tcRetCancelamento)resp.Item;

                if (tpCancelamento.NfseCancelamento.Confirmacao != null)
                {
                    ListaNota = ListaNota + "Cancelamento" + csv 
                                          + SharedUtils.ConvertUtils.FormatDate(tpCancelamento.NfseCancelamento.Confirmacao.DataHora) + csv 
                                          + tpCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv
                                          + tpCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + csv
                                          + tpCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv 
                                          + tpCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv 
                                          + tpCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv 
                                          + Environment.NewLine;
                }
                else
                {
                    // Without a confirmation, this fixed line replaces the result; unlike the
                    // other lines it has no trailing separator after the last field and no
                    // newline.
                    ListaNota = "MensagemRetorno" + csv + "999" + csv + "Objeto ConfirmacaoCancelamento não serializou a resposta do WS" + csv + " Verifique a mensagem de retorno do WS no registro do Log e acione o suporte.";
                }
                }

            return ListaNota + mensagens;
        }

        /// <summary>
        /// Generate-note reply. The NFSe line here has a different layout from the query methods:
        /// after the RPS number it carries the RPS issue date and the replaced note, with no
        /// cancellation column. A confirmed cancellation and a replacement are written as their own
        /// Cancelamento and NfseSubstituicao lines. The output order is note lines, then alerts,
        /// then error messages.
        /// </summary>
        protected static string retGerarNfseResposta(string xml)
        {
            string txtFF = string.Empty;
            string mensagens = string.Empty;
            string alertas = string.Empty;  
            
            GerarNfseResposta gerarNfseResposta = (GerarNfseResposta)LoadObject(xml, typeof(GerarNfseResposta));

            if (gerarNfseResposta.Item is GerarNfseRespostaListaNfse)
            {
                tcCompNfse item = ((GerarNfseRespostaListaNfse)gerarNfseResposta.Item).CompNfse;

                if (item != null)
                {
                    txtFF = txtFF + "NFSe" + csv + item.Nfse.InfNfse.Numero + csv + item.Nfse.InfNfse.CodigoVerificacao + csv + SharedUtils.ConvertUtils.FormatDate(item.Nfse.InfNfse.DataEmissao) + csv;

                    txtFF = txtFF + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv
                                  + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv
                                  + item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;

                    txtFF = txtFF + SharedUtils.ConvertUtils.FormatDate(item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao) + csv;
                    txtFF = txtFF + item.Nfse.InfNfse.NfseSubstituida + csv + Environment.NewLine;

                    // NfseCancelamento
                    if (item.NfseCancelamento != null && item.NfseCancelamento.Confirmacao != null)
                    {
                        txtFF = txtFF + "Cancelamento" + csv 
                                      + SharedUtils.ConvertUtils.FormatDate(item.NfseCancelamento.Confirmacao.DataHora) + csv 
                                      + item.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv
                                      + item.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + csv
                                      + item.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv 
                                      + item.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv 
                                      + item.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv 
                                      + Environment.NewLine;
                    }

                    //NfseSubstituicao
                    if (item.NfseSubstituicao != null && item.NfseSubstituicao.SubstituicaoNfse != null)
                    {
                        txtFF = txtFF + "NfseSubstituicao" + csv + item.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv + Environment.NewLine;
                    }
                }

                #region tcMensagemRetorno[] Como Alerta
                // Alerts are read from the note list even when CompNfse is null, so a reply with
                // only alerts still produces them.
                tcMensagemRetorno[] tcMsgRet = ((GerarNfseRespostaListaNfse)gerarNfseResposta.Item).ListaMensagemAlertaRetorno;
                if (tcMsgRet != null)
                {
                    foreach (tcMensagemRetorno item2 in tcMsgRet)
                    {
                        // Alert lines are written without the trimming or empty placeholder of
                        // ProcessarMensagemRetorno; line breaks are removed from Mensagem and
                        // Correcao so each alert stays on one output line.
                        alertas = alertas + "MensagemRetorno" + csv + item2.Codigo + csv
                                + (item2.Mensagem ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv
                                + (item2.Correcao ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv + Environment.NewLine;
                    }
                }
                #endregion
            }

            // This check stands apart from the one above; Item holds one object, so at most one of
            // the two branches runs.
            if (gerarNfseResposta.Item is ListaMensagemRetorno)
            {
                mensagens += ProcessarListaMensagemRetorno((ListaMensagemRetorno)gerarNfseResposta.Item);
            }

            return txtFF + alertas + mensagens;
        }

        /// <summary>
        /// Items mixes strings, the sbyte status and message lists. Each string extends the
        /// Situacao prefix, the status adds its code and label, and a message list clears the
        /// prefix and adds message lines. Example: items "15" and status 4 give
        /// "Situacao|15|4|Processado com Sucesso|" and a newline.
        /// </summary>
        private static string retConsultarSituacaoLoteRpsResposta(string xml)
        {
            string txtFF = string.Empty;
            string mensagens = string.Empty;
            string txtSituacao = "Situacao" + "|";
            string txtResposta = "";

            RenriDex.GeNfeV10.ConsultarSituacaoLoteRpsResposta xsituacao = (RenriDex.GeNfeV10.ConsultarSituacaoLoteRpsResposta)LoadObject(xml, typeof(RenriDex.GeNfeV10.ConsultarSituacaoLoteRpsResposta));
            
            foreach (object item in xsituacao.Items)
            {
                if (item is ListaMensagemRetorno)
                {
                    // Clearing the prefix drops the Situacao fields read so far; any string that
                    // comes after the message list is appended to an empty prefix.
                    txtSituacao = string.Empty;
                    mensagens += ProcessarListaMensagemRetorno((ListaMensagemRetorno)item);
                }
                else if (item is string)
                {
                    // A null or empty string writes a single space before the separator, so the
                    // column is kept but not empty.
                    txtSituacao += !String.IsNullOrEmpty((string)item) ? item + "|" : " |";
                }
                else if (item is sbyte) //  situacao
                {
                    // The status is matched through ToString, so the sbyte value 3 is compared as
                    // the text "3".
                    switch (item.ToString())
                    {
                        case "1":
                            txtFF += "1|Não Recebido|";
                            break;
                        case "2":
                            txtFF += "2|Não Processado|";
                            break;
                        case "3":
                            txtFF += "3|Processado com Erro|";
                            break;
                        case "4":
                            txtFF += "4|Processado com Sucesso|";
                            break;
                        // Any status outside 1 to 4 is written as its bare number with no label
                        // column.
                        default:
                            txtFF = txtFF + item + "|";
                            break;
                    }
                    // txtResposta is rebuilt from the cumulative txtFF at each status item, so
                    // only the value after the last status is kept.
                    txtResposta = txtFF + Environment.NewLine;
                }
            }
            return txtSituacao + txtResposta + mensagens;
        }

        /// <summary>
        /// Compares the root element name returned by ObterXmlRoot with each known reply name; the
        /// comparison is exact and case-sensitive. A RetNfseEasy root is deserialized into that
        /// type and formatted by its own method.
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            string nodeRetorno = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);

            switch (nodeRetorno)
            {
                case "GerarNfseResposta":
                    return retGerarNfseResposta(xmlRetorno);
                case "EnviarLoteRpsResposta":
                    return retEnviarLoteRpsResposta(xmlRetorno);
                case "EnviarLoteRpsSincronoResposta":
                    return retEnviarLoteRpsSincronoResposta(xmlRetorno);
                case "ConsultarLoteRpsResposta":
                    return retConsultarLoteRpsResposta(xmlRetorno);
                case "ConsultarNfseRpsResposta":
                    return retConsultarNfseRpsResposta(xmlRetorno);
                case "CancelarNfseResposta":
                    return retCancelarNfseResposta(xmlRetorno);
                case "ConsultarSituacaoLoteRpsResposta":
                    return retConsultarSituacaoLoteRpsResposta(xmlRetorno);
                case "RetNfseEasy":
                    RetNfseEasy erroNfse = (RetNfseEasy)LoadObject(xmlRetorno,typeof(RetNfseEasy));
                    return erroNfse.MsgErrToStringTxt();
                default:
                    // Any other root gets an error line with code -1046, and the received XML is
                    // passed along inside a CDATA section so the raw reply reaches the caller with
                    // the error.
                    RetNfseEasy semRetorno = new RetNfseEasy("MensagemNfseEasy" + '|' + "-1046" + '|' + "Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. " + '|', " Retornando Xml recebido do municipio " + "<![CDATA[" + xmlRetorno + "]]>" );
                    return semRetorno.MsgErrToStringTxt();
            }
        }
    }
}
