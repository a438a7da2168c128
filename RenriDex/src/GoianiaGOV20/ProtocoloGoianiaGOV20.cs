/*
 * Converts this municipality's XML replies into pipe-delimited text lines. `GetProtocolo` reads
 * the root element name and dispatches to one converter per reply type. Most converters
 * deserialize with `XmlSerializer` through `LoadObject`, while the synchronous lot reply is walked
 * with LINQ to XML in the ABRASF namespace. Each output line starts with a record tag such as
 * NFSe, MensagemRetorno or Situacao, follows every field with the separator, including the last,
 * and ends with `Environment.NewLine`. Unknown roots produce a -1046 error text that embeds the
 * raw XML.
 */
using System;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Web.Services.Protocols;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using SharedUtils;
using RenriDex.FrameWork;

namespace RenriDex.GoianiaGOV20
{
    class ProtocoloGoianiaGOV20 : ProjetoBase
    {
        /// <summary>
        /// Separator written after every field. A message line therefore reads
        /// "MensagemRetorno|E1|texto|correcao|", with four separators for three fields.
        /// </summary>
        static string csv = "|";

        /// <summary>
        /// Builds a new serializer per call. Null or empty input returns null, which the converters
        /// cast and then dereference, so such input ends in a `NullReferenceException` there. XML
        /// that does not match `objType` makes `Deserialize` throw.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {

            XmlSerializer ser = new XmlSerializer(objType);
            if (!String.IsNullOrEmpty(value))
            {
                StringReader tr = new StringReader(value);
                return ser.Deserialize(tr);
            }
            else return null;
        }

        /// <summary>
        /// Returns "" for a null array. An entry whose `Codigo`, `Correcao` and `Mensagem` are all
        /// empty becomes a placeholder line with literal "&lt;Codigo&gt;", "&lt;Mensagem&gt;" and
        /// "&lt;Correcao&gt;" markers. Otherwise the line is `Codigo|Mensagem|Correcao|`.
        /// </summary>
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            string retorno = string.Empty;
            if (tcMsgRet == null) return "";
            foreach (tcMensagemRetorno item in tcMsgRet)
            {
                if (string.IsNullOrEmpty(item.Codigo)  && string.IsNullOrEmpty(item.Correcao) && string.IsNullOrEmpty(item.Mensagem))
                {
                    retorno = retorno + "MensagemRetorno" + csv + "<Codigo>" + "Nenhum" + csv + "<Mensagem>" +
                              "Vazia" +
                              csv + "<Correcao>" + "Vazia...Retorno do Município sem informações." + csv + Environment.NewLine;

                }
                else
                    retorno = retorno + "MensagemRetorno" + csv + item.Codigo + csv + item.Mensagem + csv + item.Correcao +
                              csv + Environment.NewLine;

            }
            return retorno;
        } 

        /// <summary>
        /// Every call site here checks the list for null or tests its type first. A list whose
        /// `MensagemRetorno` is null still yields one placeholder line, so the caller always gets
        /// at least one line.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            string retorno = string.Empty;
            if (lmr.MensagemRetorno != null)
            {
                retorno += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                retorno = retorno + "MensagemRetorno" + csv + "<Codigo>" + "Nenhum" + csv + "<Mensagem>" + "Vazia"
                          + csv + "<Correcao>" + "Vazia...Retorno do Município sem informações." + csv + Environment.NewLine;
            }
            return retorno;
        }

        /// <summary>
        /// Output order is the Protocolo line, then one NFSe line per `CompNfse`, then messages.
        /// The messages come from `ListaNfse`, `ListaMensagemRetornoLote` and
        /// `ListaMensagemRetorno`, in that order.
        /// </summary>
        private static string retEnviarLoteRpsSincronoResposta(string xml)
        {
            string retorno = string.Empty;
            string mensagemRetornoLote = string.Empty;
            string nfse = string.Empty;

            var doc = XDocument.Parse(xml);

            var root = doc.Root;
            XNamespace ns = XNamespace.Get("http://www.abrasf.org.br/nfse.xsd");

            // The Protocolo line is `NumeroLote|DataRecebimento|Protocolo|`. A missing element
            // gives an empty field, so the column count stays fixed.
            if (root.Element(ns + "Protocolo") != null)
            {
                retorno = retorno  +
                          "Protocolo" + csv +
                          (root.Element(ns + "NumeroLote") != null ? root.Element(ns + "NumeroLote").Value : "") + csv +
                          (root.Element(ns + "DataRecebimento") != null ? root.Element(ns + "DataRecebimento").Value : "") + csv +
                          (root.Element(ns + "Protocolo") != null ? root.Element(ns + "Protocolo").Value : "") + csv +
                          Environment.NewLine;
            }

            var listaNfse = root.Element(ns + "ListaNfse");

            if (listaNfse != null && listaNfse.HasElements)
            {
                var compNfseList = listaNfse.Elements(ns + "CompNfse");
                foreach (var compNfse in compNfseList)
                {
                    // `Nfse`, `InfNfse` and the RPS identification path are read without null
                    // checks. A `CompNfse` missing any of them throws.
                    var infNfse = compNfse.Element(ns + "Nfse").Element(ns + "InfNfse");
                    var identificacao = infNfse.Element(ns + "DeclaracaoPrestacaoServico").Element(ns + "InfDeclaracaoPrestacaoServico")
                        .Element(ns + "Rps").Element(ns + "IdentificacaoRps");

                    // `DataEmissao` is copied as raw element text here, while the deserializing
                    // converters pass dates through `ConvertUtils.FormatDate`.
                    nfse = nfse + "NFSe" + csv +
                             infNfse.Element(ns + "Numero").Value + csv +
                             infNfse.Element(ns + "CodigoVerificacao").Value + csv +
                             infNfse.Element(ns + "DataEmissao").Value + csv +
                             identificacao.Element(ns + "Tipo").Value + csv +
                             identificacao.Element(ns + "Serie").Value + csv +
                             identificacao.Element(ns + "Numero").Value + csv;

                    var nfseCancelamento = compNfse.Element(ns + "NfseCancelamento");
                    // An empty field is written when there is no cancellation, so every NFSe line
                    // keeps ten fields. The last three are cancel time, substituted note, and
                    // substituting note.
                    if (nfseCancelamento != null) nfse += nfseCancelamento.Element(ns + "Confirmacao").Element(ns + "DataHora").Value + csv;
                    else nfse += csv;

                    // `NfseSubstituida` sits under `InfNfse`, whereas the substituting note is
                    // read from the `CompNfse` level below.
                    nfse = nfse + (infNfse.Element(ns + "NfseSubstituida") != null ? infNfse.Element(ns + "NfseSubstituida").Value : "") + csv;

                    var nfseSubstituicao = compNfse.Element(ns + "NfseSubstituicao");
                    if (nfseSubstituicao != null) nfse = nfse + nfseSubstituicao.Element(ns + "SubstituicaoNfse").Element(ns + "NfseSubstituidora").Value + csv;
                    else nfse += csv;

                    nfse += Environment.NewLine;

                }

                // Messages placed directly under `ListaNfse` need `Codigo` and `Mensagem`.
                // `Correcao` is optional.
                var msglote = listaNfse.Elements(ns + "MensagemRetorno");
                foreach (var m in msglote)
                {
                    mensagemRetornoLote = mensagemRetornoLote + "MensagemRetorno" + csv +
                                          m.Element(ns + "Codigo").Value + csv +
                                          m.Element(ns + "Mensagem").Value + csv +
                                          (m.Element(ns + "Correcao") != null ? m.Element(ns + "Correcao").Value : "") + csv +
                                          Environment.NewLine;
                }
            }

            // Lot messages are tagged MensagemRetornoLote and carry RPS
            // `Tipo|Serie|Numero|Codigo|Mensagem|`, with no `Correcao` field.
            var  lmrl = root.Element(ns + "ListaMensagemRetornoLote");
            if (lmrl != null && lmrl.HasElements)
            {
                var msglote = lmrl.Elements(ns + "MensagemRetorno");
                foreach (var m in msglote)
                {
                    mensagemRetornoLote = mensagemRetornoLote + "MensagemRetornoLote" + csv +
                                          m.Element(ns + "IdentificacaoRps").Element(ns + "Tipo").Value + csv +
                                          m.Element(ns + "IdentificacaoRps").Element(ns + "Serie").Value + csv +
                                          m.Element(ns + "IdentificacaoRps").Element(ns + "Numero").Value + csv +
                                          m.Element(ns + "Codigo").Value + csv +
                                          m.Element(ns + "Mensagem").Value + csv +
                                          Environment.NewLine;
                }
            }


            var listaMensagemRetorno = root.Element(ns + "ListaMensagemRetorno");
            if (listaMensagemRetorno != null && listaMensagemRetorno.HasElements)
            {
                var msglote = listaMensagemRetorno.Elements(ns + "MensagemRetorno");
                foreach (var m in msglote)
                {
                    mensagemRetornoLote = mensagemRetornoLote + "MensagemRetorno" + csv +
                                          m.Element(ns + "Codigo").Value + csv +
                                          m.Element(ns + "Mensagem").Value + csv +
                                          (m.Element(ns + "Correcao") != null ? m.Element(ns + "Correcao").Value : "") + csv +
                                          Environment.NewLine;
                }
            }
            // All message kinds were accumulated into `mensagemRetornoLote`, so they always follow
            // the NFSe lines.
            return retorno + nfse + mensagemRetornoLote;
        }


        /// <summary>
        /// Writes a Situacao line first, then messages, then NFSe lines. This order differs from
        /// the synchronous converter.
        /// </summary>
        private static string retConsultarLoteRpsResposta(string xml)
        {
            string retorno = string.Empty;
            string mensagemRetornoLote = string.Empty;
            string nfse = string.Empty;

            ConsultarLoteRpsResposta consultarLoteRpsResposta = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));

            // Only the texts "1" to "4" produce a line, such as "Situacao||4|Processado com
            // Sucesso|" with an empty second field. Any other text writes no Situacao line.
            switch (consultarLoteRpsResposta.Situacao.ToString())
            {
                case "1":
                    retorno = retorno + "Situacao" + csv + "" + csv + "1" +
                                          csv + "Não Recebido" + csv + Environment.NewLine;
                    break;
                case "2":
                    retorno = retorno + "Situacao" + csv + "" + csv + "2" +
                                          csv + "Não Processado" + csv + Environment.NewLine;
                    break;
                case "3":
                    retorno = retorno + "Situacao" + csv + "" + csv + "3" +
                                          csv + "Processado com Erro" + csv + Environment.NewLine;
                    break;
                case "4":
                    retorno = retorno + "Situacao" + csv + "" + csv + "4" +
                                          csv + "Processado com Sucesso" + csv + Environment.NewLine;
                    break;
            }


            // `Item` holds exactly one of three shapes, tested in this order. A null `Item`
            // matches none, leaving only the Situacao line.
            if (consultarLoteRpsResposta.Item is ListaMensagemRetorno)
            {
                mensagemRetornoLote += ProcessarListaMensagemRetorno((ListaMensagemRetorno) consultarLoteRpsResposta.Item);
            }
            else if (consultarLoteRpsResposta.Item is ListaMensagemRetornoLote)
            {
                var lmrl = (ListaMensagemRetornoLote)consultarLoteRpsResposta.Item;
                // Lot messages use the same six-field layout as the synchronous converter.
                foreach (var m in lmrl.MensagemRetorno)
                {
                    mensagemRetornoLote = mensagemRetornoLote + "MensagemRetornoLote" + csv +
                                          m.IdentificacaoRps.Tipo + csv +
                                          m.IdentificacaoRps.Serie + csv +
                                          m.IdentificacaoRps.Numero + csv +
                                          m.Codigo + csv +
                                          m.Mensagem + csv +
                                          Environment.NewLine;
                }
            }
            else if (consultarLoteRpsResposta.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                var listanfse = (ConsultarLoteRpsRespostaListaNfse)consultarLoteRpsResposta.Item;
                foreach (var cnfse in listanfse.CompNfse)
                {
                    nfse = nfse + "NFSe" + csv +
                           cnfse.Nfse.InfNfse.Numero + csv +
                           cnfse.Nfse.InfNfse.CodigoVerificacao + csv +
                           ConvertUtils.FormatDate(cnfse.Nfse.InfNfse.DataEmissao) + csv +
                           cnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
                           cnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
                           cnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;
                    // Dates go through `ConvertUtils.FormatDate`. Missing cancellation or
                    // substitution data still adds an empty field, keeping ten columns.
                    if (cnfse.NfseCancelamento != null && cnfse.NfseCancelamento.Confirmacao != null) nfse += ConvertUtils.FormatDate(cnfse.NfseCancelamento.Confirmacao.DataHora) + csv;
                    else nfse += csv;
                    nfse = nfse + cnfse.Nfse.InfNfse.NfseSubstituida + csv;
                    if (cnfse.NfseSubstituicao != null && cnfse.NfseSubstituicao.SubstituicaoNfse != null) nfse = nfse + cnfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else nfse += csv;

                    nfse += Environment.NewLine;
                }
            }
            return retorno + mensagemRetornoLote + 
                nfse;
        }

        /// <summary>
        /// Messages take precedence: when `ListaMensagemRetorno` is present, `CompNfse` is ignored.
        /// When both are null the result is "".
        /// </summary>
        private static string retConsultarNfseRpsResposta(string xml)
        {
            string retorno = string.Empty;
            string nfse = string.Empty;
            ConsultarNfseRpsResposta consultarNfseRpsRespostaListaNfse = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

            if (consultarNfseRpsRespostaListaNfse.ListaMensagemRetorno != null)
            {
                retorno = retorno + ProcessarListaMensagemRetorno(consultarNfseRpsRespostaListaNfse.ListaMensagemRetorno);
            }
            else if (consultarNfseRpsRespostaListaNfse.CompNfse != null)
            {
                var cnfse = consultarNfseRpsRespostaListaNfse.CompNfse;
                nfse = nfse + "NFSe" + csv +
                       cnfse.Nfse.InfNfse.Numero + csv +
                       cnfse.Nfse.InfNfse.CodigoVerificacao + csv +
                       ConvertUtils.FormatDate(cnfse.Nfse.InfNfse.DataEmissao) + csv +
                       cnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
                       cnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
                       cnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;
                if (cnfse.NfseCancelamento != null && cnfse.NfseCancelamento.Confirmacao != null) nfse += ConvertUtils.FormatDate(cnfse.NfseCancelamento.Confirmacao.DataHora) + csv;
                else nfse += csv;
                nfse = nfse + cnfse.Nfse.InfNfse.NfseSubstituida + csv;
                if (cnfse.NfseSubstituicao != null && cnfse.NfseSubstituicao.SubstituicaoNfse != null) nfse = nfse + cnfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else nfse += csv;

                nfse += Environment.NewLine;
            }
            return retorno + nfse;
        }

        /// <summary>
        /// Any `Item` that is not a `ListaMensagemRetorno` is treated as a `RetCancelamento`. Only
        /// the first `NfseCancelamento` entry is read. Here `DataHora` is appended through its
        /// default string conversion rather than `FormatDate`.
        /// </summary>
        private static string retCancelarNfseResposta(string xml)
        {
            string retorno = string.Empty;
            CancelarNfseResposta cancelarNfseResposta = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta)); ;
            if (cancelarNfseResposta.Item is ListaMensagemRetorno)
            {
                retorno += ProcessarListaMensagemRetorno((ListaMensagemRetorno)cancelarNfseResposta.Item);
            }
            else
            {
                RetCancelamento retCanc = (RetCancelamento)cancelarNfseResposta.Item;
                // The line is
                // `Cancelamento|DataHora|CodigoCancelamento|CpfCnpj|InscricaoMunicipal|Numero|CodigoMunicipio|`.
                retorno = retorno + "Cancelamento|" +
                          retCanc.NfseCancelamento[0].Confirmacao.DataHora + csv +
                          retCanc.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv +
                          retCanc.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + csv +
                          retCanc.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv +
                          retCanc.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv +
                          retCanc.NfseCancelamento[0].Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv +
                          Environment.NewLine;
            }
            return retorno;
        }

        /// <summary>
        /// Output order is the NFSe line, then alerts, then error messages. Alerts and errors both
        /// carry the MensagemRetorno tag, so the tag alone does not tell them apart.
        /// </summary>
        private static string retGerarNfseResposta(string xml)
        {
            string retorno = string.Empty;
            string mensagensRetorno = string.Empty;
            string mensagensAlerta = string.Empty;
            GerarNfseResposta gerarNfseResposta = (GerarNfseResposta)LoadObject(xml, typeof(GerarNfseResposta));

            if (gerarNfseResposta.ListaNfse != null)
            {
                var cnfse = gerarNfseResposta.ListaNfse.CompNfse;
                if (cnfse != null)
                {
                    retorno = retorno + "NFSe" + csv +
                              cnfse.Nfse.InfNfse.Numero + csv +
                              cnfse.Nfse.InfNfse.CodigoVerificacao + csv +
                              ConvertUtils.FormatDate(cnfse.Nfse.InfNfse.DataEmissao) + csv +
                              cnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv +
                              cnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv +
                              cnfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv;
                    if (cnfse.NfseCancelamento != null && cnfse.NfseCancelamento.Confirmacao != null) retorno += ConvertUtils.FormatDate(cnfse.NfseCancelamento.Confirmacao.DataHora) + csv;
                    else retorno += csv;
                    retorno = retorno + cnfse.Nfse.InfNfse.NfseSubstituida + csv;
                    if (cnfse.NfseSubstituicao != null && cnfse.NfseSubstituicao.SubstituicaoNfse != null) retorno = retorno + cnfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else retorno += csv;

                    retorno += Environment.NewLine;
                }

                var alertas = gerarNfseResposta.ListaNfse.ListaMensagemAlertaRetorno;
                if (alertas != null)
                {
                    foreach (var m in alertas)
                        mensagensAlerta = mensagensAlerta + "MensagemRetorno" + csv +
                                 m.Codigo + csv +
                                 (m.Mensagem ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv +
                                 (m.Correcao ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv +
                                 Environment.NewLine;
                }
            }

            // Checked independently of `ListaNfse`, so a reply carrying both produces both
            // sections.
            if (gerarNfseResposta.ListaMensagemRetorno != null)
            {
                mensagensRetorno += ProcessarListaMensagemRetorno(gerarNfseResposta.ListaMensagemRetorno);
            }
            return retorno + mensagensAlerta + mensagensRetorno;
        }

        /// <summary>
        /// The dispatch key is the root element name returned by `ObterXmlRoot`, compared
        /// case-sensitively. An error already in `RetNfseEasy` form is turned into its own text
        /// form.
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            switch (ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno))
            {
                case "GerarNfseResposta":
                    return retGerarNfseResposta(xmlRetorno);
                case "EnviarLoteRpsSincronoResposta":
                    return retEnviarLoteRpsSincronoResposta(xmlRetorno);
                case "ConsultarLoteRpsResposta":
                    return retConsultarLoteRpsResposta(xmlRetorno);
                case "ConsultarNfseRpsResposta":
                    return retConsultarNfseRpsResposta(xmlRetorno);
                case "CancelarNfseResposta":
                    return retCancelarNfseResposta(xmlRetorno);
                case "RetNfseEasy":
                    RetNfseEasy msgErr = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return (msgErr.MsgErrToStringTxt());
                default:
                    // The default case keeps the unconverted reply readable by embedding it inside
                    // a CDATA section in the message text.
                    var retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |"
                        , " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return (retNfseEasy.MsgErrToStringTxt());
            };
        }
    }
    
}
