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
	public class SubstituirNfseRespostaRetSubstituicaoNfseSubstituidora {
		
		private tcCompNfse compNfseField;
		
		/// <remarks/>
		public tcCompNfse CompNfse {
			get {
				return this.compNfseField;
			}
			set {
				this.compNfseField = value;
			}
		}
	}
}
