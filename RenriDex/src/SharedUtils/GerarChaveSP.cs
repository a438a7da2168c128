using System;
using System.Globalization;
using System.Linq;

namespace SharedUtils
{
    /// <summary>
    /// Texto da assinatura do RPS da NFS-e de São Paulo, que depois é assinado em RSA-SHA1:
    /// inscrição (8), série (5), número (12), data AAAAMMDD, tributação (1), status (1), ISS retido
    /// (S/N), valor dos serviços (15, centavos), deduções (15, centavos), código do serviço (5),
    /// indicador do tomador (1: CPF, 2: CNPJ, 3: não informado) e CPF/CNPJ do tomador (14).
    /// </summary>
    public class GerarChaveSP
    {
        public string InscricaoPrestador { get; set; }
        public string SerieRPS { get; set; }
        public string NumeroRPS { get; set; }
        public DateTime DataEmissao { get; set; }
        public string TributacaoRPS { get; set; }
        public string StatusRPS { get; set; }
        public bool ISSRetido { get; set; }
        public decimal ValorServicos { get; set; }
        public decimal ValorDeducoes { get; set; }
        public string CodigoServico { get; set; }
        public string CPFCNPJTomador { get; set; }

        public string Gerar()
        {
            var tomador = SoDigitos(CPFCNPJTomador);
            var indicadorTomador = tomador.Length == 11 ? "1" : tomador.Length == 14 ? "2" : "3";

            return SoDigitos(InscricaoPrestador).PadLeft(8, '0') +
                   (SerieRPS ?? string.Empty).PadRight(5, ' ') +
                   SoDigitos(NumeroRPS).PadLeft(12, '0') +
                   DataEmissao.ToString("yyyyMMdd", CultureInfo.InvariantCulture) +
                   Primeiro(TributacaoRPS) +
                   Primeiro(StatusRPS) +
                   (ISSRetido ? "S" : "N") +
                   Centavos(ValorServicos) +
                   Centavos(ValorDeducoes) +
                   SoDigitos(CodigoServico).PadLeft(5, '0') +
                   indicadorTomador +
                   tomador.PadLeft(14, '0');
        }

        private static string Centavos(decimal valor)
        {
            return decimal.Round(valor * 100m, 0).ToString("0", CultureInfo.InvariantCulture).PadLeft(15, '0');
        }

        private static string Primeiro(string valor)
        {
            return string.IsNullOrEmpty(valor) ? " " : valor.Substring(0, 1);
        }

        private static string SoDigitos(string valor)
        {
            return valor == null ? string.Empty : new string(valor.Where(char.IsDigit).ToArray());
        }
    }
}
