/*
 * One deduction entry kept in Valores.Deducoes; every field, amounts and percentage included, is a
 * string, so no parsing happens here.
 */
namespace RenriDex.Entidades.Generico
{
    public class Deducao
    {
        public string DeducaoPor { get; set; }
        public string TipoDeducao { get; set; }
        public string CpfCnpjReferencia { get; set; }
        public string NumeroReferencia { get; set; }
        public string ValorTotalReferencia { get; set; }
        public string PercentualDeduzir { get; set; }
        public string ValorDeduzir { get; set; }
    }
}
