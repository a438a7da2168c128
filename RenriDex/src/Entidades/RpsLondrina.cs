/*
 * Flat, all-string record of one Londrina RPS. It covers the RPS identity, provider, place of
 * service, amounts and withholdings, construction data and the full Tomador (service taker)
 * contact block. Its fields line up with the snake_case fields that LondrinaV10.InicilizarGenerico
 * fills on tcDescricaoRps, such as rps_num, ccm, servico and tomador_cnpj.
 */
using SharedUtils;
using System.Xml.Serialization;

namespace RenriDex.Entidades
{
    public class RpsLondrina
    {
        /// <summary>
        /// The issue date is held as separate day, month and year strings, the same split
        /// InicilizarGenerico makes from a parsed DataEmissao.
        /// </summary>
        public string RpsNum { get; set; }
        public string RpsSerie { get; set; }
        public string RpsDia { get; set; }
        public string RpsMes { get; set; }
        public string RpsAno { get; set; }

        public string Ccm { get; set; }
        public string Cnpj { get; set; }

        public string CodMunicipioPrestacaoServico { get; set; }
        public string CodPaisPrestacaoServico { get; set; }
        public string CodMunicipioIncidencia { get; set; }

        public string Aliquota { get; set; }
        public string Servico { get; set; }
        public string Situacao { get; set; }
        public string Valor { get; set; }
        public string Base { get; set; }
        public string Ir { get; set; }
        public string Pis { get; set; }
        public string Cofins { get; set; }
        public string Csll { get; set; }
        public string Inss { get; set; }
        public string RetencaoIss { get; set; }
        public string CodigoObra { get; set; }
        public string ObraArt { get; set; }
        public string DescricaoNFF { get; set; }
        public string IncentivoFiscal { get; set; }

        /// <summary>
        /// Taker block. Each value is a raw string with no type or format checks here; the Londrina
        /// issue path parses only the taker type as an integer.
        /// </summary>
        public string TomadorTipo { get; set; }
        public string TomadorCnpj { get; set; }
        public string TomadorEmail { get; set; }
        public string TomadorIe { get; set; }
        public string TomadorIm { get; set; }
        public string TomadorRazao { get; set; }
        public string TomadorEndereco { get; set; }
        public string TomadorNumero { get; set; }
        public string TomadorComplemento { get; set; }
        public string TomadorBairro { get; set; }
        public string TomadorCEP { get; set; }
        public string TomadorCodCidade { get; set; }
        public string TomadorFone { get; set; }
        public string TomadorRamal { get; set; }
        public string TomadorFax { get; set; }
    }
}
