/*
 * Tests license state, the supplier's payment-pending check and the installment control. The
 * license and payment facts share one database and change the configuracoes table. They therefore
 * sit in one xUnit collection that runs serially, and each puts the licenca and pessoa_cloud
 * columns back. Payment facts start a local ServidorApiFornecedor on a fixed port and change its
 * flags between requests. The facts on ctrTitulo walk its nested controls to find the labels and
 * check their colors.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ApiFornecedor;
using GENOMA.DAL;
using Modelos;
using Npgsql;
using Xunit;

namespace GENOMA.Licenca.Tests
{
    /// <summary>
    /// Turning off parallelization stops two facts that rewrite configuracoes, or bind the same
    /// port, from running at the same time.
    /// </summary>
    [CollectionDefinition("banco", DisableParallelization = true)]
    public class Banco { }

    [Collection("banco")]
    public class SituacaoTests
    {
        static void LimparLicenca()
        {
            using (var conexao = new NpgsqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["GENOMA"].ConnectionString))
            {
                conexao.Open();
                // There is no WHERE clause, so every configuracoes row loses its license and its
                // cloud flag.
                new NpgsqlCommand("UPDATE configuracoes SET licenca = NULL, pessoa_cloud = false", conexao).ExecuteNonQuery();
            }
        }

        [Fact]
        public void SemLicencaGravadaGravaUmaInativa()
        {
            LimparLicenca();
            Situacao situacao = new Situacao();

            Assert.True(situacao.DadosLicenca.Inativo);
            // The stored read date is compared with the server's date, not the local clock.
            // Config.Licenca must also show the inactive license afterwards.
            Assert.Equal(DALGeral.DataHoraServidor.Date, situacao.DadosLicenca.LastRead);
            Assert.True(Config.Licenca.Inativo);
        }

        [Fact]
        public void LicencaGravadaInativaContinuaInativa()
        {
            LimparLicenca();
            // The license is stored in its encrypted form, the same way the application saves it.
            new DALConfiguracoes().AlterarLicenca(new Modelos.Licenca { LastRead = DateTime.Today.AddDays(-2), DiasRestante = 5, UUIDs = "abc", Inativo = true }.DadosEncriptados);

            Modelos.Licenca licenca = new Situacao().DadosLicenca;

            Assert.True(licenca.Inativo);
            // The stored values are kept: the 5 remaining days and the UUIDs pass through
            // unchanged.
            Assert.Equal(5d, licenca.DiasRestante);
            Assert.Equal("abc", licenca.UUIDs);
        }

        [Fact]
        public void UltimaLeituraDepoisDaDataDoServidorInativa()
        {
            LimparLicenca();
            try
            {
                // An active license whose last read is three days after the server date must come
                // back inactive.
                new DALConfiguracoes().AlterarLicenca(new Modelos.Licenca { LastRead = DALGeral.DataHoraServidor.Date.AddDays(3), DiasRestante = 5, Inativo = false }.DadosEncriptados);

                Assert.True(new Situacao().DadosLicenca.Inativo);
            }
            finally
            {
                // Clears the license even if the assertion fails, so no active license is left for
                // later facts.
                LimparLicenca();
            }
        }
    }

    [Collection("banco")]
    public class PendenciaFinanceiraTests
    {
        /// <summary>
        /// Every fact uses this port, which is why the facts must not run in parallel.
        /// </summary>
        const int Porta = 18081;
        const string Cnpj = "11.222.333/0001-81";

        [Fact]
        public void ClienteCadastradoComBoletosVencidos()
        {
            using (new ServidorApiFornecedor(Porta))
            {
                PendenciaFinanceira pendencia = new PendenciaFinanceira(Cnpj);

                Assert.True(pendencia.ClienteCadastrado);
                Assert.False(pendencia.ClienteInativo || pendencia.Erro_Site);
                Assert.Equal(2, pendencia.Parcelas.Count);
                Assert.All(pendencia.Parcelas, p => Assert.True(p.Vencimento < DateTime.Today));
                Assert.Equal(10, pendencia.ClienteTravaDias);
                Assert.Contains(pendencia.Parcelas, p => p.BloqueiaSistema);
            }
        }

        [Fact]
        public void ClienteInativoOuErroDoSiteNaoListaBoletos()
        {
            using (var api = new ServidorApiFornecedor(Porta))
            {
                // The same server object is reused, and its flags change the replies to later
                // requests.
                api.ClienteAtivo = false;
                PendenciaFinanceira inativo = new PendenciaFinanceira(Cnpj);
                Assert.True(inativo.ClienteInativo);
                Assert.Empty(inativo.Parcelas);

                api.ErroSite = true;
                PendenciaFinanceira erro = new PendenciaFinanceira(Cnpj);
                Assert.True(erro.Erro_Site);
                // ClienteAtivo is still false here, yet a site error reports not inactive: the
                // error case takes precedence.
                Assert.False(erro.ClienteInativo);
                Assert.Empty(erro.Parcelas);
            }
        }

        [Fact]
        public void ClienteNaoCadastradoDaNuvemEAtivo()
        {
            using (var conexao = new NpgsqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["GENOMA"].ConnectionString))
            using (var api = new ServidorApiFornecedor(Porta))
            {
                conexao.Open();
                new NpgsqlCommand("UPDATE configuracoes SET pessoa_cloud = true", conexao).ExecuteNonQuery();
                api.ClienteCadastrado = false;
                try
                {
                    PendenciaFinanceira pendencia = new PendenciaFinanceira(Cnpj);
                    // With pessoa_cloud set, the client counts as registered even though the API
                    // says otherwise, and no installments are listed.
                    Assert.True(pendencia.ClienteCadastrado);
                    Assert.False(pendencia.ClienteInativo);
                    Assert.Empty(pendencia.Parcelas);
                }
                finally
                {
                    new NpgsqlCommand("UPDATE configuracoes SET pessoa_cloud = false", conexao).ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public void EnderecoInalcancavelNaoEncontraOCliente()
        {
            // No server is listening, so the request fails. This gives "not registered", which is
            // different from a site error.
            PendenciaFinanceira pendencia = new PendenciaFinanceira(Cnpj);

            Assert.False(pendencia.ClienteCadastrado);
            Assert.False(pendencia.Erro_Site);
            Assert.Empty(pendencia.Parcelas);
        }
    }

    public class CtrTituloTests
    {
        [Fact]
        public void BoletoVencidoApareceEmVermelho()
        {
            // Due three days ago, so the labels for the code and the history text must be red.
            Parcela parcela = new Parcela { CodigoParcela = 77, Valor = 150m, Vencimento = DateTime.Today.AddDays(-3), Historico = "Mensalidade" };
            Control[] labels = Todos(new ctrTitulo(parcela)).OfType<Label>().ToArray();

            Assert.Equal(Color.Red, labels.Single(l => l.Text == "77").ForeColor);
            Assert.Equal(Color.Red, labels.Single(l => l.Text == "Mensalidade").ForeColor);

            Control[] emDia = Todos(new ctrTitulo(new Parcela { CodigoParcela = 78, Vencimento = DateTime.Today.AddDays(3), Historico = "x" })).ToArray();
            Assert.NotEqual(Color.Red, emDia.OfType<Label>().Single(l => l.Text == "78").ForeColor);
        }

        /// <summary>
        /// Walks the tree depth-first and yields each parent before its children, so labels inside
        /// nested panels are found too.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Control> Todos(Control pai)
        {
            foreach (Control filho in pai.Controls)
            {
                yield return filho;
                foreach (Control neto in Todos(filho))
                    yield return neto;
            }
        }
    }
}
