/*
 * Turns the XML responses of the municipal NFS-e service into pipe-separated text lines, one
 * record per line, each starting with a tag such as NFSe, Protocolo, Cancelamento or
 * MensagemRetorno. GetProtocolo reads the root element name and hands the text to one ret* method
 * per response type. Each of those methods deserializes the text with LoadObject into the matching
 * class and branches on which choice item it holds. Error-message lists from every response type
 * go through ProcessarListaMensagemRetorno and ProcessarMensagemRetorno, so they share one line
 * layout. Only GerarNfseResposta text first passes through CorrigeTagsDataTime, which rewrites its
 * date elements before deserialization. The one shared state is the static separator csv, which
 * every formatter reads.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Xml.Xsl;

using nsSaatriV21 = RenriDex.SaatriV21;
using SharedUtils;
using RenriDex.FrameWork;
using System.Globalization;

namespace RenriDex.SaatriV21
{
    /// <summary>
    /// Every member shown is static, so callers use the class without creating an instance.
    /// </summary>
    internal class ProtocoloSaatriV21 : ProjetoBase
    {

        #region Funções do T1

        /// <summary>
        /// Deserializes value into an instance of objType, which callers then cast to that same
        /// type. A null or empty string returns null without being parsed.
        /// </summary>
        internal static Object LoadObject(string value, Type objType)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(objType);
            if (!String.IsNullOrEmpty(value))
            {
                StringReader sr = new StringReader(value);
                XmlReaderSettings settings = new XmlReaderSettings();
                // A DTD in the response is skipped rather than processed, and with no resolver no
                // external resource is fetched while reading.
                settings.DtdProcessing = DtdProcessing.Ignore;
                settings.XmlResolver = null;
                return xmlSerializer.Deserialize(XmlReader.Create(sr, settings));
            }
            else
                return null;
        }

        /// <summary>
        /// Field separator for every output line. Each field, including the last one, is followed
        /// by it, so a line always ends with "|" before the line break.
        /// </summary>
        private static string csv = "|";

        /// <summary>
        /// Função genérica para processar qualquer lista de Mensagens de Retorno
        /// </summary>
        /// <param name="tcMsgRet">Lista de Mensagens de Retorno</param>
        private static string ProcessarMensagemRetorno(nsSaatriV21.tcMensagemRetorno[] tcMsgRet)
        {
            string resultadoAux = string.Empty;
            // Empty replacement text, so line breaks inside Mensagem and Correcao are removed and
            // each message stays on one output line.
            string newLine = string.Empty;

            if (tcMsgRet == null)
                return "";

            // Writes one line per array element, so duplicate messages produce duplicate lines. A
            // null array returns an empty string above, while an empty array yields the same
            // result through zero iterations.
            foreach (nsSaatriV21.tcMensagemRetorno mr in tcMsgRet)
            {
                // A message counts as filled when any of its three fields has text. Only when all
                // three are null or empty does the fixed placeholder line below replace it.
                if ((!string.IsNullOrEmpty(mr.Codigo) || !string.IsNullOrEmpty(mr.Correcao)) ||
                    !string.IsNullOrEmpty(mr.Mensagem))
                {
                    // Example: Codigo "E10", Mensagem "Campo\r\ninvalido" and Correcao null give
                    // "MensagemRetorno|E10|Campoinvalido||" followed by the line break.
                    resultadoAux += "MensagemRetorno" + csv +
                    mr.Codigo + csv +
                    (mr.Mensagem != null ? mr.Mensagem.Replace("\r\n", newLine).Replace("\n", newLine).Replace("\r", newLine) : string.Empty) + csv +
                    (mr.Correcao != null ? mr.Correcao.Replace("\r\n", newLine).Replace("\n", newLine).Replace("\r", newLine) : string.Empty) + csv +
                    Environment.NewLine;
                }
                else
                {
                    // Placeholder that keeps the same four-field layout, so a reader of the text
                    // still finds a MensagemRetorno line with a code column.
                    resultadoAux += "MensagemRetorno" + csv +
                    "<Codigo>Nenhum" + csv +
                    "<Mensagem>Vazia" + csv +
                    "<Correcao>Vazia...Retorno do Município sem informações." + csv +
                    Environment.NewLine;
                }
            }

            return resultadoAux;
        }

        /// <summary>
        /// lmr is dereferenced directly, so callers pass a non-null list. Only its inner
        /// MensagemRetorno array may be null, and that case gets a single placeholder line.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(nsSaatriV21.ListaMensagemRetorno lmr)
        {
            string _resultado = String.Empty;
            if (lmr.MensagemRetorno != null)
            {
                _resultado = _resultado + ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                _resultado = _resultado + "MensagemRetorno" + csv +
                    "<Codigo>Nenhum" + csv +
                    "<Mensagem>Vazia" + csv +
                    "<Correcao>Vazia...Retorno do Município sem informações." + csv +
                    Environment.NewLine;
            }

            return _resultado;
        }

        #endregion

        #region Funções Saatri Ver 2.1
        #region EnviarLoteRpsResposta
        /// <summary>
        /// Builds an optional Protocolo line from the lot-receipt fields, followed by any message
        /// lines.
        /// </summary>
        private static string retEnviarLoteRpsResposta(string xml)
        {
            string resultado = string.Empty;
            string resultadoAux = string.Empty;
            nsSaatriV21.EnviarLoteRpsResposta retorno =
                (nsSaatriV21.EnviarLoteRpsResposta)ProtocoloSaatriV21.LoadObject(xml, typeof(nsSaatriV21.EnviarLoteRpsResposta));
            string protocolo = string.Empty;
            string dataRecebimento = String.Empty;
            string numeroLote = String.Empty;

            // Items and ItemsElementName are parallel arrays. The element name at index i tells
            // which field Items[i] holds, and therefore which cast below is valid for it.
            for (int i = 0; i < retorno.Items.Length; i++)
            {
                switch (retorno.ItemsElementName[i])
                {
                    case nsSaatriV21.ItemsChoiceType3.Protocolo:
                        protocolo = (string)retorno.Items[i];
                        break;

                    case nsSaatriV21.ItemsChoiceType3.DataRecebimento:
                        // DataRecebimento arrives as a DateTime. The string check only guards
                        // against an empty value before it is formatted.
                        if (!string.IsNullOrEmpty(retorno.Items[i].ToString()))
                            dataRecebimento = ConvertUtils.FormatDate((DateTime)retorno.Items[i]);
                        break;

                    case nsSaatriV21.ItemsChoiceType3.NumeroLote:
                        // If the same element appears more than once, the later value overwrites
                        // the earlier one. Message lists, by contrast, accumulate.
                        numeroLote = (string)retorno.Items[i];
                        break;

                    case nsSaatriV21.ItemsChoiceType3.ListaMensagemRetorno:
                        resultadoAux += ProcessarListaMensagemRetorno((nsSaatriV21.ListaMensagemRetorno)retorno.Items[i]);
                        break;
                }
            }
            // The Protocolo line is written only when at least one of the three fields has text.
            // Its column order is lot number, receipt date, protocol; for example, lot "15" and
            // protocol "ABC" give "Protocolo|15|<date>|ABC|".
            if ((protocolo + dataRecebimento + numeroLote).Length > 0)
                resultado = resultado + "Protocolo" + csv +
                    numeroLote + csv +
                    dataRecebimento + csv +
                    protocolo + csv + Environment.NewLine;
            // The Protocolo line comes first and the message lines follow it, whatever order the
            // elements had in the XML.
            return resultado + resultadoAux;
        }

        #endregion

        #region ConsultarLoteRpsResposta
        /// <summary>
        /// The response holds exactly one choice item. Depending on its type, the result is message
        /// lines, per-RPS message lines or NFSe lines; an item of any other type yields an empty
        /// string.
        /// </summary>
        private static string retConsultarLoteRpsResposta(string xml)
        {
            string resultado = string.Empty;
            string resultadoAux = string.Empty;
            nsSaatriV21.ConsultarLoteRpsResposta retorno =
                (nsSaatriV21.ConsultarLoteRpsResposta)LoadObject(xml, typeof(nsSaatriV21.ConsultarLoteRpsResposta));

            if (retorno.Item is nsSaatriV21.ListaMensagemRetorno)
            {
                resultadoAux += ProcessarListaMensagemRetorno((nsSaatriV21.ListaMensagemRetorno)retorno.Item);

            }
            else if (retorno.Item is nsSaatriV21.ListaMensagemRetornoLote)
            {
                // Each message from the lot is tied to the RPS it refers to and becomes one
                // MensagemRetornoLote line.
                foreach (nsSaatriV21.tcMensagemRetornoLote mr in ((nsSaatriV21.ListaMensagemRetornoLote)retorno.Item).MensagemRetorno)
                {
                    // The object casts give both branches of each conditional a common type. When
                    // IdentificacaoRps is null, the three RPS columns stay empty but still
                    // present, so the Codigo and Mensagem columns keep their position.
                    resultadoAux += "MensagemRetornoLote" + csv +
                        (mr.IdentificacaoRps != null ? (object)mr.IdentificacaoRps.Tipo : string.Empty) + csv +
                        (mr.IdentificacaoRps != null ? (object)mr.IdentificacaoRps.Serie : string.Empty) + csv +
                        (mr.IdentificacaoRps != null ? (object)mr.IdentificacaoRps.Numero : string.Empty) + csv +
                        mr.Codigo + csv +
                        mr.Mensagem + csv +
                        Environment.NewLine;
                }

            }
            else if (retorno.Item is nsSaatriV21.ConsultarLoteRpsRespostaListaNfse)
            {
                // One NFSe line per note in the lot. Columns: number, verification code, issue
                // date, RPS type, series and number, cancellation date, replaced note, replacing
                // note.
                foreach (nsSaatriV21.tcCompNfse comNfse in ((nsSaatriV21.ConsultarLoteRpsRespostaListaNfse)retorno.Item).CompNfse)
                {
                    resultado += "NFSe" + csv +
                        comNfse.Nfse.InfNfse.Numero + csv +
                        comNfse.Nfse.InfNfse.CodigoVerificacao + csv +
                        ConvertUtils.FormatDate(comNfse.Nfse.InfNfse.DataEmissao) + csv +
                        comNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
                        comNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
                        comNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;
                    // A missing cancellation or confirmation still writes the separator, so the
                    // column count is the same for every note.
                    if (comNfse.NfseCancelamento != null && comNfse.NfseCancelamento.Confirmacao != null)
                        resultado += ConvertUtils.FormatDate(comNfse.NfseCancelamento.Confirmacao.DataHora) + csv;
                    else
                        resultado += csv;
                    // NfseSubstituida is written as is. A null value concatenates as an empty
                    // field.
                    resultado += comNfse.Nfse.InfNfse.NfseSubstituida + csv;
                    if (comNfse.NfseSubstituicao != null && comNfse.NfseSubstituicao.SubstituicaoNfse != null)
                        resultado += comNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else
                        resultado += csv;

                    resultado += Environment.NewLine;
                }
            }

            // Message lines are placed before NFSe lines in the returned text.
            return resultadoAux + resultado;
        }

        #endregion

        #region CancelarNfseResposta
        /// <summary>
        /// Returns either message lines or a single Cancelamento line.
        /// </summary>
        private static string retCancelarNfseResposta(string xml)
        {
            string resultado = string.Empty;
            nsSaatriV21.CancelarNfseResposta retorno =
                (nsSaatriV21.CancelarNfseResposta)LoadObject(xml, typeof(nsSaatriV21.CancelarNfseResposta));
            if (retorno.Item is nsSaatriV21.ListaMensagemRetorno)
            {
                resultado += ProcessarListaMensagemRetorno((nsSaatriV21.ListaMensagemRetorno)retorno.Item);
            }
            else
            {
                // Any item that is not a message list is cast to tcRetCancelamento; an item of
                // another type would make this cast throw InvalidCastException.
                nsSaatriV21.tcRetCancelamento retCancelamento =
                    (nsSaatriV21.tcRetCancelamento)retorno.Item;
                // Columns: confirmation date-time, cancellation code, CPF/CNPJ item, municipal
                // registration, NFSe number, municipality code. The CpfCnpj choice item is written
                // through its string form.
                resultado += "Cancelamento" + csv +
                    ConvertUtils.FormatDate(retCancelamento.NfseCancelamento.Confirmacao.DataHora) + csv +
                    retCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv +
                    retCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + csv +
                    retCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv +
                    retCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv +
                    retCancelamento.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv +
                    Environment.NewLine;
            }
            return resultado;
        }

        #endregion

        #region GerarNfseResposta
        /// <summary>
        /// Output order is: the NFSe line, an optional Cancelamento line, an optional
        /// NfseSubstituicao line, then alert messages and finally error messages. Because Item is a
        /// single object, the ListaNfse branch and the error-list branch never both run.
        /// </summary>
        private static string retGerarNfseResposta(string xml)
        {
            string resultado = string.Empty;
            string resultadoAux = string.Empty;
            string resultadoMensagens = string.Empty;
            nsSaatriV21.GerarNfseResposta retorno =
                (nsSaatriV21.GerarNfseResposta)LoadObject(xml, typeof(nsSaatriV21.GerarNfseResposta));
            if (retorno.Item is nsSaatriV21.GerarNfseRespostaListaNfse)
            {
                nsSaatriV21.tcCompNfse comNfse =
                    ((nsSaatriV21.GerarNfseRespostaListaNfse)retorno.Item).CompNfse;

                if (comNfse != null)
                {
                    // The column order here differs from the NFSe line of
                    // retConsultarLoteRpsResposta. NfseSubstituida comes fourth, and the RPS issue
                    // date, RPS status and competence date follow the RPS identification.
                    resultado += "NFSe" + csv +
                        comNfse.Nfse.InfNfse.Numero + csv +
                        comNfse.Nfse.InfNfse.CodigoVerificacao + csv +
                        ConvertUtils.FormatDate(comNfse.Nfse.InfNfse.DataEmissao) + csv +
                        comNfse.Nfse.InfNfse.NfseSubstituida + csv +
                        comNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
                        comNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
                        comNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv +
                        ConvertUtils.FormatDate(comNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao) + csv +
                        comNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.Status + csv +
                        ConvertUtils.FormatDate(comNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Competencia) + csv +
                        Environment.NewLine;
                    // A Cancelamento line is added only when both the cancellation and its
                    // confirmation are present. Its columns match those of
                    // retCancelarNfseResposta.
                    if (comNfse.NfseCancelamento != null)
                    {
                        if (comNfse.NfseCancelamento.Confirmacao != null)
                        {
                            resultado += "Cancelamento" + csv +
                                ConvertUtils.FormatDate(comNfse.NfseCancelamento.Confirmacao.DataHora) + csv +
                                comNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv +
                                comNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + csv +
                                comNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv +
                                comNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv +
                                comNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv +
                                Environment.NewLine;
                        }
                    }
                    // Likewise, the NfseSubstituicao line appears only when the substitution
                    // detail is present. It carries just the replacing note.
                    if (comNfse.NfseSubstituicao != null)
                    {
                        if (comNfse.NfseSubstituicao.SubstituicaoNfse != null)
                        {
                            resultado += "NfseSubstituicao" + csv +
                                comNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv +
                                Environment.NewLine;
                        }
                    }
                }

                // Alert messages are written without the empty-message placeholder used by
                // ProcessarMensagemRetorno; line breaks are removed from Mensagem and Correcao so
                // each alert stays on one output line.
                tcMensagemRetorno[] lmra = ((nsSaatriV21.GerarNfseRespostaListaNfse)retorno.Item).ListaMensagemAlertaRetorno;

                if (lmra != null)
                {
                    // A null Codigo concatenates as an empty field.
                    foreach (tcMensagemRetorno mr in lmra)
                        resultadoMensagens += "MensagemRetorno" + csv +
                            mr.Codigo + csv +
                            (mr.Mensagem ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv +
                            (mr.Correcao ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv +
                            Environment.NewLine;
                }
            }
            // Message lines from an error response go last in the result.
            if (retorno.Item is nsSaatriV21.ListaMensagemRetorno)
            {
                resultadoAux += ProcessarListaMensagemRetorno((nsSaatriV21.ListaMensagemRetorno)retorno.Item);
            }
            return resultado + resultadoMensagens + resultadoAux;
        }

        #endregion

        #region consultarNfseRps Resposta

        /// <summary>
        /// Returns either message lines or one NFSe line. The NFSe line uses the same column layout
        /// as in retGerarNfseResposta, but no Cancelamento or NfseSubstituicao lines are added. An
        /// item of any other type yields an empty string.
        /// </summary>
        private static string retConsultarNfseRpsResposta(string xml)
        {
            string resultado = string.Empty;
            string resultadoAux = string.Empty;
            nsSaatriV21.ConsultarNfseRpsResposta retorno = 
                (nsSaatriV21.ConsultarNfseRpsResposta)LoadObject(xml,typeof(nsSaatriV21.ConsultarNfseRpsResposta));

            if (retorno.Item is nsSaatriV21.ListaMensagemRetorno)
            {
                resultado = ProcessarListaMensagemRetorno((nsSaatriV21.ListaMensagemRetorno)retorno.Item);
            }
            else if(retorno.Item is nsSaatriV21.tcCompNfse)
            {
                nsSaatriV21.tcCompNfse comNfse = (nsSaatriV21.tcCompNfse)retorno.Item;
                resultadoAux = "NFSe" + csv +
                    comNfse.Nfse.InfNfse.Numero + csv +
                    comNfse.Nfse.InfNfse.CodigoVerificacao + csv +
                    ConvertUtils.FormatDate(comNfse.Nfse.InfNfse.DataEmissao) + csv +
                    comNfse.Nfse.InfNfse.NfseSubstituida + csv +
                    comNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
                    comNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
                    comNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv +
                    ConvertUtils.FormatDate(comNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao) + csv +
                    comNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.Status + csv +
                    ConvertUtils.FormatDate(comNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Competencia) + csv +
                     Environment.NewLine;
            }
            return resultado + resultadoAux;
        }

        #endregion

        #region CorrigeTagsDataTime
        /// <summary>
        /// Lê o XML de resposta do município e corrige o formato das tags de Data/DataHora
        /// </summary>
        /// <param name="_xml">XML de resposta do município</param>
        /// <param name="_path">Caminho do nó raiz - tag Nfse ou CompNfse</param>
        /// <returns>XML tratado</returns>
        private static string CorrigeTagsDataTime(string _xml, string _path)
        {
            // strDataEmissao is reused for each of the three date paths searched below.
            string prefix, strGerarNfseResposta, strListaNfse, strCompNfse, strDataEmissao;

            XmlDocument xmlRetorno = new XmlDocument();
            xmlRetorno.XmlResolver = null;
            // Insignificant whitespace is dropped on load, so the returned text is the reparsed
            // document rather than the input string, even when no date is changed.
            xmlRetorno.PreserveWhitespace = false;
            xmlRetorno.LoadXml(_xml);

            // Elements under the root are assumed to share the root's namespace prefix. For
            // example, root "ns2:GerarNfseResposta" gives the path
            // "ns2:GerarNfseResposta/ns2:ListaNfse/ns2:CompNfse".
            prefix = xmlRetorno.DocumentElement != null ? xmlRetorno.DocumentElement.Prefix : string.Empty;
            prefix = String.IsNullOrEmpty(prefix) ? string.Empty : prefix + ":";

            strGerarNfseResposta = prefix + "GerarNfseResposta";
            strListaNfse = prefix + "ListaNfse";
            strCompNfse = prefix + "CompNfse";

            strCompNfse = strGerarNfseResposta + "/" + strListaNfse + "/" + strCompNfse;

            var elemInterno = SharedUtils.XmlUtils.FindXmlNode(xmlRetorno, strCompNfse);

            if (elemInterno != null)
            {
                CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
                // The first child of CompNfse is the element whose children are searched for the
                // dates (Nfse/InfNfse in the inline path notes).
                elemInterno = elemInterno.FirstChild;

                if (elemInterno != null)
                {
                    // The prefix is read again from this inner element, because it can differ from
                    // the root's prefix.
                    prefix = String.IsNullOrEmpty(elemInterno.Prefix) ? string.Empty : elemInterno.Prefix + ":";
                    // Each child is searched for the same three dates: the note's DataEmissao, the
                    // RPS DataEmissao and Competencia. Any of them that is not found is left
                    // untouched.
                    foreach (XmlNode item in elemInterno)
                    {
                        // Nfse/InfNfse/DataEmissao
                        strDataEmissao = prefix + "DataEmissao";
                        var children = SharedUtils.XmlUtils.FindXmlNode(item, strDataEmissao);
                        if (children != null)
                        {
                            var aux = new DateTime();
                            // With the invariant culture, slash dates are read month first.
                            // "03/15/2021" parses as 15 March, while "15/03/2021" fails and takes
                            // the fallback branch.
                            if (DateTime.TryParse(children.InnerText, ci,
                                    DateTimeStyles.None, out aux))
                            {
                                children.InnerText = ConvertUtils.FormatDate(aux);
                            }
                            else
                            {
                                // On a parse failure the error is logged and a fixed date is
                                // written, so the element never keeps text that could not be
                                // parsed.
                                Log.Error(String.Format("Formato recebido difere do modelo manual ABRASF. Recebido DataEmissao[{0}].Gravando 2000-01-01.",children.InnerText));
                                children.InnerText = "2001-01-01T00:00:00";
                            }
                        }
                        // Nfse/InfNfse/DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Rps/DataEmissao

                        strDataEmissao = prefix + "DeclaracaoPrestacaoServico/" + prefix + "InfDeclaracaoPrestacaoServico/" + prefix + "Rps/" + prefix + "DataEmissao";
                        // The RPS issue date sits deeper, under
                        // DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Rps, with the
                        // prefix repeated on each step.
                        children = SharedUtils.XmlUtils.FindXmlNode(item, strDataEmissao);
                        if (children != null)
                        {
                            var aux = new DateTime();
                            if (DateTime.TryParse(children.InnerText, ci,
                                    DateTimeStyles.None, out aux))
                            {
                                children.InnerText = ConvertUtils.FormatDate(aux);
                            }
                            else
                            {
                                Log.Error(String.Format("Formato recebido difere do modelo manual ABRASF. Recebido DataEmissao[{0}]. Gravando 2000-01-01", children.InnerText));
                                children.InnerText = "2000-01-01";
                            }
                        }
                        // The competence date uses the same parse-or-fallback handling as the RPS
                        // issue date.
                        strDataEmissao = prefix + "DeclaracaoPrestacaoServico/" + prefix + "InfDeclaracaoPrestacaoServico/" + prefix + "Competencia";
                        children = SharedUtils.XmlUtils.FindXmlNode(item, strDataEmissao);
                        if (children != null)
                        {
                            var aux = new DateTime();
                            if (DateTime.TryParse(children.InnerText, ci,
                                    DateTimeStyles.None, out aux))
                            {
                                children.InnerText = ConvertUtils.FormatDate(aux);
                            }
                            else
                            {
                                Log.Error(String.Format("Formato recebido difere do modelo manual ABRASF. Recebido DataEmissao[{0}]. Gravando 2000-01-01", children.InnerText));
                                children.InnerText = "2000-01-01";
                            }
                        }
                        
                    }
                }
            }
            // If CompNfse or its first child is missing, the document comes back reserialized but
            // otherwise unchanged.
            _xml = xmlRetorno.InnerXml.Trim();
            return _xml;
        }

        #endregion
        #endregion

        /// <summary>
        /// Processa o XML vindo do município, de acordo com a versão do Saatri
        /// </summary>
        /// <param name="xmlRetorno">XML de retorno</param>
        /// <returns>CSV</returns>
        internal static string GetProtocolo(string xmlRetorno)
        {
            // The root element name selects the handler. Each ret* method expects the matching
            // response type, so the switch and the deserialized classes must agree.
            string strTagResposta = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);
            switch (strTagResposta)
            {
                case "GerarNfseResposta":
                    // Only this response has its date elements rewritten before deserialization.
                    // The other responses are deserialized as received.
                    xmlRetorno = CorrigeTagsDataTime(xmlRetorno, "Nfse");
                    return retGerarNfseResposta(xmlRetorno);
                case "EnviarLoteRpsResposta":
                    return retEnviarLoteRpsResposta(xmlRetorno);
                case "ConsultarLoteRpsResposta":
                    return retConsultarLoteRpsResposta(xmlRetorno);
                case "CancelarNfseResposta":
                    return retCancelarNfseResposta(xmlRetorno);
                case "ConsultarNfseRpsResposta":
                    return retConsultarNfseRpsResposta(xmlRetorno);
                // A RetNfseEasy root is deserialized directly, and its own text conversion
                // produces the result.
                case "RetNfseEasy":
                    RenriDex.FrameWork.RetNfseEasy retNfseEasy =
                        (RenriDex.FrameWork.RetNfseEasy)LoadObject(xmlRetorno, typeof(RenriDex.FrameWork.RetNfseEasy));
                        return retNfseEasy.MsgErrToStringTxt();
                    
                default:
                    // An unrecognized root produces a fixed message line, with the received XML
                    // attached inside a CDATA section so its markup passes through unparsed.
                    RenriDex.FrameWork.RetNfseEasy retNfseEasy1 = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", 
                                                                                           " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return retNfseEasy1.MsgErrToStringTxt();
            }

        }
    }
}
