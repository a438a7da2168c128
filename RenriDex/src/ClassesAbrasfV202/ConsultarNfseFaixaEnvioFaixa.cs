namespace RenriDex.ClassesAbrasfV202 {
    using System.Xml.Serialization;
    using System;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseFaixaEnvioFaixa {
        
        private string numeroNfseInicialField;
        
        private string numeroNfseFinalField;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="nonNegativeInteger")]
        public string NumeroNfseInicial {
            get {
                return this.numeroNfseInicialField;
            }
            set {
                this.numeroNfseInicialField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="nonNegativeInteger")]
        public string NumeroNfseFinal {
            get {
                return this.numeroNfseFinalField;
            }
            set {
                this.numeroNfseFinalField = value;
            }
        }
    }
}
