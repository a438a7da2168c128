/*
 * Turns the V202 XML replies of the municipal NFS-e web service into the same pipe-separated text
 * rows as the V100 handler, and also handles synchronous lot sending and single-note generation.
 * GetProtocolo picks a Ret* method by root element name. Each method deserializes the XML through
 * LoadObject, inspects the choice item of the reply and builds Protocolo, NFSe, Cancelamento,
 * NfseSubstituicao and MensagemRetorno rows. Error lists pass through
 * ProcessarListaMensagemRetorno and ProcessarMensagemRetorno, which in this version trim each
 * field and accept a null array. RPS identification comes from the note's
 * DeclaracaoPrestacaoServico path, and cancellation times come from Confirmacao.DataHora.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using log4net;
using RenriDex.FrameWork;
using RenriDex.PronimV202;
using SharedUtils;
using RenriDex.srPronimV202;

namespace RenriDex.PronimV202
{
    /// <summary>
    /// The Ret* handlers are protected static, so a derived class can call them; GetProtocolo is
    /// the internal entry point.
    /// </summary>
    class ProtocoloPronimV202:ProjetoBase
    {
        /// <summary>
        /// Appended after every field, the last one on a row included; the placeholder texts repeat
        /// the same character literally.
        /// </summary>
        private const string Csv = "|";

        /// <summary>
        /// One logger shared by the whole class, registered under the name ProtocoloPronimV202.
        /// </summary>
        internal static readonly ILog log = LogManager.GetLogger("ProtocoloPronimV202");
        
        #region carrega objeto serializado

        /// <summary>
        /// Same contract as in the V100 handler: a fresh XmlSerializer per call, null for a null or
        /// empty string, and the caller casts the result to the type it passed.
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
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            string erros = String.Empty;
            string constr = String.Empty;
            string Codigo;
            string Mensagem;
            string Correcao;

            // A null array yields no rows. RetEnviarLoteRpsResposta and the alert lists pass
            // MensagemRetorno arrays here directly, without the null check made in
            // ProcessarListaMensagemRetorno.
            if (tcMsgRet == null) return "";
            
            foreach (tcMensagemRetorno mr in tcMsgRet)
            {
                // A row is written unless Codigo, Correcao and Mensagem are all null or empty.
                // Example: Codigo " E10 ", Mensagem " Falha\nlinha " and a null Correcao give
                // MensagemRetorno|E10|Falhalinha||. The line breaks are removed before the trim,
                // so only the outer spaces are dropped.
                if (!(String.IsNullOrEmpty(mr.Codigo) && String.IsNullOrEmpty(mr.Correcao)) ||
                    !String.IsNullOrEmpty(mr.Mensagem))
                {
                    // Unlike V100, Codigo is trimmed; a null Codigo becomes an empty field.
                    Codigo    = (mr.Codigo != null ? mr.Codigo.Trim() : String.Empty) + Csv;
                    Mensagem  = (mr.Mensagem != null ? mr.Mensagem.Replace("\r\n", constr).Replace("\n", constr).Replace("\r", constr).Trim() : String.Empty) + Csv;
                    Correcao  = (mr.Correcao != null ? mr.Correcao.Replace("\r\n", constr).Replace("\n", constr).Replace("\r", constr).Trim() : String.Empty) + Csv;
                    erros += "MensagemRetorno" + Csv + Codigo + Mensagem + Correcao + Environment.NewLine;
                }
                else
                {
                    // All values are empty, so the fixed placeholder row keeps one line per
                    // message.
                    erros += "MensagemRetorno" + Csv + "<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações." + Csv + Environment.NewLine;
                }
            }
            return erros;
        }

        /// <summary>
        /// Processa objeto ListaMensagemRetorno
        /// </summary>
        /// <param name="lmr">objeto ListaMensagemRetorno serealizado</param>
        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            string LstMsgRet = String.Empty;
            
            // A list without messages yields one placeholder row, so the caller sees a row even
            // when the list element is empty.
            if (lmr.MensagemRetorno != null)
            {
                LstMsgRet += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                LstMsgRet += "MensagemRetorno" + Csv + "<Codigo>Nenhum|<Mensagem>Vazia|<Correcao>Vazia...Retorno do Município sem informações." + Csv + Environment.NewLine;
            }
            return LstMsgRet;
        }

        #region Retorno Envio de RPS

        /// <summary>
        /// Processa objeto retEnviarLoteRpsResposta
        /// </summary>
        /// <param name="xml">retorno do municipio no formato xml</param>
        protected static string RetEnviarLoteRpsResposta(string xml)
        {
            string retorno      = String.Empty;
            string LstMsgRet    = String.Empty;
            string Protocolo    = String.Empty;
            string DataRecebimento = String.Empty;
            string NumeroLote    = String.Empty;

            // A null result, from an empty xml string, skips the loop, and the method returns an
            // empty string.
            EnviarLoteRpsResposta enviarLoteRpsResposta = (EnviarLoteRpsResposta)LoadObject(xml, typeof(EnviarLoteRpsResposta));

            if (enviarLoteRpsResposta != null)
            {
                var i = 0;
                // Walks ItemsElementName and uses the counter i to read the matching entry of the
                // parallel Items array; both must advance together, or a value would be cast to
                // the wrong type.
                foreach (var t in enviarLoteRpsResposta.ItemsElementName)
                {
                    switch (t)
                    {
                        case ItemsChoiceType3.DataRecebimento:
                            DataRecebimento = ConvertUtils.FormatDate((DateTime)enviarLoteRpsResposta.Items[i]);
                            break;
                        case ItemsChoiceType3.NumeroLote:
                            NumeroLote = enviarLoteRpsResposta.Items[i].ToString();
                            break;
                        case ItemsChoiceType3.Protocolo:
                            Protocolo = enviarLoteRpsResposta.Items[i].ToString();
                            break;
                        // The message array goes straight to ProcessarMensagemRetorno, so a list
                        // without messages adds nothing here, whereas
                        // ProcessarListaMensagemRetorno would write a placeholder row for it.
                        case ItemsChoiceType3.ListaMensagemRetorno:
                            LstMsgRet += ProcessarMensagemRetorno(((ListaMensagemRetorno)enviarLoteRpsResposta.Items[i]).MensagemRetorno);
                            break;
                    }
                    i = i + 1;
                }
            }

            // Same Protocolo row as in V100: it is written only when one of the values is
            // non-empty, with the fields in the order NumeroLote, DataRecebimento, Protocolo.
            if ((Protocolo + DataRecebimento + NumeroLote).Length > 0)
                retorno = "Protocolo" + Csv + NumeroLote + Csv + DataRecebimento + Csv + Protocolo + Csv + Environment.NewLine;

            return retorno + LstMsgRet;
        }

        /// <summary>
        /// Processa objeto RetEnviarLoteRpsSincronoResposta
        /// </summary>
        /// <param name="xml">retorno do muncipio no formato xml</param>
        protected static string RetEnviarLoteRpsSincronoResposta(string xml)
        {
            string retorno              = String.Empty;
            string LstMsgRet            = String.Empty;
            string Conteudo             = String.Empty;


            // Protocol, date and lot number are plain properties of the synchronous reply. The
            // date is used only when DataRecebimentoSpecified is set, the flag XmlSerializer fills
            // for an optional value-type element.
            EnviarLoteRpsSincronoResposta result = (EnviarLoteRpsSincronoResposta)LoadObject(xml, typeof(EnviarLoteRpsSincronoResposta));
            string Protocolo     = result.Protocolo;
            string dataHora      = result.DataRecebimentoSpecified ? ConvertUtils.FormatDate(result.DataRecebimento) : "";
            string numeroLote    = result.NumeroLote;

            // EnviarSincrono
            if (result.Item is EnviarLoteRpsSincronoRespostaListaNfse)
            {
                // One row per generated note, with the same nine fields after the tag as in the
                // lot query and the RPS identification taken from DeclaracaoPrestacaoServico.
                foreach (var CNfse in ((EnviarLoteRpsSincronoRespostaListaNfse)result.Item).CompNfse)
                {
                    Conteudo += "NFSe" + Csv + CNfse.Nfse.InfNfse.Numero + Csv +
                                             CNfse.Nfse.InfNfse.CodigoVerificacao + Csv +
                                             ConvertUtils.FormatDate(CNfse.Nfse.InfNfse.DataEmissao) + Csv +
                                             CNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + Csv +
                                             CNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + Csv +
                                             CNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + Csv;

                    if (CNfse.NfseCancelamento != null && CNfse.NfseCancelamento.Confirmacao != null)
                        Conteudo += ConvertUtils.FormatDate(CNfse.NfseCancelamento.Confirmacao.DataHora) + Csv;
                    else
                        Conteudo += Csv;

                    Conteudo += CNfse.Nfse.InfNfse.NfseSubstituida + Csv;

                    if (CNfse.NfseSubstituicao != null && CNfse.NfseSubstituicao.SubstituicaoNfse != null)
                        Conteudo += CNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + Csv;
                    else
                        Conteudo += Csv;

                    Conteudo += Environment.NewLine;
                }
                // ProcessarListaMensagemAlertaRetorno
                LstMsgRet += ProcessarMensagemRetorno(((EnviarLoteRpsSincronoRespostaListaNfse)result.Item).ListaMensagemAlertaRetorno);

            }

            else if (result.Item is ListaMensagemRetornoLote)
            {
                // Per-RPS rejections, one row each with RPS Tipo, Serie, Numero, Codigo and
                // Mensagem; these values are written as received, without trimming or line-break
                // removal.
                foreach (tcMensagemRetornoLote MRL in ((ListaMensagemRetornoLote)result.Item).MensagemRetorno)
                {
                    LstMsgRet += "MensagemRetornoLote" + Csv +
                                 MRL.IdentificacaoRps.Tipo + Csv +
                                 MRL.IdentificacaoRps.Serie + Csv +
                                 MRL.IdentificacaoRps.Numero + Csv +
                                 MRL.Codigo + Csv +
                                 MRL.Mensagem + Csv + Environment.NewLine;

                }
            }

            else if (result.Item is ListaMensagemRetorno)
            {
                LstMsgRet += ProcessarListaMensagemRetorno((ListaMensagemRetorno)result.Item);
            }

            if ((Protocolo + dataHora + numeroLote).Length > 0)
                retorno = "Protocolo" + Csv + numeroLote + Csv + dataHora + Csv + Protocolo + Csv + Environment.NewLine;

            // Result order: Protocolo row, NFSe rows, then alert or error rows. Example: lot "7",
            // protocol "P1", no date and one note give Protocolo|7||P1| on the first line and the
            // NFSe row on the second.
            return retorno + Conteudo + LstMsgRet;

        }




        #endregion

        #region Retorno Consulta de RPS

        /// <summary>
        /// Processa objeto retConsultarLoteRpsResposta
        /// </summary>
        /// <param name="xml">retorno do muncipio no formato xml</param>
        protected static string RetConsultarLoteRpsResposta(string xml)
        {
            string retorno      = String.Empty;
            string LstMsgRet    = String.Empty;

            ConsultarLoteRpsResposta clrr = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));
            // One of three reply shapes is expected; any other Item type yields an empty string.
            if (clrr.Item is ListaMensagemRetorno)
            {
                LstMsgRet += ProcessarListaMensagemRetorno((ListaMensagemRetorno)clrr.Item);
            }
            else if (clrr.Item is ListaMensagemRetornoLote)
            {
                foreach (tcMensagemRetornoLote MRL in ((ListaMensagemRetornoLote)clrr.Item).MensagemRetorno)
                {
                    LstMsgRet += "MensagemRetornoLote" + Csv +
                                 MRL.IdentificacaoRps.Tipo + Csv +
                                 MRL.IdentificacaoRps.Serie + Csv +
                                 MRL.IdentificacaoRps.Numero + Csv +
                                 MRL.Codigo + Csv +
                                 MRL.Mensagem + Csv + Environment.NewLine;

                }
            }
            else if (clrr.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                // Same nine-field NFSe row as the synchronous send, one per note in the lot.
                foreach (var CNfse in ((ConsultarLoteRpsRespostaListaNfse)clrr.Item).CompNfse)
                {
                    retorno += "NFSe" + Csv + CNfse.Nfse.InfNfse.Numero + Csv +
                                             CNfse.Nfse.InfNfse.CodigoVerificacao + Csv +
                                             ConvertUtils.FormatDate(CNfse.Nfse.InfNfse.DataEmissao) + Csv +
                                             CNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + Csv +
                                             CNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + Csv +
                                             CNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + Csv;
                    
                    // The cancellation date comes from Confirmacao.DataHora and is written only
                    // when both objects exist; otherwise the field stays empty so later columns
                    // keep their position.
                    if (CNfse.NfseCancelamento != null && CNfse.NfseCancelamento.Confirmacao != null)
                        retorno += ConvertUtils.FormatDate(CNfse.NfseCancelamento.Confirmacao.DataHora) + Csv;
                    else
                        retorno += Csv;

                    retorno += CNfse.Nfse.InfNfse.NfseSubstituida + Csv;

                    if (CNfse.NfseSubstituicao != null && CNfse.NfseSubstituicao.SubstituicaoNfse != null)
                        retorno += CNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + Csv;
                    else
                        retorno += Csv;



                    retorno += Environment.NewLine;
                }
            }

            // Message rows come before NFSe rows.
            return LstMsgRet + retorno;

        }


        /// <summary>
        /// Processa objeto retCancelarNfseResposta
        /// </summary>
        /// <param name="xml">retorno do muncipio no formato xml</param>
        protected static string RetCancelarNfseResposta(string xml)
        {
            string retorno = String.Empty;
            CancelarNfseResposta cancelarNfseResposta = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));
            // The as cast separates the error list from the success object. Any other Item is then
            // cast to tcRetCancelamento, which holds one NfseCancelamento rather than the array
            // used in V100.
            var item = cancelarNfseResposta.Item as ListaMensagemRetorno;

            if (item != null)
            {
                // Ocorreu erro
                retorno += ProcessarListaMensagemRetorno(item);
            }
            else
            {
                // Sucesso: serializar Cancelamento
                var tc = (tcRetCancelamento)cancelarNfseResposta.Item;
                // Without Confirmacao there is nothing to report, so a MensagemRetorno row with
                // code 999 takes the place of the Cancelamento row.
                if (tc.NfseCancelamento.Confirmacao != null)
                {
                    // CpfCnpj.Item holds whichever identifier the reply carried and is written
                    // through its string form; the other fields follow the V100 Cancelamento
                    // layout.
                    retorno +=  "Cancelamento"  + Csv +
                            ConvertUtils.FormatDate(tc.NfseCancelamento.Confirmacao.DataHora) + Csv +
                            tc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + Csv +
                            tc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + Csv +
                            tc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + Csv +
                            tc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + Csv +
                            tc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + Csv + Environment.NewLine;
                }
                else
                {
                    retorno += "MensagemRetorno" + Csv +
                               "999" + Csv +
                               "Objeto ConfirmacaoCancelamento não serializou a resposta do WS" + Csv +
                               " Verifique a mensagem de retorno do WS no registro do Log e acione o suporte.";
                }

            }

            return retorno;

        }

        /// <summary>
        /// Processa objeto retConsultarNfseRpsResposta
        /// </summary>
        /// <param name="xml">retorno do muncipio no formato xml</param>
        protected static string RetConsultarNfseRpsResposta(string xml)
        {
            string retorno = String.Empty;
            string LstMsgRet = String.Empty;

            ConsultarNfseRpsResposta consultarNfseRpsResposta = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

            // Either message rows or a single NFSe row in the nine-field layout is produced,
            // depending on the Item type.
            if (consultarNfseRpsResposta.Item is ListaMensagemRetorno)
            {
                LstMsgRet += ProcessarListaMensagemRetorno((ListaMensagemRetorno)consultarNfseRpsResposta.Item);
            }
            else if (consultarNfseRpsResposta.Item is tcCompNfse)
            {
                var item = (tcCompNfse)consultarNfseRpsResposta.Item;
                retorno = "NFSe" + Csv +
                           item.Nfse.InfNfse.Numero + Csv +
                           item.Nfse.InfNfse.CodigoVerificacao + Csv +
                           ConvertUtils.FormatDate(item.Nfse.InfNfse.DataEmissao) + Csv +
                           item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + Csv +
                           item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + Csv +
                           item.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + Csv;

                if (item.NfseCancelamento != null && item.NfseCancelamento.Confirmacao != null)
                    retorno += ConvertUtils.FormatDate(item.NfseCancelamento.Confirmacao.DataHora) + Csv;
                else
                    retorno += Csv;

                retorno += item.Nfse.InfNfse.NfseSubstituida + Csv;

                if (item.NfseSubstituicao != null && item.NfseSubstituicao.SubstituicaoNfse != null)
                    retorno += item.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + Csv;
                else
                    retorno += Csv;

                retorno += Environment.NewLine;
            }

            return LstMsgRet + retorno;

        }

        /// <summary>
        /// Processa objeto GerarNfseResposta
        /// </summary>
        /// <param name="xml">retorno do muncipio no formato xml</param>
        protected static string RetGerarNfseResposta(string xml)
        {
            string retorno      = String.Empty;
            string LstMsgRet    = String.Empty;
            string LstMsgAlerta = String.Empty;
            

            // A GerarNfseResposta carries either a single note with optional alerts or an error
            // list.
            GerarNfseResposta result = (GerarNfseResposta)LoadObject(xml, typeof(GerarNfseResposta));

            if (result.Item is GerarNfseRespostaListaNfse)
            {
                var CRNfse = ((GerarNfseRespostaListaNfse)result.Item).CompNfse;
                // The note itself is optional; alerts are still read when CompNfse is null.
                if (CRNfse != null)
                {
                    // Unlike the other NFSe rows, this one puts the RPS DataEmissao after the RPS
                    // Numero, ends with NfseSubstituida, and closes the line at once. Cancellation
                    // and substitution follow as separate rows only when present.
                    retorno += "NFSe" + Csv + CRNfse.Nfse.InfNfse.Numero + Csv +
                                             CRNfse.Nfse.InfNfse.CodigoVerificacao + Csv +
                                             ConvertUtils.FormatDate(CRNfse.Nfse.InfNfse.DataEmissao) + Csv +
                                             CRNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + Csv +
                                             CRNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + Csv +
                                             CRNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + Csv +
                                             ConvertUtils.FormatDate(CRNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao) + Csv +
                                             CRNfse.Nfse.InfNfse.NfseSubstituida + Csv + Environment.NewLine;
                    if (CRNfse.NfseCancelamento != null && CRNfse.NfseCancelamento.Confirmacao != null)
                    {
                        // Same fields as the Cancelamento row of RetCancelarNfseResposta: date,
                        // code, then the identifying CPF or CNPJ, InscricaoMunicipal, Numero and
                        // CodigoMunicipio.
                        retorno += "Cancelamento" + Csv +
                                   ConvertUtils.FormatDate(CRNfse.NfseCancelamento.Confirmacao.DataHora) + Csv +
                                   CRNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + Csv +
                                   CRNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + Csv +
                                   CRNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + Csv +
                                   CRNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + Csv +
                                   CRNfse.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + Csv + Environment.NewLine;
                    }
                    if (CRNfse.NfseSubstituicao != null && CRNfse.NfseSubstituicao.SubstituicaoNfse != null)
                    {
                        // Carries only the number of the substituting note.
                        retorno += "NfseSubstituicao" + Csv +
                                    CRNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + Csv + Environment.NewLine;
                    }
                }


                var LMar = ((GerarNfseRespostaListaNfse)result.Item).ListaMensagemAlertaRetorno;
                if (LMar != null)
                {
                    // Alerts are written field by field here, without the trimming, line-break
                    // removal and placeholder row that ProcessarMensagemRetorno applies.
                    foreach (tcMensagemRetorno MRL in LMar)
                    {
                        LstMsgAlerta += "MensagemRetorno" + Csv +
                                    MRL.Codigo + Csv +
                                    MRL.Mensagem + Csv +
                                    MRL.Correcao + Csv + Environment.NewLine;

                    }
                }

            }

            // erro normal
            if (result.Item is ListaMensagemRetorno)
            {
                LstMsgRet += ProcessarListaMensagemRetorno((ListaMensagemRetorno)result.Item);
            }

            // Note rows first, then alerts, then errors.
            return retorno + LstMsgAlerta + LstMsgRet;
        }



        #endregion

        /// <summary>
        /// Processa objeto XML retornado pela prefeitura
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            // Compared with V100, this dispatch adds GerarNfseResposta and
            // EnviarLoteRpsSincronoResposta; ConsultarSituacaoLoteRpsResposta has no case and
            // reaches the default branch.
            string _root = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);

            switch (_root)
            {
                case "GerarNfseResposta":
                    return RetGerarNfseResposta(xmlRetorno);
                case "EnviarLoteRpsResposta":
                    return RetEnviarLoteRpsResposta(xmlRetorno);
                case "EnviarLoteRpsSincronoResposta":
                    return RetEnviarLoteRpsSincronoResposta(xmlRetorno);
                case "ConsultarLoteRpsResposta":
                    return RetConsultarLoteRpsResposta(xmlRetorno);
                case "ConsultarNfseRpsResposta":
                    return RetConsultarNfseRpsResposta(xmlRetorno);
                case "CancelarNfseResposta":
                    return RetCancelarNfseResposta(xmlRetorno);
                case "RetNfseEasy":
                    // An error reply already in the program's own format is turned into text by
                    // MsgErrToStringTxt.
                    var retNfseEasy = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return retNfseEasy.MsgErrToStringTxt();
                default:
                    // For unknown roots the raw XML is returned inside a CDATA section of a
                    // RetNfseEasy error message.
                    var msgRet = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |",
                        " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return msgRet.MsgErrToStringTxt();
            }
        }
    }
}
