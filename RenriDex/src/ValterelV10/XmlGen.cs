/*
 * Builds XML strings for an "nfd" service invoice, for its cancellation and for a receipt. Each is
 * written with an XmlTextWriter into a MemoryStream using UTF-8 without a byte-order mark, then
 * read back through XmlUtils.MsToString. GetTbNfd picks where the invoice data comes from: when
 * Lote is set, its first RPS feeds GerarGenerico; otherwise GerarHashTable reads the same fields
 * from HtRps by upper-case keys. Both builders write the same tbnfd/nfd element sequence, and only
 * the Lote path adds an observacao element. The cancellation and receipt documents use no instance
 * state and stamp the current local time.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using log4net;
using RenriDex.Entidades.Generico;
using SharedUtils;

namespace RenriDex.ValterelV10
{
	public class XmlGen
	{
        internal static readonly ILog Log = LogManager.GetLogger("XmlGen");

		/// <summary>
		/// Invoice data as string values under upper-case keys, read only when Lote is null;
		/// FATURAS and SERVICOS must hold ArrayLists whose elements are Hashtables.
		/// </summary>
		public Hashtable HtRps { get; set; }
		/// <summary>
		/// When non-null this takes precedence over HtRps, and only the first entry of ListaRps is
		/// turned into XML.
		/// </summary>
		public Lote Lote { get; set; }

		public string GetTbNfd()
		{
		    // A set Lote wins even if HtRps is also filled; with Lote null the hashtable builder
		    // runs and dereferences HtRps.
		    return Lote != null ? GerarGenerico() : GerarHashTable();
		}

        /// <summary>
        /// Produces a single nfd element with issuer registration, invoice number, reason and the
        /// current local date in dd/MM/yyyy form; nothing is validated, so the caller's values go
        /// through unchanged.
        /// </summary>
        public string GetNfdCanc(string inscricao, long numero, string motivo)
        {
            var ms = new MemoryStream();
            var xw = new System.Xml.XmlTextWriter(ms, new System.Text.UTF8Encoding(false));
            xw.WriteStartDocument();
            xw.WriteStartElement("nfd");
            xw.WriteElementString("inscricaomunicipalemissor", inscricao);
            xw.WriteElementString("numeronf", numero.ToString());
            xw.WriteElementString("motivocancelamento", motivo);
            xw.WriteElementString("datacancelamento", DateTime.Now.ToString("dd/MM/yyyy"));
            xw.WriteEndElement();
            xw.WriteEndDocument();
            // The writer must be flushed and the stream rewound before conversion, or buffered
            // output would be missing or the read would start at the end; Close comes after, since
            // closing the writer also closes the stream.
            xw.Flush();
            ms.Position = 0;
            string xml = XmlUtils.MsToString(ms);
            xw.Close();

            // retorna
            return xml;
        }

        /// <summary>
        /// Wraps the receipt code in nfd/recibo together with the current local time as dd/MM/yyyy
        /// HH:mm:ss; the receipt string is written as given.
        /// </summary>
        public string GetNfdRecibo(string recibo)
        {
            var ms = new MemoryStream();
            var xw = new System.Xml.XmlTextWriter(ms, new System.Text.UTF8Encoding(false));
            xw.WriteStartDocument();
            xw.WriteStartElement("nfd");

            xw.WriteStartElement("recibo");
            xw.WriteElementString("codrecibo", recibo);
            xw.WriteElementString("datahora", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            xw.WriteEndElement();

            xw.WriteEndElement();
            xw.WriteEndDocument();
            xw.Flush();
            ms.Position = 0;
            string xml = XmlUtils.MsToString(ms);
            xw.Close();

            // retorna
            return xml;
        }

		/// <summary>
		/// Each scalar field is cast straight from HtRps to string, so every value stored under
		/// these keys must be a string or null, or the cast throws InvalidCastException.
		/// </summary>
		private string GerarHashTable()
		{
            var ms = new MemoryStream();
            var xw = new System.Xml.XmlTextWriter(ms, new System.Text.UTF8Encoding(false));
            xw.WriteStartDocument();
            xw.WriteStartElement("tbnfd");
            xw.WriteStartElement("nfd");

            xw.WriteElementString("numeronfd", (string)HtRps["NUMERONFD"]);
            xw.WriteElementString("codseriedocumento", (string)HtRps["SERIE"]);
            xw.WriteElementString("codnaturezaoperacao", (string)HtRps["NATUREZAOPERACAO"]);
            xw.WriteElementString("codigocidade", (string)HtRps["CODCIDADE"]);
            xw.WriteElementString("inscricaomunicipalemissor", (string)HtRps["INSCRICAO"]);
            xw.WriteElementString("dataemissao", (string)HtRps["DATAEMISSAO"]);
            xw.WriteElementString("razaotomador", (string)HtRps["RAZAOSOCIALTOMADOR"]);
            // Optional fields such as fantasy name, fax and registrations are left out entirely
            // when null, empty or whitespace, instead of being written as empty elements.
            if (!string.IsNullOrWhiteSpace((string)HtRps["NOMEFANTASIATOMADOR"])) xw.WriteElementString("nomefantasiatomador", (string)HtRps["NOMEFANTASIATOMADOR"]);
            xw.WriteElementString("enderecotomador", (string)HtRps["ENDERECOTOMADOR"]);
            xw.WriteElementString("cidadetomador", (string)HtRps["CIDADETOMADOR"]);
            xw.WriteElementString("estadotomador", (string)HtRps["UFTOMADOR"]);
            xw.WriteElementString("paistomador", (string)HtRps["PAISTOMADOR"]);
            xw.WriteElementString("fonetomador", (string)HtRps["TELEFONETOMADOR"]);
            if (!string.IsNullOrWhiteSpace((string)HtRps["FAXTOMADOR"])) xw.WriteElementString("faxtomador", (string)HtRps["FAXTOMADOR"]);
            xw.WriteElementString("ceptomador", (string)HtRps["CEPTOMADOR"]);
            xw.WriteElementString("bairrotomador", (string)HtRps["BAIRROTOMADOR"]);
            xw.WriteElementString("emailtomador", (string)HtRps["EMAILTOMADOR"]);
            xw.WriteElementString("cpfcnpjtomador", (string)HtRps["CPFCNPJTOMADOR"]);
            if (!string.IsNullOrWhiteSpace((string)HtRps["INSCRICAOESTADUALTOMADOR"])) xw.WriteElementString("inscricaoestadualtomador", (string)HtRps["INSCRICAOESTADUALTOMADOR"]);
            if (!string.IsNullOrWhiteSpace((string)HtRps["INSCRICAOTOMADOR"])) xw.WriteElementString("inscricaomunicipaltomador", (string)HtRps["INSCRICAOTOMADOR"]);

            xw.WriteStartElement("tbfatura");
            // The tbfatura wrapper is always written; an empty list yields an empty tbfatura, and
            // each element is cast to Hashtable by the foreach.
            var faturas = (ArrayList)HtRps["FATURAS"];
            foreach (Hashtable fatura in faturas)
            {
                xw.WriteStartElement("fatura");
                xw.WriteElementString("numfatura", (string)fatura["NUMFATURA"]);
                xw.WriteElementString("vencimentofatura", (string)fatura["VENCIMENTOFATURA"]);
                // Amounts are expected with a dot decimal separator and converted to a comma, so
                // "1500.75" becomes "1500,75"; a null amount throws here because Replace is called
                // on it.
                xw.WriteElementString("valorfatura", ((string)fatura["VALORFATURA"]).Replace(".", ","));
                xw.WriteEndElement();
            }
            xw.WriteEndElement();

            xw.WriteStartElement("tbservico");
            var servicos = (ArrayList)HtRps["SERVICOS"];
            // Same shape as the invoice loop: quantity, unit value and rate get the dot-to-comma
            // conversion, while description, activity code and withheld-tax flag are copied as
            // they are.
            foreach (Hashtable servico in servicos)
            {
                xw.WriteStartElement("servico");
                xw.WriteElementString("quantidade", ((string)servico["QTDESERVICO"]).Replace(".", ","));
                xw.WriteElementString("descricao", (string)servico["DESCRICAO"]);
                xw.WriteElementString("codatividade", (string)servico["CODATIVIDADE"]);
                xw.WriteElementString("valorunitario", ((string)servico["VALORUNITARIO"]).Replace(".", ","));
                xw.WriteElementString("aliquota", ((string)servico["ALIQUOTA"]).Replace(".", ","));
                xw.WriteElementString("impostoretido", (string)servico["IMPOSTORETIDO"]);
                xw.WriteEndElement();
            }
            xw.WriteEndElement();

            // Withheld taxes and the RPS number, series and date are each written only when
            // present, in this fixed order after tbservico; the taxes get the comma conversion and
            // the RPS fields do not.
            if (!string.IsNullOrWhiteSpace((string)HtRps["PIS"])) xw.WriteElementString("pis", ((string)HtRps["PIS"]).Replace(".", ","));
            if (!string.IsNullOrWhiteSpace((string)HtRps["COFINS"])) xw.WriteElementString("cofins", ((string)HtRps["COFINS"]).Replace(".", ","));
            if (!string.IsNullOrWhiteSpace((string)HtRps["CSLL"])) xw.WriteElementString("csll", ((string)HtRps["CSLL"]).Replace(".", ","));
            if (!string.IsNullOrWhiteSpace((string)HtRps["IRRF"])) xw.WriteElementString("irrf", ((string)HtRps["IRRF"]).Replace(".", ","));
            if (!string.IsNullOrWhiteSpace((string)HtRps["INSS"])) xw.WriteElementString("inss", ((string)HtRps["INSS"]).Replace(".", ","));
            if (!string.IsNullOrWhiteSpace((string)HtRps["NUMERORT"])) xw.WriteElementString("numerort", (string)HtRps["NUMERORT"]);
            if (!string.IsNullOrWhiteSpace((string)HtRps["CODIGOSERIERT"])) xw.WriteElementString("codigoseriert", (string)HtRps["CODIGOSERIERT"]);
            if (!string.IsNullOrWhiteSpace((string)HtRps["DATAEMISSAORT"])) xw.WriteElementString("dataemissaort", (string)HtRps["DATAEMISSAORT"]);
            
            // fechando
            xw.WriteEndElement();
            // The first WriteEndElement closes nfd and this one closes tbnfd, matching the two
            // elements opened at the start.
            xw.WriteEndElement();
            xw.WriteEndDocument();
            xw.Flush();
            ms.Position = 0;
            var xml = XmlUtils.MsToString(ms);
            xw.Close();

            // retorna
            return xml;
		}

        /// <summary>
        /// Reads from the first RPS of the lot only; an empty ListaRps makes First() throw
        /// InvalidOperationException, and Prestador, Tomador, InfoPdf and Valores are dereferenced
        /// without checks.
        /// </summary>
        private string GerarGenerico()
	    {
            var ms = new MemoryStream();
            var xw = new System.Xml.XmlTextWriter(ms, new System.Text.UTF8Encoding(false));
            var rps = Lote.ListaRps.First();

            xw.WriteStartDocument();
            xw.WriteStartElement("tbnfd");
            xw.WriteStartElement("nfd");

            xw.WriteElementString("numeronfd", rps.NumeroNfd);
            xw.WriteElementString("codseriedocumento", rps.SerieDocumento);
            xw.WriteElementString("codnaturezaoperacao", rps.NaturezaOperacaoExigibilidadeIss);
            xw.WriteElementString("codigocidade", rps.CodigoMunicipio);
            xw.WriteElementString("inscricaomunicipalemissor", rps.Prestador.InscricaoMunicipalPrestador);
            // When the NFS-e emission date is null or empty, the current local date in dd/MM/yyyy
            // is written so dataemissao is never empty.
            xw.WriteElementString("dataemissao", !string.IsNullOrEmpty(rps.InfoPdf.DataEmissaoNfse) ? rps.InfoPdf.DataEmissaoNfse : DateTime.Now.ToString("dd/MM/yyyy")); // erro ao gerar pdf (nfse.blumenau) - quando não informado no xml
            xw.WriteElementString("razaotomador", rps.Tomador.RazaoSocialTomador);
            if (!string.IsNullOrWhiteSpace(rps.Tomador.NomeFantasiaTomador)) xw.WriteElementString("nomefantasiatomador", rps.Tomador.NomeFantasiaTomador);
            xw.WriteElementString("enderecotomador", rps.Tomador.EnderecoCompletoTomador);
            xw.WriteElementString("cidadetomador", rps.Tomador.NomeMunicipioTomador);
            xw.WriteElementString("estadotomador", rps.Tomador.UfTomador);
            xw.WriteElementString("paistomador", rps.Tomador.NomePaisTomador);
            xw.WriteElementString("fonetomador", rps.Tomador.TelefoneCompletoTomador);
            if (!string.IsNullOrWhiteSpace(rps.Tomador.Fax)) xw.WriteElementString("faxtomador", rps.Tomador.Fax);
            xw.WriteElementString("ceptomador", rps.Tomador.CepTomador);
            xw.WriteElementString("bairrotomador", rps.Tomador.BairroTomador);
            xw.WriteElementString("emailtomador", rps.Tomador.EmailTomador);
            xw.WriteElementString("cpfcnpjtomador", rps.Tomador.CpfCnpjTomador);
            if (!string.IsNullOrWhiteSpace(rps.Tomador.InscricaoEstadualTomador)) xw.WriteElementString("inscricaoestadualtomador", rps.Tomador.InscricaoEstadualTomador);
            if (!string.IsNullOrWhiteSpace(rps.Tomador.InscricaoMunicipalTomador)) xw.WriteElementString("inscricaomunicipaltomador", rps.Tomador.InscricaoMunicipalTomador);
            
            xw.WriteStartElement("tbfatura");
            // Installments map to the same fatura elements as the hashtable path, with Valor
            // converted from dot to comma decimals.
            var parcelas = rps.Parcelas;
            foreach (var parcela in parcelas)
            {
                xw.WriteStartElement("fatura");
                xw.WriteElementString("numfatura", parcela.NumeroParcela);
                xw.WriteElementString("vencimentofatura", parcela.DataVencimento);
                xw.WriteElementString("valorfatura", parcela.Valor.Replace(".", ","));
                xw.WriteEndElement();
            }
            xw.WriteEndElement();

            xw.WriteStartElement("tbservico");
            // Each service item takes its description from DiscriminacaoServico; quantity, unit
            // value and rate are converted to comma decimals as in the hashtable path.
            var itensServico = rps.ItensServico;
            foreach (var servico in itensServico)
            {
                xw.WriteStartElement("servico");
                xw.WriteElementString("quantidade", servico.Quantidade.Replace(".", ","));
                xw.WriteElementString("descricao", servico.DiscriminacaoServico);
                xw.WriteElementString("codatividade", servico.CodigoAtividade);
                xw.WriteElementString("valorunitario", servico.ValorUnitario.Replace(".", ","));
                xw.WriteElementString("aliquota", servico.Aliquota.Replace(".", ","));
                xw.WriteElementString("impostoretido", servico.ImpostoRetido);
                xw.WriteEndElement();
            }
            xw.WriteEndElement();

            // Written for every lot, even when Discriminacao is empty, and has no counterpart in
            // the hashtable builder.
            xw.WriteElementString("observacao", rps.Discriminacao);

            if (!string.IsNullOrWhiteSpace(rps.Valores.ValorPis)) xw.WriteElementString("pis", rps.Valores.ValorPis.Replace(".", ","));
            if (!string.IsNullOrWhiteSpace(rps.Valores.ValorCofins)) xw.WriteElementString("cofins", rps.Valores.ValorCofins.Replace(".", ","));
            if (!string.IsNullOrWhiteSpace(rps.Valores.ValorCsll)) xw.WriteElementString("csll", rps.Valores.ValorCsll.Replace(".", ","));
            if (!string.IsNullOrWhiteSpace(rps.Valores.ValorIr)) xw.WriteElementString("irrf", rps.Valores.ValorIr.Replace(".", ","));
            if (!string.IsNullOrWhiteSpace(rps.Valores.ValorInss)) xw.WriteElementString("inss", rps.Valores.ValorInss.Replace(".", ","));
            // The RPS number, series and emission date fill the numerort, codigoseriert and
            // dataemissaort elements, each skipped when blank.
            if (!string.IsNullOrWhiteSpace(rps.Numero)) xw.WriteElementString("numerort", rps.Numero);
            if (!string.IsNullOrWhiteSpace(rps.Serie)) xw.WriteElementString("codigoseriert", rps.Serie);
            if (!string.IsNullOrWhiteSpace(rps.DataEmissao)) xw.WriteElementString("dataemissaort", rps.DataEmissao);
            
            xw.WriteEndElement();
            xw.WriteEndElement();
            xw.WriteEndDocument();
            xw.Flush();
            ms.Position = 0;
            var xml = XmlUtils.MsToString(ms);
            xw.Close();

            return xml;
	    }
	}
}
