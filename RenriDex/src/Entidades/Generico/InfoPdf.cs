/*
 * Extra text for the PDF of an Rps, reached through Rps.InfoPdf. Dates and numbers are plain
 * strings. The four NomeCampo/DescricaoCampo pairs carry caller-chosen labels with their values,
 * and all fields start null.
 */
namespace RenriDex.Entidades.Generico
{
    public class InfoPdf
    {
        public string CaminhoLogoPdf { get; set; }
        public string RodapeTextoLivre { get; set; }
        public string NumNfse { get; set; }
        public string CodVerificacao { get; set; }
        public string DataEmissaoNfse { get; set; }
        public string DataCancelamento { get; set; }
        public string NumNfseSubstituida { get; set; }
        public string NomeCampo1 { get; set; }
        public string DescricaoCampo1 { get; set; }
        public string NomeCampo2 { get; set; }
        public string DescricaoCampo2 { get; set; }
        public string NomeCampo3 { get; set; }
        public string DescricaoCampo3 { get; set; }
        public string NomeCampo4 { get; set; }
        public string DescricaoCampo4 { get; set; }
    }
}
