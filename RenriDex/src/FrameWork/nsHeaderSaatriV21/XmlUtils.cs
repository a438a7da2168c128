/*
 * Builds the XML header blocks for several municipal layouts. Each namespace has its own small
 * cabecalho class with a version attribute and a data-version element, plus a static GetCabec.
 * GetCabec fills a new instance and returns the serialized string from
 * SharedUtils.XmlUtils.Serialize. The same class name in different namespaces keeps the layouts
 * apart, so callers choose a header by namespace.
 */
using System.ServiceModel;

using System.Xml;
using System.Xml.Serialization;

namespace RenriDex.FrameWork.nsHeaderSaatriV21
{
    #region Header para SAATRI_V21
    [XmlRoot (Namespace = "http://www.abrasf.org.br/nfse.xsd" , IsNullable = false)]
    public class cabecalho
    {
        [XmlAttribute]
        public string versao;
        [XmlElement]
        public string versaoDados;

        /// <summary>
        /// Both fields get the same input. For example, "2.01" gives a versao attribute of 2.01 and
        /// a versaoDados element of 2.01.
        /// </summary>
        internal static string GetCabec(string versao)
        {
            cabecalho cc = new cabecalho();
            cc.versao = versao;
            cc.versaoDados = versao;

            return (SharedUtils.XmlUtils.Serialize(cc));
        }
    }
    #endregion

}

namespace RenriDex.FrameWork.nsHeaderJFISSV10
{
    #region Header para JFISSV10
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class cabecalho
    {
        [XmlAttribute]
        public string versao;

        [XmlElement]
        public string versaoDados;

        internal static string GetCabec(string versao)
        {
            cabecalho cc = new cabecalho();
            cc.versao = versao;
            cc.versaoDados = versao;

            return (SharedUtils.XmlUtils.Serialize(cc));
        }
    }
    #endregion

}
namespace RenriDex.FrameWork.nsHeaderBHISSV10
{
    #region Header para BHISSV10
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class cabecalho
    {
        [XmlAttribute]
        public string versao;

        [XmlElement]
        public string versaoDados;

        internal static string GetCabec(string versao)
        {
            cabecalho cc = new cabecalho();
            cc.versao = versao;
            cc.versaoDados = versao;

            return (SharedUtils.XmlUtils.Serialize(cc));
        }
    }
    #endregion
}
namespace RenriDex.FrameWork.nsHeaderAbacoV10
{
    #region Header para Abaco
    /// <summary>
    /// This class has no XmlRoot. Under XmlSerializer rules its root element takes the class name
    /// and has no namespace.
    /// </summary>
    public class cabecalho
    {
        [XmlAttribute]
        public string versao;

        [XmlElement]
        public string versaoDados;

        /// <summary>
        /// Takes no parameter and always writes the fixed values 201001 and V2010.
        /// </summary>
        internal static string GetCabec()
        {
            cabecalho cc = new cabecalho();
            cc.versao = "201001";
            cc.versaoDados = "V2010";

            return (SharedUtils.XmlUtils.Serialize(cc));
        }
    }
    #endregion
}

namespace RenriDex.FrameWork.nsHeaderWebissV10
{
    #region Header para Webiss
    /// <summary>
    /// The Pascal-case class and field names become the element and attribute names Cabecalho,
    /// Versao and VersaoDados. This differs from the lowercase headers above.
    /// </summary>
    public class Cabecalho
    {
        [XmlAttribute]
        public string Versao;

        [XmlElement]
        public string VersaoDados;

        internal static string GetCabec(string versao)
        {
            Cabecalho cc = new Cabecalho();
            cc.Versao = versao;
            cc.VersaoDados = versao;

            return (SharedUtils.XmlUtils.Serialize(cc));
        }
    }
    #endregion
}
