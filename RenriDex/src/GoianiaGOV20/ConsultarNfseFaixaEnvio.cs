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
	public class ConsultarNfseFaixaEnvio {
		
		private tcIdentificacaoPrestador prestadorField;
		
		private ConsultarNfseFaixaEnvioFaixa faixaField;
		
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
		public ConsultarNfseFaixaEnvioFaixa Faixa {
			get {
				return this.faixaField;
			}
			set {
				this.faixaField = value;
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
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://nfse.goiania.go.gov.br/xsd/nfse_gyn_v02.xsd")]
	public class ConsultarNfseFaixaEnvioFaixa {
		
		private string numeroNfseInicialField;
		
		private string numeroNfseFinalField;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute(DataType="nonNegativeInteger")]
		public string NumeroNfseInicial {
			get {
				return this.numeroNfseInicialField;
			}
			set {
				this.numeroNfseInicialField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute(DataType="nonNegativeInteger")]
		public string NumeroNfseFinal {
			get {
				return this.numeroNfseFinalField;
			}
			set {
				this.numeroNfseFinalField = value;
			}
		}
	}
}
