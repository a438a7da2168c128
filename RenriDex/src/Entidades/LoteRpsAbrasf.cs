/*
 * Batch header for the ABRASF layout: lot id and number, provider tax identifiers and RPS count as
 * strings, plus the RpsAbrasf items.
 */
namespace RenriDex.Entidades
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    public class LoteRpsAbrasf
    {
        public string IdLote { get; set; }

        public string NumLote { get; set; }

        public string CpfCnpjPrestador { get; set; }

        public string InscriaoPrestador { get; set; }

        public string QuantidadeRps { get; set; }

        public List<RpsAbrasf> ListaRps { get; set; }


    }
}
