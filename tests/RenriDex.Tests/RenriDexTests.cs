/*
 * Drives RenriDex.Main's static entry points the way an ERP calls them, text in and text out, for
 * work that stays local. That work covers configuration lookups, XML indentation, turning
 * municipal replies into pipe-separated lines, drawing an RPS lote into a PDF, building submission
 * XML from a lote, and the error codes that bad lotes or an unknown municipality produce. Helpers
 * read lote fixtures from a dados folder beside the test assembly, parse replies back into
 * RetNfseEasy, hand out fresh temporary folders, and pull stream text and an image count out of a
 * PDF. The last group builds self-signed PFX files with the openssl command line to check
 * certificate loading and lote signing, then covers the XML formatting and date helpers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using iTextSharp.text.pdf;
using RenriDex.FrameWork;
using SharedUtils;
using Xunit;

// Main.Ambiente e os textos de retorno de alguns Protocolo* são estáticos: os testes desta montagem correm um de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenriDex.Tests
{
    /// <summary>
    /// RenriDex chamada como um ERP a chama: métodos estáticos de RenriDex.Main, texto entra, texto sai.
    /// Os trabalhos que não chegam ao serviço do município e as regras em que eles se apoiam.
    /// </summary>
    public class RenriDexTests
    {
        /// <summary>
        /// Municipality codes that select a municipality's entry in the configuration; the note
        /// after each names the class that entry maps to, and GetClasse checks that mapping for
        /// Curitiba.
        /// </summary>
        private const string Curitiba = "4106902";       // AbrasfV201 (ABRASF 2.01), Versao 2
        private const string FeiraDeSantana = "2910800"; // WebissV10 (ABRASF 1.0)
        private const string Campinas = "3509502";       // DsfV10
        private const string SaoLuis = "2111300";        // DsfSaoLuisV10
        private const string SaoPaulo = "3550308";       // TiplanSPV22
        private const string Londrina = "4113700";       // LondrinaV10
        private const string DuqueDeCaxias = "3301702";  // BoaNotaV10
        private const string Salvador = "2927408";       // SalvadorBAV10
        private const string Paranagua = "4118204";      // EloTechV201
        /// <summary>
        /// A code with no configuration entry, used to reach the -1999, -1019 and -1018 replies and
        /// the "-1" that GetVersao returns for it.
        /// </summary>
        private const string Desconhecido = "9999999";

        /// <summary>
        /// Folder of the test assembly: lote fixtures are read from its dados subfolder, and its
        /// DLLs are copied for the start-up test that runs without configuration files.
        /// </summary>
        private static readonly string Saida = Path.GetDirectoryName(typeof(RenriDexTests).Assembly.Location);

        private static string Lote(string nome)
        {
            // Reads the whole fixture as text; a missing file throws here, so the test fails
            // before Main is called.
            return File.ReadAllText(Path.Combine(Saida, "dados", nome));
        }

        private static RetNfseEasy Ret(string xml)
        {
            // Works only on the XML form of a reply whose root is RetNfseEasy; a reply in pipe
            // text form makes XmlSerializer throw InvalidOperationException, which fails the test.
            return (RetNfseEasy)new XmlSerializer(typeof(RetNfseEasy)).Deserialize(new StringReader(xml));
        }

        private static string Pasta()
        {
            // The "N" format gives 32 hex digits without hyphens, so every call returns a new
            // empty folder; CreateDirectory also makes the renridex-testes parent when it is
            // missing.
            var pasta = Path.Combine(Path.GetTempPath(), "renridex-testes", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        private static string[] Linhas(string texto)
        {
            // RemoveEmptyEntries drops the empty piece left after the newline that
            // ConverterXml2Txt puts after each line, so "A|" + NewLine + "B|" + NewLine gives
            // exactly { "A|", "B|" }.
            return texto.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Conteúdo dos fluxos (não imagens) do PDF, onde ficam os textos dos campos achatados.</summary>
        private static string TextoPdf(string caminho, out int imagens)
        {
            // Walks the PDF's objects by number rather than by page, so the text of flattened
            // fields is found in whichever stream holds it.
            var reader = new PdfReader(caminho);
            var sb = new StringBuilder();
            imagens = 0;
            // Object number 0 heads the free list of a PDF cross-reference table and holds no
            // object, so the walk starts at 1 and stops before XrefSize.
            for (var i = 1; i < reader.XrefSize; i++)
            {
                // Dictionaries, arrays and other objects that are not streams fail the cast and
                // are skipped.
                var fluxo = reader.GetPdfObject(i) as PrStream;
                if (fluxo == null)
                    continue;
                // Image streams are only counted; every other stream is decoded through its
                // filters by GetStreamBytes and read as ISO-8859-1, so each byte becomes one
                // character and Latin-1 text can be found with Contains.
                if (PdfName.Image.Equals(fluxo.Get(PdfName.Subtype)))
                    imagens++;
                else
                    sb.Append(Encoding.GetEncoding("ISO-8859-1").GetString(PdfReader.GetStreamBytes(fluxo)));
            }
            reader.Close();
            return sb.ToString();
        }

        // ---------------------------------------------------------------- um teste por trabalho

        [Fact]
        public void Echo_RespondePelaClasseDoMunicipio()
        {
            // Ambiente "H" plus the municipality code; Mensagem names the resolved class method
            // and echoes the text followed by the environment.
            var ret = Ret(Main.Echo("H", Curitiba, "ola"));

            Assert.Equal(1, ret.Codigo);
            Assert.Contains("AbrasfV201.Echo()", ret.Mensagem);
            Assert.Contains("ola AMBIENTE:H", ret.Mensagem);
        }

        [Fact]
        public void ConsultasDeConfiguracao_LeemOMunicipioConfig()
        {
            // All lookups read Curitiba's entry; version and model both come back as "2", and
            // GetVersaoDll must equal the version of the assembly that holds Main.
            Assert.Equal("2", Main.GetVersao(Curitiba));
            Assert.Equal("AbrasfV201", Main.GetClasse(Curitiba));
            Assert.Equal("ABRASF", Main.GetTag(Curitiba));
            Assert.Equal("2", Main.GetModelo(Curitiba));
            Assert.Equal(typeof(Main).Assembly.GetName().Version.ToString(), Main.GetVersaoDll());
        }

        [Fact]
        public void FormatarXml_Indenta()
        {
            // Indentation is two spaces with Environment.NewLine between lines, and an input
            // without a declaration gets none added.
            Assert.Equal("<a>" + Environment.NewLine + "  <b>1</b>" + Environment.NewLine + "</a>",
                Main.FormatarXml(Curitiba, "<a><b>1</b></a>"));
        }

        [Fact]
        public void ConverterXml2Txt_ProtocoloAbrasf10()
        {
            const string xml = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\">" +
                "<NumeroLote>12</NumeroLote><DataRecebimento>2024-01-15T10:00:00</DataRecebimento><Protocolo>ABC123</Protocolo></EnviarLoteRpsResposta>";

            // The Protocolo line lists NumeroLote, DataRecebimento and Protocolo in that order,
            // each closed by a pipe, and ends with Environment.NewLine.
            Assert.Equal("Protocolo|12|2024-01-15T10:00:00|ABC123|" + Environment.NewLine, Main.ConverterXml2Txt(FeiraDeSantana, xml));
        }

        [Fact]
        public void ConverterRps2Pdf_SemLogo_LoteAbrasf()
        {
            // Given only a folder, ConverterRps2Pdf picks the file name itself and reports the
            // full path in PdfNome.
            var ret = Ret(Main.ConverterRps2Pdf(Curitiba, Lote("lote-abrasf.txt"), Pasta()));

            // Passing Erro as the message shows Main's error text whenever the code is not 1.
            Assert.True(ret.Codigo == 1, ret.Erro);
            int imagens;
            var texto = TextoPdf(ret.PdfNome, out imagens);
            // The generated file name begins with the number of the RPS drawn, 101 in this
            // fixture.
            Assert.Contains("rps-101-", Path.GetFileName(ret.PdfNome));
            Assert.Contains("PREFEITURA MUNICIPAL DE CURITIBA", texto);
            Assert.Contains("11.222.333/0001-81", texto);
            Assert.Contains("EMPRESA PRESTADORA LTDA", texto);
            Assert.Contains("TOMADOR EXEMPLO", texto);
            Assert.Contains("Desenvolvimento de sistemas", texto);
            // Amounts are printed in Brazilian form, so a value of 100.00 in the lote shows as R$
            // 100,00.
            Assert.Contains("R$ 100,00", texto);
            Assert.Contains("R$ 95,00", texto);
            // With no logo argument the PDF holds no image stream at all.
            Assert.Equal(0, imagens);
        }

        [Fact]
        public void ConverterRps2Pdf_ComLogo_LoteGenerico()
        {
            // Base64 text handed to ConverterRps2Pdf as the logo; the test only checks that some
            // image stream ends up in the PDF.
            const string logoPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";
            var pasta = Pasta();
            // Expected path of the PDF when the third argument names a file rather than a folder.
            var arquivo = Path.Combine(pasta, "nota.pdf");

            // a pasta e o nome do arquivo se separam pela barra invertida (sob Mono, com MONO_IOMAP=all)
            var ret = Ret(Main.ConverterRps2Pdf(Curitiba, Lote("lote-generico.txt"), pasta + "\\nota.pdf", logoPng));

            Assert.True(ret.Codigo == 1, ret.Erro);
            // The backslash path comes back equal to the one built by Path.Combine, so PdfNome
            // holds the path as the platform writes it.
            Assert.Equal(arquivo, ret.PdfNome);
            int imagens;
            var texto = TextoPdf(arquivo, out imagens);
            Assert.Contains("EMPRESA PRESTADORA LTDA", texto);
            Assert.Contains("TOMADOR EXEMPLO", texto);
            Assert.Contains("R$ 100,00", texto);
            Assert.DoesNotContain("Suporte tecnico", texto); // só o primeiro RPS do lote é impresso
            // The logo is embedded, so at least one image stream is present.
            Assert.NotEqual(0, imagens);
        }

        [Fact]
        public void ValidarLicenca_Recusa()
        {
            // The licence file is named after the same CNPJ digits the lote fixtures use, with a
            // .license extension.
            var licenca = Path.Combine(Pasta(), "11222333000181.license");
            File.WriteAllText(licenca, "MTEyMjIzMzMwMDAxODEtMjA5OTEyMzE=");

            var ret = Ret(Main.ValidarLicenca(licenca));

            // -1001 is the code this licence content is refused with.
            Assert.Equal(-1001, ret.Codigo);
        }

        [Fact]
        public void CriarXmlEnvio_LoteAbrasf()
        {
            // The same text lote as the Curitiba PDF test, built for São Paulo, yields that
            // municipality's PedidoEnvioLoteRPS document instead of an ABRASF one.
            var xml = XDocument.Parse(Main.CriarXmlEnvio(SaoPaulo, Lote("lote-abrasf.txt")));

            Assert.Equal("PedidoEnvioLoteRPS", xml.Root.Name.LocalName);
            var rps = xml.Descendants().Single(e => e.Name.LocalName == "RPS");
            Assert.Equal("101", rps.Descendants().Single(e => e.Name.LocalName == "NumeroRPS").Value);
            Assert.Equal("12345678", rps.Descendants().Single(e => e.Name.LocalName == "InscricaoPrestador").Value);
            Assert.Equal("Desenvolvimento de sistemas", rps.Descendants().Single(e => e.Name.LocalName == "Discriminacao").Value);
            // TrimEnd('0') lets "0.05", "0.050" or "0.0500" all match, so the rate is fixed as a
            // fraction without fixing its digit count.
            Assert.Equal("0.05", rps.Descendants().Single(e => e.Name.LocalName == "AliquotaServicos").Value.TrimEnd('0'));
        }

        [Fact]
        public void CriarXmlEnvio_LoteDeLarguraFixa()
        {
            // cabeçalho 1, um RPS (2) isento em São Paulo, um cupom (3) e o rodapé 9 com 5,00 de deduções
            const string inicio = "A    00000000010120240115";
            const string valores = "000000000010000000000000000000026600500" + "22" + "99888777000166";
            // Records are joined by a bare \n and padded to fixed widths; the cupom reuses inicio
            // with 101 replaced by 102, so the two records carry different numbers.
            var lote = string.Join("\n", "1001123456782024011520240115" + "11222333000181",
                "2RPS  " + inicio + "I" + valores + new string('0', 20) + "TOMADOR TESTE SA".PadRight(75) + new string(' ', 123) +
                    "3550308".PadRight(50) + "SP01001000" + new string(' ', 75) + "Desenvolvimento de sistemas",
                "3RPS-C" + inicio.Replace("101", "102") + "T" + valores + "Cupom fiscal",
                "9" + "0000002" + "000000000015000" + "000000000000500");

            var xml = XDocument.Parse(Main.CriarXmlEnvio(SaoPaulo, lote));

            var cabecalho = xml.Descendants().Single(e => e.Name.LocalName == "Cabecalho");
            Assert.Equal("1", cabecalho.Attribute("Versao").Value);
            // The footer amount 000000000000500 is read with two implied decimals as 5.00; it is
            // parsed with the invariant culture because the XML uses a dot.
            Assert.Equal(5m, decimal.Parse(cabecalho.Elements().Single(e => e.Name.LocalName == "ValorTotalDeducoes").Value, System.Globalization.CultureInfo.InvariantCulture));
            var rps = xml.Descendants().Where(e => e.Name.LocalName == "RPS").ToList();
            // The record type loses its trailing padding: "RPS  " becomes "RPS" and the cupom
            // gives "RPS-C", in file order.
            Assert.Equal(new[] { "RPS", "RPS-C" }, rps.Select(r => r.Elements().Single(e => e.Name.LocalName == "TipoRPS").Value));
            Assert.Equal("A", rps[0].Elements().Single(e => e.Name.LocalName == "TributacaoRPS").Value);
        }

        // ---------------------------------------------------------------- regras

        [Fact]
        public void Implementacao_MunicipioDesconhecido_Da1019ComO1018Dentro()
        {
            var ret = Ret(Main.CriarXmlEnvio(Desconhecido, Lote("lote-abrasf.txt")));

            // The outer code is -1999; Erro holds the -1019 message first with the -1018 message
            // nested inside, both in MensagemNfseEasy text form.
            Assert.Equal(-1999, ret.Codigo);
            Assert.StartsWith("MensagemNfseEasy|-1019|", ret.Erro);
            Assert.Contains("MensagemNfseEasy|-1018|", ret.Erro);
            // Echo reports the same failure as pipe text starting with -1999, not as RetNfseEasy
            // XML, so it is not passed through Ret.
            Assert.StartsWith("MensagemNfseEasy|-1999|", Main.Echo("H", Desconhecido, "ola"));
        }

        [Fact]
        public void Main_SemArquivosDeConfiguracao_NaoInicia()
        {
            // A fresh folder holding only copies of the output's DLLs, so no configuration file
            // sits beside them.
            var pasta = Pasta();
            foreach (var dll in Directory.GetFiles(Saida, "*.dll"))
                File.Copy(dll, Path.Combine(pasta, Path.GetFileName(dll)));
            // A static constructor runs once per domain, so a new domain whose ApplicationBase is
            // that folder makes Main initialize again and look for its configuration there.
            var dominio = AppDomain.CreateDomain("sem-config", null, new AppDomainSetup { ApplicationBase = pasta });
            try
            {
                // DoCallBack runs IniciarMain inside the new domain; its result crosses back only
                // as the string stored with SetData.
                dominio.DoCallBack(IniciarMain);
                var erro = (string)dominio.GetData("erro");

                Assert.Contains("RenriDex.dll.config", erro);
                Assert.Contains("UserRenriDex.config", erro);
                // The failed start also writes RenriDexMain_Exception.txt into the domain's base
                // folder, containing ENCERRANDO APP.
                Assert.Contains("ENCERRANDO APP", File.ReadAllText(Path.Combine(pasta, "RenriDexMain_Exception.txt")));
            }
            finally
            {
                // Unloading in finally frees the copied assemblies even when an assertion fails.
                AppDomain.Unload(dominio);
            }
        }

        private static void IniciarMain()
        {
            try
            {
                // Any call into Main runs its static constructor first; GetVersaoDll only triggers
                // it, and a normal start stores "iniciou:", which fails the assertions.
                AppDomain.CurrentDomain.SetData("erro", "iniciou: " + Main.GetVersaoDll());
            }
            catch (TypeInitializationException e)
            {
                // A throwing static constructor surfaces as TypeInitializationException; the
                // original failure, naming the missing files, is its InnerException.
                AppDomain.CurrentDomain.SetData("erro", e.InnerException.Message);
            }
        }

        [Fact]
        public void TabelaDados_LoteGenericoDeDoisRps()
        {
            var xml = XDocument.Parse(Main.CriarXmlEnvio(SaoPaulo, Lote("lote-generico.txt")));

            var rps = xml.Descendants().Where(e => e.Name.LocalName == "RPS").ToList();
            Assert.Equal(new[] { "101", "102" }, rps.Select(r => r.Descendants().Single(e => e.Name.LocalName == "NumeroRPS").Value));
            // The description keeps its line break; CRLF in the reply is turned into
            // Environment.NewLine so the comparison holds on any platform.
            Assert.Equal("Desenvolvimento de sistemas" + Environment.NewLine + "modulo fiscal",
                rps[0].Descendants().Single(e => e.Name.LocalName == "Discriminacao").Value.Replace("\r\n", Environment.NewLine));
            var cabecalho = xml.Descendants().Single(e => e.Name.LocalName == "Cabecalho");
            Assert.Equal("2", cabecalho.Descendants().Single(e => e.Name.LocalName == "QtdRPS").Value);
            // The header totals cover both RPS: QtdRPS is 2 and ValorTotalServicos 150, parsed
            // with the invariant culture.
            Assert.Equal(150m, decimal.Parse(cabecalho.Descendants().Single(e => e.Name.LocalName == "ValorTotalServicos").Value, System.Globalization.CultureInfo.InvariantCulture));
        }

        [Fact]
        public void TabelaDados_LinhaMalformada_DaErroDeCarga()
        {
            // GN43 (dedução) antes do GN40 que cria os valores do RPS
            var lote = Lote("lote-generico.txt").Replace("GN40|100.00|0|", "GN43|1|2|||||10.00|\nGN40|100.00|0|");

            var ret = Ret(Main.CriarXmlEnvio(SaoPaulo, lote));

            // The GN table fails to load and the reply carries -1043, not a validation code.
            Assert.Equal(-1043, ret.Codigo);
        }

        [Theory]
        [InlineData("X|1|", "")]                                        // não começa pelo grupo A nem D
        [InlineData("D|1|2024-01-15T10:00:00|", "Grupo D com erro")]   // grupo D com campos de menos
        [InlineData("E|101|A|RPS|\nH|1|2|", "Após o GrupoE")]          // depois do E não vem F nem G
        public void ValidadorEntradaTxt_RecusaLoteMalFormado(string troca, string detalhe)
        {
            var linhas = Lote("lote-abrasf.txt").Split('\n').ToList();
            // In the X case the bad line goes in front of the whole lote; otherwise every line
            // starting with the first two characters of troca, "D|" or "E|", is replaced by troca.
            // In the E case troca itself holds \n, so an H line follows the E line.
            var lote = troca.StartsWith("X") ? troca + "\n" + string.Join("\n", linhas)
                : string.Join("\n", linhas.Select(l => l.StartsWith(troca.Substring(0, 2)) ? troca : l));

            var ret = Ret(Main.ConverterRps2Pdf(Curitiba, lote, Pasta()));

            Assert.Equal(-1020, ret.Codigo);
            // Erro may be null, so it is read as empty; the X case expects "", which any Erro
            // contains, so only its -1020 code is checked.
            Assert.Contains(detalhe, ret.Erro ?? string.Empty);
        }

        [Fact]
        public void LoteAbrasfMalFormado_DevolveOErroDeValidacao()
        {
            // Cuts the D line down to its first three fields.
            var lote = Lote("lote-abrasf.txt").Replace("D|1|2024-01-15T10:00:00|1|0|2|2|1|2024-01-15|", "D|1|2024-01-15T10:00:00|");

            var xml = Main.CriarXmlEnvio(SaoPaulo, lote);

            // When validation fails, CriarXmlEnvio returns RetNfseEasy XML where a municipal
            // document would be, so a caller has to check the root name.
            Assert.Equal("RetNfseEasy", XDocument.Parse(xml).Root.Name.LocalName);
            Assert.Equal(-1020, Ret(xml).Codigo);
            Assert.Equal(-1020, Ret(Main.RecepcionarLoteRpsTxtV2("H", Paranagua, lote, "", "")).Codigo); // o envio também, antes do certificado
        }

        [Fact]
        public void ConverterRps2Pdf_LoteSemOsGruposOpcionais_GeraOPdf()
        {
            // J, K, Y e W são opcionais para o ValidadorEntradaTxt; sem eles alguns campos do PDF ficam sem valor
            var lote = string.Join("\n", Lote("lote-abrasf.txt").Split('\n').Where(l => !(l.Length > 1 && l[1] == '|' && "JKYW".IndexOf(l[0]) >= 0)));

            var ret = Ret(Main.ConverterRps2Pdf(Curitiba, lote, Pasta()));

            Assert.True(ret.Codigo == 1, ret.Erro);
        }

        [Fact]
        public void RetNfseEasy_FormasTextoEXml()
        {
            // The constructor takes a message already in MensagemNfseEasy text form plus an error
            // detail.
            var ret = new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido.|", "detalhe");
            var texto = ret.MsgErrToStringTxt();
            var xml = ret.SerializeToXml();

            // The text form appends the detail and one more empty field, each closed by a pipe,
            // then Environment.NewLine.
            Assert.Equal("MensagemNfseEasy|-1059|Certificado Vencido.|detalhe||" + Environment.NewLine, texto);
            var lido = Ret(xml);
            Assert.Equal(-1059, lido.Codigo);
            Assert.Equal("Certificado Vencido.", lido.Mensagem);
            Assert.Equal("detalhe", lido.Erro);
            var doTexto = new RetNfseEasy();
            // CarregarMensagem parses the text form back into the same code, message and detail.
            doTexto.CarregarMensagem(texto);
            Assert.Equal(new object[] { -1059, "Certificado Vencido.", "detalhe" }, new object[] { doTexto.Codigo, doTexto.Mensagem, doTexto.Erro });
            Assert.Equal(texto, Main.ConverterXml2Txt(Curitiba, xml)); // a forma XML volta à forma texto pelo ERP
        }

        [Fact]
        public void ConverterXml2Txt_MensagensAbrasf20()
        {
            const string xml = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>" +
                "<Codigo>E4</Codigo><Mensagem>RPS ja informado.</Mensagem><Correcao>Informe outro numero.</Correcao>" +
                "</MensagemRetorno><MensagemRetorno><Codigo>E5</Codigo><Correcao>Informe o tomador.</Correcao>" +
                "</MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";

            // One line per MensagemRetorno in document order with Codigo, Mensagem and Correcao;
            // the second has no Mensagem, which leaves an empty field between two pipes.
            Assert.Equal(new[] { "MensagemRetorno|E4|RPS ja informado.|Informe outro numero.|", "MensagemRetorno|E5||Informe o tomador.|" },
                Linhas(Main.ConverterXml2Txt(Curitiba, xml)));
        }

        [Fact]
        public void ConverterXml2Txt_RespostasSoComMensagens()
        {
            const string lista = "<ListaMensagemRetorno><MensagemRetorno><Codigo>E92</Codigo><Mensagem>RPS nao encontrado</Mensagem>" +
                "</MensagemRetorno></ListaMensagemRetorno>";
            const string ns = " xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\">";

            // a consulta por RPS ainda não processado e a situação de um protocolo desconhecido só trazem as mensagens
            Assert.Equal("MensagemRetorno|E92|RPS nao encontrado||" + Environment.NewLine,
                Main.ConverterXml2Txt(DuqueDeCaxias, "<ConsultarNfseRpsResposta" + ns + lista + "</ConsultarNfseRpsResposta>"));
            // Salvador and Duque de Caxias map to different classes, yet each reply made only of
            // messages gives the same single MensagemRetorno line with an empty Correcao.
            Assert.Equal("MensagemRetorno|E92|RPS nao encontrado||" + Environment.NewLine,
                Main.ConverterXml2Txt(Salvador, "<ConsultarSituacaoLoteRpsResposta" + ns + lista + "</ConsultarSituacaoLoteRpsResposta>"));
            Assert.Equal("MensagemRetorno|E92|RPS nao encontrado||" + Environment.NewLine,
                Main.ConverterXml2Txt(DuqueDeCaxias, "<ConsultarSituacaoLoteRpsResposta" + ns + lista + "</ConsultarSituacaoLoteRpsResposta>"));
        }

        [Fact]
        public void ConverterXml2Txt_RetornoDsf()
        {
            const string xml = "<ns1:RetornoEnvioLoteRPS xmlns:ns1=\"http://localhost:8080/WsNFe2/lote\"><Cabecalho>" +
                "<CodCidade>6291</CodCidade><Sucesso>false</Sucesso><NumeroLote>7</NumeroLote><CPFCNPJRemetente>11222333000181</CPFCNPJRemetente>" +
                "<DataEnvioLote>2024-01-15T10:00:00</DataEnvioLote><QtdNotasProcessadas>0</QtdNotasProcessadas><ValorTotalServicos>0</ValorTotalServicos>" +
                "<ValorTotalDeducoes>0</ValorTotalDeducoes><Versao>1</Versao></Cabecalho>" +
                "<Erros><Erro><Codigo>203</Codigo><Descricao>Assinatura invalida</Descricao></Erro></Erros></ns1:RetornoEnvioLoteRPS>";

            // Sucesso "false" is written as "False", the Boolean's ToString. The Protocolo line
            // starts with the literal EnvioLoteRps and then the header fields, with four empty
            // fields before the Versao value; each Erro gets its own line.
            Assert.Equal(new[] { "Protocolo|EnvioLoteRps|6291|False|7|11222333000181|2024-01-15T10:00:00|0|0|0||||1|", "Erro|203|Assinatura invalida|" },
                Linhas(Main.ConverterXml2Txt(Campinas, xml)));
            // a nota consultada leva o valor a deduzir
            Assert.Equal("NFSe|55|AB12|2024-01-15|A|NF|101|10||||" + Environment.NewLine, Main.ConverterXml2Txt(SaoLuis, "<RetornoConsultaLote><ListaNFSe><ConsultaNFSe>" +
                "<NumeroNFe>55</NumeroNFe><CodigoVerificacao>AB12</CodigoVerificacao><SerieRPS>NF</SerieRPS><NumeroRPS>101</NumeroRPS>" +
                "<DataEmissaoRPS>2024-01-15</DataEmissaoRPS><TipoRecolhimento>A</TipoRecolhimento><ValorDeduzir>10</ValorDeduzir></ConsultaNFSe></ListaNFSe></RetornoConsultaLote>"));
        }

        [Fact]
        public void ConverterXml2Txt_RetornoSaoPaulo()
        {
            const string xml = "<p1:RetornoEnvioLoteRPS xmlns:p1=\"http://www.prefeitura.sp.gov.br/nfe\"><Cabecalho Versao=\"1\"><Sucesso>true</Sucesso>" +
                "<InformacoesLote><NumeroLote>5</NumeroLote><InscricaoPrestador>12345678</InscricaoPrestador><CPFCNPJRemetente><CNPJ>11222333000181</CNPJ></CPFCNPJRemetente>" +
                "<DataEnvioLote>2024-01-15T10:00:00</DataEnvioLote><QtdNotasProcessadas>1</QtdNotasProcessadas><TempoProcessamento>2</TempoProcessamento>" +
                "<ValorTotalServicos>100</ValorTotalServicos><ValorTotalDeducoes>0</ValorTotalDeducoes></InformacoesLote></Cabecalho>" +
                "<Alerta><Codigo>101</Codigo><Descricao>Aviso</Descricao><ChaveRPS><InscricaoPrestador>12345678</InscricaoPrestador>" +
                "<SerieRPS>A</SerieRPS><NumeroRPS>101</NumeroRPS></ChaveRPS></Alerta></p1:RetornoEnvioLoteRPS>";

            // The Protocolo line carries True, the Versao attribute and the lote fields, with the
            // CNPJ followed by the literal CNPJ, the name of the element that held it. The Alerta
            // line puts the literal ChaveRPS before the key's three fields.
            Assert.Equal(new[] { "Protocolo|True|1|5|12345678|11222333000181|CNPJ|2024-01-15T10:00:00|1|2|100|0|", "Alerta|101|Aviso|ChaveRPS|12345678|A|101|" },
                Linhas(Main.ConverterXml2Txt(SaoPaulo, xml)));
        }

        [Fact]
        public void ConverterXml2Txt_RetornoNotaLondrina()
        {
            const string xml = "<tcRetornoNota><Resultado>1</Resultado><Nota>55</Nota><LinkImpressao>http://127.0.0.1/nota?id=55</LinkImpressao>" +
                "<autenticidade>XYZ9</autenticidade></tcRetornoNota>";

            // The note number and the authenticity code fill NFSe fields 1 and 2, and the rest
            // stay empty; the print link comes out as a MensagemRetorno with code 0.
            Assert.Equal(new[] { "NFSe|55|XYZ9|||||||||", "MensagemRetorno|0|http://127.0.0.1/nota?id=55|" }, Linhas(Main.ConverterXml2Txt(Londrina, xml)));
        }

        [Fact]
        public void Licenca_ProducaoSemLicenca_Recusada()
        {
            // The certificate path and password are empty; both accepted codes come from the
            // licence check.
            var ret = Ret(Main.RecepcionarLoteRpsTxt("P", Curitiba, Lote("lote-abrasf.txt"), "", ""));

            // -1061: o serviço de licenças não respondeu; -1007: respondeu sem licença e não há arquivo de licença.
            Assert.Contains(ret.Codigo, new[] { -1061, -1007 });
        }

        [Fact]
        public void MunicipioSettings_ApelidoDaChaveEMunicipioAusente()
        {
            Assert.Equal("false", MunicipioSettings.GetAtributoXmConfig(Curitiba, MunicipioKeyValues.expect100));
            Assert.Equal("Curitiba", MunicipioSettings.GetAtributoXmConfig(Curitiba, MunicipioKeyValues.NOME));
            // WsSaatriWsdlHomologacao and webservice_url_hom read the same configured value.
            Assert.Equal(MunicipioSettings.GetAtributoXmConfig(Curitiba, MunicipioKeyValues.WsSaatriWsdlHomologacao),
                MunicipioSettings.GetAtributoXmConfig(Curitiba, MunicipioKeyValues.webservice_url_hom));

            // GetAtributoXmConfig throws for a municipality with no entry and puts its code in the
            // message, while Main.GetVersao returns "-1" for the same code.
            var ex = Assert.ThrowsAny<Exception>(() => MunicipioSettings.GetAtributoXmConfig(Desconhecido, MunicipioKeyValues.Versao));
            Assert.Contains(Desconhecido, ex.Message);
            Assert.Equal("-1", Main.GetVersao(Desconhecido));
        }

        // ---------------------------------------------------------------- certificado e assinatura

        private const string Senha = "senha123";
        /// <summary>
        /// Lazy runs openssl once, on first use, and shares one PFX among the tests; its validity
        /// window spans the current date.
        /// </summary>
        private static readonly Lazy<string> PfxValido = new Lazy<string>(() => CriarPfx("Valido", "20200101000000Z", "20991231000000Z"));

        /// <summary>PFX autoassinado com a validade pedida, feito com o openssl numa pasta temporária.</summary>
        private static string CriarPfx(string nome, string inicio, string fim)
        {
            var pasta = Pasta();
            // Minimal configuration for openssl ca: index.txt as the database of issued
            // certificates, a serial file, SHA-256 digests and a policy that asks only for
            // commonName.
            File.WriteAllText(Path.Combine(pasta, "ca.cnf"),
                "[ca]\ndefault_ca=d\n[d]\ndatabase=index.txt\nnew_certs_dir=.\nserial=serial\ndefault_md=sha256\npolicy=p\n[p]\ncommonName=supplied\n");
            File.WriteAllText(Path.Combine(pasta, "index.txt"), string.Empty);
            // openssl ca needs the database and serial files to exist before it signs; the serial
            // starts at 01.
            File.WriteAllText(Path.Combine(pasta, "serial"), "01\n");
            // A new 2048-bit RSA key without a passphrase and a signing request whose subject is
            // CN set to nome.
            Openssl(pasta, "req -new -newkey rsa:2048 -nodes -keyout k.pem -out r.csr -subj /CN=" + nome);
            // With -selfsign, openssl ca signs the request with its own key and takes exact
            // -startdate and -enddate values in YYYYMMDDHHMMSSZ form, which is how an already
            // expired certificate is made.
            Openssl(pasta, "ca -batch -config ca.cnf -selfsign -keyfile k.pem -in r.csr -out c.pem -startdate " + inicio + " -enddate " + fim);
            // Bundles key and certificate under Senha using 3DES and SHA-1 rather than openssl's
            // default algorithms.
            Openssl(pasta, "pkcs12 -export -in c.pem -inkey k.pem -out c.pfx -passout pass:" + Senha +
                           " -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            return Path.Combine(pasta, "c.pfx");
        }

        internal static void Openssl(string pasta, string argumentos)
        {
            // Runs openssl from the PATH in the given folder; UseShellExecute must be false for
            // the output streams to be redirected.
            var inicio = new ProcessStartInfo("openssl", argumentos)
            {
                WorkingDirectory = pasta, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true
            };
            using (var processo = Process.Start(inicio))
            {
                // Standard output is read and discarded; standard error is kept for the failure
                // message.
                processo.StandardOutput.ReadToEnd();
                var erro = processo.StandardError.ReadToEnd();
                processo.WaitForExit();
                // A non-zero exit stops the caller with the arguments and openssl's error text, so
                // a failed step fails the test at this point.
                if (processo.ExitCode != 0)
                    throw new Exception("openssl " + argumentos + ": " + erro);
            }
        }

        [Fact]
        public void GetCertificate_PfxValidoVencidoESenhaErrada()
        {
            CertificadoUtils.SituacaoCertificado situacao;

            // A current PFX with the right password loads with its private key and reports Normal.
            var valido = CertificadoUtils.GetCertificate(PfxValido.Value, Senha, false, out situacao);
            Assert.Equal(CertificadoUtils.SituacaoCertificado.Normal, situacao);
            Assert.True(valido.HasPrivateKey);

            // An expired certificate still loads, with the situation set to CertificadoVencido, so
            // callers have to check situacao and not only null.
            var vencido = CertificadoUtils.GetCertificate(CriarPfx("Vencido", "20200101000000Z", "20200201000000Z"), Senha, false, out situacao);
            Assert.Equal(CertificadoUtils.SituacaoCertificado.CertificadoVencido, situacao);
            Assert.NotNull(vencido);

            // A wrong password gives null and NaoCarregadoProblemaNaInstalacao instead of an
            // exception.
            Assert.Null(CertificadoUtils.GetCertificate(PfxValido.Value, "errada", false, out situacao));
            Assert.Equal(CertificadoUtils.SituacaoCertificado.NaoCarregadoProblemaNaInstalacao, situacao);
        }

        [Fact]
        public void AssinaLote_AssinaturaQueSignedXmlVerifica()
        {
            CertificadoUtils.SituacaoCertificado situacao;
            var certificado = CertificadoUtils.GetCertificate(PfxValido.Value, Senha, false, out situacao);
            const string lote = "<EnviarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><LoteRps Id=\"Lote1\"><NumeroLote>1</NumeroLote></LoteRps></EnviarLoteRpsEnvio>";

            // AssinaLote reads the lote from a stream and is given the root element name along
            // with the certificate.
            var assinado = AssinaDocs.AssinaLote(new MemoryStream(Encoding.UTF8.GetBytes(lote)), "EnviarLoteRpsEnvio", certificado).MsToString();

            // PreserveWhitespace keeps the signed text as it is, so the digest is checked over the
            // same content that was signed.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(assinado);
            var assinatura = new SignedXml(doc);
            assinatura.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // The reference URI is "#" plus the Id of LoteRps.
            Assert.Equal("#Lote1", ((Reference)assinatura.SignedInfo.References[0]).Uri);
            // The second argument true makes CheckSignature verify with the certificate's key
            // alone, without building a chain for the self-signed certificate.
            Assert.True(assinatura.CheckSignature(certificado, true));

            // Changing signed content after signing changes its digest, so verification must now
            // fail.
            doc.GetElementsByTagName("NumeroLote")[0].InnerText = "2";
            Assert.False(assinatura.CheckSignature(certificado, true));
        }

        [Fact]
        public void GetFormatXml_DeclaracaoUtf8ETextoQueNaoEXml()
        {
            var formatado = FormatarUtils.GetFormatXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><a><b>1</b></a>");

            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", formatado);
            Assert.Contains(Environment.NewLine + "  <b>1</b>", formatado);
            // Text that is not XML, such as a pipe message, comes back unchanged.
            Assert.Equal("MensagemNfseEasy|1|ok|", FormatarUtils.GetFormatXml("MensagemNfseEasy|1|ok|"));
        }

        [Fact]
        public void ConversoesDeData()
        {
            var dia = new DateTime(2024, 1, 15);

            // FormatDate writes the ISO 8601 form with seconds and no time zone.
            Assert.Equal("2024-01-15T10:30:00", ConvertUtils.FormatDate(dia.AddHours(10).AddMinutes(30)));
            // StringToDate accepts day/month/year with slashes, eight digits year-month-day and
            // the ISO form with time.
            Assert.Equal(dia, "15/01/2024".StringToDate());
            Assert.Equal(dia, "20240115".StringToDate());
            Assert.Equal(dia.AddHours(10).AddMinutes(30), "2024-01-15T10:30:00".StringToDate());
            Assert.Equal(dia, ConvertUtils.StringAAAAMMDDToDate("20240115"));
            // StringAAAAMMDDToDate takes only the eight-digit form; hyphens make it throw
            // FormatException.
            Assert.Throws<FormatException>(() => ConvertUtils.StringAAAAMMDDToDate("2024-01-15"));
        }
    }
}
