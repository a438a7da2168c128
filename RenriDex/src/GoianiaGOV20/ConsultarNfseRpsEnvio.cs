using System;
using System.Xml;
using System.Xml.Serialization;

namespace RenriDex.GoianiaGOV20
{
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://nfse.goiania.go.gov.br/xsd/nfse_gyn_v02.xsd")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="http://nfse.goiania.go.gov.br/xsd/nfse_gyn_v02.xsd", IsNullable=false)]
	public class ConsultarNfseRpsEnvio {
		
		private tcIdentificacaoRps identificacaoRpsField;
		
		private tcIdentificacaoPrestador prestadorField;
		
		/// <remarks/>
		public tcIdentificacaoRps IdentificacaoRps {
			get {
				return this.identificacaoRpsField;
			}
			set {
				this.identificacaoRpsField = value;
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
	}
}
