/*
 * Turns XML replies from a municipal service into pipe-separated text records. GetProtocolo reads
 * the root element name and passes the XML to one reply handler. Most handlers deserialize through
 * LoadObject into generated classes; RetConsultarLoteRpsResposta instead walks the raw XElement
 * tree by local name. Each handler builds lines tagged Protocolo, NFSe, Cancelamento,
 * NfseSubstituicao, MensagemRetorno or MensagemRetornoLote, and concatenates them in a fixed
 * order. The Processar helpers render message lists and write a fixed placeholder record when a
 * message carries no data.
 */
#region

using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using RenriDex.FrameWork;

#endregion

namespace RenriDex.FintelIssV20
{
    internal class ProtocoloFintelIssV20 : ProjetoBase
    {
        internal static readonly log4net.ILog log = log4net.LogManager.GetLogger("ProtocoloFintelIssV20");
        /// <summary>
        /// Every field is followed by this separator, so a record ends with "|" before its newline.
        /// For example, a protocol record reads "Protocolo|12|date|ABC|" followed by the line
        /// break.
        /// </summary>
        private const string csv = "|";

        #region Métodos Auxiliares para pré-serialização

        /// <summary>
        /// Returns null for null or empty input, so the result must be cast and checked by the
        /// caller. DTD processing is set to Prohibit, so a document that declares a DTD makes the
        /// reader throw an XmlException instead of being processed.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            // The serializer is built before the emptiness test, so it is created even when null
            // is returned.
            var serializer = new XmlSerializer(objType);
            if (!string.IsNullOrEmpty(value))
            {
                var reader = new StringReader(value);
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (var xmlReader = XmlReader.Create(reader, settings))
                {
                    return serializer.Deserialize(xmlReader);
                }
            }
            return null;
        }



        /// <summary>
        /// Writes one MensagemRetorno line per array element, in the layout
        /// Codigo|Mensagem|Correcao|. A null array and an empty array both give an empty string.
        /// For example, Codigo "E10", Mensagem "x" and Correcao null give
        /// "MensagemRetorno|E10|x||".
        /// </summary>
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            var result = string.Empty;
            var vazio = string.Empty;
            if (tcMsgRet == null)
                return "";

            foreach (var itemTcMsgRet in tcMsgRet)
            {
                // One non-empty field out of the three is enough to print the real values. Only an
                // element whose three fields are all null or empty gets the placeholder.
                if (!string.IsNullOrEmpty(itemTcMsgRet.Codigo) || !string.IsNullOrEmpty(itemTcMsgRet.Correcao) || !string.IsNullOrEmpty(itemTcMsgRet.Mensagem) )
                {
                    // Line breaks are replaced with an empty string so each message stays on one
                    // output line. For example, "a\r\nb" becomes "ab". A null Mensagem or Correcao
                    // gives an empty field.
                    result += "MensagemRetorno" + csv + itemTcMsgRet.Codigo + csv + (itemTcMsgRet.Mensagem != null ? itemTcMsgRet.Mensagem.Replace("\r\n", vazio).Replace("\n", vazio).Replace("\r", vazio) : string.Empty) + csv + (itemTcMsgRet.Correcao != null ? itemTcMsgRet.Correcao.Replace("\r\n", vazio).Replace("\n", vazio).Replace("\r", vazio) : string.Empty) + csv + Environment.NewLine;
                }
                else
                {
                    // The placeholder keeps the same four-column shape as a real message, so
                    // anything splitting on the separator sees the same column count.
                    result += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv + "<Correcao>Vazia...Retorno do Município sem informações." + csv + Environment.NewLine;
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up Codigo, Mensagem and Correcao by local name at any depth, so namespaces are
        /// ignored and the first match in document order wins. Unlike the array overload, the
        /// placeholder choice rests on Codigo alone: a message with text but no Codigo still gets
        /// the placeholder. Only "\r\n" pairs are removed here, so a lone "\n" or "\r" stays in the
        /// field.
        /// </summary>
        private static string ProcessarMensagemRetorno(XElement mensagemRetorno)
        {
            var result = string.Empty;
            if (mensagemRetorno == null)
                return "";
            var xCodigo = mensagemRetorno.Descendants().FirstOrDefault(d => d.Name.LocalName == "Codigo");
            var xMensagem = mensagemRetorno.Descendants().FirstOrDefault(d => d.Name.LocalName == "Mensagem");
            var xCorrecao = mensagemRetorno.Descendants().FirstOrDefault(d => d.Name.LocalName == "Correcao");
            if (xCodigo == null || string.IsNullOrEmpty(xCodigo.Value) )
            {
                result += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv + "<Correcao>Vazia...Retorno do Município sem informações." + csv + Environment.NewLine;
            }
            else
            {
                result += "MensagemRetorno" + csv + xCodigo.Value + csv + (xMensagem != null ? xMensagem.Value.Replace("\r\n", string.Empty) : string.Empty) + csv + (xCorrecao != null ? xCorrecao.Value.Replace("\r\n", string.Empty) : string.Empty) + csv + Environment.NewLine;
            }
            return result;
        }

        /// <summary>
        /// Writes a MensagemRetornoLote line in the order Tipo|Serie|Numero|Codigo|Mensagem|,
        /// taking each value from the first matching descendant. Mensagem keeps its line breaks
        /// here. When Codigo is missing or empty, the placeholder is written with the
        /// MensagemRetorno tag and four columns, not the six-column lote shape.
        /// </summary>
        private static string ProcessarMensagemRetornoLote(XElement mensagemRetorno)
        {
            var result = string.Empty;
            if (mensagemRetorno == null)
                return "";

            // Descendants searches every depth, so Numero, Serie and Tipo are found even when
            // nested inside an RPS identification element.
            var xNumero = mensagemRetorno.Descendants().FirstOrDefault(d => d.Name.LocalName == "Numero");
            var xSerie = mensagemRetorno.Descendants().FirstOrDefault(d => d.Name.LocalName == "Serie");
            var xTipo = mensagemRetorno.Descendants().FirstOrDefault(d => d.Name.LocalName == "Tipo");
            var xCodigo = mensagemRetorno.Descendants().FirstOrDefault(d => d.Name.LocalName == "Codigo");
            var xMensagem = mensagemRetorno.Descendants().FirstOrDefault(d => d.Name.LocalName == "Mensagem");

            if (xCodigo == null || string.IsNullOrEmpty(xCodigo.Value) )
            {
                result += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv + "<Correcao>Vazia...Retorno do Município sem informações." + csv + Environment.NewLine;
            }
            else
            {
                result += "MensagemRetornoLote" + csv + (xTipo != null ? xTipo.Value : string.Empty) + csv + (xSerie != null ? xSerie.Value : string.Empty) + csv + (xNumero != null ? xNumero.Value : string.Empty) + csv + xCodigo.Value + csv + (xMensagem != null ? xMensagem.Value : string.Empty) + csv + Environment.NewLine;
            }
            return result;
        }

        /// <summary>
        /// Builds one NFSe line from a CompNfse element, or returns an empty string when it has no
        /// InfNfse or no Numero. The columns are note Numero, CodigoVerificacao, DataEmissao, RPS
        /// Tipo, Serie and Numero, cancellation DataHora, NfseSubstituida and NfseSubstituidora.
        /// Dates are copied as raw element text, not passed through FormatDate.
        /// </summary>
        private static string ProcessarCompNfse(XElement compNfse)
        {
            var result = string.Empty;
            var xInfNfse = compNfse.Descendants().FirstOrDefault(d => d.Name.LocalName == "InfNfse");

            if (xInfNfse == null)
                return result;

            // Takes the first Numero under InfNfse in document order.
            var xNumero = xInfNfse.Descendants().FirstOrDefault(d => d.Name.LocalName == "Numero");
            var xCodigoVerificacao = xInfNfse.Descendants().FirstOrDefault(d => d.Name.LocalName == "CodigoVerificacao");
            var xDataEmissao = xInfNfse.Descendants().FirstOrDefault(d => d.Name.LocalName == "DataEmissao");
            XElement xTipo = null;
            XElement xSerie = null;
            XElement xNumeroRps = null;
            // The RPS fields are searched only inside IdentificacaoRps, so the RPS number is kept
            // apart from the note number. When that element is absent, the three RPS columns stay
            // empty.
            var xIdentRps = xInfNfse.Descendants().FirstOrDefault(d => d.Name.LocalName == "IdentificacaoRps");
            if (xIdentRps != null)
            {
                xTipo = xIdentRps.Descendants().FirstOrDefault(d => d.Name.LocalName == "Tipo");
                xSerie = xIdentRps.Descendants().FirstOrDefault(d => d.Name.LocalName == "Serie");
                xNumeroRps = xIdentRps.Descendants().FirstOrDefault(d => d.Name.LocalName == "Numero");
            }
            if (xNumero != null)
            {
                result += "NFSe" + csv + xNumero.Value + csv + (xCodigoVerificacao != null ? xCodigoVerificacao.Value : "") + csv + (xDataEmissao != null ? xDataEmissao.Value : "") + csv + (xTipo != null ? xTipo.Value : "") + csv + (xSerie != null ? xSerie.Value : "") + csv + (xNumeroRps != null ? xNumeroRps.Value : "") + csv;

                // Cancellation and substitution data are searched across the whole compNfse, not
                // only inside InfNfse.
                var xNfseCancelamento = compNfse.Descendants().FirstOrDefault(d => d.Name.LocalName == "NfseCancelamento");
                XElement xDataHora = null;
                if (xNfseCancelamento != null)
                {
                    xDataHora = xNfseCancelamento.Descendants().FirstOrDefault(d => d.Name.LocalName == "DataHora");
                }
                // A missing value still writes its separator, so the column positions stay fixed
                // for every NFSe line.
                result += (xDataHora != null ? xDataHora.Value : string.Empty) + csv;

                var xNfseSubstituida = xInfNfse.Descendants().FirstOrDefault(d => d.Name.LocalName == "NfseSubstituida");
                // Value is the concatenated text of the element and all its children.
                result += (xNfseSubstituida != null ? xNfseSubstituida.Value : string.Empty) + csv;

                var xNfseSubstituicao = compNfse.Descendants().FirstOrDefault(d => d.Name.LocalName == "NfseSubstituicao");
                XElement xNfseSubstituidora = null;
                if (xNfseSubstituicao != null)
                {
                    xNfseSubstituidora = xNfseSubstituicao.Descendants().FirstOrDefault(d => d.Name.LocalName == "NfseSubstituidora");
                }
                result += (xNfseSubstituidora != null ? xNfseSubstituidora.Value : string.Empty) + csv;
                result += Environment.NewLine;
            }
            return result;
        }
        
        /// <summary>
        /// Delegates to the array overload, but a null MensagemRetorno array gives the placeholder
        /// line here, while the overload alone would return an empty string. A non-null empty array
        /// still gives an empty string.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            var result = string.Empty;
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


        /// <summary>
        /// The deserialized reply is a choice: ItemsElementName and Items are parallel arrays, and
        /// i keeps them in step. The result is one Protocolo line followed by any error lines.
        /// </summary>
        protected static string retEnviarLoteRpsResposta(string xml)
        {
            var result = string.Empty;
            var erros = string.Empty;
            var protocolo = string.Empty;
            var dataRecepcao = string.Empty;
            var numeroLote = string.Empty;

            var resposta = (EnviarLoteRpsResposta)LoadObject(xml, typeof(EnviarLoteRpsResposta));

            // A null reply comes from empty XML, and then no Protocolo line and no errors are
            // written.
            if (resposta != null)
            {
                var i = 0;
                foreach (var elementName in resposta.ItemsElementName)
                {
                    switch (elementName)
                    {
                        case ItemsChoiceType3.DataRecebimento:
                            // The DataRecebimento item holds a boxed DateTime and is cast back
                            // before formatting.
                            dataRecepcao = SharedUtils.ConvertUtils.FormatDate((DateTime)resposta.Items[i]);
                            break;
                        case ItemsChoiceType3.NumeroLote:
                            numeroLote = resposta.Items[i].ToString();
                            break;
                        case ItemsChoiceType3.Protocolo:
                            protocolo = resposta.Items[i].ToString();
                            break;
                        case ItemsChoiceType3.ListaMensagemRetorno:
                            // Several ListaMensagemRetorno items accumulate into erros in the
                            // order they appear.
                            erros += ProcessarMensagemRetorno(((ListaMensagemRetorno)resposta.Items[i]).MensagemRetorno);
                            break;
                    }
                    i++;
                }
            }

            // The Protocolo line is written only when at least one of the three values is
            // non-empty, with the columns in the order lote, date, protocol. For example,
            // protocolo "ABC" alone gives "Protocolo|||ABC|".
            if ((protocolo + dataRecepcao + numeroLote).Length > 0)
                result += "Protocolo" + csv + numeroLote + csv + dataRecepcao + csv + protocolo + csv + Environment.NewLine;

            return result + erros;
        }

        /// <summary>
        /// Builds the Protocolo line from the reply's own fields and then inspects Item, which
        /// holds one of three choice types. The output order is Protocolo, then NFSe, then
        /// messages.
        /// </summary>
        protected static string retEnviarLoteRpsSincronoResposta(string xml)
        {
            var result = string.Empty;
            var erros = string.Empty;
            var nota = string.Empty;
            var protocolo = string.Empty;
            var dataRecepcao = string.Empty;
            var numeroLote = string.Empty;

            var resposta = (EnviarLoteRpsSincronoResposta)LoadObject(xml, typeof(EnviarLoteRpsSincronoResposta));

            protocolo = resposta.Protocolo;
            // When DataRecebimentoSpecified is false, the date column is empty rather than a
            // default DateTime.
            dataRecepcao = resposta.DataRecebimentoSpecified ? SharedUtils.ConvertUtils.FormatDate(resposta.DataRecebimento) : "";
            numeroLote = resposta.NumeroLote;
            
            // The NFSe line uses the same ten-column layout as ProcessarCompNfse, but the dates
            // come from typed values formatted by FormatDate.
            if (resposta.Item is EnviarLoteRpsSincronoRespostaListaNfse)
            {
                var compNfse = ((EnviarLoteRpsSincronoRespostaListaNfse)resposta.Item).CompNfse;
                nota += "NFSe" + csv +
                          compNfse.Nfse.InfNfse.Numero + csv +
                          compNfse.Nfse.InfNfse.CodigoVerificacao + csv +
                          SharedUtils.ConvertUtils.FormatDate(compNfse.Nfse.InfNfse.DataEmissao) + csv +
                          compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
                          compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
                          compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;
                // An empty column is kept when there is no confirmed cancellation, so
                // NfseSubstituida stays in its column.
                if (compNfse.NfseCancelamento != null && compNfse.NfseCancelamento.Confirmacao != null)
                    nota += SharedUtils.ConvertUtils.FormatDate(compNfse.NfseCancelamento.Confirmacao.DataHora) + csv;
                else
                    nota += csv;
                nota += compNfse.Nfse.InfNfse.NfseSubstituida + csv;
                if (compNfse.NfseSubstituicao != null && compNfse.NfseSubstituicao.SubstituicaoNfse != null)
                    nota += compNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else
                    nota += csv;

                nota += Environment.NewLine;
                // Alerts attached to a successful reply are written as MensagemRetorno lines
                // through the array overload, so a null alert list adds nothing.
                erros += ProcessarMensagemRetorno(((EnviarLoteRpsSincronoRespostaListaNfse)resposta.Item).ListaMensagemAlertaRetorno);
            }
            else if (resposta.Item is ListaMensagemRetornoLote)
            {
                // Each error tied to an RPS becomes a MensagemRetornoLote line with the same
                // Tipo|Serie|Numero|Codigo|Mensagem| layout as ProcessarMensagemRetornoLote.
                foreach (var mri in ((ListaMensagemRetornoLote)resposta.Item).MensagemRetorno)
                {
                    erros += "MensagemRetornoLote" + csv + mri.IdentificacaoRps.Tipo + csv + mri.IdentificacaoRps.Serie + csv + mri.IdentificacaoRps.Numero + csv + mri.Codigo + csv + mri.Mensagem + csv + Environment.NewLine;
                }

            }
            else if (resposta.Item is ListaMensagemRetorno)
            {
                // Goes through the list helper, so a list with a null message array still yields
                // the placeholder line.
                erros += ProcessarListaMensagemRetorno((ListaMensagemRetorno)resposta.Item);

            }

            if ((protocolo + dataRecepcao + numeroLote).Length > 0)
                result += "Protocolo" + csv + numeroLote + csv + dataRecepcao + csv + protocolo + csv + Environment.NewLine;
            
            return result + nota + erros;
        }

        /// <summary>
        /// Parses the reply as a raw XElement and matches elements by local name, so it does not
        /// depend on generated classes or namespaces. XElement.Parse throws on empty or malformed
        /// text. Message lines are returned before note lines, which is the reverse of the other
        /// handlers.
        /// </summary>
        protected static string RetConsultarLoteRpsResposta(string xml)
        {
            string nota;
            string erros;
            nota = erros = string.Empty;

            var elemRet = XElement.Parse(xml);
            var elemListaNfse = elemRet.Descendants().FirstOrDefault(d => d.Name.LocalName == "ListaNfse");
            if (elemListaNfse != null)
            {
                // Every CompNfse under ListaNfse, at any depth, adds one NFSe line through
                // ProcessarCompNfse.
                var itensCompNfse = elemListaNfse.Descendants().Where(d => d.Name.LocalName == "CompNfse");

                foreach (var compNfse in itensCompNfse)
                {
                    nota += ProcessarCompNfse(compNfse);
                }

                // Deveria ser ListaMensagemAlertaRetorno conforme documentação 
                // Mas além dele, pode vir a lista de mensagem abaixo
                var elemListaMensagemAlertaRetorno = elemRet.Descendants().FirstOrDefault(d => d.Name.LocalName == "ListaMensagemAlertaRetorno");
                // The alert list is read only when ListaNfse exists. Each of its MensagemRetorno
                // elements goes through the XElement overload.
                if (elemListaMensagemAlertaRetorno != null)
                {
                    var itensMensagemRetorno = elemListaMensagemAlertaRetorno.Descendants().Where(d => d.Name.LocalName == "MensagemRetorno");
                    foreach (var mensagemRetorno in itensMensagemRetorno)
                    {
                        erros += ProcessarMensagemRetorno(mensagemRetorno);
                    }
                }
            }

            // This list is searched across the whole reply, whether or not notes were found. Only
            // the first ListaMensagemRetorno element is processed.
            var elemListaMensagemRetorno = elemRet.Descendants().FirstOrDefault(d => d.Name.LocalName == "ListaMensagemRetorno");
            if (elemListaMensagemRetorno != null)
            {
                var itensMensagemRetorno = elemListaMensagemRetorno.Descendants().Where(d => d.Name.LocalName == "MensagemRetorno");
                foreach (var mensagemRetorno in itensMensagemRetorno)
                {
                    erros += ProcessarMensagemRetorno(mensagemRetorno);
                }
            }

            // Lote messages use the lote helper, so each one yields a six-column
            // MensagemRetornoLote line.
            var elemListaMensagemRetornoLote = elemRet.Descendants().FirstOrDefault(d => d.Name.LocalName == "ListaMensagemRetornoLote");
            if (elemListaMensagemRetornoLote != null)
            {
                var itensMensagemRetorno = elemListaMensagemRetornoLote.Descendants().Where(d => d.Name.LocalName == "MensagemRetorno");
                foreach (var mensagemRetorno in itensMensagemRetorno)
                {
                    erros += ProcessarMensagemRetornoLote(mensagemRetorno);
                }
            }
            return erros + nota;
        }

        /// <summary>
        /// Item is either a message list or a tcCompNfse. Any other type yields an empty string.
        /// </summary>
        protected static string retConsultarNfseRpsResposta(string xml)
        {
            var retorno = string.Empty;
            var erros = string.Empty;

            var resposta = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

            if (resposta.Item is ListaMensagemRetorno)
            {
                erros += ProcessarListaMensagemRetorno((ListaMensagemRetorno)resposta.Item);
            }
            else if (resposta.Item is tcCompNfse)
            {
                var compNfse = (tcCompNfse)resposta.Item;
                // The NFSe line uses the same ten-column layout and FormatDate calls as the
                // synchronous lote handler.
                retorno += "NFSe" + csv +
                           compNfse.Nfse.InfNfse.Numero + csv +
                           compNfse.Nfse.InfNfse.CodigoVerificacao + csv +
                           SharedUtils.ConvertUtils.FormatDate(compNfse.Nfse.InfNfse.DataEmissao) + csv +
                           compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
                           compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
                           compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;
                if (compNfse.NfseCancelamento != null && compNfse.NfseCancelamento.Confirmacao != null)
                    retorno += SharedUtils.ConvertUtils.FormatDate(compNfse.NfseCancelamento.Confirmacao.DataHora) + csv;
                else
                    retorno += csv;
                retorno += compNfse.Nfse.InfNfse.NfseSubstituida + csv;
                if (compNfse.NfseSubstituicao != null && compNfse.NfseSubstituicao.SubstituicaoNfse != null)
                    retorno += compNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else
                    retorno += csv;


                retorno += Environment.NewLine;
            }
            return erros + retorno;
        }

        /// <summary>
        /// When Item is not a message list, it is cast to RetCancelamento and only the first
        /// NfseCancelamento entry is read. A confirmed cancellation becomes one Cancelamento line
        /// with DataHora, CodigoCancelamento, CpfCnpj.Item, InscricaoMunicipal, Numero and
        /// CodigoMunicipio, and it is returned in erros like any error text.
        /// </summary>
        protected static string retCancelarNfseResposta(string xml)
        {
            var erros = string.Empty;

            var resposta = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));
            if (resposta.Item is ListaMensagemRetorno)
            {
                erros += ProcessarListaMensagemRetorno((ListaMensagemRetorno)resposta.Item);
            }
            else
            {
                var confirmaCanc = (RetCancelamento)resposta.Item;

                if (confirmaCanc.NfseCancelamento[0].Confirmacao != null)
                {
                    erros += "Cancelamento" + csv +
                             SharedUtils.ConvertUtils.FormatDate(confirmaCanc.NfseCancelamento[0].Confirmacao.DataHora) + csv +
                             confirmaCanc.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv +
                             confirmaCanc.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + csv +
                             confirmaCanc.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv +
                             confirmaCanc.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv +
                             confirmaCanc.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv +
                             Environment.NewLine;
                } else
                {
                    // Code 999 is written in the MensagemRetorno layout, so it is read like a
                    // service error when the confirmation did not deserialize.
                    erros += "MensagemRetorno|999|Objeto ConfirmacaoCancelamento não serializou a resposta do WS| Verifique a mensagem de retorno do WS no registro do Log e acione o suporte.";
                }
            }
            return erros;
        }

        /// <summary>
        /// A generated note gives an NFSe line whose columns are Numero, CodigoVerificacao,
        /// DataEmissao, RPS Tipo, Serie, Numero, RPS DataEmissao and NfseSubstituida. It has no
        /// cancellation column, because cancellation and substitution get their own Cancelamento
        /// and NfseSubstituicao lines. The output order is note lines, then alerts, then errors.
        /// </summary>
        protected static string retGerarNfseResposta(string xml)
        {
            var retorno = string.Empty;
            var erros = string.Empty;
            var alertas = string.Empty;

            var resposta = (GerarNfseResposta)LoadObject(xml, typeof(GerarNfseResposta));

            if (resposta.Item is GerarNfseRespostaListaNfse)
            {
                var compNfse = ((GerarNfseRespostaListaNfse)resposta.Item).CompNfse;
                // A null CompNfse writes no note lines, but the alert list is still read.
                if (compNfse != null)
                {
                    retorno += "NFSe" + csv +
                               compNfse.Nfse.InfNfse.Numero + csv +
                               compNfse.Nfse.InfNfse.CodigoVerificacao + csv +
                               SharedUtils.ConvertUtils.FormatDate(compNfse.Nfse.InfNfse.DataEmissao) + csv +
                               compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
                               compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
                               compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv +
                               SharedUtils.ConvertUtils.FormatDate(compNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao) + csv +
                               compNfse.Nfse.InfNfse.NfseSubstituida + csv +
                               Environment.NewLine;

                    if (compNfse.NfseCancelamento != null && compNfse.NfseCancelamento.Confirmacao != null)
                    {
                        retorno += "Cancelamento" + csv +
                                   SharedUtils.ConvertUtils.FormatDate(compNfse.NfseCancelamento.Confirmacao.DataHora) + csv +
                                   compNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv +
                                   compNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + csv +
                                   compNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv +
                                   compNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv +
                                   compNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv +
                                   Environment.NewLine;
                    }

                    if (compNfse.NfseSubstituicao != null && compNfse.NfseSubstituicao.SubstituicaoNfse != null)
                    {
                        retorno += "NfseSubstituicao" + csv + compNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora +
                                   csv + Environment.NewLine;
                    }
                }
                // Alerts are rendered inline, not through the array overload, so elements with all
                // fields empty get an empty MensagemRetorno line instead of the placeholder.
                var listaMsgAlertaRetorno = ((GerarNfseRespostaListaNfse)resposta.Item).ListaMensagemAlertaRetorno;
                if (listaMsgAlertaRetorno != null)
                {
                    foreach (var item in listaMsgAlertaRetorno)
                    {
                        // Line breaks are removed from Mensagem and Correcao so each alert stays on
                        // one output line.
                        alertas += "MensagemRetorno" + csv + item.Codigo + csv
                                   + (item.Mensagem ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv
                                   + (item.Correcao ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv + Environment.NewLine;
                    }
                }
            }

            // A separate if is used here, but Item has only one runtime type, so at most one of
            // the two branches adds text.
            if (resposta.Item is ListaMensagemRetorno)
            {
                erros += ProcessarListaMensagemRetorno((ListaMensagemRetorno)resposta.Item);
            }

            return retorno + alertas + erros;
        }

        /// <summary>
        /// Picks the handler from the root element name returned by
        /// ProcessarLicencaEasy.ObterXmlRoot, matching exact and case-sensitive names. RetNfseEasy
        /// replies are deserialized and rendered with MsgErrToStringTxt.
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            var _xmlRoot = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);

            switch (_xmlRoot)
            {
                case "GerarNfseResposta":
                    return retGerarNfseResposta(xmlRetorno);
                case "EnviarLoteRpsResposta":
                    return retEnviarLoteRpsResposta(xmlRetorno);
                case "EnviarLoteRpsSincronoResposta":
                    return retEnviarLoteRpsSincronoResposta(xmlRetorno);
                case "ConsultarLoteRpsResposta":
                    return RetConsultarLoteRpsResposta(xmlRetorno);
                case "ConsultarNfseRpsResposta":
                    return retConsultarNfseRpsResposta(xmlRetorno);
                case "CancelarNfseResposta":
                    return retCancelarNfseResposta(xmlRetorno);
                case "RetNfseEasy":
                    var retNfseEasy = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return retNfseEasy.MsgErrToStringTxt();
                default:
                    // An unknown root name gives an error record with code -1046, and the received
                    // XML is carried as text inside a CDATA wrapper.
                    var retNfseEasy1
                        = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |",
                                          " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return retNfseEasy1.MsgErrToStringTxt();
            }
        }

    }
}
