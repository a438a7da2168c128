/*
 * Runs RenriDex.Main's service calls end to end against the municipal service host from
 * ServicoMunicipal, with one fixture shared by every test in the ServicoMunicipal collection. The
 * fixture creates a CA and a certificate it signs with openssl, trusts the CA in the current
 * user's Root store and starts ServidorServicoMunicipal; Dispose stops the server, removes the CA
 * and deletes the files. Each test builds a lote, in the GN text layout or as provider XML, with a
 * fresh RPS number and sends it. The reply is converted to pipe text with ConverterXml2Txt, and
 * fields are picked out by line tag and index with Campo. A returned NFSe number or protocol then
 * often feeds a consult or cancel call.
 */
using System;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// Password of the PFX; every test passes it together with Pfx.
        /// </summary>
        public const string Senha = "1234";
        /// <summary>
        /// Path of the PFX holding the signed certificate, its key and the CA.
        /// </summary>
        public readonly string Pfx;
        public readonly ServidorServicoMunicipal Servidor;
        /// <summary>
        /// Temporary folder with all openssl files, deleted in Dispose.
        /// </summary>
        private readonly string pasta;
        /// <summary>
        /// Kept so Dispose removes the same certificate it added to the store.
        /// </summary>
        private readonly X509Certificate2 ca;

        public ServicoMunicipalFixture()
        {
            pasta = Path.Combine(Path.GetTempPath(), "renridex-cert-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            // The CA: self-signed for 30 days, with critical CA:TRUE and keyCertSign so it may
            // sign certificates.
            RenriDexTests.Openssl(pasta, "req -x509 -newkey rsa:2048 -nodes -days 30 -keyout ca.key -out ca.crt -subj \"/C=BR/O=AC Teste/CN=AC Teste RenriDex\" -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign");
            // Request for the provider certificate, whose CN puts the same CNPJ the lotes use
            // after a colon.
            RenriDexTests.Openssl(pasta, "req -newkey rsa:2048 -nodes -keyout cert.key -out cert.csr -subj \"/C=BR/O=Prestador Teste/CN=PRESTADOR TESTE:11222333000181\"");
            // Extensions for the signed certificate: not a CA, signing and key encipherment
            // usages, client authentication.
            File.WriteAllText(Path.Combine(pasta, "ext.cnf"), "basicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment,nonRepudiation\nextendedKeyUsage=clientAuth,emailProtection\n");
            // The CA signs the request for 20 days, inside its own 30; -CAcreateserial makes the
            // serial file on first use.
            RenriDexTests.Openssl(pasta, "x509 -req -in cert.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 20 -out cert.crt -extfile ext.cnf");
            // -certfile adds the CA to the PFX so the chain travels with the key; 3DES and SHA-1
            // as in the other PFX builder.
            RenriDexTests.Openssl(pasta, "pkcs12 -export -out cert.pfx -inkey cert.key -in cert.crt -certfile ca.crt -passout pass:" + Senha + " -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            Pfx = Path.Combine(pasta, "cert.pfx");

            ca = new X509Certificate2(Path.Combine(pasta, "ca.crt"));
            // With the CA in the current user's Root store, the signed certificate chains to a
            // trusted root for as long as the fixture lives.
            Raiz(s => s.Add(ca));

            // Started last, after the certificate files and the trusted CA are in place.
            Servidor = new ServidorServicoMunicipal(ServidorServicoMunicipal.PortaPadrao);
        }

        private static void Raiz(Action<X509Store> acao)
        {
            // The store is opened read-write, the action applied, then closed.
            var raiz = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            raiz.Open(OpenFlags.ReadWrite);
            acao(raiz);
            raiz.Close();
        }

        public void Dispose()
        {
            // Stops the server first, then removes the CA added in the constructor and deletes the
            // folder with its contents.
            Servidor.Dispose();
            Raiz(s => s.Remove(ca));
            Directory.Delete(pasta, true);
        }
    }

    [CollectionDefinition("ServicoMunicipal")]
    public class ServicoMunicipalCollection : ICollectionFixture<ServicoMunicipalFixture> { }

    [Collection("ServicoMunicipal")]
    public class ServicoMunicipalTests
    {
        /// <summary>
        /// Environment argument for Main, written out in full here.
        /// </summary>
        private const string H = "Homologacao";
        private const string Cnpj = "11222333000181";
        private const string Im = "12345";
        // municipalities of config/Municipio.config, one per provider
        private const string Curitiba = "4106902";       // AbrasfV201
        private const string FeiraDeSantana = "2910800"; // WebissV10
        private const string RibeiraoPreto = "3543402";  // GinfesV30
        private const string Campinas = "3509502";       // DsfV10
        private const string PresidentePrudente = "3541406"; // FiorilliV21
        private const string Paranagua = "4118204";      // EloTechV201
        private const string SaoBernardo = "3548708";    // ValterelV10
        private const string Londrina = "4113700";       // LondrinaV10
        private const string PontaGrossa = "4119905";    // AssessorPublico
        private const string Petropolis = "3304201";     // NotaImperial
        private const string SantaLuzia = "3157807";     // GiapV10
        /// <summary>
        /// Login written into GN03 of each GN lote and passed as separate arguments to the calls
        /// that take one.
        /// </summary>
        private const string Usuario = "12345678909";
        private const string SenhaWs = "senha-ws";

        /// <summary>
        /// Seeded once per run between 1000 and 8999, so numbers differ between runs; every builder
        /// pre-increments it and tests run one at a time, so no two lotes of a run share a number.
        /// </summary>
        private static int proximoRps = new Random().Next(1000, 9000);
        private readonly ServicoMunicipalFixture f;

        public ServicoMunicipalTests(ServicoMunicipalFixture fixture)
        {
            f = fixture;
        }

        /// <summary>A lote in the generic "GN" layout (Entidades/Generico/PosicaoInformacoes.cs) with one RPS.</summary>
        private static string LoteGn(out string numeroRps)
        {
            // Default service item 01.07; the Londrina tests pass 107 instead.
            return LoteGn(out numeroRps, "01.07");
        }

        private static string LoteGn(out string numeroRps, string itemListaServico)
        {
            // One number serves as lote number and RPS number in GN01, GN10 and GN13, so a lote
            // can be consulted by the RPS number.
            numeroRps = (++proximoRps).ToString();
            // Today's date in ISO form fills every date field of the lote.
            var hoje = DateTime.Today.ToString("yyyy-MM-dd");
            // One GN record per line, joined with \n; the final empty string leaves a newline
            // after GN100.
            return string.Join("\n",
                "GN01|" + numeroRps + "|" + numeroRps + "|" + Cnpj + "|" + Im + "|1|",
                "GN02|4106902|PRESTADOR TESTE LTDA|" + hoje + "|" + hoje + "|100.00|0.00|",
                "GN03|TOKEN-TESTE|" + Usuario + "|" + SenhaWs + "|N|" + Im + "|",
                "GN05|1||2.00|",
                "GN10|" + numeroRps + "|" + numeroRps + "|A|1|" + hoje + "|1|N|",
                "GN11|1|A||",
                "GN13|" + numeroRps + "|A|",
                "GN20|" + hoje + "|0|2|2|",
                "GN21|2|1|" + itemListaServico + "|6201501|0107|4106902|1058|",
                "GN22|1|4106902||1|T|",
                "GN30|Desenvolvimento de sistemas|",
                "GN31|Desenvolvimento de sistemas|1|100.00|100.00||" + itemListaServico + "|2.00|N|UN|0.00|",
                "GN40|100.00|0.00|0.00|0.00|0.00|0.00|0.00|0.00|",
                "GN41|2.00|0.02|0.00|0.00|0.00|100.00|100.00|",
                "GN42|0.00|0.00|0.00|0.00|0.00|",
                "GN60|" + Cnpj + "|" + Im + "|PRESTADOR TESTE LTDA|PRESTADOR|ISENTO|",
                "GN61|Rua XV de Novembro|100||Centro|",
                "GN62|4106902|Curitiba|PR|80020000|",
                "GN64|4106902|Curitiba|1058|PR|",
                "GN70|99888777000166||TOMADOR TESTE SA|TOMADOR|||1|",
                "GN71|Rua|Rua das Flores|200||Bairro|Centro|",
                "GN72|4106902|Curitiba|PR|80010000|1058|Brasil|",
                "GN73|41|33334444|||tomador@example.com|",
                "GN74||||",
                "GN100|||",
                "");
        }

        private static string Campo(string texto, string linha, int indice)
        {
            // Multiline makes ^ and $ match at every line, so this finds the first line that
            // starts with the tag and a pipe; "NFSe" never matches a line whose tag only begins
            // with it.
            var m = Regex.Match(texto, "^" + linha + @"\|.*$", RegexOptions.Multiline);
            // On failure the message shows the whole text that was searched.
            Assert.True(m.Success, "sem linha " + linha + " em: " + texto);
            // Index 0 is the tag itself: in "Protocolo|12|x|ABC123|" index 3 is ABC123, and in
            // "NFSe|55|AB12|d|A|NF|101|" index 1 is the NFSe number 55 and index 6 the RPS number
            // 101.
            return m.Value.Split('|')[indice];
        }

        /// <summary>The Numero of the first InfNfse of an ABRASF reply.</summary>
        private static string NumeroNfseXml(string xml)
        {
            // The first InfNfse anywhere in the reply, matched by local name so any namespace
            // fits.
            var inf = System.Xml.Linq.XElement.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == "InfNfse");
            Assert.True(inf != null, "sem InfNfse em: " + xml);
            // Numero must be a direct child of InfNfse; First throws when it is absent.
            return inf.Elements().First(e => e.Name.LocalName == "Numero").Value;
        }

        private string Txt(string codIbge, string xml)
        {
            // Converts a reply to pipe text with the reader of the same municipality.
            return Main.ConverterXml2Txt(codIbge, xml);
        }

        // ---------- ABRASF 2.01 (AbrasfV201, Curitiba) ----------

        private string EmitirAbrasfV201(out string numeroRps)
        {
            // Emits one NFSe from a fresh GN lote and returns its number from field 1 of the NFSe
            // line.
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
            // The NFSe number must parse as a positive long, and field 6 carries the RPS number
            // back.
            Assert.True(long.Parse(Campo(txt, "NFSe", 1)) > 0, txt);
            Assert.Equal(rps, Campo(txt, "NFSe", 6));
        }

        [Fact]
        public void GerarNfseTxtV2_gera_a_NFSe()
        {
            string rps;
            // GerarNfseTxtV2 takes the same GN lote and answers with the NFSe itself.
            var xml = Main.GerarNfseTxtV2(H, Curitiba, LoteGn(out rps), f.Pfx, ServicoMunicipalFixture.Senha);
            var txt = Txt(Curitiba, xml);
            Assert.Equal(rps, Campo(txt, "NFSe", 6));
        }

        [Fact]
        public void ConsultarNfsePorRpsV2_acha_a_NFSe_emitida()
        {
            string rps;
            var numero = EmitirAbrasfV201(out rps);
            // Series "A" and type "1" match what LoteGn writes in GN10.
            var xml = Main.ConsultarNfsePorRpsV2(H, Curitiba, Cnpj, Im, rps, "A", "1", f.Pfx, ServicoMunicipalFixture.Senha);
            Assert.Equal(numero, Campo(Txt(Curitiba, xml), "NFSe", 1));
        }

        [Fact]
        public void CancelarNfseV2_cancela_e_a_consulta_mostra_o_cancelamento()
        {
            string rps;
            var numero = EmitirAbrasfV201(out rps);
            var txt = Txt(Curitiba, Main.CancelarNfseV2(H, Curitiba, Cnpj, Im, numero, "1", f.Pfx, ServicoMunicipalFixture.Senha));
            // Field 5 of the Cancelamento line holds the cancelled NFSe number.
            Assert.Equal(numero, Campo(txt, "Cancelamento", 5));
            var consulta = Txt(Curitiba, Main.ConsultarNfsePorRpsV2(H, Curitiba, Cnpj, Im, rps, "A", "1", f.Pfx, ServicoMunicipalFixture.Senha));
            // After the cancellation, field 7 of the NFSe line in the consult is no longer empty.
            Assert.NotEqual("", Campo(consulta, "NFSe", 7));
        }

        [Fact]
        public void ConsultarLoteRpsV2_pelo_protocolo_do_envio()
        {
            string rps;
            var envio = Main.RecepcionarLoteRpsTxtV2(H, Curitiba, LoteGn(out rps), f.Pfx, ServicoMunicipalFixture.Senha);
            // The protocol is read from the raw XML reply, as a direct child of its root, not from
            // the text form.
            var protocolo = System.Xml.Linq.XElement.Parse(envio).Elements().First(e => e.Name.LocalName == "Protocolo").Value;
            var txt = Txt(Curitiba, Main.ConsultarLoteRpsV2(H, Curitiba, Cnpj, Im, protocolo, f.Pfx, ServicoMunicipalFixture.Senha));
            Assert.Equal(rps, Campo(txt, "NFSe", 6));
        }

        [Fact]
        public void ConsultarLoteRpsV2_com_protocolo_desconhecido_traz_a_mensagem_do_provedor()
        {
            var xml = Main.ConsultarLoteRpsV2(H, Curitiba, Cnpj, Im, "999999999", f.Pfx, ServicoMunicipalFixture.Senha);
            var txt = Txt(Curitiba, xml);
            // The service answers a protocol it never issued with code E86, which lands in field 1
            // of a MensagemRetorno line.
            Assert.Equal("E86", Campo(txt, "MensagemRetorno", 1));
        }

        [Fact]
        public void TestarComunicacaoWS_alcanca_o_servico()
        {
            // Returns raw text, checked for the success message and for the service address and
            // path.
            var xml = Main.TestarComunicacaoWS(H, Curitiba, f.Pfx, ServicoMunicipalFixture.Senha);
            Assert.Contains("Processado com Sucesso", xml);
            Assert.Contains("127.0.0.1:8095/AbrasfV201", xml);
        }

        // ---------- ABRASF 1.0 (WebissV10, Feira de Santana) ----------

        /// <summary>Sends a GN lote through RecepcionarLoteRpsTxt and returns the protocol of the reply.</summary>
        private string EnviarWebiss(out string numeroRps)
        {
            // Submits through RecepcionarLoteRpsTxt and takes the protocol from field 3 of the
            // Protocolo line.
            var txt = Txt(FeiraDeSantana, Main.RecepcionarLoteRpsTxt(H, FeiraDeSantana, LoteGn(out numeroRps), f.Pfx, ServicoMunicipalFixture.Senha));
            return Campo(txt, "Protocolo", 3);
        }

        private string NfseWebiss(string protocolo)
        {
            // NFSe number from the first NFSe line of the lote consult.
            var txt = Txt(FeiraDeSantana, Main.ConsultarLoteRps(H, FeiraDeSantana, Cnpj, Im, protocolo, f.Pfx, ServicoMunicipalFixture.Senha));
            return Campo(txt, "NFSe", 1);
        }

        [Fact]
        public void RecepcionarLoteRpsTxt_devolve_o_protocolo()
        {
            string rps;
            Assert.NotEqual("", EnviarWebiss(out rps));
        }

        [Fact]
        public void ConsultarSituacaoLoteRps_diz_lote_processado()
        {
            string rps;
            var protocolo = EnviarWebiss(out rps);
            var txt = Txt(FeiraDeSantana, Main.ConsultarSituacaoLoteRps(H, FeiraDeSantana, Cnpj, Im, protocolo, f.Pfx, ServicoMunicipalFixture.Senha));
            // Situation 4 and its description appear as two adjacent fields.
            Assert.Contains("4|Processado com Sucesso|", txt);
        }

        [Fact]
        public void ConsultarLoteRps_lista_a_NFSe_do_RPS_enviado()
        {
            string rps;
            var protocolo = EnviarWebiss(out rps);
            var txt = Txt(FeiraDeSantana, Main.ConsultarLoteRps(H, FeiraDeSantana, Cnpj, Im, protocolo, f.Pfx, ServicoMunicipalFixture.Senha));
            Assert.Equal(rps, Campo(txt, "NFSe", 6));
        }

        [Fact]
        public void ConsultarNfsePorRps_acha_a_NFSe()
        {
            string rps;
            var numero = NfseWebiss(EnviarWebiss(out rps));
            var txt = Txt(FeiraDeSantana, Main.ConsultarNfsePorRps(H, FeiraDeSantana, Cnpj, Im, rps, "A", "1", f.Pfx, ServicoMunicipalFixture.Senha));
            Assert.Equal(numero, Campo(txt, "NFSe", 1));
        }

        [Fact]
        public void ConsultarNfse_pelo_numero()
        {
            string rps;
            var numero = NfseWebiss(EnviarWebiss(out rps));
            // Today's date serves as both ends of the period searched.
            var hoje = DateTime.Today.ToString("yyyy-MM-dd");
            // the provider's reader has no text form for ConsultarNfseResposta: the reply comes as the municipality's XML
            var xml = Main.ConsultarNfse(H, FeiraDeSantana, Cnpj, Im, numero, hoje, hoje, "", "", "", "", "", f.Pfx, ServicoMunicipalFixture.Senha);
            Assert.Equal(numero, NumeroNfseXml(xml));
        }

        [Fact]
        public void CancelarNfse_cancela_a_NFSe()
        {
            string rps;
            var numero = NfseWebiss(EnviarWebiss(out rps));
            var txt = Txt(FeiraDeSantana, Main.CancelarNfse(H, FeiraDeSantana, Cnpj, Im, numero, "1", f.Pfx, ServicoMunicipalFixture.Senha));
            Assert.Equal(numero, Campo(txt, "Cancelamento", 5));
        }

        [Fact]
        public void ComunicadorDll_ConsultarLoteRps_traz_as_NFSe_do_lote()
        {
            string rps;
            var protocolo = EnviarWebiss(out rps);
            // ComunicadorDll takes no environment argument and reads the static Main.Ambiente, so
            // it is set before the call.
            Main.Ambiente = H;
            var xml = RenriDex.Genericos.ComunicadorDll.ConsultarLoteRps(FeiraDeSantana, Cnpj, Im, protocolo, f.Pfx, ServicoMunicipalFixture.Senha);
            Assert.Equal(rps, Campo(Txt(FeiraDeSantana, xml), "NFSe", 6));
        }

        // ---------- generic calls (GinfesV30, Ribeirão Preto) ----------

        private string EnviarGinfes(out string numeroRps)
        {
            // Ribeirão Preto goes through EnviarLoteGenerico and still answers with the protocol
            // in field 3.
            var txt = Txt(RibeiraoPreto, Main.EnviarLoteGenerico(H, RibeiraoPreto, LoteGn(out numeroRps), f.Pfx, ServicoMunicipalFixture.Senha));
            return Campo(txt, "Protocolo", 3);
        }

        private string NfseGinfes(string protocolo)
        {
            var txt = Txt(RibeiraoPreto, Main.ConsultarLoteGenerico(H, RibeiraoPreto, Cnpj, Im, protocolo, f.Pfx, ServicoMunicipalFixture.Senha));
            return Campo(txt, "NFSe", 1);
        }

        [Fact]
        public void EnviarLoteGenerico_e_ConsultarLoteGenerico_dao_a_NFSe()
        {
            string rps;
            var protocolo = EnviarGinfes(out rps);
            var txt = Txt(RibeiraoPreto, Main.ConsultarLoteGenerico(H, RibeiraoPreto, Cnpj, Im, protocolo, f.Pfx, ServicoMunicipalFixture.Senha));
            Assert.Equal(rps, Campo(txt, "NFSe", 6));
        }

        [Fact]
        public void ConsultarNfseGenerico_pelo_numero()
        {
            string rps;
            var numero = NfseGinfes(EnviarGinfes(out rps));
            var hoje = DateTime.Today.ToString("yyyy-MM-dd");
            var xml = Main.ConsultarNfseGenerico(H, RibeiraoPreto, Cnpj, Im, numero, hoje, hoje, "", "", "", "", "", f.Pfx, ServicoMunicipalFixture.Senha);
            Assert.Equal(numero, NumeroNfseXml(xml));
        }

        [Fact]
        public void CancelarNfseGenerico_cancela()
        {
            string rps;
            var numero = NfseGinfes(EnviarGinfes(out rps));
            var txt = Txt(RibeiraoPreto, Main.CancelarNfseGenerico(H, RibeiraoPreto, Cnpj, Im, numero, "1", f.Pfx, ServicoMunicipalFixture.Senha));
            Assert.StartsWith("Cancelamento|", txt);
            // Cancelling the same number again gives a MensagemRetorno line instead of another
            // Cancelamento.
            var segunda = Txt(RibeiraoPreto, Main.CancelarNfseGenerico(H, RibeiraoPreto, Cnpj, Im, numero, "1", f.Pfx, ServicoMunicipalFixture.Senha));
            Assert.Contains("MensagemRetorno|", segunda);
        }

        // ---------- ABRASF XML lotes ----------

        /// <summary>An ABRASF 2.01 InfDeclaracaoPrestacaoServico of one RPS.</summary>
        private static string DeclaracaoV2(string numeroRps)
        {
            var hoje = DateTime.Today.ToString("yyyy-MM-dd");
            // The Id "R" plus the number marks the declaration; the same text feeds both the lote
            // and the direct generation.
            return "<Rps><InfDeclaracaoPrestacaoServico Id=\"R" + numeroRps + "\"><Rps><IdentificacaoRps><Numero>" + numeroRps + "</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>"
                + "<DataEmissao>" + hoje + "</DataEmissao><Status>1</Status></Rps><Competencia>" + hoje + "</Competencia>"
                + "<Servico><Valores><ValorServicos>100.00</ValorServicos><Aliquota>2.00</Aliquota></Valores><IssRetido>2</IssRetido><ItemListaServico>01.07</ItemListaServico>"
                + "<Discriminacao>Desenvolvimento de sistemas</Discriminacao><CodigoMunicipio>4106902</CodigoMunicipio><ExigibilidadeISS>1</ExigibilidadeISS></Servico>"
                + "<Prestador><CpfCnpj><Cnpj>" + Cnpj + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + Im + "</InscricaoMunicipal></Prestador>"
                + "<Tomador><IdentificacaoTomador><CpfCnpj><Cnpj>99888777000166</Cnpj></CpfCnpj></IdentificacaoTomador><RazaoSocial>TOMADOR TESTE SA</RazaoSocial></Tomador>"
                + "<OptanteSimplesNacional>2</OptanteSimplesNacional><IncentivoFiscal>2</IncentivoFiscal></InfDeclaracaoPrestacaoServico></Rps>";
        }

        private static string LoteXmlV2(out string numeroRps)
        {
            numeroRps = (++proximoRps).ToString();
            // Lote Id "L" plus the number, versao 2.01, and a NumeroLote equal to the RPS number.
            return "<EnviarLoteRpsSincronoEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><LoteRps Id=\"L" + numeroRps + "\" versao=\"2.01\"><NumeroLote>" + numeroRps + "</NumeroLote>"
                + "<CpfCnpj><Cnpj>" + Cnpj + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + Im + "</InscricaoMunicipal><QuantidadeRps>1</QuantidadeRps><ListaRps>"
                + DeclaracaoV2(numeroRps) + "</ListaRps></LoteRps></EnviarLoteRpsSincronoEnvio>";
        }

        private static string GerarXmlV2(out string numeroRps)
        {
            numeroRps = (++proximoRps).ToString();
            return "<GerarNfseEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + DeclaracaoV2(numeroRps) + "</GerarNfseEnvio>";
        }

        [Fact]
        public void RecepcionarLoteRpsV2_xml_devolve_a_NFSe()
        {
            string rps;
            var txt = Txt(Curitiba, Main.RecepcionarLoteRpsV2(H, Curitiba, LoteXmlV2(out rps), f.Pfx, ServicoMunicipalFixture.Senha));
            Assert.Equal(rps, Campo(txt, "NFSe", 6));
        }

        [Fact]
        public void GerarNfseV2_xml_gera_a_NFSe()
        {
            string rps;
            var txt = Txt(Curitiba, Main.GerarNfseV2(H, Curitiba, GerarXmlV2(out rps), f.Pfx, ServicoMunicipalFixture.Senha));
            Assert.Equal(rps, Campo(txt, "NFSe", 6));
        }

        [Fact]
        public void RecepcionarLoteRps_xml_ABRASF_1_devolve_o_protocolo()
        {
            // ABRASF 1.0 lote in the older namespace, built inline with one fresh number for lote
            // and RPS.
            var n = (++proximoRps).ToString();
            var xml = "<EnviarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"><LoteRps Id=\"L" + n + "\"><NumeroLote>" + n + "</NumeroLote><Cnpj>" + Cnpj + "</Cnpj>"
                + "<InscricaoMunicipal>" + Im + "</InscricaoMunicipal><QuantidadeRps>1</QuantidadeRps><ListaRps><Rps><InfRps Id=\"R" + n + "\"><IdentificacaoRps><Numero>" + n + "</Numero>"
                + "<Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataEmissao><NaturezaOperacao>1</NaturezaOperacao>"
                + "<OptanteSimplesNacional>2</OptanteSimplesNacional><IncentivadorCultural>2</IncentivadorCultural><Status>1</Status><Servico><Valores><ValorServicos>100.00</ValorServicos>"
                + "<IssRetido>2</IssRetido></Valores><ItemListaServico>01.07</ItemListaServico><Discriminacao>Sistemas</Discriminacao><CodigoMunicipio>2910800</CodigoMunicipio></Servico>"
                + "<Prestador><Cnpj>" + Cnpj + "</Cnpj><InscricaoMunicipal>" + Im + "</InscricaoMunicipal></Prestador><Tomador><RazaoSocial>TOMADOR TESTE SA</RazaoSocial></Tomador>"
                + "</InfRps></Rps></ListaRps></LoteRps></EnviarLoteRpsEnvio>";
            // The protocol from field 3 of the send reply is fed straight into the lote consult.
            var protocolo = Campo(Txt(FeiraDeSantana, Main.RecepcionarLoteRps(H, FeiraDeSantana, xml, f.Pfx, ServicoMunicipalFixture.Senha)), "Protocolo", 3);
            Assert.Equal(n, Campo(Txt(FeiraDeSantana, Main.ConsultarLoteRps(H, FeiraDeSantana, Cnpj, Im, protocolo, f.Pfx, ServicoMunicipalFixture.Senha)), "NFSe", 6));
        }

        // ---------- DSF (Campinas) ----------

        private const string CodCidadeCampinas = "6291";

        [Fact]
        public void EnviarLoteRpsDsf_e_ConsultarLoteRpsDsf()
        {
            string rps;
            // In the EnviarLoteRpsDsf reply, field 4 of the Protocolo line is the lote number,
            // after EnvioLoteRps, the city code and Sucesso.
            var txt = Txt(Campinas, Main.EnviarLoteRpsDsf(H, Campinas, LoteGn(out rps), f.Pfx, ServicoMunicipalFixture.Senha));
            var lote = Campo(txt, "Protocolo", 4);
            // The city code CodCidadeCampinas is passed apart from the municipality code.
            var consulta = Txt(Campinas, Main.ConsultarLoteRpsDsf(H, Campinas, CodCidadeCampinas, Cnpj, lote, f.Pfx, ServicoMunicipalFixture.Senha));
            Assert.Equal(rps, Campo(consulta, "NFSe", 6));
        }

        [Fact]
        public void ConsultarSequencialRpsDsf_da_o_ultimo_RPS()
        {
            string rps;
            Txt(Campinas, Main.EnviarLoteRpsDsf(H, Campinas, LoteGn(out rps), f.Pfx, ServicoMunicipalFixture.Senha));
            var txt = Txt(Campinas, Main.ConsultarSequencialRpsDsf(H, Campinas, CodCidadeCampinas, Cnpj, Im, "1", f.Pfx, ServicoMunicipalFixture.Senha));
            // Compared with >= because the last RPS the service reports can come from a
            // later-numbered send in another test.
            Assert.True(long.Parse(Campo(txt, "Protocolo", 11)) >= long.Parse(rps), txt);
        }

        [Fact]
        public void CancelarNfseDsf_cancela()
        {
            string rps;
            var txt = Txt(Campinas, Main.EnviarLoteRpsDsf(H, Campinas, LoteGn(out rps), f.Pfx, ServicoMunicipalFixture.Senha));
            // The send reply has a ChaveNFeRPS line whose fields 3 and 4, NFSe number and
            // verification code, are what the cancellation needs.
            var numero = Campo(txt, "ChaveNFeRPS", 3);
            var cv = Campo(txt, "ChaveNFeRPS", 4);
            var canc = Txt(Campinas, Main.CancelarNfseDsf(H, Campinas, CodCidadeCampinas, Cnpj, Im, numero, cv, "Erro de digitação", f.Pfx, ServicoMunicipalFixture.Senha));
            Assert.Equal(numero, Campo(canc, "NFSe", 1));
        }

        // ---------- Fiorilli (Presidente Prudente) ----------

        [Fact]
        public void RecepcionarLoteRpsTxtFiorilli_e_consultas()
        {
            string rps;
            // The Fiorilli-named calls take a login and password on top of the certificate.
            var txt = Txt(PresidentePrudente, Main.RecepcionarLoteRpsTxtFiorilli(H, PresidentePrudente, LoteGn(out rps), f.Pfx, ServicoMunicipalFixture.Senha, Usuario, SenhaWs));
            var protocolo = Campo(txt, "Protocolo", 3);
            var lote = Txt(PresidentePrudente, Main.ConsultarLoteRpsFiorilli(H, PresidentePrudente, Cnpj, Im, protocolo, f.Pfx, ServicoMunicipalFixture.Senha, Usuario, SenhaWs));
            Assert.Equal(rps, Campo(lote, "NFSe", 6));
            var porRps = Txt(PresidentePrudente, Main.ConsultarNfsePorRpsFiorilli(H, PresidentePrudente, Cnpj, Im, rps, "A", "1", f.Pfx, ServicoMunicipalFixture.Senha, Usuario, SenhaWs));
            // The lote consult and the consult by RPS must agree on the NFSe number.
            Assert.Equal(Campo(lote, "NFSe", 1), Campo(porRps, "NFSe", 1));
        }

        [Fact]
        public void RecepcionarLoteRpsFiorilli_xml()
        {
            string rps;
            // RecepcionarLoteRpsFiorilli accepts the same ABRASF 2.01 XML lote that Curitiba's
            // call does.
            var txt = Txt(PresidentePrudente, Main.RecepcionarLoteRpsFiorilli(H, PresidentePrudente, LoteXmlV2(out rps), f.Pfx, ServicoMunicipalFixture.Senha, Usuario, SenhaWs));
            Assert.Equal(rps, Campo(txt, "NFSe", 6));
        }

        [Fact]
        public void GerarNfseFiorilli_xml_e_txt()
        {
            string rps;
            var txt = Txt(PresidentePrudente, Main.GerarNfseFiorilli(H, PresidentePrudente, GerarXmlV2(out rps), f.Pfx, ServicoMunicipalFixture.Senha, Usuario, SenhaWs));
            Assert.Equal(rps, Campo(txt, "NFSe", 6));
            // The text variant takes a fresh GN lote and must also return its RPS number.
            txt = Txt(PresidentePrudente, Main.GerarNfseTxtFiorilli(H, PresidentePrudente, LoteGn(out rps), f.Pfx, ServicoMunicipalFixture.Senha, Usuario, SenhaWs));
            Assert.Equal(rps, Campo(txt, "NFSe", 6));
        }

        [Fact]
        public void CancelarNfseFiorilli_cancela()
        {
            string rps;
            var numero = Campo(Txt(PresidentePrudente, Main.GerarNfseTxtFiorilli(H, PresidentePrudente, LoteGn(out rps), f.Pfx, ServicoMunicipalFixture.Senha, Usuario, SenhaWs)), "NFSe", 1);
            var txt = Txt(PresidentePrudente, Main.CancelarNfseFiorilli(H, PresidentePrudente, Cnpj, Im, numero, "1", f.Pfx, ServicoMunicipalFixture.Senha, Usuario, SenhaWs));
            Assert.Contains("Cancelamento|", txt);
        }

        // ---------- EloTech (Paranaguá) ----------

        [Fact]
        public void EloTech_envia_consulta_e_cancela()
        {
            string rps;
            // Paranaguá sends through RecepcionarLoteRpsTxtV2 and answers with the NFSe at once.
            var envio = Txt(Paranagua, Main.RecepcionarLoteRpsTxtV2(H, Paranagua, LoteGn(out rps), f.Pfx, ServicoMunicipalFixture.Senha));
            var numero = Campo(envio, "NFSe", 1);
            // Consulted by rps, because LoteGn uses the same number for lote and RPS.
            var lote = Txt(Paranagua, Main.ConsultarLoteRpsEloTech(H, Paranagua, Cnpj, Im, rps, f.Pfx, ServicoMunicipalFixture.Senha, SenhaWs));
            Assert.Equal(numero, Campo(lote, "NFSe", 1));
            var porRps = Txt(Paranagua, Main.ConsultarNfsePorRpsEloTech(H, Paranagua, Cnpj, Im, rps, "A", "1", f.Pfx, ServicoMunicipalFixture.Senha, SenhaWs));
            Assert.Equal(numero, Campo(porRps, "NFSe", 1));
            var canc = Txt(Paranagua, Main.CancelarNfseEloTech(H, Paranagua, Cnpj, Im, numero, "", "1", f.Pfx, ServicoMunicipalFixture.Senha, SenhaWs));
            // Here the NFSe number is in field 4 of the Cancelamento line, one field earlier than
            // in the ABRASF replies above.
            Assert.Equal(numero, Campo(canc, "Cancelamento", 4));
        }

        // ---------- Valterel (São Bernardo do Campo) ----------

        [Fact]
        public void Valterel_recebe_consulta_e_cancela()
        {
            string rps;
            // Field 3 of the Protocolo line is the receipt later used to consult the NFSe.
            var recibo = Campo(Txt(SaoBernardo, Main.RecepcionarNfseTxtValterel(H, SaoBernardo, LoteGn(out rps), f.Pfx, ServicoMunicipalFixture.Senha, Usuario, SenhaWs)), "Protocolo", 3);
            var consulta = Txt(SaoBernardo, Main.ConsultarNfseValterel(H, SaoBernardo, Cnpj, Im, recibo, f.Pfx, ServicoMunicipalFixture.Senha, Usuario, SenhaWs));
            var numero = Campo(consulta, "NFSe", 1);
            Assert.Equal(rps, Campo(consulta, "NFSe", 6));
            var canc = Main.CancelarNfseValterel(H, SaoBernardo, Cnpj, Im, numero, "Erro", f.Pfx, ServicoMunicipalFixture.Senha, Usuario, SenhaWs);
            // The cancel reply is checked raw for CANCELADA, without conversion.
            Assert.Contains("CANCELADA", canc);
        }

        [Fact]
        public void RecepcionarNfseValterel_xml_da_o_recibo()
        {
            var n = (++proximoRps).ToString();
            // tbnfd writes the date as day/month/year and decimals with commas, unlike the GN
            // lote.
            var tbnfd = "<tbnfd><nfd><numeronfd>" + n + "</numeronfd><codseriedocumento>A</codseriedocumento><codnaturezaoperacao>1</codnaturezaoperacao>"
                + "<codigocidade>3548708</codigocidade><inscricaomunicipalemissor>" + Im + "</inscricaomunicipalemissor><dataemissao>" + DateTime.Today.ToString("dd/MM/yyyy") + "</dataemissao>"
                + "<razaotomador>TOMADOR TESTE SA</razaotomador><cpfcnpjtomador>99888777000166</cpfcnpjtomador><tbservico><servico><quantidade>1</quantidade>"
                + "<descricao>Sistemas</descricao><codatividade>0107</codatividade><valorunitario>100,00</valorunitario><aliquota>2,00</aliquota><impostoretido>false</impostoretido>"
                + "</servico></tbservico></nfd></tbnfd>";
            var recibo = Campo(Txt(SaoBernardo, Main.RecepcionarNfseValterel(H, SaoBernardo, tbnfd, f.Pfx, ServicoMunicipalFixture.Senha, Usuario, SenhaWs)), "Protocolo", 3);
            var consulta = Txt(SaoBernardo, Main.ConsultarNfseValterel(H, SaoBernardo, Cnpj, Im, recibo, f.Pfx, ServicoMunicipalFixture.Senha, Usuario, SenhaWs));
            Assert.Equal(n, Campo(consulta, "NFSe", 6));
        }

        // ---------- Londrina (SIGISS) ----------

        [Fact]
        public void Londrina_gera_consulta_e_cancela_pelos_metodos_genericos()
        {
            string rps;
            // Londrina's lote uses service item 107 without a dot, and its send replies with the
            // NFSe number itself.
            var numero = Campo(Txt(Londrina, Main.EnviarLoteGenerico(H, Londrina, LoteGn(out rps, "107"), f.Pfx, ServicoMunicipalFixture.Senha)), "NFSe", 1);
            // ConsultarLoteGenerico is given the NFSe number where other municipalities take a
            // protocol.
            var consulta = Txt(Londrina, Main.ConsultarLoteGenerico(H, Londrina, Cnpj, Im, numero, f.Pfx, ServicoMunicipalFixture.Senha));
            Assert.Equal(numero, Campo(consulta, "NFSe", 1));
            var canc = Txt(Londrina, Main.CancelarNfseGenerico(H, Londrina, Cnpj, Im, numero, "1", f.Pfx, ServicoMunicipalFixture.Senha));
            Assert.Equal(numero, Campo(canc, "Cancelamento", 5));
        }

        [Fact]
        public void GerarNotaTxtLondrina_gera_a_NFSe_com_o_login_do_usuario()
        {
            string rps;
            var txt = Txt(Londrina, Main.GerarNotaTxtLondrina(H, Londrina, LoteGn(out rps, "107"), f.Pfx, ServicoMunicipalFixture.Senha, Usuario, SenhaWs));
            Assert.False(string.IsNullOrEmpty(Campo(txt, "NFSe", 1)), txt);
        }

        // ---------- Assessor Público (Ponta Grossa) ----------

        [Fact]
        public void AssessorPublico_envia_consulta_e_cancela()
        {
            string rps;
            // Ponta Grossa takes the login and password in the positions that hold the certificate
            // path and password elsewhere.
            var envio = Txt(PontaGrossa, Main.RecepcionarLoteRpsTxt(H, PontaGrossa, LoteGn(out rps), Usuario, SenhaWs));
            var lote = Campo(envio, "Protocolo", 1);
            var protocolo = Campo(envio, "Protocolo", 3);
            Assert.NotEqual(lote, protocolo); // o protocolo do serviço, não o número do lote
            var consulta = Txt(PontaGrossa, Main.ConsultarLoteGenerico(H, PontaGrossa, Cnpj, Im, protocolo, Usuario, SenhaWs));
            Assert.Equal(rps, Campo(consulta, "NFSe", 6));
            // The cancellation takes the lote number and the RPS number, not the NFSe number.
            var canc = Txt(PontaGrossa, Main.CancelarNfseAssessorPublico(H, PontaGrossa, Cnpj, Im, lote, rps, Usuario, SenhaWs));
            Assert.StartsWith("Cancelamento|", canc);
        }

        // ---------- Nota Imperial (Petrópolis) ----------

        [Fact]
        public void NotaImperial_envia_consulta_e_cancela()
        {
            string rps;
            // Petrópolis takes the login in the same positions, and its consult takes the user and
            // protocol without a certificate.
            var protocolo = Campo(Txt(Petropolis, Main.RecepcionarLoteRpsTxt(H, Petropolis, LoteGn(out rps), Usuario, SenhaWs)), "Protocolo", 3);
            var consulta = Txt(Petropolis, Main.ConsultarLoteNotaImperial(H, Petropolis, Cnpj, Im, Usuario, protocolo));
            var numero = Campo(consulta, "NFSe", 1);
            Assert.Equal(rps, Campo(consulta, "NFSe", 6));
            var canc = Txt(Petropolis, Main.CancelarNfseNotaImperial(H, Petropolis, Cnpj, Im, Usuario, "A", numero, "A", rps, "100.00", "Erro", "N"));
            Assert.StartsWith("Cancelamento|", canc);
        }

        // ---------- GIAP (Santa Luzia) ----------

        [Fact]
        public void Giap_emite_e_cancela()
        {
            string rps;
            // Santa Luzia takes the GN03 token where the PFX path goes and an empty password; its
            // reply is kept as raw XML.
            var emissao = Main.EnviarLoteGenerico(H, SantaLuzia, LoteGn(out rps), "TOKEN-TESTE", "");
            Assert.True(emissao.Contains("numeroNota"), emissao);
            // numeroNota is found by name without a namespace.
            var numero = System.Xml.Linq.XElement.Parse(emissao).Descendants("numeroNota").First().Value;
            // The cancellation takes the RPS and NFSe numbers, the token and the certificate.
            var canc = Main.CancelarNfseGiap(H, SantaLuzia, Cnpj, Im, rps, numero, "1", "C", "TOKEN-TESTE", f.Pfx, ServicoMunicipalFixture.Senha);
            Assert.Contains("<situacao>Cancelada</situacao>", canc);
        }
    }
}
