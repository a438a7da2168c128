/*
 * One RPS instalment: its number, due date and value, all kept as strings.
 */
namespace RenriDex.Entidades
{
    using System.Xml.Serialization;

    public class ParcelaRpsAbrasf
    {
        public string Parcela { get; set; }
        public string DataVencimento { get; set; }
        public string Valor { get; set; }
    }


}
