/*
 * One installment in Rps.Parcelas; number, due date and value stay strings.
 */
namespace RenriDex.Entidades.Generico
{
    public class Parcela
    {
        public string NumeroParcela { get; set; }
        public string DataVencimento { get; set; }
        public string Valor { get; set; }
    }
}
