namespace RenriDex.CaxiasDoSulV101 {
    using System.Xml.Serialization;
    using System;
    using System.Xml.Schema;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.Xml.Serialization.XmlTypeAttribute(IncludeInSchema=false)]
    public enum ItemChoiceType {

        /// <remarks/>
        CNPJ,

        /// <remarks/>
        CPF,
    }
}
