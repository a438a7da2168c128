/*
 * Turns XML responses from the municipal NFS-e service into lines of pipe-separated text, with one
 * line per record and each line ending in the separator and a newline. GetProtocolo picks a parser
 * from the string that ObterXmlRoot returns for the XML. Each parser loads the document with
 * XDocument, reads fields by element name and joins them with the shared static separator csv.
 * Lists of return messages are written by ProcessarMensagemRetorno, which has one overload for XML
 * elements and one for message objects that are already deserialized. LoadObject deserializes XML
 * into a typed object, and GetProtocolo uses it for RetNfseEasy responses.
 */
using RenriDex.FisslexV100;
using RenriDex.FrameWork;
using System;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
namespace RenriDex.FisslexV100
{
    /// <summary>
    /// Every member is static. Callers use GetProtocolo to convert a response XML, and the
    /// object-array overload of ProcessarMensagemRetorno to format typed message lists.
    /// </summary>
    internal class ProtocoloFisslexV100 : ProjetoBase
    {

        /// <summary>
        /// Cria um objeto a partir de uma string xml
        /// </summary>
        /// <param name="value"></param>
        /// <param name="objType"></param>
        internal static Object LoadObject(string value, Type objType)
        {
            // The serializer is built before the empty check, so it is created even when the
            // method goes on to return null.
            XmlSerializer oXmlSerializer = new XmlSerializer(objType);
            // Null or empty input returns null instead of throwing, so any caller that casts the
            // result must handle null.
            if (!string.IsNullOrEmpty(value))
            {
                StringReader oStringReader = new StringReader(value);
                XmlReaderSettings oSettings = new XmlReaderSettings();
                // With DTDs prohibited, the reader throws XmlException on a DOCTYPE. The null
                // resolver means no external resources are loaded while reading.
                oSettings.DtdProcessing = DtdProcessing.Prohibit;
                oSettings.XmlResolver = null;
                XmlReader oXmlReader = XmlReader.Create(oStringReader, oSettings);
                // Deserialize throws InvalidOperationException when the XML does not match the
                // shape of objType.
                return oXmlSerializer.Deserialize(oXmlReader);
            }
            else
                return null;
        }
        /// <summary>
        /// Every field is followed by this separator, including the last one, so each record ends
        /// in "|" before its newline.
        /// </summary>
        static string csv = "|";
        /// <summary>
        /// Writes one "MensagemRetorno" line for each child of the given list element, whatever
        /// that child is named. Codigo and Mensagem must be present or a NullReferenceException is
        /// thrown; a missing Correcao gives an empty field. Example: Codigo E10, Mensagem Erro and
        /// no Correcao give "MensagemRetorno|E10|Erro||".
        /// </summary>
        static private string ProcessarMensagemRetorno(System.Xml.Linq.XElement xe)
        {
            string strRetSemNumero = string.Empty;
            foreach (System.Xml.Linq.XElement Erro in xe.Elements())
            {
                strRetSemNumero += "MensagemRetorno" + csv +
                    Erro.Element("Codigo").Value + csv +
                    Erro.Element("Mensagem").Value + csv +
                    (Erro.Element("Correcao") != null ? Erro.Element("Correcao").Value : "") + csv +
                    System.Environment.NewLine;
            }
            return strRetSemNumero;
        }

        /// <summary>
        /// Protocolo, DataRecebimento and NumeroLote are all optional. Any one that is missing
        /// becomes an empty string.
        /// </summary>
        static private string retEnviarLoteRpsResposta(string xml)
        {
            string strRetorno = string.Empty;
            string strRetSemNumero = string.Empty;
            var doc = System.Xml.Linq.XDocument.Parse(xml);
            var rootElement = doc.Root;
            string strProtocolo = string.Empty;
            string strDataRecebimento = string.Empty;
            string strNumeroLote = string.Empty;
            if (rootElement.Element("Protocolo") != null) strProtocolo = rootElement.Element("Protocolo").Value;
            if (rootElement.Element("DataRecebimento") != null) strDataRecebimento = rootElement.Element("DataRecebimento").Value;
            if (rootElement.Element("NumeroLote") != null) strNumeroLote = rootElement.Element("NumeroLote").Value;
            if (rootElement.Element("ListaMensagemRetorno") != null) strRetSemNumero += ProcessarMensagemRetorno(rootElement.Element("ListaMensagemRetorno"));

            // The Protocolo line is written only when at least one of the three values is
            // non-empty. Its field order differs from the order they are read in. Example:
            // Protocolo 123, NumeroLote 5 and no date give "Protocolo|5||123|".
            if ((strProtocolo + strDataRecebimento + strNumeroLote).Length > 0)
                strRetorno += "Protocolo" + csv + strNumeroLote + csv + strDataRecebimento + csv + strProtocolo + csv + System.Environment.NewLine;
            // The Protocolo line comes before the message lines.
            return strRetorno + strRetSemNumero;

        }

        static private string retConsultarSituacaoLoteRpsResposta(string xml)
        {
            string strRetorno = string.Empty; string strRetSemNumero = string.Empty; string strNumeroLote = string.Empty; string Situacao = string.Empty;
            var doc = System.Xml.Linq.XDocument.Parse(xml);
            var rootElement = doc.Root;
            if (rootElement.Element("Situacao") != null)
            {
                string sit = rootElement.Element("Situacao").Value;
                // Codes 1 to 4 are written with a label that already contains a "|", so they
                // produce two fields. Any other value, including an empty one, produces a single
                // field.
                switch (sit)
                {
                    case "1":
                        Situacao += "1|Não Recebido" + csv;
                        break;
                    case "2":
                        Situacao += "2|Não Processado" + csv;
                        break;
                    case "3":
                        Situacao += "3|Processado com Erro" + csv;
                        break;
                    case "4":
                        Situacao += "4|Processado com Sucesso" + csv;
                        break;
                    case null:
                        Situacao += "3|Processado com Erro" + csv;
                        break;
                    default:
                        Situacao += sit + csv;
                        break;
                }
            }
            if (rootElement.Element("NumeroLote") != null) strNumeroLote = rootElement.Element("NumeroLote").Value;
            // The Situacao line is written even when both elements are missing, in which case it
            // is "Situacao||". Example: NumeroLote 7 and Situacao 4 give "Situacao|7|4|Processado
            // com Sucesso|".
            strRetorno = "Situacao" + csv + strNumeroLote + csv + Situacao + System.Environment.NewLine;
            if (rootElement.Element("ListaMensagemRetorno") != null) strRetSemNumero += ProcessarMensagemRetorno(rootElement.Element("ListaMensagemRetorno"));
            return strRetorno + strRetSemNumero;
        }

        static private string retConsultarLoteRpsResposta(string xml)
        {
            string strRetorno = string.Empty;
            string strRetSemNumero = string.Empty;
            var doc = System.Xml.Linq.XDocument.Parse(xml);
            var rootElement = doc.Root;
            // This parser puts message lines first and the NFSe lines after them, the reverse of
            // the order the other parsers use.
            if (rootElement.Element("ListaMensagemRetorno") != null) strRetSemNumero += ProcessarMensagemRetorno(rootElement.Element("ListaMensagemRetorno"));
            if (rootElement.Element("ListaNfse") != null)
            {
                // Each child of ListaNfse is treated as a CompNfse. Nfse/InfNfse and every field
                // read below are required, and a missing one throws NullReferenceException.
                foreach (System.Xml.Linq.XElement compNfse in rootElement.Element("ListaNfse").Elements())
                {

                    System.Xml.Linq.XElement infNfse = compNfse.Element("Nfse").Element("InfNfse");
                    // Each record has nine fields after "NFSe": number, verification code, issue
                    // date, the RPS type, series and number, then cancellation date, substituted
                    // note and substituting note.
                    strRetorno += "NFSe" + csv +
                        infNfse.Element("Numero").Value + csv +
                        infNfse.Element("CodigoVerificacao").Value + csv +
                        infNfse.Element("DataEmissao").Value + csv +
                        infNfse.Element("IdentificacaoRps").Element("Tipo").Value + csv +
                        infNfse.Element("IdentificacaoRps").Element("Serie").Value + csv +
                        infNfse.Element("IdentificacaoRps").Element("Numero").Value + csv;

                    // The cancellation date is read only when NfseCancelamento/Confirmacao exists.
                    // Otherwise an empty field keeps the later columns in their fixed positions.
                    if (compNfse.Element("NfseCancelamento") != null && compNfse.Element("NfseCancelamento").Element("Confirmacao") != null)
                        strRetorno += compNfse.Element("NfseCancelamento").Element("Confirmacao").Element("DataHoraCancelamento").Value + csv;
                    else
                        strRetorno += csv;

                    // NfseSubstituida is read from InfNfse, while NfseSubstituicao below is read
                    // from CompNfse.
                    if (infNfse.Element("NfseSubstituida") != null)
                        strRetorno += infNfse.Element("NfseSubstituida").Value + csv;
                    else strRetorno += csv;

                    if (compNfse.Element("NfseSubstituicao") != null && compNfse.Element("NfseSubstituicao").Element("SubstituicaoNfse") != null)
                        strRetorno += compNfse.Element("NfseSubstituicao").Element("SubstituicaoNfse").Element("NfseSubstituidora").Value + csv;
                    else strRetorno += csv;

                    strRetorno += System.Environment.NewLine;
                }
            }

            return strRetSemNumero + strRetorno;
        }
        static private string retCancelarNfseResposta(string xml)
        {
            string strRetorno = string.Empty; string strRetSemNumero = string.Empty;
            var doc = System.Xml.Linq.XDocument.Parse(xml);
            var rootElement = doc.Root;
            if (rootElement.Element("ListaMensagemRetorno") != null) strRetSemNumero += ProcessarMensagemRetorno(rootElement.Element("ListaMensagemRetorno"));
            // Every element on each nested path is required once Cancelamento exists. The line is
            // "Cancelamento|date|code|Cnpj|InscricaoMunicipal|Numero|CodigoMunicipio|".
            if (rootElement.Element("Cancelamento") != null)
            {
                System.Xml.Linq.XElement cancelamento = rootElement.Element("Cancelamento");
                strRetorno = "Cancelamento" + csv +
                    cancelamento.Element("Confirmacao").Element("DataHoraCancelamento").Value + csv +
                    cancelamento.Element("Confirmacao").Element("Pedido").Element("InfPedidoCancelamento").Element("CodigoCancelamento").Value + csv +
                    cancelamento.Element("Confirmacao").Element("Pedido").Element("InfPedidoCancelamento").Element("IdentificacaoNfse").Element("Cnpj").Value + csv +
                    cancelamento.Element("Confirmacao").Element("Pedido").Element("InfPedidoCancelamento").Element("IdentificacaoNfse").Element("InscricaoMunicipal").Value + csv +
                    cancelamento.Element("Confirmacao").Element("Pedido").Element("InfPedidoCancelamento").Element("IdentificacaoNfse").Element("Numero").Value + csv +
                    cancelamento.Element("Confirmacao").Element("Pedido").Element("InfPedidoCancelamento").Element("IdentificacaoNfse").Element("CodigoMunicipio").Value + csv +
                    System.Environment.NewLine;
            }
            // A cancellation line, if there is one, comes before the messages.
            return strRetorno + strRetSemNumero;
        }

        static private string retConsultarNfseRpsResposta(string xml)
        {
            string strRetorno = string.Empty;
            string strRetSemNumero = string.Empty;
            var doc = System.Xml.Linq.XDocument.Parse(xml);
            var rootElement = doc.Root;
            if (rootElement.Element("ListaMensagemRetorno") != null)
                strRetSemNumero += ProcessarMensagemRetorno(rootElement.Element("ListaMensagemRetorno"));
            // Uses the same nine-field layout as the lot parser, but for a single CompNfse
            // directly under the root, with the NFSe line placed before the messages.
            if (rootElement.Element("CompNfse") != null)
            {
                System.Xml.Linq.XElement compNfse = rootElement.Element("CompNfse");

                System.Xml.Linq.XElement infNfse = compNfse.Element("Nfse").Element("InfNfse");
                strRetorno += "NFSe" + csv +
                        infNfse.Element("Numero").Value + csv +
                        infNfse.Element("CodigoVerificacao").Value + csv +
                        infNfse.Element("DataEmissao").Value + csv +
                        infNfse.Element("IdentificacaoRps").Element("Tipo").Value + csv +
                        infNfse.Element("IdentificacaoRps").Element("Serie").Value + csv +
                        infNfse.Element("IdentificacaoRps").Element("Numero").Value + csv;

                if (compNfse.Element("NfseCancelamento") != null && compNfse.Element("NfseCancelamento").Element("Confirmacao") != null)
                    strRetorno += compNfse.Element("NfseCancelamento").Element("Confirmacao").Element("DataHoraCancelamento").Value + csv;
                else
                    strRetorno += csv;

                if (infNfse.Element("NfseSubstituida") != null)
                    strRetorno += infNfse.Element("NfseSubstituida").Value + csv;
                else strRetorno += csv;

                if (compNfse.Element("NfseSubstituicao") != null && compNfse.Element("NfseSubstituicao").Element("SubstituicaoNfse") != null)
                    strRetorno += compNfse.Element("NfseSubstituicao").Element("SubstituicaoNfse").Element("NfseSubstituidora").Value + csv;
                else strRetorno += csv;

                strRetorno += System.Environment.NewLine;
            }
            return strRetorno + strRetSemNumero;
        }

        /// <summary>
        /// Xml 1.00
        /// </summary>
        internal static string GetProtocolo(string xmlRetorno)
        {
            // The dispatch matches exact, case-sensitive root names.
            switch (ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno))
            {
                case "EnviarLoteRpsResposta":
                    return retEnviarLoteRpsResposta(xmlRetorno);
                case "ConsultarSituacaoLoteRpsResposta":
                    return retConsultarSituacaoLoteRpsResposta(xmlRetorno);
                case "ConsultarLoteRpsResposta":
                    return retConsultarLoteRpsResposta(xmlRetorno);
                case "ConsultarNfseResposta":
                    // ConsultarNfseResposta is sent to the lot parser, so its NFSe entries are
                    // read from a ListaNfse element.
                    return retConsultarLoteRpsResposta(xmlRetorno);
                case "CancelarNfseResposta":
                    return retCancelarNfseResposta(xmlRetorno);
                case "ConsultarNfseRpsResposta":
                    return retConsultarNfseRpsResposta(xmlRetorno);
                case "RetNfseEasy":
                    // This response is deserialized into a typed object rather than parsed by
                    // element, and its text comes from MsgErrToStringTxt.
                    RetNfseEasy retNfseEasy = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return retNfseEasy.MsgErrToStringTxt();
                default:
                    // For a root with no parser, a RetNfseEasy is built with the fixed code -1046,
                    // and the raw XML is kept inside a CDATA section.
                    RetNfseEasy retOutro = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", " Retornando Xml recebido do municipio <![CDATA[" + xmlRetorno + "]]>");
                    return retOutro.MsgErrToStringTxt();
            }

        }
        /// <summary>
        /// Reads Codigo, Mensagem and Correcao from each object by reflection, so any type with
        /// those public properties is accepted. A missing property throws MissingMethodException.
        /// Convert.ToString turns null values into empty strings. A null array throws, and an empty
        /// array returns an empty string.
        /// </summary>
        internal static string ProcessarMensagemRetorno(object[] tcMsgRet)
        {
            string ret = string.Empty;
            string strCodigo = string.Empty;
            string strMensagem = string.Empty;
            string strCorrecao = string.Empty;
            string empty = string.Empty;
            foreach (var mensagem in tcMsgRet)
            {
                Type objType = mensagem.GetType();
                strCodigo = Convert.ToString(objType.InvokeMember("Codigo",
                    System.Reflection.BindingFlags.GetProperty, null, mensagem, null));
                strMensagem = Convert.ToString(objType.InvokeMember("Mensagem",
                    System.Reflection.BindingFlags.GetProperty, null, mensagem, null));
                strCorrecao = Convert.ToString(objType.InvokeMember("Correcao",
                    System.Reflection.BindingFlags.GetProperty, null, mensagem, null));
                // The message is written when Mensagem is non-empty or when Codigo or Correcao is
                // non-empty. Only when all three are empty is the placeholder line written
                // instead.
                if (!(String.IsNullOrEmpty(strCodigo) && String.IsNullOrEmpty(strCorrecao)) || !String.IsNullOrEmpty(strMensagem))
                {
                    // Line breaks are removed from Mensagem and Correcao so that each message
                    // stays on one output line; Codigo is not stripped. Example: "a\r\nb" becomes
                    // "ab".
                    ret += "MensagemRetorno" + csv +
                          strCodigo + csv +
                          strMensagem.Replace("\r\n", empty).Replace("\n", empty).Replace("\r", empty) + csv +
                          strCorrecao.Replace("\r\n", empty).Replace("\n", empty).Replace("\r", empty) + csv +
                          System.Environment.NewLine;
                }
                else
                {
                    // The placeholder still has the four-field layout, so readers that split the
                    // line by column keep working.
                    ret += "MensagemRetorno" + csv + "<Codigo>Nenhum" + csv + "<Mensagem>Vazia" + csv + "<Correcao>Vazia...Retorno do Município sem informações." + csv + System.Environment.NewLine;
                }
            }
            return ret;
        }
    }
}
