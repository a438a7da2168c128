namespace RenriDex.FortalezaIssV100 {
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ginfes.com.br/tipos_v03.xsd", IncludeInSchema=false)]
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    public enum ItemChoiceType {
        
        /// <remarks/>
        Cnpj,
        
        /// <remarks/>
        Cpf,
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.w3.org/2000/09/xmldsig#", IncludeInSchema=false)]
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    public enum ItemsChoiceType2 {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("##any:")]
        Item,
        
        /// <remarks/>
        KeyName,
        
        /// <remarks/>
        KeyValue,
        
        /// <remarks/>
        MgmtData,
        
        /// <remarks/>
        PGPData,
        
        /// <remarks/>
        RetrievalMethod,
        
        /// <remarks/>
        SPKIData,
        
        /// <remarks/>
        X509Data,
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ginfes.com.br/servico_enviar_lote_rps_resposta_v03.xsd", IncludeInSchema=false)]
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    public enum ItemsChoiceType3 {
        
        /// <remarks/>
        DataRecebimento,
        
        /// <remarks/>
        NumeroLote,
        
        /// <remarks/>
        Protocolo,
        
        /// <remarks/>
        [System.Xml.Serialization.XmlEnumAttribute("http://www.ginfes.com.br/tipos_v03.xsd:ListaMensagemRetorno")]
        ListaMensagemRetorno,
    }
}
