using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using ServicoMunicipal;
using Xunit;

namespace RenriDex.Tests
{
    /// <summary>
    /// The municipal NFS-e service stand-in (stubs/ServicoMunicipal) hosted in-process on the port that
    /// config/Municipio.config names, and a test certificate: a CA and a certificate it signs, made with
    /// openssl, the PFX holding the chain, the CA trusted in the user's root store as an installation does.
    /// </summary>
    public class ServicoMunicipalFixture : IDisposable
    {
        public const string Senha = "1234";
        public readonly string Pfx;
        public readonly ServidorServicoMunicipal Servidor;

        public ServicoMunicipalFixture()
        {
            var pasta = Path.Combine(Path.GetTempPath(), "renridex-cert-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            OpenSsl(pasta, "req -x509 -newkey rsa:2048 -nodes -days 30 -keyout ca.key -out ca.crt -subj \"/C=BR/O=AC Teste/CN=AC Teste RenriDex\" -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign");
            OpenSsl(pasta, "req -newkey rsa:2048 -nodes -keyout cert.key -out cert.csr -subj \"/C=BR/O=Prestador Teste/CN=PRESTADOR TESTE:11222333000181\"");
            File.WriteAllText(Path.Combine(pasta, "ext.cnf"), "basicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment,nonRepudiation\nextendedKeyUsage=clientAuth,emailProtection\n");
            OpenSsl(pasta, "x509 -req -in cert.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 20 -out cert.crt -extfile ext.cnf");
            OpenSsl(pasta, "pkcs12 -export -out cert.pfx -inkey cert.key -in cert.crt -certfile ca.crt -passout pass:" + Senha + " -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            Pfx = Path.Combine(pasta, "cert.pfx");

            var raiz = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            raiz.Open(OpenFlags.ReadWrite);
            raiz.Add(new X509Certificate2(Path.Combine(pasta, "ca.crt")));
            raiz.Close();

            Servidor = new ServidorServicoMunicipal(ServidorServicoMunicipal.PortaPadrao);
        }

        private static void OpenSsl(string pasta, string argumentos)
        {
            var info = new ProcessStartInfo("openssl", argumentos)
            {
                WorkingDirectory = pasta, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true
            };
            using (var p = Process.Start(info))
            {
                var erro = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new Exception("openssl " + argumentos + ": " + erro);
            }
        }

        public void Dispose()
        {
            Servidor.Dispose();
        }
    }

    [CollectionDefinition("ServicoMunicipal")]
    public class ServicoMunicipalCollection : ICollectionFixture<ServicoMunicipalFixture> { }

    [Collection("ServicoMunicipal")]
    public class ServicoMunicipalTests
    {
        private const string H = "Homologacao";
        private const string Cnpj = "11222333000181";
        private const string Im = "12345";
        // municipalities of config/Municipio.config, one a provider
        private const string Curitiba = "4106902";       // AbrasfV201
        private const string FeiraDeSantana = "2910800"; // WebissV10
        private const string RibeiraoPreto = "3543402";  // GinfesV30

        private static int proximoRps = new Random().Next(1000, 9000);
        private readonly ServicoMunicipalFixture f;

        public ServicoMunicipalTests(ServicoMunicipalFixture fixture)
        {
            f = fixture;
        }

        /// <summary>A lote in the generic "GN" layout (Entidades/Generico/PosicaoInformacoes.cs) with one RPS.</summary>
        private static string LoteGn(out string numeroRps)
        {
            numeroRps = (++proximoRps).ToString();
            var hoje = DateTime.Today.ToString("yyyy-MM-dd");
            return string.Join("\n",
                "GN01|" + numeroRps + "|" + numeroRps + "|" + Cnpj + "|" + Im + "|1|",
                "GN02|4106902|PRESTADOR TESTE LTDA|" + hoje + "|" + hoje + "|100.00|0.00|",
                "GN10|" + numeroRps + "|" + numeroRps + "|A|1|" + hoje + "|1|N|",
                "GN20|" + hoje + "|0|2|2|",
                "GN21|2|1|01.07|6201501|0107|4106902|1058|",
                "GN22|1|4106902||1|T|",
                "GN30|Desenvolvimento de sistemas|",
                "GN40|100.00|0.00|0.00|0.00|0.00|0.00|0.00|0.00|",
                "GN41|2.00|0.02|0.00|0.00|0.00|100.00|100.00|",
                "GN60|" + Cnpj + "|" + Im + "|PRESTADOR TESTE LTDA|PRESTADOR|ISENTO|",
                "GN61|Rua XV de Novembro|100||Centro|",
                "GN62|4106902|Curitiba|PR|80020000|",
                "GN70|99888777000166||TOMADOR TESTE SA|TOMADOR|||1|",
                "GN71|Rua|Rua das Flores|200||Bairro|Centro|",
                "GN72|4106902|Curitiba|PR|80010000|1058|Brasil|",
                "GN73|41|33334444|||tomador@example.com|",
                "GN74||||",
                "");
        }

        private static string Campo(string texto, string linha, int indice)
        {
            var m = Regex.Match(texto, "^" + linha + @"\|.*$", RegexOptions.Multiline);
            Assert.True(m.Success, "sem linha " + linha + " em: " + texto);
            return m.Value.Split('|')[indice];
        }

        private string Txt(string codIbge, string xml)
        {
            return Main.ConverterXml2Txt(codIbge, xml);
        }

        // ---------- ABRASF 2.01 (AbrasfV201, Curitiba) ----------

        private string EmitirAbrasfV201(out string numeroRps)
        {
            var xml = Main.RecepcionarLoteRpsTxtV2(H, Curitiba, LoteGn(out numeroRps), f.Pfx, ServicoMunicipalFixture.Senha);
            var txt = Txt(Curitiba, xml);
            return Campo(txt, "NFSe", 1);
        }

        [Fact]
        public void RecepcionarLoteRpsTxtV2_devolve_a_NFSe_do_RPS()
        {
            string rps;
            var xml = Main.RecepcionarLoteRpsTxtV2(H, Curitiba, LoteGn(out rps), f.Pfx, ServicoMunicipalFixture.Senha);
            var txt = Txt(Curitiba, xml);
            Assert.True(long.Parse(Campo(txt, "NFSe", 1)) > 0, txt);
            Assert.Equal(rps, Campo(txt, "NFSe", 6));
        }

        [Fact]
        public void GerarNfseTxtV2_gera_a_NFSe()
        {
            string rps;
            var xml = Main.GerarNfseTxtV2(H, Curitiba, LoteGn(out rps), f.Pfx, ServicoMunicipalFixture.Senha);
            var txt = Txt(Curitiba, xml);
            Assert.Equal(rps, Campo(txt, "NFSe", 6));
        }

        [Fact]
        public void ConsultarNfsePorRpsV2_acha_a_NFSe_emitida()
        {
            string rps;
            var numero = EmitirAbrasfV201(out rps);
            var xml = Main.ConsultarNfsePorRpsV2(H, Curitiba, Cnpj, Im, rps, "A", "1", f.Pfx, ServicoMunicipalFixture.Senha);
            Assert.Equal(numero, Campo(Txt(Curitiba, xml), "NFSe", 1));
        }

        [Fact]
        public void CancelarNfseV2_cancela_e_a_consulta_mostra_o_cancelamento()
        {
            string rps;
            var numero = EmitirAbrasfV201(out rps);
            var txt = Txt(Curitiba, Main.CancelarNfseV2(H, Curitiba, Cnpj, Im, numero, "1", f.Pfx, ServicoMunicipalFixture.Senha));
            Assert.Equal(numero, Campo(txt, "Cancelamento", 5));
            var consulta = Txt(Curitiba, Main.ConsultarNfsePorRpsV2(H, Curitiba, Cnpj, Im, rps, "A", "1", f.Pfx, ServicoMunicipalFixture.Senha));
            Assert.NotEqual("", Campo(consulta, "NFSe", 7));
        }

        [Fact]
        public void ConsultarLoteRpsV2_com_protocolo_desconhecido_traz_a_mensagem_do_provedor()
        {
            var xml = Main.ConsultarLoteRpsV2(H, Curitiba, Cnpj, Im, "999999999", f.Pfx, ServicoMunicipalFixture.Senha);
            var txt = Txt(Curitiba, xml);
            Assert.Equal("E86", Campo(txt, "MensagemRetorno", 1));
        }

        [Fact]
        public void TestarComunicacaoWS_alcanca_o_servico()
        {
            var xml = Main.TestarComunicacaoWS(H, Curitiba, f.Pfx, ServicoMunicipalFixture.Senha);
            Assert.Contains("Processado com Sucesso", xml);
            Assert.Contains("127.0.0.1:8095/AbrasfV201", xml);
        }
    }
}
