namespace RenriDex.wsFiorilliV21Service {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="consultarNfseServicoTomadoResponse", WrapperNamespace="http://ws.issweb.fiorilli.com.br/", IsWrapped=true)]
    public class consultarNfseServicoTomadoResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.abrasf.org.br/nfse.xsd", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.abrasf.org.br/nfse.xsd")]
        public RenriDex.wsFiorilliV21Service.ConsultarNfseServicoTomadoResposta ConsultarNfseServicoTomadoResposta;
        
        public consultarNfseServicoTomadoResponse() {
        }
        
        public consultarNfseServicoTomadoResponse(RenriDex.wsFiorilliV21Service.ConsultarNfseServicoTomadoResposta ConsultarNfseServicoTomadoResposta) {
            this.ConsultarNfseServicoTomadoResposta = ConsultarNfseServicoTomadoResposta;
        }
    }
}
