namespace GENOMA.DAL
{
    using Npgsql;
    using System;

    public static class DALGeral
    {
        /// <summary>
        /// Data e hora atuais do servidor de banco de dados.
        /// </summary>
        public static DateTime DataHoraServidor
        {
            get
            {
                using (NpgsqlConnection conexao = Conexao.Abrir())
                using (NpgsqlCommand comando = new NpgsqlCommand("SELECT localtimestamp", conexao))
                    return (DateTime)comando.ExecuteScalar();
            }
        }
    }
}
