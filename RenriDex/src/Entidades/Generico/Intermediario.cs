/*
 * Intermediary data for Rps.Intermediario: three string fields, none of them checked.
 */
namespace RenriDex.Entidades.Generico
{
    public class Intermediario
    {
        public string CpfCnpj { get; set; }
        public string Inscricao { get; set; }
        public string RazaoSocial { get; set; }
    }
}
