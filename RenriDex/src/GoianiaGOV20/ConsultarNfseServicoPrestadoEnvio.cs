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
}
