namespace RenriDex.FintelIssV20 {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://iss.pontagrossa.pr.gov.br/Arquivos/nfse.xsd")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://iss.pontagrossa.pr.gov.br/Arquivos/nfse.xsd", IsNullable=false)]
    public class ConsultarNfseRpsResposta {
        
        private object itemField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("CompNfse", typeof(tcCompNfse))]
        [System.Xml.Serialization.XmlElementAttribute("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://iss.pontagrossa.pr.gov.br/Arquivos/nfse.xsd")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://iss.pontagrossa.pr.gov.br/Arquivos/nfse.xsd", IsNullable=false)]
    public class ConsultarNfseServicoPrestadoEnvio {
        
        private tcIdentificacaoPrestador prestadorField;
        
        private string numeroNfseField;
        
        private object itemField;
        
        private tcIdentificacaoTomador tomadorField;
        
        private tcIdentificacaoIntermediario intermediarioField;
        
        private string paginaField;
        
        /// <remarks/>
        public tcIdentificacaoPrestador Prestador {
            get {
                return this.prestadorField;
            }
            set {
                this.prestadorField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="nonNegativeInteger")]
        public string NumeroNfse {
            get {
                return this.numeroNfseField;
            }
            set {
                this.numeroNfseField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("PeriodoCompetencia", typeof(ConsultarNfseServicoPrestadoEnvioPeriodoCompetencia))]
        [System.Xml.Serialization.XmlElementAttribute("PeriodoEmissao", typeof(ConsultarNfseServicoPrestadoEnvioPeriodoEmissao))]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
        
        /// <remarks/>
        public tcIdentificacaoTomador Tomador {
            get {
                return this.tomadorField;
            }
            set {
                this.tomadorField = value;
            }
        }
        
        /// <remarks/>
        public tcIdentificacaoIntermediario Intermediario {
            get {
                return this.intermediarioField;
            }
            set {
                this.intermediarioField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="nonNegativeInteger")]
        public string Pagina {
            get {
                return this.paginaField;
            }
            set {
                this.paginaField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://iss.pontagrossa.pr.gov.br/Arquivos/nfse.xsd")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://iss.pontagrossa.pr.gov.br/Arquivos/nfse.xsd", IsNullable=false)]
    public class ConsultarNfseServicoPrestadoResposta {
        
        private object itemField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [System.Xml.Serialization.XmlElementAttribute("ListaNfse", typeof(ConsultarNfseServicoPrestadoRespostaListaNfse))]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://iss.pontagrossa.pr.gov.br/Arquivos/nfse.xsd")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://iss.pontagrossa.pr.gov.br/Arquivos/nfse.xsd", IsNullable=false)]
    public class ConsultarNfseServicoTomadoEnvio {
        
        private tcIdentificacaoConsulente consulenteField;
        
        private string numeroNfseField;
        
        private object itemField;
        
        private tcIdentificacaoPrestador prestadorField;
        
        private tcIdentificacaoTomador tomadorField;
        
        private tcIdentificacaoIntermediario intermediarioField;
        
        private string paginaField;
        
        /// <remarks/>
        public tcIdentificacaoConsulente Consulente {
            get {
                return this.consulenteField;
            }
            set {
                this.consulenteField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="nonNegativeInteger")]
        public string NumeroNfse {
            get {
                return this.numeroNfseField;
            }
            set {
                this.numeroNfseField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("PeriodoCompetencia", typeof(ConsultarNfseServicoTomadoEnvioPeriodoCompetencia))]
        [System.Xml.Serialization.XmlElementAttribute("PeriodoEmissao", typeof(ConsultarNfseServicoTomadoEnvioPeriodoEmissao))]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
        
        /// <remarks/>
        public tcIdentificacaoPrestador Prestador {
            get {
                return this.prestadorField;
            }
            set {
                this.prestadorField = value;
            }
        }
        
        /// <remarks/>
        public tcIdentificacaoTomador Tomador {
            get {
                return this.tomadorField;
            }
            set {
                this.tomadorField = value;
            }
        }
        
        /// <remarks/>
        public tcIdentificacaoIntermediario Intermediario {
            get {
                return this.intermediarioField;
            }
            set {
                this.intermediarioField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="nonNegativeInteger")]
        public string Pagina {
            get {
                return this.paginaField;
            }
            set {
                this.paginaField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://iss.pontagrossa.pr.gov.br/Arquivos/nfse.xsd")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://iss.pontagrossa.pr.gov.br/Arquivos/nfse.xsd", IsNullable=false)]
    public class ConsultarNfseServicoTomadoResposta {
        
        private object itemField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [System.Xml.Serialization.XmlElementAttribute("ListaNfse", typeof(ConsultarNfseServicoTomadoRespostaListaNfse))]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://iss.pontagrossa.pr.gov.br/Arquivos/nfse.xsd")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://iss.pontagrossa.pr.gov.br/Arquivos/nfse.xsd", IsNullable=false)]
    public class ConsultarNfseFaixaResposta {
        
        private object itemField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [System.Xml.Serialization.XmlElementAttribute("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse))]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://iss.pontagrossa.pr.gov.br/Arquivos/InstituicaoFinanceira_v10.1.3.xsd")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://iss.pontagrossa.pr.gov.br/Arquivos/InstituicaoFinanceira_v10.1.3.xsd", IsNullable=false)]
    public class importacaoDeclaracoes {
        
        private tcIdentificacao identificacaoField;
        
        private tcDeclaracao[] listaDeclaracoesField;
        
        /// <remarks/>
        public tcIdentificacao identificacao {
            get {
                return this.identificacaoField;
            }
            set {
                this.identificacaoField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("declaracao", IsNullable=false)]
        public tcDeclaracao[] listaDeclaracoes {
            get {
                return this.listaDeclaracoesField;
            }
            set {
                this.listaDeclaracoesField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://iss.pontagrossa.pr.gov.br/Arquivos/InstituicaoFinanceira_v10.1.3.xsd")]
    public class tcDeclaracao {
        
        private string mesReferenciaField;
        
        private string cosifField;
        
        private string cosifDescricaoField;
        
        private string codigoPlanoContasField;
        
        private string funcaoPlanoContasField;
        
        private string descricaoPlanoContasField;
        
        private string codigoAtividadeField;
        
        private decimal aliquotaField;
        
        private bool aliquotaFieldSpecified;
        
        private decimal movimentoMesField;
        
        private decimal valorIssField;
        
        private decimal saldoAnteriorField;
        
        private decimal debitoField;
        
        private decimal creditoField;
        
        private decimal saldoAtualField;
        
        private sbyte nivelContaField;
        
        private tcConta[] listaContasField;
        
        /// <remarks/>
        public string mesReferencia {
            get {
                return this.mesReferenciaField;
            }
            set {
                this.mesReferenciaField = value;
            }
        }
        
        /// <remarks/>
        public string cosif {
            get {
                return this.cosifField;
            }
            set {
                this.cosifField = value;
            }
        }
        
        /// <remarks/>
        public string cosifDescricao {
            get {
                return this.cosifDescricaoField;
            }
            set {
                this.cosifDescricaoField = value;
            }
        }
        
        /// <remarks/>
        public string codigoPlanoContas {
            get {
                return this.codigoPlanoContasField;
            }
            set {
                this.codigoPlanoContasField = value;
            }
        }
        
        /// <remarks/>
        public string funcaoPlanoContas {
            get {
                return this.funcaoPlanoContasField;
            }
            set {
                this.funcaoPlanoContasField = value;
            }
        }
        
        /// <remarks/>
        public string descricaoPlanoContas {
            get {
                return this.descricaoPlanoContasField;
            }
            set {
                this.descricaoPlanoContasField = value;
            }
        }
        
        /// <remarks/>
        public string codigoAtividade {
            get {
                return this.codigoAtividadeField;
            }
            set {
                this.codigoAtividadeField = value;
            }
        }
        
        /// <remarks/>
        public decimal aliquota {
            get {
                return this.aliquotaField;
            }
            set {
                this.aliquotaField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool aliquotaSpecified {
            get {
                return this.aliquotaFieldSpecified;
            }
            set {
                this.aliquotaFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public decimal movimentoMes {
            get {
                return this.movimentoMesField;
            }
            set {
                this.movimentoMesField = value;
            }
        }
        
        /// <remarks/>
        public decimal valorIss {
            get {
                return this.valorIssField;
            }
            set {
                this.valorIssField = value;
            }
        }
        
        /// <remarks/>
        public decimal saldoAnterior {
            get {
                return this.saldoAnteriorField;
            }
            set {
                this.saldoAnteriorField = value;
            }
        }
        
        /// <remarks/>
        public decimal debito {
            get {
                return this.debitoField;
            }
            set {
                this.debitoField = value;
            }
        }
        
        /// <remarks/>
        public decimal credito {
            get {
                return this.creditoField;
            }
            set {
                this.creditoField = value;
            }
        }
        
        /// <remarks/>
        public decimal saldoAtual {
            get {
                return this.saldoAtualField;
            }
            set {
                this.saldoAtualField = value;
            }
        }
        
        /// <remarks/>
        public sbyte nivelConta {
            get {
                return this.nivelContaField;
            }
            set {
                this.nivelContaField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("conta", IsNullable=false)]
        public tcConta[] listaContas {
            get {
                return this.listaContasField;
            }
            set {
                this.listaContasField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://iss.pontagrossa.pr.gov.br/Arquivos/InstituicaoFinanceira_v10.1.3.xsd")]
    public class tcConta {
        
        private string cosifField;
        
        private string cosifDescricaoField;
        
        private string codigoPlanoContasField;
        
        private string funcaoPlanoContasField;
        
        private string descricaoPlanoContasField;
        
        private string codigoAtividadeField;
        
        private decimal aliquotaField;
        
        private bool aliquotaFieldSpecified;
        
        private decimal movimentoMesField;
        
        private decimal valorIssField;
        
        private decimal saldoAnteriorField;
        
        private decimal debitoField;
        
        private decimal creditoField;
        
        private decimal saldoAtualField;
        
        private sbyte nivelContaField;
        
        private tcConta[] listaContasField;
        
        /// <remarks/>
        public string cosif {
            get {
                return this.cosifField;
            }
            set {
                this.cosifField = value;
            }
        }
        
        /// <remarks/>
        public string cosifDescricao {
            get {
                return this.cosifDescricaoField;
            }
            set {
                this.cosifDescricaoField = value;
            }
        }
        
        /// <remarks/>
        public string codigoPlanoContas {
            get {
                return this.codigoPlanoContasField;
            }
            set {
                this.codigoPlanoContasField = value;
            }
        }
        
        /// <remarks/>
        public string funcaoPlanoContas {
            get {
                return this.funcaoPlanoContasField;
            }
            set {
                this.funcaoPlanoContasField = value;
            }
        }
        
        /// <remarks/>
        public string descricaoPlanoContas {
            get {
                return this.descricaoPlanoContasField;
            }
            set {
                this.descricaoPlanoContasField = value;
            }
        }
        
        /// <remarks/>
        public string codigoAtividade {
            get {
                return this.codigoAtividadeField;
            }
            set {
                this.codigoAtividadeField = value;
            }
        }
        
        /// <remarks/>
        public decimal aliquota {
            get {
                return this.aliquotaField;
            }
            set {
                this.aliquotaField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool aliquotaSpecified {
            get {
                return this.aliquotaFieldSpecified;
            }
            set {
                this.aliquotaFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public decimal movimentoMes {
            get {
                return this.movimentoMesField;
            }
            set {
                this.movimentoMesField = value;
            }
        }
        
        /// <remarks/>
        public decimal valorIss {
            get {
                return this.valorIssField;
            }
            set {
                this.valorIssField = value;
            }
        }
        
        /// <remarks/>
        public decimal saldoAnterior {
            get {
                return this.saldoAnteriorField;
            }
            set {
                this.saldoAnteriorField = value;
            }
        }
        
        /// <remarks/>
        public decimal debito {
            get {
                return this.debitoField;
            }
            set {
                this.debitoField = value;
            }
        }
        
        /// <remarks/>
        public decimal credito {
            get {
                return this.creditoField;
            }
            set {
                this.creditoField = value;
            }
        }
        
        /// <remarks/>
        public decimal saldoAtual {
            get {
                return this.saldoAtualField;
            }
            set {
                this.saldoAtualField = value;
            }
        }
        
        /// <remarks/>
        public sbyte nivelConta {
            get {
                return this.nivelContaField;
            }
            set {
                this.nivelContaField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("conta", IsNullable=false)]
        public tcConta[] listaContas {
            get {
                return this.listaContasField;
            }
            set {
                this.listaContasField = value;
            }
        }
    }
}
