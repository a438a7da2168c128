/*
 * Turns XML replies from an NFS-e web service into pipe-separated text records. GetProtocolo reads
 * the root element name through ProcessarLicencaEasy.ObterXmlRoot and hands the XML to the
 * matching Ret* method. That method deserializes it with LoadObject into the generated response
 * type and appends one text line per protocol, status, invoice, cancellation or message. Every
 * record starts with a tag such as "Protocolo", "Situacao", "NFSe" or "MensagemRetorno", puts the
 * shared csv delimiter after each field, and ends with Environment.NewLine. Message lists all go
 * through ProcessarListaMensagemRetorno and ProcessarMensagemRetorno, so their layout is the same
 * for every response type.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using SharedUtils;
using RenriDex.wsEloTechV201;
using RenriDex.FrameWork;
using RenriDex.EloTechV201;


namespace RenriDex.EloTechV201
{
    /// <summary>
    /// All members shown are static, so callers use the class without creating an instance.
    /// </summary>
    class ProtocoloEloTechV201 : ProjetoBase
    {
        #region Deserialize XML
        /// <summary>
        /// Load the XML formatted message into its corresponding Class
        /// </summary>
        /// <param name="value">String containing the XML message</param>
        /// <param name="objType">Type of the object to be loaded</param>
        /// <returns>Object casted with the type informed</returns>
        internal static object LoadObject(string value, Type objType)
        {
            // fornece serialização a partir e para documentos XML
            XmlSerializer serializer = new XmlSerializer(objType);
            // A null or empty string returns null without reading anything. The Ret* methods read
            // members of the result right away, so they need non-empty XML.
            if (!string.IsNullOrEmpty(value))
            {
                // fornece leitor a partir do texto informado
                StringReader reader = new StringReader(value);
                // XmlSerializer.Deserialize throws InvalidOperationException when the text does
                // not match objType. Nothing here catches it, so the exception reaches the caller
                // of GetProtocolo.
                return serializer.Deserialize(reader);
            }
            else
                return null;
        } 
        #endregion

        /// <summary>
        /// This single delimiter is shared by every record built in this class. Changing it changes
        /// the format of all output lines.
        /// </summary>
        private static string csv = "|";

        #region GetProtocolo

        internal static string GetProtocolo(string xmlRetorno)
        {
            // The root element name is matched exactly and case-sensitively against the case
            // labels. A root with a namespace prefix or different casing falls to the default
            // branch.
            switch (ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno))
            {
                case "EnviarLoteRpsSincronoResposta":
                    return RetEnviarLoteRpsSincronoResposta(xmlRetorno);

                case "ConsultarLoteRpsResposta":
                    return RetConsultarLoteRpsResposta(xmlRetorno);

                case "ConsultarNfseRpsResposta":
                    return RetConsultarNfseRpsResposta(xmlRetorno);

                case "CancelarNfseResposta":
                    return RetCancelarNfseResposta(xmlRetorno);

                // A reply that is already a RetNfseEasy is deserialized as one, and its own
                // MsgErrToStringTxt builds the text.
                case "RetNfseEasy":
                    RetNfseEasy rnfse = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return rnfse.MsgErrToStringTxt();

                default:
                    // An unrecognised root still produces output: code -1046 plus the received XML
                    // wrapped in a CDATA section, rendered the same way as a RetNfseEasy reply.
                    RetNfseEasy rntNfse = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |"
                                                           , " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return rntNfse.MsgErrToStringTxt();
            }

        }
        #endregion

        #region Retorno EnviarLoteRpsSincronoResposta
        /// <summary>
        /// Transforma objeto EnviarLoteRpsSincronoResposta em string, informações separadas por pipes
        /// </summary>
        /// <param name="xml">Serialized EnviarLoteRpsSincronoResposta</param>
        /// <returns>string contendo as informações de protocolo</returns>
        protected static string RetEnviarLoteRpsSincronoResposta(string xml)
        {
            // The three sections are built separately and joined at the end. The output order is
            // therefore protocol, invoices, then messages, whatever order the branches fill them
            // in.
            string protocolo = string.Empty;
            string mensagem = string.Empty;
            string notas = string.Empty;

            EnviarLoteRpsSincronoResposta obj = (EnviarLoteRpsSincronoResposta)LoadObject(xml, typeof(EnviarLoteRpsSincronoResposta));

            string _dataRec = ConvertUtils.FormatDate(obj.DataRecebimento);
            string _numLote = obj.NumeroLote;

            // obj.Item holds exactly one of three alternatives and is tested by runtime type. If
            // none of them matches, only the Protocolo line, when present, is returned.
            if (obj.Item is EnviarLoteRpsSincronoRespostaListaNfse)
            {
                tcCompNfse[] rCompNfse = ((EnviarLoteRpsSincronoRespostaListaNfse)obj.Item).CompNfse;
                foreach (tcCompNfse tCompNfse in rCompNfse)
                {
                    // An NFSe record has ten fields: the tag, Numero, CodigoVerificacao, emission
                    // date, and RPS Tipo, Serie and Numero. Three more follow below: cancellation
                    // date, NfseSubstituida and NfseSubstituidora. With no cancellation or
                    // substitution the line looks like "NFSe|123|ABC|<date>|1|A|45||||".
                    notas += "NFSe" + csv + tCompNfse.Nfse.InfNfse.Numero + csv + tCompNfse.Nfse.InfNfse.CodigoVerificacao
                             + csv + ConvertUtils.FormatDate(tCompNfse.Nfse.InfNfse.DataEmissao)
                              + csv + tCompNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo
                              + csv + tCompNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie
                              + csv + tCompNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;

                    // Cancellation data is optional. The else branch still writes the delimiter,
                    // so later columns keep fixed positions.
                    if ((tCompNfse.NfseCancelamento != null) && (tCompNfse.NfseCancelamento.ConfirmacaoCancelamento != null))
                        notas += ConvertUtils.FormatDate(tCompNfse.NfseCancelamento.ConfirmacaoCancelamento.DataHora) + csv;
                    else
                        notas += csv;

                    // String concatenation turns a null NfseSubstituida into an empty field, so no
                    // null check is needed here.
                    notas += tCompNfse.Nfse.InfNfse.NfseSubstituida + csv;

                    if ((tCompNfse.NfseSubstituicao != null) && (tCompNfse.NfseSubstituicao.SubstituicaoNfse != null))
                        notas += tCompNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else
                        notas += csv;

                    notas += System.Environment.NewLine;

                }
                // Alert messages are appended once for the whole batch, after the invoices.
                mensagem += ProcessarMensagemRetorno(((EnviarLoteRpsSincronoRespostaListaNfse)obj.Item).ListaMensagemAlertaRetorno);
            }
            else if (obj.Item is ListaMensagemRetornoLote)
            {
                // Each MensagemRetornoLote record carries the RPS Tipo, Serie and Numero, followed
                // by Codigo and Mensagem. Mensagem is written as received, with no line-break
                // stripping.
                foreach (tcMensagemRetornoLote tMensagemLote in ((ListaMensagemRetornoLote)obj.Item).MensagemRetornoLote)
                {
                    mensagem += "MensagemRetornoLote" + csv + tMensagemLote.IdentificacaoRps.Tipo
                                + csv + tMensagemLote.IdentificacaoRps.Serie
                                + csv + tMensagemLote.IdentificacaoRps.Numero
                                + csv + tMensagemLote.Codigo
                                + csv + tMensagemLote.Mensagem
                                + csv + System.Environment.NewLine;
                }
            }
            else if (obj.Item is ListaMensagemRetorno)
            {
                // The general message list shares its layout and empty-list placeholder with the
                // other responses through ProcessarListaMensagemRetorno.
                mensagem += ProcessarListaMensagemRetorno((ListaMensagemRetorno)obj.Item);
            }
            // Concatenating two null strings gives "", so the Protocolo line is skipped only when
            // both values are null or empty. The lot number fills both the second and fourth
            // fields: lot "15" with an empty date gives "Protocolo|15||15|".
            if ((_dataRec + _numLote).Length > 0)
                protocolo += "Protocolo" + csv + _numLote + csv + _dataRec + csv + _numLote + csv + System.Environment.NewLine;
            return protocolo + notas + mensagem;
        }

        #endregion

        #region Retorno ConsultarLoteRpsResposta
        /// <summary>
        /// Transforma objeto ConsultarLoteRpsResposta em string, informações separadas por pipes
        /// </summary>
        /// <param name="xml">Serialized ConsultarLoteRpsResposta</param>
        /// <returns>string contendo as informações de protocolo</returns>
        private static string RetConsultarLoteRpsResposta(string xml)
        {
            string notas = string.Empty;
            string mensagem = string.Empty;
            string situacao = string.Empty;

            // Unlike the synchronous send, this reply carries a processing status. The status line
            // is written before any messages or invoices.
            ConsultarLoteRpsResposta obj = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));
            /* 1 - Não Recebido            
             * 2 - Não Processado           
             * 3 - Processado com Erro            
             * 4 - Processado com Sucesso
             */
            switch (obj.Situacao.ToString())
            {
                // Each case writes the tag, an empty field, the code and its description; for
                // example, 4 gives "Situacao||4|Processado com Sucesso|". Text that matches none
                // of "1" to "4" adds no Situacao line.
                case "1":
                    situacao += "Situacao" + csv + "" + csv + "1" + csv + "Não Recebido" + csv + System.Environment.NewLine;
                    break;
                case "2":
                    situacao += "Situacao" + csv + "" + csv + "2" + csv + "Não Processado" + csv + System.Environment.NewLine;
                    break;
                case "3":
                    situacao += "Situacao" + csv + "" + csv + "3" + csv + "Processado com Erro" + csv + System.Environment.NewLine;
                    break;
                case "4":
                    situacao += "Situacao" + csv + "" + csv + "4" + csv + "Processado com Sucesso" + csv + System.Environment.NewLine;
                    break;
            }

            // The same three Item alternatives as the synchronous send are tested, in a different
            // order. Only one can match, so the order does not change the result.
            if (obj.Item is ListaMensagemRetorno)
            {
                mensagem += ProcessarListaMensagemRetorno((ListaMensagemRetorno)obj.Item);
            }
            else if (obj.Item is ListaMensagemRetornoLote)
            {
                foreach (tcMensagemRetornoLote tMensagemLote in ((ListaMensagemRetornoLote)obj.Item).MensagemRetornoLote)
                {
                    mensagem += "MensagemRetornoLote" + csv + tMensagemLote.IdentificacaoRps.Tipo
                                + csv + tMensagemLote.IdentificacaoRps.Serie
                                + csv + tMensagemLote.IdentificacaoRps.Numero
                                + csv + tMensagemLote.Codigo
                                + csv + tMensagemLote.Mensagem
                                + csv + System.Environment.NewLine;
                }
            }
            else if (obj.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                // Invoice records use exactly the same column layout as
                // RetEnviarLoteRpsSincronoResposta, so one parser can read both outputs.
                foreach (tcCompNfse tCompNfse in ((ConsultarLoteRpsRespostaListaNfse)obj.Item).CompNfse)
                {
                    notas += "NFSe" + csv + tCompNfse.Nfse.InfNfse.Numero + csv + tCompNfse.Nfse.InfNfse.CodigoVerificacao
                             + csv + ConvertUtils.FormatDate(tCompNfse.Nfse.InfNfse.DataEmissao)
                              + csv + tCompNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo
                              + csv + tCompNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie
                              + csv + tCompNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;

                    if ((tCompNfse.NfseCancelamento != null) && (tCompNfse.NfseCancelamento.ConfirmacaoCancelamento != null))
                        notas += ConvertUtils.FormatDate(tCompNfse.NfseCancelamento.ConfirmacaoCancelamento.DataHora) + csv;
                    else
                        notas += csv;

                    notas += tCompNfse.Nfse.InfNfse.NfseSubstituida + csv;

                    if ((tCompNfse.NfseSubstituicao != null) && (tCompNfse.NfseSubstituicao.SubstituicaoNfse != null))
                        notas += tCompNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else
                        notas += csv;

                    notas += System.Environment.NewLine;
                }
            }
            // The output order here is status, messages, then invoices. This differs from the
            // synchronous send, which puts invoices before messages.
            return situacao + mensagem + notas;
        }

        #endregion

        #region Retorno ConsultarNfseRpsResposta
        /// <summary>
        /// A query by RPS returns either a message list or a single tcCompNfse. At most one NFSe
        /// record comes out, and an Item of any other type yields an empty string.
        /// </summary>
        private static string RetConsultarNfseRpsResposta(string xml)
        {
            string Notas = string.Empty;
            string mensagem = string.Empty;

            ConsultarNfseRpsResposta obj = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

            if (obj.Item is ListaMensagemRetorno)
            {
                mensagem = ProcessarListaMensagemRetorno((ListaMensagemRetorno)obj.Item);
            }
            
            else if (obj.Item is tcCompNfse)
            {
                tcCompNfse tCompNfse = (tcCompNfse)obj.Item;
                // This uses the same ten-field NFSe layout as the batch responses. It is written
                // once, with no loop.
                Notas += "NFSe" + csv + tCompNfse.Nfse.InfNfse.Numero + csv + tCompNfse.Nfse.InfNfse.CodigoVerificacao
                             + csv + ConvertUtils.FormatDate(tCompNfse.Nfse.InfNfse.DataEmissao)
                              + csv + tCompNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo
                              + csv + tCompNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie
                              + csv + tCompNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;

                if ((tCompNfse.NfseCancelamento != null) && (tCompNfse.NfseCancelamento.ConfirmacaoCancelamento != null))
                    Notas += ConvertUtils.FormatDate(tCompNfse.NfseCancelamento.ConfirmacaoCancelamento.DataHora) + csv;
                else
                    Notas += csv;

                Notas += tCompNfse.Nfse.InfNfse.NfseSubstituida + csv;

                if ((tCompNfse.NfseSubstituicao != null) && (tCompNfse.NfseSubstituicao.SubstituicaoNfse != null))
                    Notas += tCompNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else
                    Notas += csv;

                Notas += System.Environment.NewLine;
                
            }
            // At most one of the two parts is non-empty, because the Item branches exclude each
            // other.
            return mensagem + Notas;
        }
        #endregion

        #region Retorno CancelarNfseResposta
        /// <summary>
        /// Produces either the message records or one Cancelamento record.
        /// </summary>
        private static string RetCancelarNfseResposta(string xml)
        {
            string mensagem = string.Empty;
            CancelarNfseResposta obj = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));

            if (obj.Item is ListaMensagemRetorno)
            {
                mensagem += ProcessarListaMensagemRetorno((ListaMensagemRetorno)obj.Item);
            }
            else
            {
                // Any Item that is not a ListaMensagemRetorno is cast straight to
                // tcRetCancelamento. The cancellation confirmation and its pedido are then read
                // without null checks.
                tcRetCancelamento tcCancelamento = (tcRetCancelamento)obj.Item;
                // The fields are tag, date, CodigoCancelamento, an empty field, Numero and another
                // empty field. string.Empty + string.Empty adds a single empty column, for example
                // "Cancelamento|<date>|2||987||".
                mensagem += "Cancelamento|" + ConvertUtils.FormatDate(tcCancelamento.NfseCancelamento.ConfirmacaoCancelamento.DataHora) + csv +
                                              tcCancelamento.NfseCancelamento.ConfirmacaoCancelamento.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv +
                                              string.Empty + string.Empty + csv + 
                                              tcCancelamento.NfseCancelamento.ConfirmacaoCancelamento.Pedido.InfPedidoCancelamento.Numero + csv +
                                              string.Empty + csv + System.Environment.NewLine;

            }
            return mensagem;
        }
        #endregion

        #region ProcessarMensagemRetorno
                    
        /// <summary>
        /// A null array returns "". An empty array also returns "", because the loop never runs, so
        /// neither case gets the placeholder line.
        /// </summary>
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            string mensagem = string.Empty;
            string removeCr = string.Empty;

            if (tcMsgRet == null)
                return "";

            foreach (tcMensagemRetorno tMsgRet in tcMsgRet)
            {

                // A message is printed as-is when it has a Mensagem, or when it has either a
                // Codigo or a Correcao. Only an entry with all three null or empty falls to the
                // placeholder line. When Mensagem is null but Codigo or Correcao is set, the
                // message field is left empty.
                if (!(string.IsNullOrEmpty(tMsgRet.Codigo) && string.IsNullOrEmpty(tMsgRet.Correcao)) || !string.IsNullOrEmpty(tMsgRet.Mensagem))
                {
                    // CR/LF, LF and CR are stripped in that order so a message spanning several
                    // lines stays on one output line; "a\r\nb" becomes "ab", not "a" plus a stray
                    // break. Both Mensagem and Correcao are null-checked here.
                    mensagem += "MensagemRetorno" + csv + tMsgRet.Codigo + csv
                            + ((tMsgRet.Mensagem != null) ? tMsgRet.Mensagem.Replace("\r\n", removeCr).Replace("\n", removeCr).Replace("\r", removeCr) : string.Empty) + csv
                            + ((tMsgRet.Correcao != null) ? tMsgRet.Correcao.Replace("\r\n", removeCr).Replace("\n", removeCr).Replace("\r", removeCr) : string.Empty) + csv
                            + System.Environment.NewLine;
                }
                else
                {
                    // Inline markers such as "<Codigo>Nenhum" sit inside the fields themselves.
                    // The text matches ProcessarListaMensagemRetorno, so a blank entry and a
                    // missing list look the same to consumers.
                    mensagem += "MensagemRetorno" + csv + "<Codigo>" + "Nenhum" + csv + "<Mensagem>" + "Vazia" + csv + "<Correcao>" + "Vazia...Retorno do Município sem informações." + csv
                         + System.Environment.NewLine;
                }
            }

            return mensagem;
        }

        /// <summary>
        /// lmr itself is dereferenced, so it must not be null. Only a null MensagemRetorno array
        /// gets the placeholder; an empty array gives no output.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            string mensagem = string.Empty;
            if (lmr.MensagemRetorno != null)
            {
                mensagem += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                // This is the same placeholder as in ProcessarMensagemRetorno. If one is changed,
                // the other must be changed too, or the two empty cases will be formatted
                // differently.
                mensagem += "MensagemRetorno" + csv + "<Codigo>" + "Nenhum" + csv + "<Mensagem>" + "Vazia" + csv + "<Correcao>" + "Vazia...Retorno do Município sem informações." + csv
                     + System.Environment.NewLine;
            }
            return mensagem;
        }
        #endregion

    }
}
