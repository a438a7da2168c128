/*
 * Converts an XML reply from the municipal NFS-e service into pipe-delimited text, one record per
 * line, each starting with a tag such as Protocolo, NFSe, Cancelamento or MensagemRetorno.
 * GetProtocolo reads the reply's root name and hands the XML to one handler per reply kind. The
 * batch handlers walk the XML directly with LINQ to XML in the service namespace. The other
 * handlers deserialize it through LoadObject into generated classes, and two of them first pass it
 * through a date-rewriting step. Message lists are shared through ProcessarListaMensagemRetorno
 * and ProcessarMensagemRetorno, and the only shared state is the separator field csv.
 */
using System;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.IO;
using RenriDex.FrameWork;
using RenriDex.nsJoaoPessoaPBV20;

namespace RenriDex.JoaoPessoaPBV20
{
    /// <summary>
    /// Every member shown is static, so the text conversion needs no instance of the class.
    /// </summary>
    class ProtocoloJoaoPessoaPBV20 : ProjetoBase
    {
        #region MEMBERS
        /// <summary>
        /// Separator written after every field, so each record ends with a trailing pipe before the
        /// newline; for example, the tag NFSe followed by number 12 starts as "NFSe|12|". Several
        /// literals hard-code "|" (such as "MensagemRetorno|" and "Cancelamento|"), so editing this
        /// field alone does not change every separator in the output.
        /// </summary>
        static string csv = "|";
        #endregion

        #region internal functions

        /// <summary>
        /// Builds an XmlSerializer for objType and deserializes the whole string with it. A null or
        /// empty value returns null instead of attempting deserialization. Callers cast the result
        /// to the same type they passed in.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            var serializer = new System.Xml.Serialization.XmlSerializer(objType);
            if (!String.IsNullOrEmpty(value))
            {
                System.IO.StringReader reader = new System.IO.StringReader(value);
                return serializer.Deserialize(reader);
            }
            else
                return null;
        }
        #endregion

        #region private functions
        /// <summary>
        /// Writes exactly one line per array element, in array order. A null array or an empty
        /// array returns an empty string. Example: Codigo "E10", Mensagem "Erro\r\nX" and a null
        /// Correcao give "MensagemRetorno|E10|ErroX||" followed by a newline.
        /// </summary>
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            string protocolo = string.Empty;
            string vazio = string.Empty;
            if (tcMsgRet == null)
                return "";
            foreach (tcMensagemRetorno tmr in tcMsgRet)
            {
                // The element is written as data when at least one of the three fields is
                // non-empty. Only when all three are null or empty is the fixed placeholder record
                // used.
                if ((!String.IsNullOrEmpty(tmr.Codigo) || !String.IsNullOrEmpty(tmr.Correcao)) || !string.IsNullOrEmpty(tmr.Mensagem))
                {
                    // Line breaks inside Mensagem and Correcao are removed by replacing them with
                    // an empty string, because a newline would split one record across lines of
                    // the pipe-delimited file. The pair \r\n is replaced before the single
                    // characters so it is not turned into two replacements. A null Mensagem or
                    // Correcao becomes an empty field.
                    protocolo += "MensagemRetorno|" +
                                    tmr.Codigo + csv +
                                    (tmr.Mensagem != null ? tmr.Mensagem.Replace("\r\n", vazio).Replace("\n", vazio).Replace("\r", vazio) : string.Empty) + csv +
                                    (tmr.Correcao != null ? tmr.Correcao.Replace("\r\n", vazio).Replace("\n", vazio).Replace("\r", vazio) : string.Empty) + csv +
                                    System.Environment.NewLine;
                }
                else
                {
                    // The placeholder keeps one output line for this element, so the number of
                    // lines still matches the number of elements in the reply.
                    protocolo += "MensagemRetorno|<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações.|" + System.Environment.NewLine;
                }
            }
            return protocolo;
        }

        /// <summary>
        /// Callers must pass a non-null list, because lmr.MensagemRetorno is read without a check.
        /// When the list holds no array, the same placeholder line as in ProcessarMensagemRetorno
        /// is written, so the caller always gets at least one line.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            string protocolo = string.Empty;
            if (lmr.MensagemRetorno != null)
            {
                protocolo += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                protocolo += "MensagemRetorno|<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações.|" + System.Environment.NewLine;
            }
            return protocolo;
        }
        /// <summary>
        /// Preenche a string para gerar o arquivo Protocoloretorno.txt do método de enviar lote
        /// </summary>
        /// <param name="xml">Conteúdo Xml do retorno</param>
        /// <returns></returns>
        private static string retEnviarLoteRpsSincronoResposta(string xml)
        {
            // Three accumulators keep the output in a fixed order: one Protocolo line, then every
            // NFSe line, then every message line. This order holds whatever order the elements
            // have in the XML.
            string protocolo = string.Empty;
            string msgRetorno = string.Empty;
            string NFSe = string.Empty;

            //Carrega o XML
            XDocument xmlDoc = XDocument.Parse(xml);
            // The Protocolo line is written unconditionally. NumeroLote, DataRecebimento and
            // Protocolo each become an empty field when missing. For example, a reply with only
            // Protocolo "ABC" gives "Protocolo|||ABC|".
            XElement root = xmlDoc.Root;
            // Every lookup below is qualified with this namespace. An element in another namespace
            // or in no namespace is treated as absent.
            XNamespace nsr = XNamespace.Get("http://www.abrasf.org.br/nfse.xsd");

            //Preenche os dados do protocolo                    
            protocolo += "Protocolo" + csv +
                         (root.Element(nsr + "NumeroLote") != null ? root.Element(nsr + "NumeroLote").Value : "") + csv +
                         (root.Element(nsr + "DataRecebimento") != null ? root.Element(nsr + "DataRecebimento").Value : "") + csv +
                         (root.Element(nsr + "Protocolo") != null ? root.Element(nsr + "Protocolo").Value : "") + csv +
                         System.Environment.NewLine;


            XElement ListaNfse = root.Element(nsr + "ListaNfse");
            if (ListaNfse != null)
            {
                // A ListaNfse with no child elements is skipped entirely, so it produces neither
                // NFSe lines nor message lines.
                if (ListaNfse.HasElements)
                {
                    //Preenche os dados das NFS-e
                    var CompNFes = ListaNfse.Elements(nsr + "CompNfse");
                    // Each CompNfse yields one NFSe line with nine fields: number, verification
                    // code, issue date, RPS type, series, RPS number, cancellation time,
                    // substituted number and substituting number. Dates are copied as raw element
                    // text here, unlike the deserializing handlers, which pass them through
                    // FormatDate.
                    foreach (var nfe in CompNFes)
                    {
                        // These paths are read without null checks. Every CompNfse must contain
                        // Nfse/InfNfse with Numero, CodigoVerificacao and DataEmissao, plus the
                        // full path down to IdentificacaoRps with Tipo, Serie and Numero. A
                        // missing element raises NullReferenceException.
                        var infNFSe = nfe.Element(nsr + "Nfse").Element(nsr + "InfNfse");
                        var IdentificacaoRps = infNFSe.Element(nsr + "DeclaracaoPrestacaoServico").Element(nsr + "InfDeclaracaoPrestacaoServico").Element(nsr + "Rps").Element(nsr + "IdentificacaoRps");
                        NFSe += "NFSe" + csv +
                                infNFSe.Element(nsr + "Numero").Value + csv +
                                infNFSe.Element(nsr + "CodigoVerificacao").Value + csv +
                                infNFSe.Element(nsr + "DataEmissao").Value + csv +
                                IdentificacaoRps.Element(nsr + "Tipo").Value + csv +
                                IdentificacaoRps.Element(nsr + "Serie").Value + csv +
                                IdentificacaoRps.Element(nsr + "Numero").Value + csv;
                        var nfeCancelamento = nfe.Element(nsr + "NfseCancelamento");
                        // When the cancellation element is absent, only the separator is written,
                        // so the later columns keep the same position on every NFSe line.
                        if (nfeCancelamento != null)
                            NFSe += nfeCancelamento.Element(nsr + "Confirmacao").Element(nsr + "DataHora").Value + csv;
                        else
                            NFSe += csv;
                        // NfseSubstituida is optional and becomes an empty field when absent. The
                        // text is read from the element's Value, which joins all of its descendant
                        // text.
                        NFSe += (infNFSe.Element(nsr + "NfseSubstituida") != null ? infNFSe.Element(nsr + "NfseSubstituida").Value : "") + csv;
                        var nfeSubstituicao = nfe.Element(nsr + "NfseSubstituicao");
                        if (nfeSubstituicao != null)
                            NFSe += nfeSubstituicao.Element(nsr + "SubstituicaoNfse").Element(nsr + "NfseSubstituidora").Value + csv;
                        else
                            NFSe += csv;
                        NFSe += System.Environment.NewLine;
                    }

                    //Preenche os dados das mensagem de retorno
                    var msgRetornos = ListaNfse.Elements(nsr + "MensagemRetorno");
                    // In this list, Codigo and Mensagem are required and Correcao is optional.
                    // Line breaks inside the text are not removed here, unlike in
                    // ProcessarMensagemRetorno.
                    foreach (var mensagemRetorno in msgRetornos)
                    {
                        msgRetorno += "MensagemRetorno" + csv +
                                mensagemRetorno.Element(nsr + "Codigo").Value + csv +
                                mensagemRetorno.Element(nsr + "Mensagem").Value + csv +
                                (mensagemRetorno.Element(nsr + "Correcao") != null ? mensagemRetorno.Element(nsr + "Correcao").Value : "") + csv +
                                System.Environment.NewLine;
                    }
                }
            }

            //Preenche os dados das mensagem de retorno de lote
            XElement ListaMenRetornoLote = root.Element(nsr + "ListaMensagemRetornoLote");
            if (ListaMenRetornoLote != null)
            {
                if (ListaMenRetornoLote.HasElements)
                {
                    var msgRetornos = ListaMenRetornoLote.Elements(nsr + "MensagemRetorno");
                    // Batch messages use the MensagemRetornoLote tag with five fields: RPS type,
                    // series, RPS number, code and message. They carry no Correcao field, and each
                    // one must contain IdentificacaoRps.
                    foreach (var mensagemRetorno in msgRetornos)
                    {
                        msgRetorno += "MensagemRetornoLote" + csv +
                                mensagemRetorno.Element(nsr + "IdentificacaoRps").Element(nsr + "Tipo").Value + csv +
                                mensagemRetorno.Element(nsr + "IdentificacaoRps").Element(nsr + "Serie").Value + csv +
                                mensagemRetorno.Element(nsr + "IdentificacaoRps").Element(nsr + "Numero").Value + csv +
                                mensagemRetorno.Element(nsr + "Codigo").Value + csv +
                                mensagemRetorno.Element(nsr + "Mensagem").Value + csv +
                                System.Environment.NewLine;
                    }
                }
            }

            //Preenche os dados das mensagem de retorno
            XElement ListaMenRetorno = root.Element(nsr + "ListaMensagemRetorno");
            if (ListaMenRetorno != null)
            {
                if (ListaMenRetorno.HasElements)
                {
                    var msgRetornos = ListaMenRetorno.Elements(nsr + "MensagemRetorno");
                    // Root-level messages use the same tag and layout as the messages inside
                    // ListaNfse. In the output, lines from the two lists differ only by their
                    // position.
                    foreach (var mensagemRetorno in msgRetornos)
                    {
                        msgRetorno += "MensagemRetorno" + csv +
                                mensagemRetorno.Element(nsr + "Codigo").Value + csv +
                                mensagemRetorno.Element(nsr + "Mensagem").Value + csv +
                                (mensagemRetorno.Element(nsr + "Correcao") != null ? mensagemRetorno.Element(nsr + "Correcao").Value : "") + csv +
                                System.Environment.NewLine;
                    }
                }
            }
            // The protocol line comes first, and the NFSe lines come before all message lines.
            return protocolo + NFSe + msgRetorno;
        }

        /// <summary>
        /// Preenche a string para gerar o arquivo Protocoloretorno.txt do método de Consultar Lote
        /// </summary>
        /// <param name="xml">Conteúdo Xml do retorno</param>
        /// <returns></returns>
        private static string retConsultarLoteRpsResposta(string xml)
        {
            // Follows the same steps and record layout as retEnviarLoteRpsSincronoResposta, with
            // the same required elements. It writes no Protocolo line, so the output starts with
            // the NFSe lines, or with the message lines when there are none.
            string msgRetorno = string.Empty;
            string NFSe = string.Empty;

            //Carrega o XML
            XDocument xmlDoc = XDocument.Parse(xml);
            XElement root = xmlDoc.Root;
            XNamespace nsr = XNamespace.Get("http://www.abrasf.org.br/nfse.xsd");
            
            //Adiciona dados de NF-e
            XElement ListaNfse = root.Element(nsr + "ListaNfse");
            if (ListaNfse != null)
            {
                if (ListaNfse.HasElements)
                {
                    //Preenche os dados das NFS-e
                    var CompNFes = ListaNfse.Elements(nsr + "CompNfse");
                    foreach (var nfe in CompNFes)
                    {
                        var infNFSe = nfe.Element(nsr + "Nfse").Element(nsr + "InfNfse");
                        var IdentificacaoRps = infNFSe.Element(nsr + "DeclaracaoPrestacaoServico").Element(nsr + "InfDeclaracaoPrestacaoServico").Element(nsr + "Rps").Element(nsr + "IdentificacaoRps");
                        NFSe += "NFSe" + csv +
                                infNFSe.Element(nsr + "Numero").Value + csv +
                                infNFSe.Element(nsr + "CodigoVerificacao").Value + csv +
                                infNFSe.Element(nsr + "DataEmissao").Value + csv +
                                IdentificacaoRps.Element(nsr + "Tipo").Value + csv +
                                IdentificacaoRps.Element(nsr + "Serie").Value + csv +
                                IdentificacaoRps.Element(nsr + "Numero").Value + csv;
                        var nfeCancelamento = nfe.Element(nsr + "NfseCancelamento");
                        if (nfeCancelamento != null)
                            NFSe += nfeCancelamento.Element(nsr + "Confirmacao").Element(nsr + "DataHora").Value + csv;
                        else
                            NFSe += csv;
                        NFSe += (infNFSe.Element(nsr + "NfseSubstituida") != null ? infNFSe.Element(nsr + "NfseSubstituida").Value : "") + csv;
                        var nfeSubstituicao = nfe.Element(nsr + "NfseSubstituicao");
                        if (nfeSubstituicao != null)
                            NFSe += nfeSubstituicao.Element(nsr + "SubstituicaoNfse").Element(nsr + "NfseSubstituidora").Value + csv;
                        else
                            NFSe += csv;
                        NFSe += System.Environment.NewLine;
                    }
                    //Preenche os dados das mensagem de retorno
                    var msgRetornos = ListaNfse.Elements(nsr + "MensagemRetorno");
                    foreach (var mensagemRetorno in msgRetornos)
                    {
                        msgRetorno += "MensagemRetorno" + csv +
                                mensagemRetorno.Element(nsr + "Codigo").Value + csv +
                                mensagemRetorno.Element(nsr + "Mensagem").Value + csv +
                                (mensagemRetorno.Element(nsr + "Correcao") != null ? mensagemRetorno.Element(nsr + "Correcao").Value : "") + csv +
                                System.Environment.NewLine;
                    }
                }
            }
            //Preenche os dados das mensagem de retorno de lote
            XElement ListaMenRetornoLote = root.Element(nsr + "ListaMensagemRetornoLote");
            if (ListaMenRetornoLote != null)
            {
                if (ListaMenRetornoLote.HasElements)
                {
                    var msgRetornos = ListaMenRetornoLote.Elements(nsr + "MensagemRetorno");
                    foreach (var mensagemRetorno in msgRetornos)
                    {
                        msgRetorno += "MensagemRetornoLote" + csv +
                                mensagemRetorno.Element(nsr + "IdentificacaoRps").Element(nsr + "Tipo").Value + csv +
                                mensagemRetorno.Element(nsr + "IdentificacaoRps").Element(nsr + "Serie").Value + csv +
                                mensagemRetorno.Element(nsr + "IdentificacaoRps").Element(nsr + "Numero").Value + csv +
                                mensagemRetorno.Element(nsr + "Codigo").Value + csv +
                                mensagemRetorno.Element(nsr + "Mensagem").Value + csv +
                                System.Environment.NewLine;
                    }
                }
            }
            //Preenche os dados das mensagem de retorno
            XElement ListaMenRetorno = root.Element(nsr + "ListaMensagemRetorno");
            if (ListaMenRetorno != null)
            {
                if (ListaMenRetorno.HasElements)
                {
                    var msgRetornos = ListaMenRetorno.Elements(nsr + "MensagemRetorno");
                    foreach (var mensagemRetorno in msgRetornos)
                    {
                        msgRetorno += "MensagemRetorno" + csv +
                                mensagemRetorno.Element(nsr + "Codigo").Value + csv +
                                mensagemRetorno.Element(nsr + "Mensagem").Value + csv +
                                (mensagemRetorno.Element(nsr + "Correcao") != null ? mensagemRetorno.Element(nsr + "Correcao").Value : "") + csv +
                                System.Environment.NewLine;
                    }
                }
            }
            // NFSe lines come first, then messages in this order: messages from ListaNfse, then
            // batch messages, then root-level messages.
            return NFSe + msgRetorno;
        }

        /// <summary>
        /// Expects the XML to have already passed through CorrigeTagsDataTimeCompetencia, as
        /// GetProtocolo arranges. After deserialization, Item is either a message list or a single
        /// tcCompNfse. Any other Item type produces an empty string.
        /// </summary>
        private static string retConsultarNfseRpsResposta(string xml)
        {
            string protocolo = string.Empty;
            string msgRetorno = string.Empty;
            ConsultarNfseRpsResposta nfsers = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));
            if (nfsers.Item is ListaMensagemRetorno)
            {
                msgRetorno += ProcessarListaMensagemRetorno((ListaMensagemRetorno)nfsers.Item);
            }
            else if (nfsers.Item is tcCompNfse)
            {
                tcCompNfse _tccomp = (tcCompNfse)nfsers.Item;
                // Uses the same nine-field NFSe layout as the batch handlers. Here the issue date
                // and cancellation time pass through FormatDate instead of being copied as text.
                protocolo += "NFSe" + csv
                          + _tccomp.Nfse.InfNfse.Numero + csv
                          + _tccomp.Nfse.InfNfse.CodigoVerificacao + csv
                          + SharedUtils.ConvertUtils.FormatDate(_tccomp.Nfse.InfNfse.DataEmissao) + csv
                          + _tccomp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv
                          + _tccomp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv
                          + _tccomp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;
                // Both NfseCancelamento and its Confirmacao must be present for a time to be
                // written. Otherwise the field stays empty, which keeps the column count fixed.
                if (_tccomp.NfseCancelamento != null && _tccomp.NfseCancelamento.Confirmacao != null)
                    protocolo += SharedUtils.ConvertUtils.FormatDate(_tccomp.NfseCancelamento.Confirmacao.DataHora) + csv;
                else
                    protocolo += csv;
                protocolo += (_tccomp.Nfse.InfNfse.NfseSubstituida) + csv;
                // The substituting number is written only when both the substitution and its
                // SubstituicaoNfse exist.
                if (_tccomp.NfseSubstituicao != null && _tccomp.NfseSubstituicao.SubstituicaoNfse != null)
                    protocolo += (_tccomp.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora) + csv;
                else
                    protocolo += csv;
                protocolo += System.Environment.NewLine;
            }
            return protocolo + msgRetorno;
        }

        /// <summary>
        /// Item is either a message list or, in every other case, is cast to tcRetCancelamento. An
        /// Item of any other runtime type raises InvalidCastException at that cast.
        /// </summary>
        private static string retCancelarNfseResposta(string xml)
        {
            string protocolo = string.Empty;
            CancelarNfseResposta canrs = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));
            if (canrs.Item is ListaMensagemRetorno)
            {
                protocolo += ProcessarListaMensagemRetorno((ListaMensagemRetorno)canrs.Item);
            }
            else
            {
                tcRetCancelamento retCanc = (tcRetCancelamento)canrs.Item;
                // One Cancelamento line with these fields: confirmation time, cancellation code,
                // the Item held by CpfCnpj, municipal registration, NFSe number and municipality
                // code. Every object on the path from NfseCancelamento to IdentificacaoNfse must
                // be non-null.
                protocolo += "Cancelamento|"
                + SharedUtils.ConvertUtils.FormatDate(retCanc.NfseCancelamento.Confirmacao.DataHora) + csv
                + retCanc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv
                + retCanc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + csv
                + retCanc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv
                + retCanc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv
                + retCanc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv
                + System.Environment.NewLine;
            }
            return protocolo;
        }

        /// <summary>
        /// Uses a layout different from the other handlers. The NFSe line carries NfseSubstituida
        /// as its fifth field and then adds RPS issue date, RPS status and competence. Cancellation
        /// and substitution each get their own line instead of columns. The output order is
        /// NFSe-related lines, then alerts, then error messages.
        /// </summary>
        private static string retGerarNfseResposta(string xml)
        {
            string nfse = string.Empty;
            string msg = string.Empty;
            string msgRet = string.Empty;

            GerarNfseResposta gernfrs = (GerarNfseResposta)LoadObject(xml, typeof(GerarNfseResposta));
            if (gernfrs.Item is GerarNfseRespostaListaNfse)
            {
                // A null CompNfse skips every NFSe-related line, but the alert list below is still
                // read.
                tcCompNfse _tccomp = ((GerarNfseRespostaListaNfse)gernfrs.Item).CompNfse;

                if (_tccomp != null)
                {
                    nfse += "NFSe" + csv
                              + _tccomp.Nfse.InfNfse.Numero + csv
                              + _tccomp.Nfse.InfNfse.CodigoVerificacao + csv
                              + SharedUtils.ConvertUtils.FormatDate(_tccomp.Nfse.InfNfse.DataEmissao) + csv
                              + _tccomp.Nfse.InfNfse.NfseSubstituida + csv
                              + _tccomp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv
                              + _tccomp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv
                              + _tccomp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv
                              + SharedUtils.ConvertUtils.FormatDate(_tccomp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao) + csv
                              + _tccomp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.Status + csv
                              + SharedUtils.ConvertUtils.FormatDate(_tccomp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Competencia) + csv
                              + System.Environment.NewLine;

                    // The Cancelamento line has the same field list as in retCancelarNfseResposta
                    // and follows the NFSe line it belongs to.
                    if (_tccomp.NfseCancelamento != null && _tccomp.NfseCancelamento.Confirmacao != null)
                    {
                        nfse += "Cancelamento" + csv
                                        + SharedUtils.ConvertUtils.FormatDate(_tccomp.NfseCancelamento.Confirmacao.DataHora) + csv
                                        + _tccomp.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv
                                        + _tccomp.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + csv
                                        + _tccomp.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv
                                        + _tccomp.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv
                                        + _tccomp.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv
                                        + System.Environment.NewLine;
                    }

                    if (_tccomp.NfseSubstituicao != null && _tccomp.NfseSubstituicao.SubstituicaoNfse != null)
                    {
                        // Substitution is written as a separate two-field line that holds only the
                        // substituting number.
                        nfse += "NfseSubstituicao" + csv
                                        + _tccomp.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv
                                        + System.Environment.NewLine;
                    }
                }

                // Alerts are written in array order, one line each. Unlike
                // ProcessarMensagemRetorno, an alert with every field empty still produces a data
                // line and never the placeholder line.
                tcMensagemRetorno[] listaMsgRetorno = ((GerarNfseRespostaListaNfse)gernfrs.Item).ListaMensagemAlertaRetorno;
                if (listaMsgRetorno != null)
                {
                    // Line breaks are removed from Mensagem and Correcao, as in
                    // ProcessarMensagemRetorno, so each alert stays on one output line.
                    foreach (tcMensagemRetorno tmr in listaMsgRetorno)
                        msg += "MensagemRetorno" + csv + tmr.Codigo + csv
                               + (tmr.Mensagem ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv
                               + (tmr.Correcao ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv + System.Environment.NewLine;
                }
            }

            // Item has a single runtime type, so this branch and the ListaNfse branch above never
            // both run.
            if (gernfrs.Item is ListaMensagemRetorno)
            {
                msgRet += ProcessarListaMensagemRetorno((ListaMensagemRetorno)gernfrs.Item);
            }
            return (nfse + msg + msgRet);
        }

        /// <summary>
        /// Reloads the reply as an XmlDocument, finds GerarNfseResposta/ListaNfse/CompNfse, and
        /// takes the first child of CompNfse. For each child of that node, it rewrites up to three
        /// dates: DataEmissao, Rps/DataEmissao and Competencia. Each date that parses is replaced
        /// by FormatDate output, and each date that fails is logged and replaced by a fixed value.
        /// The result is the document's InnerXml, trimmed.
        /// </summary>
        private static string CorrigeTagsDataTime(string _xml, string _path)
        {
            XmlDocument xmld = new XmlDocument();
            // With no resolver, external resources referenced by the document, such as DTDs, are
            // not fetched while loading.
            xmld.XmlResolver = null;
            // Whitespace is not preserved, so the returned XML loses the original indentation, and
            // whitespace-only nodes do not appear as children.
            xmld.PreserveWhitespace = false;
            xmld.LoadXml(_xml);
            string prefix = xmld.DocumentElement != null ? xmld.DocumentElement.Prefix : string.Empty;

            // The root element's prefix is reused for every step of the path. A root named
            // "ns2:GerarNfseResposta" gives "ns2:GerarNfseResposta/ns2:ListaNfse/ns2:CompNfse",
            // and a root without a prefix gives "GerarNfseResposta/ListaNfse/CompNfse".
            prefix = string.IsNullOrEmpty(prefix) ? string.Empty : prefix + ":";

            string xPath = prefix + "GerarNfseResposta/" + prefix + "ListaNfse/" + prefix + "CompNfse";
            XmlNode _node = SharedUtils.XmlUtils.FindXmlNode(xmld, xPath);
            if (_node != null)
            {
                var culture = System.Globalization.CultureInfo.InvariantCulture;
                // Only the first child node of CompNfse is searched. Any later sibling, such as a
                // cancellation or substitution block, keeps its dates as received.
                _node = _node.FirstChild;
                if (_node != null)
                {
                    // The prefix is read again from this node, so the inner lookups follow the
                    // child's prefix even when it differs from the root's.
                    prefix = string.IsNullOrEmpty(_node.Prefix) ? string.Empty : _node.Prefix + ":";
                    // Each of the three lookups is relative to the current child. A child that
                    // lacks a path is skipped for that date only.
                    foreach (XmlNode child in _node)
                    {
                        xPath = prefix + "DataEmissao";
                        XmlNode _nodeData = SharedUtils.XmlUtils.FindXmlNode(child, xPath);
                        if (_nodeData != null)
                        {
                            DateTime _data;
                            // Parsing uses the invariant culture, so the result does not depend on
                            // the machine's regional settings. Text that cannot be parsed, such as
                            // "abc", goes to the fallback branch.
                            if (DateTime.TryParse(_nodeData.InnerText, culture, System.Globalization.DateTimeStyles.None, out _data))
                                _nodeData.InnerText = SharedUtils.ConvertUtils.FormatDate(_data);
                            else
                            {
                                Log.Error(string.Format("Formato recebido difere do modelo manual ABRASF. Recebido DataEmissao[{0}].Gravando 2000-01-01.", _nodeData.InnerText));
                                // The fallback value replaces the element text, so deserialization
                                // later receives a fixed value instead of the unparsed text.
                                _nodeData.InnerText = "2001-01-01T00:00:00";
                            }
                        }

                        xPath = prefix + "DeclaracaoPrestacaoServico/" + prefix + "InfDeclaracaoPrestacaoServico/" + prefix + "Rps/" + prefix + "DataEmissao";
                        XmlNode _nodeDataEmissao = SharedUtils.XmlUtils.FindXmlNode(child, xPath);
                        if (_nodeDataEmissao != null)
                        {
                            DateTime _data;
                            // The RPS issue date follows the same parse-or-fallback rule, using
                            // its own fixed fallback value.
                            if (DateTime.TryParse(_nodeDataEmissao.InnerText, culture, System.Globalization.DateTimeStyles.None, out _data))
                                _nodeDataEmissao.InnerText = SharedUtils.ConvertUtils.FormatDate(_data);
                            else
                            {
                                Log.Error(string.Format("Formato recebido difere do modelo manual ABRASF. Recebido DataEmissao[{0}]. Gravando 2000-01-01", _nodeDataEmissao.InnerText));
                                _nodeDataEmissao.InnerText = "2000-01-01";
                            }
                        }

                        xPath = prefix + "DeclaracaoPrestacaoServico/" + prefix + "InfDeclaracaoPrestacaoServico/" + prefix + "Competencia";
                        XmlNode _nodeCompetencia = SharedUtils.XmlUtils.FindXmlNode(child, xPath);
                        if (_nodeCompetencia != null)
                        {
                            DateTime _data;
                            // Competence follows the same rule. A failure is logged with the same
                            // message text as the issue date.
                            if (DateTime.TryParse(_nodeCompetencia.InnerText, culture, System.Globalization.DateTimeStyles.None, out _data))
                                _nodeCompetencia.InnerText = SharedUtils.ConvertUtils.FormatDate(_data);
                            else
                            {
                                Log.Error(string.Format("Formato recebido difere do modelo manual ABRASF. Recebido DataEmissao[{0}]. Gravando 2000-01-01", _nodeCompetencia.InnerText));
                                _nodeCompetencia.InnerText = "2000-01-01";
                            }
                        }
                    }
                }
            }
            _xml = xmld.InnerXml.Trim();
            return _xml;
        }
        /// <summary>
        /// Rewrites only the first node returned by GetAllXmlNodes for "Competencia". Any further
        /// Competencia nodes keep their original text. Parsing and fallback follow
        /// CorrigeTagsDataTime, and the same trimmed InnerXml is returned.
        /// </summary>
        private static string CorrigeTagsDataTimeCompetencia(string _xml, string _path)
        {
            XmlDocument xmld = new XmlDocument();
            xmld.XmlResolver = null;
            xmld.PreserveWhitespace = false;
            xmld.LoadXml(_xml);

            var root = xmld.DocumentElement;

            var tags = SharedUtils.XmlUtils.GetAllXmlNodes(xmld, "Competencia");

            // When no Competencia node is found, the document is returned re-serialized without
            // indentation but otherwise unchanged.
            if (tags.Count > 0)
            {
                var node = (XmlNode)tags[0];
                var culture = System.Globalization.CultureInfo.InvariantCulture;
                DateTime _dataemissao;
                if (DateTime.TryParse(node.InnerText, culture, System.Globalization.DateTimeStyles.None, out _dataemissao))
                    node.InnerText = SharedUtils.ConvertUtils.FormatDate(_dataemissao);
                else
                {
                    Log.Error(string.Format("Formato recebido difere do modelo manual ABRASF. Recebido Competencia[{0}].Gravando 2000-01-01.", node.InnerText));
                    node.InnerText = "2001-01-01T00:00:00";
                }
            }
            _xml = xmld.InnerXml.Trim();
            return _xml;
        }

        #endregion

        #region Public functions
        /// <summary>
        /// Preenche a string para gerar o arquivo Protocoloretorno.txt de retorno dos métodos
        /// </summary>
        /// <param name="xmlRetorno">Conteúdo Xml do retorno</param>
        /// <returns></returns>
        internal static string GetProtocolo(string xmlRetorno)
        {
            // The switch matches the root name returned by ObterXmlRoot against exact,
            // case-sensitive strings. Two reply kinds have their dates rewritten before
            // conversion: GerarNfseResposta through CorrigeTagsDataTime, and
            // ConsultarNfseRpsResposta through CorrigeTagsDataTimeCompetencia. The other kinds go
            // to their handlers unchanged.
            switch (ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno))
            {
                case "GerarNfseResposta":
                    xmlRetorno = CorrigeTagsDataTime(xmlRetorno, "Nfse");
                    return retGerarNfseResposta(xmlRetorno);

                case "EnviarLoteRpsSincronoResposta":
                    return retEnviarLoteRpsSincronoResposta(xmlRetorno);

                case "ConsultarLoteRpsResposta":
                    return retConsultarLoteRpsResposta(xmlRetorno);

                case "ConsultarNfseRpsResposta":
                    xmlRetorno = CorrigeTagsDataTimeCompetencia(xmlRetorno, "Nfse");
                    return retConsultarNfseRpsResposta(xmlRetorno);

                case "CancelarNfseResposta":
                    return retCancelarNfseResposta(xmlRetorno);
                // Retornos ENO Easy
                case "RetNfseEasy":
                    {
                        // A reply that is already an error object is deserialized and formatted by
                        // its own MsgErrToStringTxt, without passing through any handler here.
                        RetNfseEasy errEasy = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                        return errEasy.MsgErrToStringTxt();
                    }

                default:
                    {
                        // Any unmatched root returns a fixed error record with code -1046. The
                        // received XML is appended inside a CDATA section, so the caller still
                        // gets the raw reply text.
                        RetNfseEasy errEasy = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                        return errEasy.MsgErrToStringTxt();
                    }
            }
        }
        #endregion
    }


}
