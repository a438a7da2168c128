/*
 * Monetary and tax figures of an Rps, each kept as a string, with the deductions held as a list of
 * Deducao. Nothing here computes BaseCalculo or ValorLiquidoNfse from the other values.
 */
namespace RenriDex.Entidades.Generico
{
    using System.Collections.Generic;

    public class Valores
    {
        public string ValorServicos { get; set; }
        public string ValorDeducoes { get; set; }
        public string ValorPis { get; set; }
        public string ValorCofins { get; set; }
        public string ValorInss { get; set; }
        public string ValorIr { get; set; }
        public string ValorCsll { get; set; }
        public string OutrasRetencoes { get; set; }
        public string ValorIss { get; set; }
        public string Aliquota { get; set; }
        public string DescontoIncondicionado { get; set; }
        public string DescontoCondicionado { get; set; }
        public string ValorIssRetido { get; set; }
        public string BaseCalculo { get; set; }
        public string ValorLiquidoNfse { get; set; }
        public string AliquotaPis { get; set; }
        public string AliquotaCofins { get; set; }
        public string AliquotaInss { get; set; }
        public string AliquotaIr { get; set; }
        public string AliquotaCsll { get; set; }
        public string ValorCargaTributaria { get; set; }
        public string PercentualCargaTributaria { get; set; }
        public string FonteCargaTributaria { get; set; }

        /// <summary>
        /// Non-null after construction, since the constructor creates an empty list, unless a
        /// caller later sets it to null.
        /// </summary>
        public List<Deducao> Deducoes { get; set; }

        public Valores()
        {
            Deducoes = new List<Deducao>();
        }
    }
}
