/*
 * Service taker data held in Rps.Tomador; every field is a string, and EnderecoCompletoTomador is
 * the only computed value.
 */
namespace RenriDex.Entidades.Generico
{
    using System.Linq;

    public class Tomador
    {
        public string CpfCnpjTomador { get; set; }
        public string InscricaoMunicipalTomador { get; set; }
        public string RazaoSocialTomador { get; set; }
        public string NomeFantasiaTomador { get; set; }
        public string InscricaoEstadualTomador { get; set; }
        public string DocTomadorEstrangeiro { get; set; }
        public string TipoTomador { get; set; }
        public string TipoLogradouroTomador { get; set; }
        public string EnderecoTomador { get; set; }
        public string NumeroEnderecoTomador { get; set; }
        public string ComplementoTomador { get; set; }
        public string TipoBairroTomador { get; set; }
        public string BairroTomador { get; set; }
        public string CodigoMunicipioTomador { get; set; }
        public string NomeMunicipioTomador { get; set; }
        public string UfTomador { get; set; }
        public string CepTomador { get; set; }
        public string CodigoPaisTomador { get; set; }
        public string NomePaisTomador { get; set; }
        public string DddTomador { get; set; }
        public string TelefoneTomador { get; set; }
        public string Ramal { get; set; }
        public string Fax { get; set; }
        public string EmailTomador { get; set; }
        public string TelefoneCompletoTomador { get; set; }

        /// <summary>
        /// Street type and street, number and complement joined by commas, blank parts left out.
        /// </summary>
        public string EnderecoCompletoTomador
        {
            // Street type and street are joined by a space and trimmed first, so "Av", "Brasil",
            // "100" and "" give "Av Brasil, 100". If both are null the pair becomes " ", trims to
            // empty and is dropped. The other parts are dropped when blank but are not trimmed.
            get { return string.Join(", ", new[] { (TipoLogradouroTomador + " " + EnderecoTomador).Trim(), NumeroEnderecoTomador, ComplementoTomador }.Where(s => !string.IsNullOrWhiteSpace(s))); }
        }
    }
}
