/*
 * Root of the generic service-receipt model. Its scalar fields are all strings, and the provider,
 * place of service, taker, intermediary, values, PDF text, items and installments hang off it as
 * nested objects. The constructor creates only the two lists, so a new Rps has empty ItensServico
 * and Parcelas. Valores, Prestador, Prestacao, Tomador, Intermediario and InfoPdf stay null until
 * assigned.
 */
namespace RenriDex.Entidades.Generico
{
    using System.Collections.Generic;

    public class Rps
    {
        public string Id { get; set; }
        public string Numero { get; set; }
        public string Serie { get; set; }
        public string Tipo { get; set; }
        public string DataEmissao { get; set; }
        public string Status { get; set; }
        public string Situacao { get; set; }
        public string SeriePrestacao { get; set; }
        public string TipoRecolhimento { get; set; }
        public string MotCancelamento { get; set; }
        public string NumSubstituido { get; set; }
        public string SerieSubstituido { get; set; }
        public string TipoSubstituido { get; set; }
        public string NumNfseSubstituido { get; set; }
        public string DataEmissaoNfseSubstituida { get; set; }
        public string NumeroNfd { get; set; }
        public string SerieDocumento { get; set; }
        public string DataCompetencia { get; set; }
        public string RegimeEspecialTributacao { get; set; }
        public string OptanteSimplesNacional { get; set; }
        public string IncentivadorCulturalFiscal { get; set; }
        public string IssRetido { get; set; }
        public string ResponsavelRetencao { get; set; }
        public string ItemListaServico { get; set; }
        public string CodigoCnae { get; set; }
        public string CodigoTributacaoMunicipio { get; set; }
        public string CodigoMunicipio { get; set; }
        public string CodigoPais { get; set; }
        public string NaturezaOperacaoExigibilidadeIss { get; set; }
        public string MunicipioIncidencia { get; set; }
        public string NumeroProcesso { get; set; }
        public string Operacao { get; set; }
        public string Tributacao { get; set; }
        public string DescricaoNaturezaOperacaoExigibilidadeIss { get; set; }
        public string DescricaoItemListaServico { get; set; }
        public string DescricaoCnae { get; set; }
        public string DiscriminacaoDeducao { get; set; }
        public string Discriminacao { get; set; }
        public string Condicao { get; set; }
        public string QtdeParcelas { get; set; }
        public string CcCodigoObra { get; set; }
        public string CcArt { get; set; }
        public string TipoObra { get; set; }

        /// <summary>
        /// ItemServico also has its own Deducao string, separate from the Deducao objects in
        /// Valores.Deducoes.
        /// </summary>
        public List<ItemServico> ItensServico { get; set; }

        /// <summary>
        /// Not created by the constructor; once a Valores is assigned, its own constructor supplies
        /// an empty Deducoes list.
        /// </summary>
        public Valores Valores { get; set; }

        public List<Parcela> Parcelas { get; set; }

        public Prestador Prestador { get; set; }

        public Prestacao Prestacao { get; set; }

        public Tomador Tomador { get; set; }

        public Intermediario Intermediario { get; set; }

        public InfoPdf InfoPdf { get; set; }

        public Rps()
        {
            // Callers can Add items without a null check, though a setter can still replace either
            // list with null.
            ItensServico = new List<ItemServico>();
            Parcelas = new List<Parcela>();
        }
    }
}
