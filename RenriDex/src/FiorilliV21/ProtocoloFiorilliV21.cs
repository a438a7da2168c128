/*
 * Converts NFS-e response XML into pipe-separated text lines, one record per line. GetProtocolo
 * reads the root element name and passes the XML to one ret... converter per response type. Most
 * converters deserialize with LoadObject into generated types, while the synchronous batch reply
 * is walked with LINQ to XML. Each converter builds NFSe, Protocolo, Situacao, Cancelamento or
 * message lines and joins them in a fixed order, and error lists go through
 * ProcessarListaMensagemRetorno and ProcessarMensagemRetorno. Every field is followed by the
 * shared csv separator, so each line ends in '|'.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using RenriDex.FrameWork;
using SharedUtils;
using nsFiorilliV21;
using System.Xml.Linq;

namespace RenriDex.FiorilliV21
{
    /// <summary>
    /// Holds only static members, and the only value shared between calls is the separator in csv.
    /// </summary>
    internal class ProtocoloFiorilliV21: ProjetoBase
    {
        /// <summary>
        /// Builds a new XmlSerializer for objType on each call and returns the result as object for
        /// the caller to cast. Null or empty input returns null, and every caller in this class
        /// dereferences the result at once, so they need a non-empty document. Malformed XML, or a
        /// root that does not match objType, makes Deserialize throw InvalidOperationException.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            XmlSerializer serializer = new XmlSerializer(objType);

            if (!String.IsNullOrEmpty(value))
            {
                StringReader read = new StringReader(value);
                return serializer.Deserialize(read);
            }

            return null;
        }
        
        /// <summary>
        /// Writes one 'MensagemRetorno|Codigo|Mensagem|Correcao|' line per message. A null array
        /// returns an empty string, and an empty array adds nothing either.
        /// </summary>
        private static string ProcessarMensagemRetorno(tcMensagemRetorno[] tcMsgRet)
        {
            string ret = String.Empty;
            // Line breaks inside Mensagem and Correcao are replaced by this value, and because it
            // is empty they are deleted, which keeps each message on one output line. For example,
            // 'Valor\r\ninválido' becomes 'Valorinválido'. Codigo is written as it is.
            string quebradeLinha = String.Empty;

            if (tcMsgRet == null)
                return "";

            foreach (tcMensagemRetorno mens in tcMsgRet)
            {
                // A message counts as filled when any one of its three fields is non-empty. A
                // message whose three fields are all null or empty still yields a line, the fixed
                // placeholder, so there is one line per message.
                if (!String.IsNullOrEmpty(mens.Codigo) || !String.IsNullOrEmpty(mens.Correcao) || !String.IsNullOrEmpty(mens.Mensagem))
                {
                    // Replacing '\r\n' before the single characters matters only if quebradeLinha
                    // becomes non-empty, because then a CR-LF pair turns into one replacement
                    // instead of two.
                    ret += "MensagemRetorno" + csv + mens.Codigo + csv + (mens.Mensagem != null ? mens.Mensagem.Replace("\r\n", quebradeLinha).Replace("\n", quebradeLinha).Replace("\r", quebradeLinha) : String.Empty) + csv +
                           (mens.Correcao != null ? mens.Correcao.Replace("\r\n", quebradeLinha).Replace("\n", quebradeLinha).Replace("\r", quebradeLinha) : String.Empty) + csv +
                           Environment.NewLine;
                }
                else
                {
                    ret += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv + "<Correcao>Vazia...Retorno do Município sem informações." + csv +
                           Environment.NewLine;

                }
            }

            return ret;
        }
        /// <summary>
        /// Expects lmr to be non-null. A list with no MensagemRetorno children gives the same
        /// placeholder line that ProcessarMensagemRetorno writes for an empty message, so the
        /// output still has one record.
        /// </summary>
        private static string ProcessarListaMensagemRetorno(ListaMensagemRetorno lmr)
        {
            string ret = String.Empty;

            if (lmr.MensagemRetorno != null)
            {
                ret += ProcessarMensagemRetorno(lmr.MensagemRetorno);
            }
            else
            {
                ret += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv + "<Correcao>Vazia...Retorno do Município sem informações." + csv + Environment.NewLine;
            }

            return ret;
        }
        /// <summary>
        /// Reads the synchronous batch reply with LINQ to XML instead of a generated type. Output
        /// order is the Protocolo line, then one NFSe line per CompNfse, then all message lines.
        /// XDocument.Parse throws XmlException on malformed input.
        /// </summary>
        private static string retEnviarLoteRpsSincronoResposta(string xml)
        {
            string ret = String.Empty;
            string ret2 = String.Empty;
            string ret1 = String.Empty;

            // recebe uma string XML
            XDocument xDoc = XDocument.Parse(xml); ;

            XElement root = xDoc.Root;
            // Every lookup is qualified with this namespace, so an element in another namespace,
            // or in none, is not matched by Element and counts as absent.
            XNamespace n = XNamespace.Get("http://www.abrasf.org.br/nfse.xsd");

            // The Protocolo line is written only when a Protocolo element exists. A missing
            // NumeroLote or DataRecebimento becomes an empty field, for example
            // 'Protocolo|12||987|'.
            if (root.Element(n + "Protocolo") != null)
            {
                ret += "Protocolo" + csv +
                       (root.Element(n + "NumeroLote") != null ? root.Element(n + "NumeroLote").Value : "") + csv +
                       (root.Element(n + "DataRecebimento") != null ? root.Element(n + "DataRecebimento").Value : "") + csv +
                       (root.Element(n + "Protocolo") != null ? root.Element(n + "Protocolo").Value : "") + csv + Environment.NewLine;
            }
            if (root.Element(n + "ListaNfse") != null)
            {
                // HasElements skips a ListaNfse that is present but empty, so it adds no lines.
                if (root.Element(n + "ListaNfse").HasElements)
                {
                    var CompNfseS = root.Element(n + "ListaNfse").Elements(n + "CompNfse");

                    foreach (var CompNfse in CompNfseS)
                    {
                        // Nfse, InfNfse and the
                        // DeclaracaoPrestacaoServico/InfDeclaracaoPrestacaoServico/Rps/IdentificacaoRps
                        // chain are read without null checks. Each CompNfse must contain all of
                        // them, or a NullReferenceException ends the conversion.
                        XElement Nfse = CompNfse.Element(n + "Nfse").Element(n + "InfNfse");
                        XElement IdentificacaoRps = Nfse.Element(n + "DeclaracaoPrestacaoServico").Element(n + "InfDeclaracaoPrestacaoServico").Element(n + "Rps").Element(n + "IdentificacaoRps");

                        // DataEmissao is copied as raw element text, while the deserializing
                        // converters pass dates through ConvertUtils.FormatDate, so the date
                        // layout here can differ from theirs.
                        ret2 += "NFSe" + csv + Nfse.Element(n + "Numero").Value + csv + // Número
                               Nfse.Element(n + "CodigoVerificacao").Value + csv + // CodigoVerificação
                               Nfse.Element(n + "DataEmissao").Value + csv + // Data de emissão
                               IdentificacaoRps.Element(n + "Tipo").Value + csv + // Tipo da NF
                               IdentificacaoRps.Element(n + "Serie").Value + csv + // Série da NF
                               IdentificacaoRps.Element(n + "Numero").Value + csv; // Número da NF

                        // The three trailing fields are always written, each left empty when its
                        // source is missing, so every NFSe line has nine fields. A plain note
                        // gives, for example, 'NFSe|5|AB12|<data>|1|A|33||||'.
                        XElement NfseCancelamento = CompNfse.Element(n + "NfseCancelamento");
                        if (NfseCancelamento != null) // Cancelamento
                            ret2 += NfseCancelamento.Element(n + "Confirmacao").Element(n + "DataHora").Value + csv;
                        else ret2 += csv;

                        // NfseSubstituida is read from InfNfse, whereas cancellation and
                        // replacement data come from the siblings of Nfse inside CompNfse.
                        ret2 += (Nfse.Element(n + "NfseSubstituida") != null ? Nfse.Element(n + "NfseSubstituida").Value : "") + csv;// Nota Exercício

                        XElement NfseSubstituicao = CompNfse.Element(n + "NfseSubstituicao");
                        if (NfseSubstituicao != null)
                            ret2 += NfseSubstituicao.Element(n + "SubstituicaoNfse").Element(n + "NfseSubstituidora").Value + csv;
                        else ret2 += csv;

                        ret2 += Environment.NewLine;
                    }
                    // Messages nested in ListaNfse go to ret1 in the same layout as
                    // ListaMensagemRetorno below. Codigo and Mensagem must exist here, and unlike
                    // in ProcessarMensagemRetorno, line breaks are not stripped.
                    var MensagemRetornoS = root.Element(n + "ListaNfse").Elements(n + "MensagemRetorno");
                    foreach (var MensagemRetorno in MensagemRetornoS)
                    {
                            ret1 += "MensagemRetorno" + csv +
                                    MensagemRetorno.Element(n + "Codigo").Value + csv +
                                    MensagemRetorno.Element(n + "Mensagem").Value + csv +
                                    (MensagemRetorno.Element(n + "Correcao") != null ? MensagemRetorno.Element(n + "Correcao").Value : "") + csv +
                                    Environment.NewLine;
                    }
                }
            }
            if (root.Element(n + "ListaMensagemRetornoLote") != null)
            {
                if (root.Element(n + "ListaMensagemRetornoLote").HasElements)
                {
                    // Batch messages carry the RPS identification, as
                    // 'MensagemRetornoLote|Tipo|Serie|Numero|Codigo|Mensagem|'. IdentificacaoRps,
                    // Codigo and Mensagem must exist in each message.
                    var MensagemRetornoS = root.Element(n + "ListaMensagemRetornoLote").Elements(n + "MensagemRetorno");
                    foreach (var MensagemRetorno in MensagemRetornoS)
                    {
                        ret1 += "MensagemRetornoLote" + csv +
                                MensagemRetorno.Element(n + "IdentificacaoRps").Element(n + "Tipo").Value + csv +
                                MensagemRetorno.Element(n + "IdentificacaoRps").Element(n + "Serie").Value + csv +
                                MensagemRetorno.Element(n + "IdentificacaoRps").Element(n + "Numero").Value + csv +
                                MensagemRetorno.Element(n + "Codigo").Value + csv +
                                MensagemRetorno.Element(n + "Mensagem").Value + csv +
                                Environment.NewLine;
                    }
                }
            }
            if (root.Element(n + "ListaMensagemRetorno") != null)
            {
                if (root.Element(n + "ListaMensagemRetorno").HasElements)
                {
                    var MensagemRetornoS = root.Element(n + "ListaMensagemRetorno").Elements(n + "MensagemRetorno");
                    foreach (var MensagemRetorno in MensagemRetornoS)
                    {
                        ret1 += "MensagemRetorno" + csv +
                                MensagemRetorno.Element(n + "Codigo").Value + csv +
                                MensagemRetorno.Element(n + "Mensagem").Value + csv +
                                (MensagemRetorno.Element(n + "Correcao") != null
                                     ? MensagemRetorno.Element(n + "Correcao").Value
                                     : "") + csv + Environment.NewLine;
                    }
                }
            }

            // ret1 holds messages from ListaNfse, ListaMensagemRetornoLote and
            // ListaMensagemRetorno, in that order, after the protocol and note lines.
            return ret + ret2 + ret1;
        }
        /// <summary>
        /// Builds output from the deserialized ConsultarLoteRpsResposta. It writes a Situacao line,
        /// followed by NFSe lines, error messages or batch messages, depending on the type Item
        /// holds.
        /// </summary>
        private static string retConsultarLoteRpsResposta(string xml)
        {
            string ret = String.Empty;
            string ret1 = String.Empty;
            string ret2 = String.Empty;

            ConsultarLoteRpsResposta objLoteRps = (ConsultarLoteRpsResposta)LoadObject(xml, typeof(ConsultarLoteRpsResposta));

            // Situacao codes 1 to 4 become 'Situacao||<code>|<text>|', with an empty second field.
            // Any other value writes no Situacao line.
            switch (objLoteRps.Situacao.ToString())
            { case "1":
                    ret2 += "Situacao" + csv + csv +"1" + csv + "Não Recebido" + csv + Environment.NewLine;
                    break;
                case "2":
                    ret2 += "Situacao" + csv + csv +"2" + csv + "Não Processado" + csv + Environment.NewLine;
                    break;
                case "3":
                    ret2 += "Situacao" + csv + csv +"3" + csv + "Processado com Erro" + csv + Environment.NewLine;
                    break;
                case "4":
                    ret2 += "Situacao" + csv + csv +"4" + csv + "Processado com Sucesso" + csv + Environment.NewLine;
                    break;
            }

            // Item holds a single choice element, so at most one of these branches runs. An Item
            // of another type, or a null Item, adds nothing beyond the Situacao line.
            if (objLoteRps.Item is ListaMensagemRetorno)
            {
                ret += ProcessarListaMensagemRetorno((ListaMensagemRetorno)objLoteRps.Item);
            }
            else if (objLoteRps.Item is ListaMensagemRetornoLote)
            {
                // Tipo, Serie and Numero are cast to object so the conditional operator has a type
                // in common with string.Empty. A message without IdentificacaoRps gets three empty
                // fields, for example 'MensagemRetornoLote||||E10|Texto|'.
                foreach (tcMensagemRetornoLote RetornoLote in ((ListaMensagemRetornoLote) objLoteRps.Item).MensagemRetorno)
                {
                    ret1 += "MensagemRetornoLote" + csv +
                            (RetornoLote.IdentificacaoRps != null ? (object)RetornoLote.IdentificacaoRps.Tipo : string.Empty) + csv +
                            (RetornoLote.IdentificacaoRps != null ? (object)RetornoLote.IdentificacaoRps.Serie : string.Empty) + csv +
                            (RetornoLote.IdentificacaoRps != null ? (object)RetornoLote.IdentificacaoRps.Numero : string.Empty) + csv +
                            RetornoLote.Codigo + csv +
                            RetornoLote.Mensagem + csv +
                            Environment.NewLine;
                }

            }
            else if (objLoteRps.Item is ConsultarLoteRpsRespostaListaNfse)
            {
                // Uses the same nine-field NFSe layout as the synchronous reply, but dates go
                // through ConvertUtils.FormatDate. Nfse and the whole RPS identification path must
                // be present.
                foreach (tcCompNfse NF in ((ConsultarLoteRpsRespostaListaNfse) objLoteRps.Item).CompNfse)
                {
                    ret2 += "NFSe" + csv + NF.Nfse.InfNfse.Numero + csv + // Número
                           NF.Nfse.InfNfse.CodigoVerificacao + csv + // CodigoVerificação
                           ConvertUtils.FormatDate(NF.Nfse.InfNfse.DataEmissao) + csv + // Data de emissão
                           NF.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv + // Tipo da NF
                           NF.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv + // Série da NF
                           NF.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv; // Número da NF

                    // The cancellation date is written only when both NfseCancelamento and its
                    // Confirmacao exist. Otherwise the field stays empty, so the later columns
                    // keep their positions.
                    if (NF.NfseCancelamento != null && NF.NfseCancelamento.Confirmacao != null)// Cancelamento
                        ret2 += ConvertUtils.FormatDate(NF.NfseCancelamento.Confirmacao.DataHora) + csv;
                    else ret2 += csv;

                    ret2 += NF.Nfse.InfNfse.NfseSubstituida + csv;  // Nota Exercício

                    if (NF.NfseSubstituicao != null && NF.NfseSubstituicao.SubstituicaoNfse != null)
                        ret2 += NF.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else ret2 += csv;

                    ret2 += Environment.NewLine;
                }
            }

            // Situacao and NFSe lines come first, then error messages, then batch messages.
            return ret2 + ret + ret1;
        }

        /// <summary>
        /// Handles a by-RPS query reply, returning either the error lines or one NFSe line for the
        /// single tcCompNfse in Item. Any other Item gives an empty string.
        /// </summary>
        private static string retConsultarNfseRpsResposta(string xml)
        {
            string ret = String.Empty;
            string retorno = String.Empty;

            ConsultarNfseRpsResposta objConsultarNfseRpsResposta = (ConsultarNfseRpsResposta)LoadObject(xml, typeof(ConsultarNfseRpsResposta));

            if (objConsultarNfseRpsResposta.Item is ListaMensagemRetorno)
                ret += ProcessarListaMensagemRetorno((ListaMensagemRetorno)objConsultarNfseRpsResposta.Item);

            else if (objConsultarNfseRpsResposta.Item is tcCompNfse)
            {
                tcCompNfse CompNfseRPS = (tcCompNfse)objConsultarNfseRpsResposta.Item;
                ret += "NFSe" + csv + CompNfseRPS.Nfse.InfNfse.Numero + csv +  // Número
                       CompNfseRPS.Nfse.InfNfse.CodigoVerificacao + csv + // CodigoVerificação
                       ConvertUtils.FormatDate(CompNfseRPS.Nfse.InfNfse.DataEmissao) + csv + // Data de emissão
                       CompNfseRPS.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv + // Tipo da NF
                       CompNfseRPS.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv + // Série da NF
                       CompNfseRPS.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv; // Número da NF

                if (CompNfseRPS.NfseCancelamento != null && CompNfseRPS.NfseCancelamento.Confirmacao != null)// Cancelamento
                    ret += ConvertUtils.FormatDate(CompNfseRPS.NfseCancelamento.Confirmacao.DataHora) + csv;
                else ret += csv;

                ret += CompNfseRPS.Nfse.InfNfse.NfseSubstituida + csv;  // Nota Exercício

                if (CompNfseRPS.NfseSubstituicao != null && CompNfseRPS.NfseSubstituicao.SubstituicaoNfse != null)
                    ret += CompNfseRPS.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                else ret += csv;

                ret += Environment.NewLine;
            }

            return ret + retorno;
        }

        /// <summary>
        /// Returns either the error lines or one line in the form
        /// 'Cancelamento|&lt;DataHora&gt;|CodigoCancelamento|CpfCnpj|InscricaoMunicipal|Numero|CodigoMunicipio|'.
        /// </summary>
        private static string retCancelarNfseResposta(string xml)
        {
            string ret= String.Empty;

            CancelarNfseResposta objCancelarNfseResposta = (CancelarNfseResposta)LoadObject(xml, typeof(CancelarNfseResposta));

            if (objCancelarNfseResposta.Item is ListaMensagemRetorno)
            {
                ret += ProcessarListaMensagemRetorno((ListaMensagemRetorno)objCancelarNfseResposta.Item);

            }
            else
            {
                // Anything other than a message list is cast to tcRetCancelamento, so another type
                // fails the cast, and a null Item fails at the first member access. The
                // Confirmacao/Pedido/InfPedidoCancelamento/IdentificacaoNfse chain must be
                // complete.
                tcRetCancelamento CanRet = (tcRetCancelamento) objCancelarNfseResposta.Item;
            
                // CpfCnpj.Item is written as one field, whichever choice it holds.
                ret += "Cancelamento|" +
                    ConvertUtils.FormatDate(CanRet.NfseCancelamento.Confirmacao.DataHora) + csv +
                    CanRet.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.CodigoCancelamento + csv +
                    CanRet.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + csv +
                    CanRet.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + csv +
                    CanRet.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + csv +
                    CanRet.NfseCancelamento.Confirmacao.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + csv +
                    Environment.NewLine;
            }

            return ret;
        }
        /// <summary>
        /// Handles a generation reply, joining an optional NFSe line, then alert messages, then
        /// error messages, in that order.
        /// </summary>
        private static string retGerarNfseResposta(string xml)
        {
            string ret = String.Empty;
            string retorno = String.Empty;

            string ret2 = String.Empty;

            GerarNfseResposta objGerarNfseResposta = (GerarNfseResposta) LoadObject(xml, typeof (GerarNfseResposta));

            if (objGerarNfseResposta.Item is GerarNfseRespostaListaNfse)
            {
                tcCompNfse CompNfse = ((GerarNfseRespostaListaNfse) objGerarNfseResposta.Item).CompNfse;
                // A ListaNfse without CompNfse writes no NFSe line but still lets its alert
                // messages through.
                if (CompNfse != null)
                {
                    retorno += "NFSe" + csv + CompNfse.Nfse.InfNfse.Numero + csv + // Número
                           CompNfse.Nfse.InfNfse.CodigoVerificacao + csv + // CodigoVerificação
                           ConvertUtils.FormatDate(CompNfse.Nfse.InfNfse.DataEmissao) + csv + // Data de emissão
                           CompNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo + csv + // Tipo da NF
                           CompNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + csv + // Série da NF
                           CompNfse.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero + csv; // Número da NF

                    if (CompNfse.NfseCancelamento != null && CompNfse.NfseCancelamento.Confirmacao != null)// Cancelamento
                        retorno += ConvertUtils.FormatDate(CompNfse.NfseCancelamento.Confirmacao.DataHora) + csv;
                    else retorno += csv;

                    retorno += CompNfse.Nfse.InfNfse.NfseSubstituida + csv;  // Nota Exercício

                    if (CompNfse.NfseSubstituicao != null && CompNfse.NfseSubstituicao.SubstituicaoNfse != null)
                        retorno += CompNfse.NfseSubstituicao.SubstituicaoNfse.NfseSubstituidora + csv;
                    else retorno += csv;

                    retorno += Environment.NewLine;
                }

                // Alerts use the MensagemRetorno layout with line breaks stripped. Unlike in
                // ProcessarMensagemRetorno, an alert with every field empty is written as
                // 'MensagemRetorno||||' instead of the placeholder.
                tcMensagemRetorno[] ListaMensagemAlertaRetorno = ((GerarNfseRespostaListaNfse) objGerarNfseResposta.Item).ListaMensagemAlertaRetorno;
                if (ListaMensagemAlertaRetorno != null)
                {
                    foreach (tcMensagemRetorno MAlerta in ListaMensagemAlertaRetorno)
                        ret2 += "MensagemRetorno" + csv +
                                MAlerta.Codigo + csv +
                                (MAlerta.Mensagem ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv +
                                (MAlerta.Correcao ?? string.Empty).Replace("\r\n", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty) + csv +
                                Environment.NewLine;
                }

            }

            // Item holds one type, so this separate if runs only when the ListaNfse branch did
            // not.
            if (objGerarNfseResposta.Item is ListaMensagemRetorno )
            {
                ret += ProcessarListaMensagemRetorno((ListaMensagemRetorno)objGerarNfseResposta.Item);
            }

            return retorno + ret2 + ret;
        }

        /// <summary>
        /// Chooses a converter from the string ProcessarLicencaEasy.ObterXmlRoot returns for the
        /// XML, and returns that converter's text. A new response type needs its own case here.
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
            
        #region RetNfseEasy - Projeto Base
                // A RetNfseEasy document is deserialized and rendered by its own
                // MsgErrToStringTxt.
                case "RetNfseEasy":
                    RetNfseEasy RetEasy = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return RetEasy.MsgErrToStringTxt();
            #endregion
                // An unknown root does not throw. It returns a MensagemNfseEasy record with code
                // -1046, with the received XML attached inside a CDATA section.
                default:
                    RetNfseEasy Ret = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |",
                                                      " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return Ret.MsgErrToStringTxt();
            }
        }

        /// <summary>
        /// Separator written after every field, including the last, so each line ends with '|'. It
        /// is a mutable static that all methods of the class read.
        /// </summary>
        private static string csv = "|";
    }
}
