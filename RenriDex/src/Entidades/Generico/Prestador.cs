/*
 * Service provider data held in Rps.Prestador; every field is a string, and only
 * EnderecoCompletoPrestador is computed, from three of them.
 */
namespace RenriDex.Entidades.Generico
{
    using System.Linq;

    public class Prestador
    {
        public string CpfCnpjPrestador { get; set; }
        public string InscricaoMunicipalPrestador { get; set; }
        public string RazaoSocialPrestador { get; set; }
        public string NomeFantasiaPrestador { get; set; }
        public string InscricaoEstadualPrestador { get; set; }
        public string EnderecoPrestador { get; set; }
        public string NumeroEnderecoPrestador { get; set; }
        public string ComplementoPrestador { get; set; }
        public string BairroPrestador { get; set; }
        public string CodigoMunicipioPrestador { get; set; }
        public string NomeMunicipioPrestador { get; set; }
        public string UfPrestador { get; set; }
        public string CepPrestador { get; set; }
        public string DddPrestador { get; set; }
        public string TelefonePrestador { get; set; }
        public string Ramal { get; set; }
        public string Fax { get; set; }
        public string EmailPrestador { get; set; }
        public string TelefoneCompletoPrestador { get; set; }

        /// <summary>
        /// Street, number and complement joined by commas, blank parts left out.
        /// </summary>
        public string EnderecoCompletoPrestador
        {
            // Null, empty or whitespace parts are dropped, but kept parts are not trimmed: "Rua
            // A", "10" and null give "Rua A, 10", and three blank parts give an empty string.
            // TelefoneCompletoPrestador is a plain field, not derived from DDD and phone.
            get { return string.Join(", ", new[] { EnderecoPrestador, NumeroEnderecoPrestador, ComplementoPrestador }.Where(s => !string.IsNullOrWhiteSpace(s))); }
        }
    }
}
