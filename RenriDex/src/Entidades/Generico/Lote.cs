/*
 * Plain data holder for one generic batch: its identification, the sender's tax data, period,
 * totals, operation and taxation settings, login credentials and the list of Rps items. Every
 * scalar value is kept as a string. LondrinaV10 reads only the first entry of ListaRps and uses
 * Autenticacao as the fallback login and password.
 */
namespace RenriDex.Entidades.Generico
{
    using RenriDex.FrameWork;
    using SharedUtils;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml.Serialization;
    using System.Collections.Generic;

    public class Lote
    {
        public string Id { get; set; }
        public string Numero { get; set; }
        public string CpfCnpjRemetente { get; set; }
        public string InscriaoMunicipalRemetente { get; set; }
        public string QuantidadeRps { get; set; }
        public string CodigoCidade { get; set; }
        public string RazaoSocialRemetente { get; set; }
        public string DtInicio { get; set; }
        public string DtFim { get; set; }
        public string ValorTotalServicos { get; set; }
        public string ValorTotalDeducoes { get; set; }
        public string Operacao { get; set; }
        public string TipoTributacaoPrestador { get; set; }
        public string DtAdesaoSimplesNacional { get; set; }
        public string AliquotaIssIp { get; set; }

        public Autenticacao Autenticacao { get; set; }

        public List<Rps> ListaRps { get; set; }
    }
}
