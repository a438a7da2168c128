namespace RenriDex.ClassesAbrasfV202 {
    using System.Xml.Serialization;
    using System;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseFaixaRespostaListaNfse {
        
        private tcCompNfse[] compNfseField;
        
        private string proximaPaginaField;
        
        [System.Xml.Serialization.XmlElementAttribute("CompNfse")]
        public tcCompNfse[] CompNfse {
            get {
                return this.compNfseField;
            }
            set {
                this.compNfseField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="nonNegativeInteger")]
        public string ProximaPagina {
            get {
                return this.proximaPaginaField;
            }
            set {
                this.proximaPaginaField = value;
            }
        }
    }
}
