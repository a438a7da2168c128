/*
 * Plain holder of authentication values; all are strings except the boolean EhSenhaCriptografada,
 * and nothing is checked.
 */
namespace RenriDex.Entidades.Generico
{
    public class Autenticacao
    {
        public string Token { get; set; }
        public string Usuario { get; set; }
        public string Senha { get; set; }
        public bool EhSenhaCriptografada { get; set; }
        public string CodigoContribuinte { get; set; }
    }
}
