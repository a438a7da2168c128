/*
 * Turns the V100 XML replies of the municipal NFS-e web service into pipe-separated text rows.
 * GetProtocolo reads the root element name and passes the whole XML to one ret* method. That
 * method deserializes it with LoadObject into the matching PronimV100 class and walks the result.
 * Each row starts with a tag such as Protocolo, NFSe, Cancelamento, Situacao or MensagemRetorno,
 * and every value is followed by csv. Message lists from every reply type go through
 * ProcessarListaMensagemRetorno and ProcessarMensagemRetorno, so error rows share one layout
 * across calls.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using log4net;
using RenriDex.FrameWork;
using RenriDex.PronimV100;
using SharedUtils;

namespace RenriDex.PronimV202
{
    /// <summary>
    /// Every member shown is static, so no state is kept per instance; the separator is the only
    /// field.
    /// </summary>
    class ProtocoloPronimV100:ProjetoBase
    {
        /// <summary>
        /// Separator written after every value, the last one on a row included, so a row with three
        /// values ends in three pipes. The placeholder texts elsewhere hard-code the same
        /// character, so changing this value alone would give rows with mixed separators.
        /// </summary>
        static string csv = "|";

        
        #region carrega objeto serializado

        /// <summary>
        /// Builds a new XmlSerializer for objType on each call and deserializes the whole string. A
        /// null or empty value returns null without parsing. Callers cast the result directly, so
        /// they must pass the type whose root element matches the XML, as GetProtocolo arranges by
        /// dispatching on the root name.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            XmlSerializer serializer = new XmlSerializer(objType);
            if (!String.IsNullOrEmpty(value))
            {
                var reader = new StringReader(value);
                return serializer.Deserialize(reader);
            }
            return null;
        }
        #endregion //carrega objeto serializado


        /// <summary>
        /// Processar Mensagem de Retorno do processamento do EnviarLoteRps do Municipio
        /// </summary>
        /// <param name="tcMsgRet">objeto com a sequencia de erros do WebSevice do municipio</param>
        private static string ProcessarMensagemRetorno(PronimV100.tcMensagemRetorno[] tcMsgRet)
        {
            // constr is the replacement for line breaks; being empty, the pieces of a multi-line
            // text are joined with nothing between them.
            string erros = String.Empty;
            string constr = String.Empty;
            string Codigo;
            string Mensagem;
            string Correcao;

            // One output line is produced per message, so the number of lines equals the array
            // length; the caller checks the array for null before passing it.
            foreach (PronimV100.tcMensagemRetorno mr in tcMsgRet)
            {
                // A full row is written unless Codigo, Correcao and Mensagem are all null or
                // empty. Example: Codigo "E10", Mensagem "Falha\r\nlinha" and a null Correcao give
                // MensagemRetorno|E10|Falhalinha|| followed by a line break.
                if (!(String.IsNullOrEmpty(mr.Codigo) && String.IsNullOrEmpty(mr.Correcao)) ||
                    !String.IsNullOrEmpty(mr.Mensagem))
                {
                    Codigo    = mr.Codigo + csv;
                    // This branch can be reached with a Codigo and a null Mensagem, which then
                    // emits an empty field. Line breaks are removed so that one message always stays on
                    // one output line.
                    Mensagem  = (mr.Mensagem != null ? mr.Mensagem.Replace("\r\n", constr).Replace("\n", constr).Replace("\r", constr) : String.Empty) + csv;
                    // Correcao gets the same line-break removal, and null becomes an empty field,
                    // so a row always has three fields after the tag.
                    Correcao  = (mr.Correcao != null ? mr.Correcao.Replace("\r\n", constr).Replace("\n", constr).Replace("\r", constr) : String.Empty) + csv;
                    erros += "MensagemRetorno" + csv + Codigo + Mensagem + Correcao + Environment.NewLine;
                }
                else
                {
                    // All three values are empty, so a fixed placeholder row is written instead,
                    // which still keeps one line per message.
                    erros += "MensagemRetorno" + csv + "<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações." + csv + Environment.NewLine;
                }
            }
            return erros;
            
        }

        /// <summary>
        /// Processa objeto ListaMensagemRetorno
        /// </summary>
        /// <param name="lmr">objeto ListaMensagemRetorno serealizado</param>
        private static string ProcessarListaMensagemRetorno(PronimV100.ListaMensagemRetorno lmr)
        {
            string LstMsgRet = String.Empty;
            
            // A list element without MensagemRetorno children still yields one placeholder row,
            // with the same text that ProcessarMensagemRetorno writes for an all-empty message.
            if (lmr.MensagemRetorno != null)
            {
                LstMsgRet += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                LstMsgRet += "MensagemRetorno" + csv + "<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações." + csv + Environment.NewLine;
            }
            return LstMsgRet;
        }

        /// <summary>
        /// Processa objeto EnviarLoteRpsResposta
        /// </summary>
        /// <param name="xml">retorno do municipio no formato xml</param>
        private static string retEnviarLoteRpsResposta(string xml)
        {
            string retorno   = String.Empty;
            string LstMsgRet = String.Empty;

            
            // Items and ItemsElementName are parallel arrays: the element name at index i tells
            // which choice Items[i] holds and therefore which type it must be cast to.
            PronimV100.EnviarLoteRpsResposta enviarLoteRpsResposta = (PronimV100.EnviarLoteRpsResposta)LoadObject(xml, typeof(PronimV100.EnviarLoteRpsResposta));
            string Protocolo      = String.Empty;
            string DataRecebimento= String.Empty;
            string NumeroLote     = String.Empty;
            for (int i = 0; i < enviarLoteRpsResposta.Items.Length; i++)
            {
                switch (enviarLoteRpsResposta.ItemsElementName[i])
                {
                    case PronimV100.ItemsChoiceType3.Protocolo:
                        Protocolo = (string)enviarLoteRpsResposta.Items[i];
                        break;
                    case PronimV100.ItemsChoiceType3.DataRecebimento:
                        // The date is rendered by ConvertUtils.FormatDate, not by
                        // DateTime.ToString, so the text layout comes from that helper.
                        if(!String.IsNullOrEmpty(((DateTime)enviarLoteRpsResposta.Items[i]).ToString()))
                            DataRecebimento = ConvertUtils.FormatDate((DateTime)enviarLoteRpsResposta.Items[i]);
                        break;
                    case PronimV100.ItemsChoiceType3.NumeroLote:
                        NumeroLote = (string)enviarLoteRpsResposta.Items[i];
                        break;
                    // Messages are collected apart and placed after the Protocolo row in the
                    // returned text.
                    case PronimV100.ItemsChoiceType3.ListaMensagemRetorno:
                        LstMsgRet += ProcessarListaMensagemRetorno((PronimV100.ListaMensagemRetorno)enviarLoteRpsResposta.Items[i]);
                        break;
                }
            }

            // The Protocolo row is written only when at least one of the three values is
            // non-empty; its field order is NumeroLote, DataRecebimento, Protocolo. Example:
            // NumeroLote "15", no date and Protocolo "ABC" give Protocolo|15||ABC| and a line
            // break.
            if ((Protocolo + DataRecebimento + NumeroLote).Length > 0)
                retorno = "Protocolo" + csv + NumeroLote+ csv + DataRecebimento + csv + Protocolo + csv + Environment.NewLine;
           
            return retorno + LstMsgRet;
        }

        /// <summary>
        /// Processa objeto ConsultarSituacaoLoteRpsResposta
        /// </summary>
        /// <param name="xml">retorno do muncipio no formato xml</param>
        private static string retConsultarSituacaoLoteRpsResposta(string xml)
        {
            string retorno      = String.Empty;
            // The header starts as the Situacao tag and gains one field per string item in
            // document order; an empty string becomes a single space so that the column still
            // exists.
            string Cabecalho    = "Situacao" + csv;
            string LstMsgRet    = String.Empty;
            string Conteudo     = String.Empty;


            PronimV100.ConsultarSituacaoLoteRpsResposta cslrr = (PronimV100.ConsultarSituacaoLoteRpsResposta)LoadObject(xml, typeof(PronimV100.ConsultarSituacaoLoteRpsResposta));
            foreach (object item in cslrr.Items)
            {
                if (item is PronimV100.ListaMensagemRetorno)
                {
                    // A message list clears whatever header has been built so far; string items
                    // read after it start a new header without the Situacao tag.
                    Cabecalho = String.Empty;
                    LstMsgRet += ProcessarListaMensagemRetorno((PronimV100.ListaMensagemRetorno)item);
                    continue;
                }
                if (item is string)
                {
                    Cabecalho += (!String.IsNullOrEmpty(item.ToString()) ? item + csv : " " + csv);
                    continue;
                }

                // The situation code arrives as a signed byte; codes 1 to 4 get a text label after
                // the number, and any other value is written alone. Example: a string item "42"
                // then code 3 return Situacao|42|3|Processado com Erro| and a line break, since
                // the header carries no line break of its own and joins the content row.
                if (item is SByte)
                {
                    switch (item.ToString())
                    {
                        case "1":
                            Conteudo += "1" + csv + "Não Recebido" + csv;
                            break;
                        case "2":
                            Conteudo += "2" + csv + "Não Processado" + csv;
                            break;
                        case "3":
                            Conteudo += "3" + csv + "Processado com Erro" + csv;
                            break;
                        case "4":
                            Conteudo += "4" + csv + "Processado com Sucesso" + csv;
                            break;
                        default:
                            Conteudo += item + csv;
                            break;
                    }
                    // retorno is replaced, not appended, but Conteudo accumulates, so after
                    // several codes the last assignment still holds all of them on one line.
                    retorno = Conteudo + Environment.NewLine;
                }
            }

            // Header and situation form the first row; message rows follow.
            return Cabecalho + retorno + LstMsgRet;

        }


        /// <summary>
        /// Processa objeto ConsultarLoteRpsResposta
        /// </summary>
        /// <param name="xml">retorno do muncipio no formato xml</param>
        private static string retConsultarLoteRpsResposta(string xml)
        {
            string retorno      = String.Empty;
            string LstMsgRet    = String.Empty;

            PronimV100.ConsultarLoteRpsResposta clrr = (PronimV100.ConsultarLoteRpsResposta)LoadObject(xml, typeof(PronimV100.ConsultarLoteRpsResposta));
            // The reply holds one of three shapes; an Item of any other type, or a null Item,
            // matches no branch and yields an empty string.
            if (clrr.Item is PronimV100.ListaMensagemRetorno)
            {
                LstMsgRet += ProcessarListaMensagemRetorno((PronimV100.ListaMensagemRetorno)clrr.Item);
            }
            else if (clrr.Item is PronimV100.ListaMensagemRetornoLote)
            {
                // Per-RPS errors: each row carries the RPS Tipo, Serie and Numero before Codigo
                // and Mensagem, so a caller can match the error to the RPS it refers to.
                foreach (PronimV100.tcMensagemRetornoLote MRL in ((PronimV100.ListaMensagemRetornoLote)clrr.Item).MensagemRetorno)
                {
                    LstMsgRet += "MensagemRetornoLote" + csv +
                                 MRL.IdentificacaoRps.Tipo + csv +
                                 MRL.IdentificacaoRps.Serie + csv +
                                 MRL.IdentificacaoRps.Numero + csv +
                                 MRL.Codigo + csv +
                                 MRL.Mensagem + csv + Environment.NewLine;

                }
            }
            else if (clrr.Item is PronimV100.ConsultarLoteRpsRespostaListaNfse)
            {
                foreach (var CNfse in ((PronimV100.ConsultarLoteRpsRespostaListaNfse)clrr.Item).CompNfse)
                {
                    // Each NFSe row has nine fields after the tag: Numero, CodigoVerificacao,
                    // DataEmissao, RPS Tipo, Serie and Numero, cancellation date, NfseSubstituida
                    // and NfseSubstituidora. Absent optional parts still write an empty field, so
                    // later columns keep their position.
                    retorno += "NFSe" + csv + CNfse.Nfse.InfNfse.Numero + csv +
                                             CNfse.Nfse.InfNfse.CodigoVerificacao + csv +
                                             ConvertUtils.FormatDate(CNfse.Nfse.InfNfse.DataEmissao) + csv +
                                             CNfse.Nfse.InfNfse.IdentificacaoRps.Tipo + csv +
                                             CNfse.Nfse.InfNfse.IdentificacaoRps.Serie + csv +
                                             CNfse.Nfse.InfNfse.IdentificacaoRps.Numero + csv;

                    // The cancellation date is written only when both NfseCancelamento and its
                    // Confirmacao are present; otherwise the field stays empty.
                    if (CNfse.NfseCancelamento != null && CNfse.NfseCancelamento.Confirmacao != null)
                        retorno += ConvertUtils.FormatDate(CNfse.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv;
                    else
                        retorno += csv;

                    retorno += CNfse.Nfse.InfNfse.NfseSubstituida + csv;

                    if (CNfse.NfseSubstituicao != null && CNfse.NfseSubstituicao.SubstituicaoNfse != null)
                        retorno += CNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else
                        retorno += csv;



                    retorno += Environment.NewLine;
                }
            }

            // Message rows are placed before NFSe rows in the result.
            return LstMsgRet + retorno;

        }


        /// <summary>
        /// Processa objeto retCancelarNfseResposta
        /// </summary>
        /// <param name="xml">retorno do muncipio no formato xml</param>
        private static string retCancelarNfseResposta(string xml)
        {
            string retorno = String.Empty;
            PronimV100.CancelarNfseResposta cancelarNfseResposta = (PronimV100.CancelarNfseResposta)LoadObject(xml, typeof(PronimV100.CancelarNfseResposta));

            // On failure the reply carries a message list. Otherwise the Item is cast to
            // RetCancelamento, and its NfseCancelamento array yields one Cancelamento row per
            // entry.
            if (cancelarNfseResposta.Item is PronimV100.ListaMensagemRetorno)
            {
                retorno += ProcessarListaMensagemRetorno((PronimV100.ListaMensagemRetorno)cancelarNfseResposta.Item);
            }
            else
            {
                PronimV100.RetCancelamento rc = (PronimV100.RetCancelamento)cancelarNfseResposta.Item;

                foreach (var nfc in rc.NfseCancelamento)
                {
                    // Row fields: cancellation date, CodigoCancelamento, then the Cnpj,
                    // InscricaoMunicipal, Numero and CodigoMunicipio that identify the cancelled
                    // note.
                    retorno += "Cancelamento" + csv +
                               ConvertUtils.FormatDate(nfc.Confirmacao.DataHoraCancelamento) + csv +
                               nfc.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv +
                               nfc.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj + csv +
                               nfc.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv +
                               nfc.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv +
                               nfc.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv + Environment.NewLine;
                }
                
            }

           
            return retorno;

        }

        /// <summary>
        /// Processa objeto retConsultarNfseRpsResposta
        /// </summary>
        /// <param name="xml">retorno do muncipio no formato xml</param>
        private static string retConsultarNfseRpsResposta(string xml)
        {
            string retorno = String.Empty;
            string LstMsgRet = String.Empty;

            PronimV100.ConsultarNfseRpsResposta consultarNfseRpsResposta = (PronimV100.ConsultarNfseRpsResposta)LoadObject(xml, typeof(PronimV100.ConsultarNfseRpsResposta));

            if (consultarNfseRpsResposta.Item is PronimV100.ListaMensagemRetorno)
            {
                // An error list and a found note are alternatives; the result holds either message
                // rows or a single NFSe row in the nine-field layout.
                LstMsgRet = ProcessarListaMensagemRetorno((PronimV100.ListaMensagemRetorno)consultarNfseRpsResposta.Item);
            }
            else if (consultarNfseRpsResposta.Item is PronimV100.tcCompNfse)
            {
                var item = (PronimV100.tcCompNfse)consultarNfseRpsResposta.Item;
                retorno += "NFSe" + csv +
                           item.Nfse.InfNfse.Numero + csv +
                           item.Nfse.InfNfse.CodigoVerificacao + csv +
                           ConvertUtils.FormatDate(item.Nfse.InfNfse.DataEmissao) + csv +
                           item.Nfse.InfNfse.IdentificacaoRps.Tipo + csv +
                           item.Nfse.InfNfse.IdentificacaoRps.Serie + csv +
                           item.Nfse.InfNfse.IdentificacaoRps.Numero + csv;

                if (item.NfseCancelamento != null && item.NfseCancelamento.Confirmacao != null)
                    retorno += ConvertUtils.FormatDate(item.NfseCancelamento.Confirmacao.DataHoraCancelamento) + csv;
                else
                    retorno += csv;

                retorno += item.Nfse.InfNfse.NfseSubstituida + csv;

                if (item.NfseSubstituicao != null && item.NfseSubstituicao.SubstituicaoNfse != null)
                    retorno += item.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else
                    retorno += csv;

                retorno += Environment.NewLine;
            }

            return LstMsgRet + retorno;

        }


        /// <summary>
        /// Processa objeto XML retornado pela prefeitura
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            // Dispatch is by the root element name from ProcessarLicencaEasy.ObterXmlRoot; the
            // chosen handler then parses the same XML string again with its own type.
            string _root = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);

            switch (_root)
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
                case "RetNfseEasy":
                    // A RetNfseEasy root is an error reply in the program's own format, which
                    // MsgErrToStringTxt turns into text.
                    var retNfseEasyRNFS = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return retNfseEasyRNFS.MsgErrToStringTxt();
                default:
                    // Unknown roots are not parsed; the raw XML is wrapped in a CDATA section
                    // inside a RetNfseEasy error, so the caller still receives the municipal reply
                    // as text.
                    var msgRet = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |",
                        " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return msgRet.MsgErrToStringTxt();
            }
        }

    }
}
