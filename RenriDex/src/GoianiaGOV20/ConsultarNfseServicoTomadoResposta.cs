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
}
