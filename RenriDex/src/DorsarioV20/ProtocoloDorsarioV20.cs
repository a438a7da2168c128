/*
 * Converts XML responses from a municipal NFS-e web service into pipe-delimited text lines that
 * start with a record name such as NFSe, Cancelamento, NfseSubstituicao, MensagemRetorno or
 * MensagemRetornoLote. GetProtocolo is the entry point: it reads the root element name and sends
 * the XML to one handler. GerarNfseResposta and ConsultarNfseRpsResposta first have their date
 * elements rewritten into a form ConvertUtils.FormatDate produces, and are then deserialized
 * through LoadObject into typed response objects. The synchronous batch and batch query responses
 * are read directly with LINQ to XML. The only shared state is the static separator field; each
 * handler builds and returns its own string, and the order of its lines is fixed by the order in
 * which the string parts are joined.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using SharedUtils;
using RenriDex.FrameWork;

using nsDorsarioV20;

namespace RenriDex.DorsarioV20
{
    /// <summary>
    /// Summary description for ProtocoloDorsarioV20
    /// </summary>
    internal class ProtocoloDorsarioV20 : ProjetoBase
    {
        /// <summary>
        /// Appended after every field, so each output line ends with "|" before the newline. For
        /// example, a message with Codigo "E1", Mensagem "X" and a null Correcao becomes
        /// "MensagemRetorno|E1|X||".
        /// </summary>
        static string csv = "|";

        #region "LOAD XML"
        /// <summary>
        /// The result is an object of objType, or null when value is null or empty; the serializer
        /// is built before that check. Callers cast the result straight away and read its Item
        /// property, so they rely on receiving non-empty XML.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            XmlSerializer ser = new XmlSerializer(objType);
            if (!string.IsNullOrEmpty(value))
            {
                using (System.IO.StringReader reader = new System.IO.StringReader(value))
                    return ser.Deserialize(reader);
            }
            return null;
        }
        #endregion "LOAD XML"


        #region "Processar retorno em txt ==> EnviarLoteNotasReposta"

        /// <summary>
        /// Builds one MensagemRetorno line per element, in array order. A null array and an empty
        /// array both give an empty string, and the caller cannot tell them apart.
        /// </summary>
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            string ret = String.Empty;
            string vazio = String.Empty;

            if (tcMsgRet == null)
                return "";

            foreach(tcMensagemRetorno msg in tcMsgRet)
            {
                // A message is written with its own fields unless Codigo, Correcao and Mensagem
                // are all null or empty. With all three empty the test is !(true) || false, which
                // is false. With only Codigo "E1" set it is true, so the line is written normally.
                if (!(string.IsNullOrEmpty(msg.Codigo) && string.IsNullOrEmpty(msg.Correcao)) || !string.IsNullOrEmpty(msg.Mensagem))
                {
                    // Line breaks inside Mensagem and Correcao are removed, so
                    // that each message stays on one output line. Null fields become empty.
                    ret += "MensagemRetorno|" + msg.Codigo + csv +
                        (msg.Mensagem != null ? msg.Mensagem.Replace("\r\n", vazio).Replace("\n", vazio).Replace("\r", vazio) : string.Empty) + csv +
                        (msg.Correcao != null ? msg.Correcao.Replace("\r\n", vazio).Replace("\n", vazio).Replace("\r", vazio) : string.Empty) + csv + Environment.NewLine;
                }
                else //vazio
                {
                    // An empty message still produces exactly one line, so the consumer sees one
                    // line per message. This placeholder tells it that the municipality returned
                    // no content.
                    ret += "MensagemRetorno|" + "<Codigo>Nenhum" + "|" + "<Mensagem>Vazia" + "|" + "<Correcao>Vazia" + "..." + "Retorno do Município sem informações." + "|" + Environment.NewLine;
                }
            }
            return ret;
        }

        /// <summary>
        /// lmr is used without a null check, so callers must pass an object. A null MensagemRetorno
        /// array gives the same placeholder line that ProcessarMensagemRetorno writes for a message
        /// with no content.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            string ret = string.Empty;
            if (lmr.MensagemRetorno != null)
            {
                ret += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else //vazio
            {
                ret += "MensagemRetorno|" + "<Codigo>Nenhum" + "|" + "<Mensagem>Vazia" + "|" + "<Correcao>Vazia" + "..." + "Retorno do Município sem informações." + "|" + Environment.NewLine;
            }
            return ret;
        }
        #endregion

        #region EnviarLoteRpsResposta
        /// <summary>
        /// Reads the synchronous batch response without XmlSerializer. Dates are copied as the text
        /// they arrive in and are not reformatted. The output is one Protocolo line, then the NFSe
        /// lines, then every error and message line.
        /// </summary>
        private static string retEnviarLoteRpsResposta(string xml)
        {
            string ret = string.Empty;
            string temp = string.Empty;
            string NFs = string.Empty;

            XDocument doc = XDocument.Parse(xml);
            XElement root = doc.Root;
            // Every element lookup below is qualified with this namespace. Elements in another
            // namespace, or in none, are not found, and optional fields then come out empty.
            XNamespace ns = XNamespace.Get("http://www.abrasf.org.br/nfse.xsd");

            //DADOS GERAIS
            ret += "Protocolo" + csv
                    + (root.Element(ns + "NumeroLote") != null ? root.Element(ns + "NumeroLote").Value : "") + csv
                    + (root.Element(ns + "DataRecebimento") != null ? root.Element(ns + "DataRecebimento").Value : "") + csv
                    + (root.Element(ns + "Protocolo") != null ? root.Element(ns + "Protocolo").Value : "") + csv + Environment.NewLine;

            //TAG ListaNfse
            XElement ListaNfse = root.Element(ns + "ListaNfse");
            // HasElements guards both loops. An empty ListaNfse skips the NFSe lines and the Erro
            // lines alike.
            if (ListaNfse != null && ListaNfse.HasElements)
            {
                //TAGS CompNfse
                IEnumerable<XElement> CompNfse = ListaNfse.Elements(ns + "CompNfse");
                // Each CompNfse must contain Nfse/InfNfse with Numero, CodigoVerificacao and
                // DataEmissao, plus the full
                // DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Rps/IdentificacaoRps
                // path with Tipo, Serie and Numero. These are read through .Value with no null
                // checks.
                foreach (XElement Comp in CompNfse)
                {
                    //TAG InfNfse
                    XElement InfNfse = Comp.Element(ns + "Nfse").Element(ns + "InfNfse");
                    //TAG IdentificacaoRps
                    XElement xIdentificacaoRps = InfNfse.Element(ns + "DeclaracaoPrestacaoServico").Element(ns + "InfDeclaracaoPrestacaoServico").Element(ns + "Rps").Element(ns + "IdentificacaoRps");

                    // The first six fields are the NFSe number, the verification code, the issue
                    // date, and the RPS type, series and number. Three optional slots follow.
                    NFs += "NFSe" + csv
                        + InfNfse.Element(ns + "Numero").Value + csv
                        + InfNfse.Element(ns + "CodigoVerificacao").Value + csv
                        + InfNfse.Element(ns + "DataEmissao").Value + csv
                        + xIdentificacaoRps.Element(ns + "Tipo").Value + csv
                        + xIdentificacaoRps.Element(ns + "Serie").Value + csv
                        + xIdentificacaoRps.Element(ns + "Numero").Value + csv;

                    // The cancellation slot always adds a separator, so the columns stay fixed.
                    // With no cancellation, no replaced note and no replacing note, the line ends
                    // in "|5||||" for RPS number 5.
                    XElement NfseCancelamento = Comp.Element(ns + "NfseCancelamento");
                    if (NfseCancelamento != null)
                        NFs += NfseCancelamento.Element(ns + "Confirmacao").Element(ns + "DataHora").Value + csv;
                    else
                        NFs += csv;

                    // Takes the text of NfseSubstituida inside InfNfse, or an empty string when
                    // that element is absent.
                    NFs += (InfNfse.Element(ns + "NfseSubstituida") != null ? InfNfse.Element(ns + "NfseSubstituida").Value : "") + csv;

                    // The replacing note number comes from
                    // NfseSubstituicao/SubstituicaoNfse/NfseSubstituidora. That inner path is
                    // required whenever NfseSubstituicao is present.
                    XElement NfseSubstituicao = Comp.Element(ns + "NfseSubstituicao");
                    if (NfseSubstituicao != null)
                        NFs += NfseSubstituicao.Element(ns + "SubstituicaoNfse").Element(ns + "NfseSubstituidora").Value + csv;
                    else
                        NFs += csv;

                    NFs += Environment.NewLine;
                }

                // Erro elements sit beside CompNfse inside ListaNfse and are written as
                // MensagemRetorno lines with ErroID, ErroMensagem and an optional ErroSolucao.
                // They go into temp, so they follow all NFSe lines.
                IEnumerable<XElement> Erros = ListaNfse.Elements(ns + "Erro");
                foreach (XElement Erro in Erros)
                {
                    temp += "MensagemRetorno" + csv
                        + Erro.Element(ns + "ErroID").Value + csv
                        + Erro.Element(ns + "ErroMensagem").Value + csv
                        + (Erro.Element(ns + "ErroSolucao") != null ? Erro.Element(ns + "ErroSolucao").Value : "")
                        + csv + Environment.NewLine;
                }
            }

            // Batch-level messages carry the identification of the rejected RPS. IdentificacaoRps
            // with Tipo, Serie and Numero is required, and so are Codigo and Mensagem.
            XElement ListaMensagemRetornoLote = root.Element(ns + "ListaMensagemRetornoLote");
            if (ListaMensagemRetornoLote != null && ListaMensagemRetornoLote.HasElements)
            {
                IEnumerable<XElement> MensagemRetorno = ListaMensagemRetornoLote.Elements(ns + "MensagemRetorno");
                foreach (XElement Msg in MensagemRetorno)
                {
                    temp += "MensagemRetornoLote" + csv
                        + Msg.Element(ns + "IdentificacaoRps").Element(ns + "Tipo").Value + csv
                        + Msg.Element(ns + "IdentificacaoRps").Element(ns + "Serie").Value + csv
                        + Msg.Element(ns + "IdentificacaoRps").Element(ns + "Numero").Value + csv
                        + Msg.Element(ns + "Codigo").Value + csv
                        + Msg.Element(ns + "Mensagem").Value + csv
                        + Environment.NewLine;
                }
            }

            // These general messages are written in the same layout as the Erro lines. Correcao is
            // optional and becomes an empty field when missing.
            XElement ListaMensagemRetorno = root.Element(ns + "ListaMensagemRetorno");
            if (ListaMensagemRetorno != null && ListaMensagemRetorno.HasElements)
            {
                IEnumerable<XElement> MensagemRetorno = ListaMensagemRetorno.Elements(ns + "MensagemRetorno");
                foreach (XElement Msg in MensagemRetorno)
                {
                    temp += "MensagemRetorno" + csv
                        + Msg.Element(ns + "Codigo").Value + csv
                        + Msg.Element(ns + "Mensagem").Value + csv
                        + (Msg.Element(ns + "Correcao") != null ? Msg.Element(ns + "Correcao").Value : "")
                        + csv + Environment.NewLine;
                }
            }

            // The Protocolo line is always first, even when all three of its fields are missing,
            // in which case it reads "Protocolo||||".
            return ret + NFs + temp;
        }
        #endregion EnviarLoteRpsResposta


        #region ConsultarLoteRpsResposta
        /// <summary>
        /// Uses the same NFSe line layout and message handling as retEnviarLoteRpsResposta, but
        /// writes no Protocolo header. All message lines go into ret, which is placed after the
        /// NFSe lines.
        /// </summary>
        private static string retConsultarLoteRpsResposta(string xml)
        {
            string ret = string.Empty;
            string NFs = string.Empty;

            XDocument doc = XDocument.Parse(xml);
            XElement root = doc.Root;
            XNamespace ns = XNamespace.Get("http://www.abrasf.org.br/nfse.xsd");

            //TAG ListaNfse
            XElement ListaNfse = root.Element(ns + "ListaNfse");

            if (ListaNfse != null && ListaNfse.HasElements)
            {
                //TAGS CompNfse
                IEnumerable<XElement> CompNfse = ListaNfse.Elements(ns + "CompNfse");
                foreach (XElement Comp in CompNfse)
                {
                    //TAG InfNfse
                    XElement InfNfse = Comp.Element(ns + "Nfse").Element(ns + "InfNfse");
                    //TAG IdentificacaoRps
                    XElement xIdentificacaoRps = InfNfse.Element(ns + "DeclaracaoPrestacaoServico").Element(ns + "InfDeclaracaoPrestacaoServico").Element(ns + "Rps").Element(ns + "IdentificacaoRps");

                    NFs += "NFSe" + csv
                        + InfNfse.Element(ns + "Numero").Value + csv
                        + InfNfse.Element(ns + "CodigoVerificacao").Value + csv
                        + InfNfse.Element(ns + "DataEmissao").Value + csv
                        + xIdentificacaoRps.Element(ns + "Tipo").Value + csv
                        + xIdentificacaoRps.Element(ns + "Serie").Value + csv
                        + xIdentificacaoRps.Element(ns + "Numero").Value + csv;

                    XElement NfseCancelamento = Comp.Element(ns + "NfseCancelamento");
                    if (NfseCancelamento != null)
                        NFs += NfseCancelamento.Element(ns + "Confirmacao").Element(ns + "DataHora").Value + csv;
                    else
                        NFs += csv;

                    NFs += (InfNfse.Element(ns + "NfseSubstituida") != null ? InfNfse.Element(ns + "NfseSubstituida").Value : "") + csv;

                    XElement NfseSubstituicao = Comp.Element(ns + "NfseSubstituicao");
                    if (NfseSubstituicao != null)
                        NFs += NfseSubstituicao.Element(ns + "SubstituicaoNfse").Element(ns + "NfseSubstituidora").Value + csv;
                    else
                        NFs += csv;

                    NFs += Environment.NewLine;
                }

                IEnumerable<XElement> Erros = ListaNfse.Elements(ns + "Erro");
                foreach (XElement Erro in Erros)
                {
                    ret += "MensagemRetorno" + csv
                        + Erro.Element(ns + "ErroID").Value + csv
                        + Erro.Element(ns + "ErroMensagem").Value + csv
                        + (Erro.Element(ns + "ErroSolucao") != null ? Erro.Element(ns + "ErroSolucao").Value : "")
                        + csv + Environment.NewLine;
                }
            }

            XElement ListaMensagemRetornoLote = root.Element(ns + "ListaMensagemRetornoLote");
            if (ListaMensagemRetornoLote != null && ListaMensagemRetornoLote.HasElements)
            {
                IEnumerable<XElement> MensagemRetorno = ListaMensagemRetornoLote.Elements(ns + "MensagemRetorno");
                foreach (XElement Msg in MensagemRetorno)
                {
                    ret += "MensagemRetornoLote" + csv
                        + Msg.Element(ns + "IdentificacaoRps").Element(ns + "Tipo").Value + csv
                        + Msg.Element(ns + "IdentificacaoRps").Element(ns + "Serie").Value + csv
                        + Msg.Element(ns + "IdentificacaoRps").Element(ns + "Numero").Value + csv
                        + Msg.Element(ns + "Codigo").Value + csv
                        + Msg.Element(ns + "Mensagem").Value + csv
                        + Environment.NewLine;
                }
            }

            XElement ListaMensagemRetorno = root.Element(ns + "ListaMensagemRetorno");
            if (ListaMensagemRetorno != null && ListaMensagemRetorno.HasElements)
            {
                IEnumerable<XElement> MensagemRetorno = ListaMensagemRetorno.Elements(ns + "MensagemRetorno");
                foreach (XElement Msg in MensagemRetorno)
                {
                    ret += "MensagemRetorno" + csv
                        + Msg.Element(ns + "Codigo").Value + csv
                        + Msg.Element(ns + "Mensagem").Value + csv
                        + (Msg.Element(ns + "Correcao") != null ? Msg.Element(ns + "Correcao").Value : "")
                        + csv + Environment.NewLine;
                }
            }

            // When the response has no notes and no messages, the result is an empty string.
            return NFs + ret;
        }
        #endregion ConsultarLoteRpsResposta


        #region "Processar retorno em txt ==> ConsultarNfseRpsResposta"
        /// <summary>
        /// Unlike the LINQ handlers, this one deserializes the response, and its dates go through
        /// ConvertUtils.FormatDate. Item is expected to be either a ListaMensagemRetorno or a
        /// single tcCompNfse; any other type gives an empty string.
        /// </summary>
        private static string retConsultarNfseRpsResposta(string xml)
        {
            string ret = String.Empty;
            string temp = String.Empty;

            ConsultarNfseRpsResposta cnrr = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));
            // The two branches exclude each other, so only one of temp and ret is ever filled.
            if (cnrr.Item is ListaMensagemRetorno)
            {
                temp = ProcessarListaMensagemRetorno((ListaMensagemRetorno)cnrr.Item);
            }
            else if (cnrr.Item is tcCompNfse)
            {
                tcCompNfse cnResp = (tcCompNfse)cnrr.Item;
                // The field order matches the NFSe lines of the LINQ handlers. The cancellation
                // date is filled only when both NfseCancelamento and its Confirmacao exist;
                // otherwise the slot stays empty.
                ret += "NFSe" + csv
                          + cnResp.Nfse.InfNfse.Numero + csv
                          + cnResp.Nfse.InfNfse.CodigoVerificacao + csv
                          + ConvertUtils.FormatDate(cnResp.Nfse.InfNfse.DataEmissao) + csv

                          + cnResp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv
                          + cnResp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv
                          + cnResp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv

                          + ((cnResp.NfseCancelamento != null && cnResp.NfseCancelamento.Confirmacao != null) ? ConvertUtils.FormatDate(cnResp.NfseCancelamento.Confirmacao.DataHora) + csv : csv)

                          + cnResp.Nfse.InfNfse.NfseSubstituida + csv
                          + ((cnResp.NfseSubstituicao != null && cnResp.NfseSubstituicao.SubstituicaoNfse != null) ? cnResp.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv : csv)
                          + Environment.NewLine;
            }
            return temp + ret;
        }
        #endregion


        #region "Processar retorno em txt ==> CancelarNotaFiscalResposta"
        /// <summary>
        /// An Item that is not a ListaMensagemRetorno is cast to tcRetCancelamento. The whole chain
        /// NfseCancelamento/Confirmacao/Pedido/InfPedidoCancelamento/IdentificacaoNfse is then read
        /// without null checks. CpfCnpj.Item holds whichever of the choice values the serializer
        /// filled.
        /// </summary>
        private static string retCancelarNfseResposta(string xml)
        {
            string ret = String.Empty;
            CancelarNfseResposta cnr = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));
            if (cnr.Item is ListaMensagemRetorno)
            {
                ret += ProcessarListaMensagemRetorno((ListaMensagemRetorno)cnr.Item);
            }
            else
            {
                tcRetCancelamento rc = (tcRetCancelamento)cnr.Item;

                ret += "Cancelamento|"
                    /*0*/+ ConvertUtils.FormatDate(rc.NfseCancelamento.Confirmacao.DataHora) + csv
                    /*1*/+ rc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv
                    /*2*/+ rc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + csv
                    /*3*/+ rc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv
                    /*4*/+ rc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv
                    /*5*/+ rc.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv
                    + Environment.NewLine;
            }
            return ret;
        }
        #endregion "Processar retorno em txt ==> CancelarNotaFiscalResposta"


        #region "Processar retorno em txt ==> GerarNotaFiscalResposta"
        /// <summary>
        /// The NFSe line here has its own layout: NfseSubstituida is at index 3, followed by the
        /// RPS identification, the RPS date, the RPS status and the competence date. Cancellation
        /// and replacement get separate lines instead of slots inside the NFSe line.
        /// </summary>
        private static string retGerarNfseResposta(string xml)
        {
            string ret = String.Empty;
            string temp = String.Empty;
            string temp1 = String.Empty;

            GerarNfseResposta gnr = (GerarNfseResposta)LoadObject(xml, typeof(GerarNfseResposta));
            if (gnr.Item is GerarNfseRespostaListaNfse)
            {
                tcCompNfse cnResp = ((GerarNfseRespostaListaNfse)gnr.Item).CompNfse;
                // CompNfse may be null, and then only the alert lines are produced from this
                // branch.
                if (cnResp != null)
                {
                    ret += "NFSe" + csv
                        /*0*/+ cnResp.Nfse.InfNfse.Numero + csv
                        /*1*/+ cnResp.Nfse.InfNfse.CodigoVerificacao + csv
                        /*2*/+ ConvertUtils.FormatDate(cnResp.Nfse.InfNfse.DataEmissao) + csv
                        /*3*/+ cnResp.Nfse.InfNfse.NfseSubstituida + csv

                        /*4*/+ cnResp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv
                        /*5*/+ cnResp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv
                        /*6*/+ cnResp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv

                        /*7*/+ ConvertUtils.FormatDate(cnResp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao) + csv

                        /*8*/+ cnResp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.Status + csv

                        /*9*/+ ConvertUtils.FormatDate(cnResp.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Competencia) + csv
                        + Environment.NewLine;

                    // Uses the same Cancelamento layout as retCancelarNfseResposta, so one reader
                    // can handle both. The Pedido chain is required once Confirmacao exists.
                    if (cnResp.NfseCancelamento != null && cnResp.NfseCancelamento.Confirmacao != null)
                    {
                        ret += "Cancelamento" + csv
                            + ConvertUtils.FormatDate(cnResp.NfseCancelamento.Confirmacao.DataHora) + csv
                            + cnResp.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv
                            + cnResp.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + csv
                            + cnResp.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv
                            + cnResp.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv
                            + cnResp.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv
                            + Environment.NewLine;
                    }

                    if (cnResp.NfseSubstituicao != null && cnResp.NfseSubstituicao.SubstituicaoNfse != null)
                    {
                        ret += "NfseSubstituicao" + csv + cnResp.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv + Environment.NewLine;
                    }
                }

                // Alerts are written even when CompNfse is null. Unlike ProcessarMensagemRetorno,
                // an empty alert gets no placeholder and simply becomes a line of empty fields.
                tcMensagemRetorno[] mrRet = ((GerarNfseRespostaListaNfse)gnr.Item).ListaMensagemAlertaRetorno;
                if (mrRet != null)
                {
                    // Line breaks are removed from Mensagem and Correcao, as in
                    // ProcessarMensagemRetorno, so each alert stays on one output line.
                    foreach (tcMensagemRetorno m_ret in mrRet)
                        temp1 += "MensagemRetorno" + csv
                              + m_ret.Codigo + csv
                              + (m_ret.Mensagem ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv
                              + (m_ret.Correcao ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv
                              + Environment.NewLine;
                }
            }

            // This is tested on its own, but Item has only one type, so at most one of the two
            // branches runs.
            if (gnr.Item is ListaMensagemRetorno)
            {
                temp += ProcessarListaMensagemRetorno((ListaMensagemRetorno)gnr.Item);
            }

            // Note, cancellation and replacement lines come first, then the alert lines, then the
            // error messages.
            return ret + temp1 + temp;
        }
        #endregion


        /// <summary>
        /// Finds CompNfse under GerarNfseResposta/ListaNfse and goes to its first child. Each child
        /// of that node is then searched for the NFSe DataEmissao, the RPS DataEmissao and
        /// Competencia. Parsed dates are rewritten through ConvertUtils.FormatDate, so the
        /// XmlSerializer in retGerarNfseResposta reads one consistent format.
        /// </summary>
        private static string CorrigeTagsDataTime(string _xml, string _path)
        {
            XmlDocument _xd = new XmlDocument();
            _xd.PreserveWhitespace = false;
            _xd.LoadXml(_xml);
            // The path prefix is taken from the document element. A default namespace with no
            // prefix leaves it empty, and the path then uses bare names.
            string xmlNameSpace = _xd.DocumentElement != null ? _xd.DocumentElement.Prefix : string.Empty;
            xmlNameSpace = string.IsNullOrEmpty(xmlNameSpace) ? string.Empty : xmlNameSpace + ":";

            string xpath = xmlNameSpace + "GerarNfseResposta/" + xmlNameSpace + "ListaNfse/" + xmlNameSpace + "CompNfse";

            XmlNode node = XmlUtils.FindXmlNode(_xd, xpath);
            if (node != null)
            {
                System.Globalization.CultureInfo us = System.Globalization.CultureInfo.InvariantCulture;
                // Goes down to the first child of CompNfse. The loop walks that child's children,
                // so every one of them is searched for the three dates.
                node = node.FirstChild;
                if (node != null)
                {
                    // The prefix is worked out again from this inner node, because it may differ
                    // from the root's prefix.
                    xmlNameSpace = string.IsNullOrEmpty(node.Prefix) ? string.Empty : node.Prefix + ":";

                    DateTime t;
                    foreach (XmlNode nRoot in node)
                    {
                        xpath = xmlNameSpace + "DataEmissao";
                        XmlNode n = XmlUtils.FindXmlNode(nRoot, xpath);
                        if (n != null)
                        {
                            //Caso de sucesso
                            if (DateTime.TryParse(n.InnerText, us, System.Globalization.DateTimeStyles.None, out t))
                            {
                                n.InnerText = ConvertUtils.FormatDate(t);
                            }
                            else //salva padrão se erro no municipio
                            {
                                //detalhar o erro salvando padrao na msg de retorno
                                Log.Error(string.Format("Formato recebido difere do modelo manual ABRASF. Recebido DataEmissao[{0}].Gravando 2000-01-01.", n.InnerText));
                                // A date that cannot be parsed is replaced by a fixed value, so
                                // deserialization still receives a well-formed date. The log keeps
                                // the original text.
                                n.InnerText = "2001-01-01T00:00:00";
                            }
                        }

                        xpath = xmlNameSpace + "DeclaracaoPrestacaoServico/" + xmlNameSpace + "InfDeclaracaoPrestacaoServico/" + xmlNameSpace + "Rps/" + xmlNameSpace + "DataEmissao";
                        XmlNode n1 = XmlUtils.FindXmlNode(nRoot, xpath);
                        if (n1 != null)
                        {
                            if (DateTime.TryParse(n1.InnerText, us, System.Globalization.DateTimeStyles.None, out t))
                            {
                                n1.InnerText = ConvertUtils.FormatDate(t);
                            }
                            else //salva padrão se erro no municipio
                            {
                                Log.Error(string.Format("Formato recebido difere do modelo manual ABRASF. Recebido DataEmissao[{0}]. Gravando 2000-01-01", n1.InnerText));
                                // The RPS issue date falls back to a date without a time part.
                                n1.InnerText = "2000-01-01";
                            }
                        }

                        xpath = xmlNameSpace + "DeclaracaoPrestacaoServico/" + xmlNameSpace + "InfDeclaracaoPrestacaoServico/" + xmlNameSpace + "Competencia";
                        XmlNode n2 = XmlUtils.FindXmlNode(nRoot, xpath);
                        if (n2 != null)
                        {
                            if (((DateTime.TryParse(n2.InnerText, us, System.Globalization.DateTimeStyles.None, out t))))
                            {
                                n2.InnerText = ConvertUtils.FormatDate(t);

                            }
                            else //salva padrão se erro no municipio
                            {
                                Log.Error(string.Format("Formato recebido difere do modelo manual ABRASF. Recebido DataEmissao[{0}]. Gravando 2000-01-01", n2.InnerText));
                                // Competencia uses the same date-only fallback as the RPS date.
                                n2.InnerText = "2000-01-01";
                            }
                        }
                    }
                }
            }

            // The result is taken from the DOM. With PreserveWhitespace false, whitespace between
            // elements in the input is dropped when it loads.
            _xml = _xd.InnerXml.Trim();

            return _xml;
        }

        /// <summary>
        /// Faz a conversão para o formato ABRASF aonde nao existe formato minutos e segundos para as tags de competencia. Essa função não está inclusa na função: CorrigeTagsDataTime por nao seguir um padrão XML estabelecido. 
        /// </summary>
        /// <param name="_xml">XML acessado</param>
        /// <param name="_path">Caminho para busca da tag correspondente</param>
        /// <returns>XML convertido ABRASF Competencia</returns>
        private static string CorrigeTagsDataTimeCompetencia(string _xml, string _path)
        {
            // Only the first node that XmlUtils.GetAllXmlNodes returns for "Competencia" is
            // rewritten; any other Competencia elements stay as received. When none is found, the
            // XML is only reserialized.
            XmlDocument _xd = new XmlDocument();
            _xd.PreserveWhitespace = false;
            _xd.LoadXml(_xml);

            ArrayList xmlNodeList = XmlUtils.GetAllXmlNodes(_xd, "Competencia");

            if (xmlNodeList.Count > 0)
            {
                XmlNode n2 = (XmlNode)xmlNodeList[0];
                System.Globalization.CultureInfo us = System.Globalization.CultureInfo.InvariantCulture;
                DateTime t;

                // Uses the same invariant-culture parse and fallback scheme as
                // CorrigeTagsDataTime.
                if (((DateTime.TryParse(n2.InnerText, us, System.Globalization.DateTimeStyles.None, out t))))
                {
                    n2.InnerText = ConvertUtils.FormatDate(t);
                }
                else //salva padrão se erro no municipio
                {
                    Log.Error(string.Format("Formato recebido difere do modelo manual ABRASF. Recebido Competencia[{0}].Gravando 2000-01-01.", n2.InnerText));
                    n2.InnerText = "2001-01-01T00:00:00";
                }
            }
            _xml = _xd.InnerXml.Trim();

            return _xml;
        }
        #region "Metodo de retorno"        
        /// <summary>
        /// Dispatches on the root element name returned by ProcessarLicencaEasy.ObterXmlRoot. Only
        /// GerarNfseResposta and ConsultarNfseRpsResposta are rewritten for dates before they are
        /// read. The other roots go to their handlers unchanged.
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            string rootXml = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);
            switch (rootXml)
            {
                case "GerarNfseResposta": //GerarNfse 
                    xmlRetorno = CorrigeTagsDataTime(xmlRetorno, "Nfse");
                    return retGerarNfseResposta(xmlRetorno);

                case "EnviarLoteRpsSincronoResposta": //EnviarLoteRpsSincrono 
                    return retEnviarLoteRpsResposta(xmlRetorno);

                case "ConsultarLoteRpsResposta": //ConsultarLoteRps 
                    return retConsultarLoteRpsResposta(xmlRetorno);

                case "ConsultarNfseRpsResposta": //ConsultarNfseRps 
                    xmlRetorno = CorrigeTagsDataTimeCompetencia(xmlRetorno, "Nfse");
                    return retConsultarNfseRpsResposta(xmlRetorno);

                case "CancelarNfseResposta": //CancelarNfse
                    return retCancelarNfseResposta(xmlRetorno);

                // A response already in the RetNfseEasy form is deserialized and turned into text
                // by its own MsgErrToStringTxt.
                case "RetNfseEasy":
                    RetNfseEasy n2 = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return n2.MsgErrToStringTxt();

                // An unsupported root does not throw. It returns a fixed MensagemNfseEasy error
                // line with code -1046, together with the received XML inside a CDATA section, so
                // the caller still gets text.
                default:
                    RetNfseEasy n = new RetNfseEasy(("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |"), " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return n.MsgErrToStringTxt();
            }
        }
        #endregion "Metodo de retorno"

    }
}
