namespace GENOMA.DAL
{
    using Npgsql;
    using System.Configuration;

    internal static class Conexao
    {
        /// <summary>
        /// Abre uma conexão com o banco da string de conexão "GENOMA" do arquivo de configuração.
        /// </summary>
        public static NpgsqlConnection Abrir()
        {
            NpgsqlConnection conexao = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["GENOMA"].ConnectionString);
            conexao.Open();
            return conexao;
        }
    }
}
