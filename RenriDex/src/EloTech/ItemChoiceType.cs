namespace RenriDex.EloTech {
    using System.Xml.Serialization;
    using System;
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.36241")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://shad.elotech.com.br/schemas/iss/nfse_v1_2.xsd", IncludeInSchema=false)]
    public enum ItemChoiceType {

        /// <remarks/>
        Cnpj,

        /// <remarks/>
        Cpf,
    }
}
