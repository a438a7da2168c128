/*
 * Turns an XML reply into the pipe-delimited TXT lines returned to callers. GetProtocolo looks at
 * the root element name and hands the document to RetNfse, RetProtocolo or RetNfseCancelamento.
 * Each of these deserializes it with LoadObject into the matching class from
 * AssessorPublicoGenericoDto. RetNfseEasy error documents are rendered through their own TXT
 * method, and unknown roots become a -1046 error. Exceptions are not caught here;
 * AssessorPublico.ConverterXml2Txt catches them.
 */
using RenriDex.FrameWork;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.Linq;
using SharedUtils;

namespace RenriDex.AssessorPublico
{
    /// <summary>
    /// Implementação do conversor do Xsd do padão abrasf para retorno TXT. 
    /// </summary>
    internal class ProtocoloAssessorPublico : ProjetoBase
    {
        #region Fields

        private const string csv = "|";
        #endregion

        #region Functions

        /// <summary>
        /// Builds a new XmlSerializer per call; null or empty input returns null instead of
        /// throwing.
        /// </summary>
        internal static object LoadObject(string value, Type objType)
        {
            var serializer = new XmlSerializer(objType);
            if (!String.IsNullOrEmpty(value))
            {
                var reader = new StringReader(value);
                return serializer.Deserialize(reader);
            }

            return null;
        }

        protected static string RetNfse(string xml)
        {
            var root = (NFSE)LoadObject(xml, typeof(NFSE));

            // An inconsistency skips note processing. With ERRO set the line is
            // MensagemRetorno|CHAVE|ERRO||; otherwise the NOTA text goes in the message field.
            if (root.INCONSISTENCIA != null)
            {
                if (!string.IsNullOrWhiteSpace(root.INCONSISTENCIA.ERRO))
                {
                    return "MensagemRetorno|" + root.INCONSISTENCIA.CHAVE + "|" + root.INCONSISTENCIA.ERRO + "||";
                }
                return "MensagemRetorno||" + root.INCONSISTENCIA.NOTA + "||";
            }

            var xDoc = XElement.Parse(xml);
            String retNota = String.Empty;
            foreach (XElement xeNota in xDoc.Descendants().Where(d => d.Name.LocalName == "NOTA"))
            {

                // A NOTA with no child elements carries a plain text message. It is returned at
                // once, dropping any NFSe lines already built.
                if (!xeNota.Descendants().Any())
                {
                    return "MensagemRetorno||" + xeNota.Value + "||";
                }

                var oNota = (NOTA)LoadObject(xeNota.ToString(), typeof(NOTA));

                DateTime? dtEmissao;
                // DATA and HORA together give date and time, DATA alone gives the date, and
                // without DATA the date field stays empty.
                if (String.IsNullOrWhiteSpace(oNota.DATA) || String.IsNullOrWhiteSpace(oNota.HORA))
                    dtEmissao = String.IsNullOrWhiteSpace(oNota.DATA) ? null : (DateTime?)DateTime.ParseExact(oNota.DATA, "dd/MM/yyyy", new CultureInfo("en-US", true));
                else
                    dtEmissao = (DateTime?)DateTime.ParseExact(oNota.DATA + " " + oNota.HORA, "dd/MM/yyyy HH:mm:ss", new CultureInfo("en-US", true));


                // Adds one line per note, each ending with a newline. For example, COD 77, no
                // DATA, SERIECOD A and SEQUENCIA 12 give NFSe|77||||A|12|||.
                retNota += String.Format("NFSe|{0}||{1}||" +     // cod, dataemissao,
                                          "{2}|" +          // serie, 
                                          "{3}|||" +        // numero,  data de cancelamento e filler                                         
                                          "{4}",            // linha separadora           
                                          oNota.COD,
                                          dtEmissao != null ? ConvertUtils.FormatDate((DateTime)dtEmissao) : String.Empty,
                                          oNota.SERIECOD,
                                          oNota.SEQUENCIA,
                                          Environment.NewLine);
            }

            return retNota;
        }

        protected static string RetProtocolo(string xml)
        {
            var root = (Protocolo)LoadObject(xml, typeof(Protocolo));
            // Fields are joined in element order with a trailing pipe, and missing elements give
            // empty fields.
            return "Protocolo|" + root.NumeroLote + "|" + root.DataRecebimento + "|" + root.ProtocoloAssessorPublico + "|";
        }

        protected static string RetNfseCancelamento(string xml)
        {
            var root = (NfseCancelamento)LoadObject(xml, typeof(NfseCancelamento));
            // The second field is left empty, between the date and the CNPJ.
            return "Cancelamento|" + root.DataRecebimento + "||" + root.Cnpj + "|" + root.InscricaoMunicipal + "|" + root.SequenciaIdRps + "|" + root.CodMunicipio + "|";

        }

        #endregion

        #region ProceduresAndFunctions

        internal static string GetProtocolo(string xmlRetorno)
        {
            string nomeRaiz = ProcessarLicencaEasy.ObterXmlRoot(xmlRetorno);

            // Matching on the root name is exact and case-sensitive.
            switch (nomeRaiz)
            {
                case "NFSE":
                    return RetNfse(xmlRetorno);
                case "Protocolo":
                    return RetProtocolo(xmlRetorno);
                case "NfseCancelamento":
                    return RetNfseCancelamento(xmlRetorno);
                case "RetNfseEasy":
                    var retNfseEasy = (RetNfseEasy)LoadObject(xmlRetorno, typeof(RetNfseEasy));
                    return retNfseEasy.MsgErrToStringTxt();

                // Retorno Generico de erro quando não encontra a classe implementada nas classes internas.
                default:
                    
                    // The received XML is kept inside a CDATA section of the error detail.
                    var retErro = new RetNfseEasy("MensagemNfseEasy|-1046|Conversão de XML para TXT não implementado para esta chamada. Caso necessite, acione a Mivilia. |", @" Retornando Xml recebido do municipio <![CDATA["+xmlRetorno+"]]>");
                    return retErro.MsgErrToStringTxt();
            }
        }
        #endregion
    }
}
