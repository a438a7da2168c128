namespace RenriDex.nsAbrasfV104 {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://notacarioca.rio.gov.br/WSNacional/XSD/1/nfse_pcrj_v01.xsd")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://notacarioca.rio.gov.br/WSNacional/XSD/1/nfse_pcrj_v01.xsd", IsNullable=false)]
    public class GerarNfseEnvio {
        
        private tcRps rpsField;
        
        /// <remarks/>
        public tcRps Rps {
            get {
                return this.rpsField;
            }
            set {
                this.rpsField = value;
            }
        }
    }

}
