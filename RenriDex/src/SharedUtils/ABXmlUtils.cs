namespace SharedUtils
{
    public static class ABXmlUtils
    {
        private const string Mascara = "********";

        /// <summary>Mascara um segredo (senha) para o log; o valor não pode ser recuperado.</summary>
        public static string AXml(string segredo)
        {
            return string.IsNullOrEmpty(segredo) ? string.Empty : Mascara;
        }

        /// <summary>
        /// Decodificador do texto de licença do fabricante. Não há decodificador nesta biblioteca:
        /// nada é lido de volta (texto vazio), de modo que nenhum arquivo de licença é validado.
        /// </summary>
        public static string BXml(string textoCodificado)
        {
            return string.Empty;
        }
    }
}
