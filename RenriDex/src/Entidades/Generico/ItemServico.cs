/*
 * One service line held in Rps.ItensServico. Quantities, prices, rates and flags are all strings,
 * so nothing here checks that ValorTotal, Desconto or ValorIss agree with Quantidade and
 * ValorUnitario.
 */
namespace RenriDex.Entidades.Generico
{
    public class ItemServico
    {
        public string DiscriminacaoServico { get; set; }
        public string Quantidade { get; set; }
        public string ValorUnitario { get; set; }
        public string ValorTotal { get; set; }
        public string Tributavel { get; set; }
        public string CodigoAtividade { get; set; }
        public string Aliquota { get; set; }
        public string ImpostoRetido { get; set; }
        public string Unidade { get; set; }
        public string Desconto { get; set; }
        public string CodigoMunicipioPrestacao { get; set; }
        public string NomeMunicipioPrestacao { get; set; }
        public string SituacaoTributaria { get; set; }
        public string Deducao { get; set; }
        public string ValorIss { get; set; }
    }
}
