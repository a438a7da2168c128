/*
 * Holds the deserialized root of an XML response in the nfse.xsd namespace given in its
 * attributes. Its one Item holds either the error list or the invoice list, and XmlSerializer
 * picks the type from the child element's name.
 */
namespace RenriDex.SIAMV202
{
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;

    [Serializable, System.Xml.Serialization.XmlRootAttribute(Namespace="https://ws.imap.org.br/siam/nfse.xsd", IsNullable=false), System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="https://ws.imap.org.br/siam/nfse.xsd"), DesignerCategory("code"), System.Diagnostics.DebuggerStepThroughAttribute(), GeneratedCode("xsd", "4.0.30319.33440")]
    public class ConsultarNfseFaixaResposta
    {
        private object itemField;

        /// <summary>
        /// Element ListaMensagemRetorno becomes a ListaMensagemRetorno and ListaNfse becomes a
        /// ConsultarNfseFaixaRespostaListaNfse, so readers must test Item's runtime type before
        /// casting.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("ListaMensagemRetorno", typeof(ListaMensagemRetorno)), System.Xml.Serialization.XmlElementAttribute("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse))]
        public object Item
        {
            get
            {
                return this.itemField;
            }
            set
            {
                this.itemField = value;
            }
        }
    }
}
