/*
 * Maps an XML header with a version attribute and a data-version element.
 */
using System.Xml.Serialization;

namespace RenriDex.SaatriV21
{
    public class Cabecalho
    {
        [XmlAttribute()]
        public string Versao;

        [XmlElement()]
        public string versaoDados;
    }
}
