/*
 * Reads and writes the configuracoes table; each method opens its own connection through
 * Conexao.Abrir and disposes it when done.
 */
namespace GENOMA.DAL
{
    using Npgsql;
    using System;

    public class DALConfiguracoes
    {
        public void AlterarLicenca(string dadosEncriptados)
        {
            using (NpgsqlConnection conexao = Conexao.Abrir())
            using (NpgsqlCommand comando = new NpgsqlCommand("UPDATE configuracoes SET licenca = @licenca", conexao))
            {
                comando.Parameters.AddWithValue("licenca", dadosEncriptados);
                comando.ExecuteNonQuery();
            }
        }

        public string ConsultarLicenca()
        {
            using (NpgsqlConnection conexao = Conexao.Abrir())
            using (NpgsqlCommand comando = new NpgsqlCommand("SELECT licenca FROM configuracoes", conexao))
            {
                object licenca = comando.ExecuteScalar();
                // A SQL NULL and an empty table both come back as null.
                return licenca == DBNull.Value ? null : (string)licenca;
            }
        }

        /// <summary>
        /// Indica se esta instalação é de um cliente da nuvem.
        /// </summary>
        public bool ConsultarPessoaCloud()
        {
            using (NpgsqlConnection conexao = Conexao.Abrir())
            using (NpgsqlCommand comando = new NpgsqlCommand("SELECT pessoa_cloud FROM configuracoes", conexao))
                return (bool)comando.ExecuteScalar();
        }
    }
}
