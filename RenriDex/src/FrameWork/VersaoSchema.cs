namespace Projeto.Servicos.Generico.Comum
{
    /// <summary>
    /// Values of the Versao attribute of Municipio.config (Main.GetVersao) whose municipalities print
    /// with the DSF templates; Main.Rps2Pdf sends version "4" to ImpressaoRpsDsf as well.
    /// </summary>
    public enum VersaoSchema
    {
        V3_NFSE_DSF = 4,
        V3_NFSE_VITORIA = 7
    }
}
