/*
 * Place where the service is performed, held in Rps.Prestacao. Unlike Prestador and Tomador it has
 * no joined address property, and every field, codes and postal code included, is a string.
 */
namespace RenriDex.Entidades.Generico
{
    public class Prestacao
    {
        public string CodigoMunicipioPrestacao { get; set; }
        public string NomeMunicipioPrestacao { get; set; }
        public string CodigoPaisPrestacao { get; set; }
        public string UfPrestacao { get; set; }
        public string TipoLogradouroPrestacao { get; set; }
        public string EnderecoPrestacao { get; set; }
        public string NumeroEnderecoPrestacao { get; set; }
        public string ComplementoPrestacao { get; set; }
        public string TipoBairroPrestacao { get; set; }
        public string BairroPrestacao { get; set; }
        public string CepPrestacao { get; set; }
    }
}
