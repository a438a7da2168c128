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
	public class ConsultarNfseServicoTomadoEnvioPeriodoCompetencia {
		
		private System.DateTime dataInicialField;
		
		private System.DateTime dataFinalField;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute(DataType="date")]
		public System.DateTime DataInicial {
			get {
				return this.dataInicialField;
			}
			set {
				this.dataInicialField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute(DataType="date")]
		public System.DateTime DataFinal {
			get {
				return this.dataFinalField;
			}
			set {
				this.dataFinalField = value;
			}
		}
	}
}
