/*
 * Turns ABRASF 2.02 request XML strings into pipe-delimited text records. Each public method
 * parses its input with XDocument, reads elements in the nfse.xsd namespace, and builds the text
 * from fixed templates or by concatenation. Any exception inside a method's try block is caught
 * and turned into an error string by RetNfseEasy, so callers get text back instead of an
 * exception. The codes are -1054 for the RPS batch, -1055 for the batch query and -1056 for
 * cancellation. The methods share no mutable state: each call works on its own copies of the
 * constant templates.
 */
using RenriDex.FrameWork;
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using log4net;

namespace RenriDex.ClassesAbrasfV202
{
    public class InterpretadorXmlV202 : ProjetoBase
    {
/// <summary>
/// Record templates: each word after the leading record letter is a placeholder that string.Replace
/// swaps for a value, and each template ends with "|\n". Some placeholders are substrings of
/// others, so the order of the Replace calls matters wherever that happens.
/// </summary>
const string LinhaA = "A | IdLote | NumLote | CpfCnpjPrestadorLote | InscricaoPrestadorLote | QuantidadeRps |\n";
/// <summary>
/// B and C carry no fields and are written once per batch, straight after A, as fixed markers.
/// </summary>
const string LinhaB = "B |\n";
const string LinhaC = "C |\n";
/// <summary>
/// NaturezaOperacao is always replaced with an empty string, so that column stays empty.
/// IncentivadorCultural receives the IncentivoFiscal element.
/// </summary>
const string LinhaD = "D | IdRps | DataEmissao | NaturezaOperacao | RegimeEspecialTributacao | OptanteSimplesNacional | IncentivadorCultural | Status | CompetenciaV2 |\n";
const string LinhaE = "E | NumRps | SerieRps | TipoRps |\n";
const string LinhaF = "F | NumRpsSubst | SerieRpsSubst | TipoRpsSubst |\n";
const string LinhaG = "G | ItemListaServico | CodigoCnae | CodigoTributacaoMunicipio | Discriminacao | CodigoMunicipio | CodigoPaisV2 | MunicipioIncidenciaV2 | NumeroProcessoV2 |\n";
/// <summary>
/// Inside this template, ValorIss and IssRetido are both substrings of ValorIssRetido, so
/// ValorIssRetido must be replaced first, as the IssRetido branch below does.
/// </summary>
const string LinhaG01 = "G01 | ValorServicos | ValorDeducoes | ValorPis | ValorCofins | ValorInss | ValorIr | ValorCsll | IssRetido | ValorIss | ValorIssRetido | OutrasRetencoes | BaseCalculo | Aliquota | ValorLiquidoNfse | DescontoIncondicionado | DescontoCondicionado | ResponsavelRetencaoV2 | ExigibilidadeISSV2 |\n";
const string LinhaH = "H | CpfCnpjPrestador | InscricaoPrestador |\n";
const string LinhaI = "I | CpfCnpjTomador | InscricaoTomador | RazaoSocialTomador| \n";
/// <summary>
/// EnderecoTomador is a substring of NumeroEnderecoTomador, so the number has to be substituted
/// before the street.
/// </summary>
const string LinhaJ = "J | EnderecoTomador | NumeroEnderecoTomador | ComplementoTomador | BairroTomador | CodigoMunicipioTomador | UfTomador | CepTomador | CodigoPaisTomadorV2 |\n";
const string LinhaK = "K | ContatoTelefone | EMAILTOMADOR |\n";
const string LinhaL = "L | CpfCnpjIntermediario | RazaoSocialIntermediario | InscricaoIntermediario |\n";
const string LinhaM = "M | CCCodigoObra | CCArt |\n";


/// <summary>
/// Emits A, B and C once, then for each RPS the lines D, E, G, G01, H, I, J only when the taker has
/// an address, and then K, L and M. Fields marked optional in the code become empty
/// (CodigoTributacaoMunicipio becomes "0"). Missing required elements throw a
/// NullReferenceException, which ends in the -1054 error text.
/// </summary>
public string ConvertEnviarLoteRpsEnvioToTxt(string xml)
{
using (NDC.Push("ConvertEnviarLoteRpsEnvioToTxt"))
{
    // Updated before each lookup so that the error text reports the element being read when the
    // failure happened.
    string Posicao = String.Empty;

    try
    {
        Posicao = "EnviarLoteRpsEnvio";
        var xdoc = XDocument.Parse(xml);
        var main = xdoc.Root;
        XNamespace real = XNamespace.Get("http://www.abrasf.org.br/nfse.xsd");

        // Working copies of the batch-level templates. The constants themselves are never
        // modified, because Replace returns new strings.
        var LinhaALote = LinhaA;
        var LinhaBListaRps = LinhaB;
        var LinhaCNfse = LinhaC;

        var sb = new StringBuilder();

        Posicao = "LoteRps";
        var loteRps = main.Element(real + "LoteRps");
        Posicao = "Id";
        // Starts from the LinhaA constant. The Id attribute and the NumeroLote, CpfCnpj and
        // InscricaoMunicipal elements are required here.
        LinhaALote = LinhaA.Replace("IdLote", loteRps.Attribute("Id").Value);
        Posicao = "NumeroLote";
        LinhaALote = LinhaALote.Replace("NumLote", loteRps.Element(real + "NumeroLote").Value);

        Posicao = "CpfCnpj";
        // Takes the value of the first child of CpfCnpj, whichever element name that child has. If
        // CpfCnpj has no children, FirstOrDefault yields null and the call throws.
        LinhaALote = LinhaALote.Replace("CpfCnpjPrestadorLote", loteRps.Element(real + "CpfCnpj").Elements().FirstOrDefault().Value);

        Posicao = "InscricaoMunicipal";
        LinhaALote = LinhaALote.Replace("InscricaoPrestadorLote", loteRps.Element(real + "InscricaoMunicipal").Value);

        // Line A still holds the QuantidadeRps placeholder at this point. It is filled only after
        // every RPS has been written.
        sb.Append(LinhaALote);
        sb.Append(LinhaBListaRps);
        sb.Append(LinhaCNfse);

        Posicao = "ListaRps";
        var listaRp = loteRps.Element(real + "ListaRps");
        // Every child element of ListaRps is treated as one RPS wrapper that contains
        // InfDeclaracaoPrestacaoServico.
        foreach (var rp in listaRp.Elements())
        {
            Posicao = "InfDeclaracaoPrestacaoServico";
            var infDPS = rp.Element(real + "InfDeclaracaoPrestacaoServico");

            // Fresh copies for each iteration, so values substituted for one RPS never carry over
            // into the next.
            var LinhaD1 = LinhaD;
            var LinhaE1 = LinhaE;            
            var LinhaG1 = LinhaG;
            var LinhaG01_1 = LinhaG01;
            var LinhaH1 = LinhaH;
            var LinhaI1 = LinhaI;
            var LinhaJ1 = LinhaJ;
            var LinhaK1 = LinhaK;
            var LinhaL1 = LinhaL;
            var LinhaM1 = LinhaM;
            

            // The Id attribute, DataEmissao and Status are read from the nested Rps element. The
            // tax flags and Competencia are read from InfDeclaracaoPrestacaoServico itself.
            var Informacoes = infDPS.Element(real + "Rps");

            Posicao = "Id";
            LinhaD1 = LinhaD1.Replace("IdRps", Informacoes.Attribute("Id").Value);
            Posicao = "DataEmissao";
            LinhaD1 = LinhaD1.Replace("DataEmissao", Informacoes.Element(real + "DataEmissao").Value);
            Posicao = "NaturezaOperacao";
            LinhaD1 = LinhaD1.Replace("NaturezaOperacao", "");
            Posicao = "RegimeEspecialTributacao";
            // RegimeEspecialTributacao is optional: when it is absent the column is left empty
            // rather than throwing.
            LinhaD1 = LinhaD1.Replace("RegimeEspecialTributacao", infDPS.Element(real + "RegimeEspecialTributacao") != null ? infDPS.Element(real + "RegimeEspecialTributacao").Value : "");
            Posicao = "OptanteSimplesNacional";
            LinhaD1 = LinhaD1.Replace("OptanteSimplesNacional", infDPS.Element(real + "OptanteSimplesNacional").Value);
            Posicao = "IncentivoFiscal";
            LinhaD1 = LinhaD1.Replace("IncentivadorCultural", infDPS.Element(real + "IncentivoFiscal").Value);
            Posicao = "Status";
            LinhaD1 = LinhaD1.Replace("Status", Informacoes.Element(real + "Status").Value);
            Posicao = "Competencia";            
            LinhaD1 = LinhaD1.Replace("CompetenciaV2", infDPS.Element(real + "Competencia").Value);

            sb.Append(LinhaD1);

            // Numero, Serie and Tipo are all required under Rps/IdentificacaoRps.
            var rpsIdentificacao = infDPS.Element(real + "Rps").Element(real + "IdentificacaoRps");
            Posicao = "Numero";
            LinhaE1 = LinhaE1.Replace("NumRps", rpsIdentificacao.Element(real + "Numero").Value);
            Posicao = "Serie";
            LinhaE1 = LinhaE1.Replace("SerieRps", rpsIdentificacao.Element(real + "Serie").Value);
            Posicao = "Tipo";
            LinhaE1 = LinhaE1.Replace("TipoRps", rpsIdentificacao.Element(real + "Tipo").Value);

            sb.Append(LinhaE1);
            
            var servico = infDPS.Element(real + "Servico");

            Posicao = "ItemListaServico";
            LinhaG1 = LinhaG1.Replace("ItemListaServico", servico.Element(real + "ItemListaServico").Value);
            Posicao = "CodigoCnae";
            LinhaG1 = LinhaG1.Replace("CodigoCnae", servico.Element(real + "CodigoCnae") != null ? servico.Element(real + "CodigoCnae").Value : "");
            Posicao = "CodigoTributacaoMunicipio";
            // This is the only optional field in G that defaults to "0" instead of an empty
            // string.
            LinhaG1 = LinhaG1.Replace("CodigoTributacaoMunicipio", servico.Element(real + "CodigoTributacaoMunicipio") != null ? servico.Element(real + "CodigoTributacaoMunicipio").Value : "0");
            Posicao = "Discriminacao";
            LinhaG1 = LinhaG1.Replace("Discriminacao", servico.Element(real + "Discriminacao").Value);
            Posicao = "CodigoMunicipio";
            LinhaG1 = LinhaG1.Replace("CodigoMunicipio", servico.Element(real + "CodigoMunicipio").Value);

            Posicao = "CodigoPais";
            LinhaG1 = LinhaG1.Replace("CodigoPaisV2", servico.Element(real + "CodigoPais") != null ? servico.Element(real + "CodigoPais").Value : "");
            Posicao = "MunicipioIncidencia";
            LinhaG1 = LinhaG1.Replace("MunicipioIncidenciaV2", servico.Element(real + "MunicipioIncidencia") != null ? servico.Element(real + "MunicipioIncidencia").Value : "");
            Posicao = "NumeroProcesso";
            LinhaG1 = LinhaG1.Replace("NumeroProcessoV2", servico.Element(real + "NumeroProcesso") != null ? servico.Element(real + "NumeroProcesso").Value : "");
            
            sb.Append(LinhaG1);
            // Valores sits under Servico. Only ValorServicos and Aliquota are required; the other
            // amounts become empty when their elements are absent.
            var valores = infDPS.Element(real + "Servico").Element(real + "Valores");

            Posicao = "ValorServicos";
            LinhaG01_1 = LinhaG01_1.Replace("ValorServicos", valores.Element(real + "ValorServicos").Value);
            Posicao = "ValorDeducoes";
            LinhaG01_1 = LinhaG01_1.Replace("ValorDeducoes", valores.Element(real + "ValorDeducoes") != null ? valores.Element(real + "ValorDeducoes").Value : "");
            Posicao = "ValorPis";
            LinhaG01_1 = LinhaG01_1.Replace("ValorPis", valores.Element(real + "ValorPis") != null ? valores.Element(real + "ValorPis").Value : "");
            Posicao = "ValorCofins";
            LinhaG01_1 = LinhaG01_1.Replace("ValorCofins", valores.Element(real + "ValorCofins") != null ? valores.Element(real + "ValorCofins").Value : "");
            Posicao = "ValorInss";
            LinhaG01_1 = LinhaG01_1.Replace("ValorInss", valores.Element(real + "ValorInss") != null ? valores.Element(real + "ValorInss").Value : "");
            Posicao = "ValorIr";
            LinhaG01_1 = LinhaG01_1.Replace("ValorIr", valores.Element(real + "ValorIr") != null ? valores.Element(real + "ValorIr").Value : "");
            Posicao = "ValorCsll";
            LinhaG01_1 = LinhaG01_1.Replace("ValorCsll", valores.Element(real + "ValorCsll") != null ? valores.Element(real + "ValorCsll").Value : "");
            Posicao = "OutrasRetencoes";
            LinhaG01_1 = LinhaG01_1.Replace("OutrasRetencoes", valores.Element(real + "OutrasRetencoes") != null ? valores.Element(real + "OutrasRetencoes").Value : "");
            Posicao = "IssRetido";

            // IssRetido is read from Servico, not from Valores. For "1", the ValorIss amount is
            // moved into the ValorIssRetido column and the flag stays "1". For any other value,
            // the amount stays in ValorIss and the flag becomes "2". Example: IssRetido=1 and
            // ValorIss=25.00 give "| 1 |  | 25.00 |" in the IssRetido, ValorIss and ValorIssRetido
            // columns.
            if (servico.Element(real + "IssRetido").Value == "1")
            {
                // ValorIssRetido is replaced before ValorIss and IssRetido. Reversing the order
                // would turn the ValorIssRetido placeholder into "25.00Retido".
                LinhaG01_1 = LinhaG01_1.Replace("ValorIssRetido", valores.Element(real + "ValorIss").Value);
                LinhaG01_1 = LinhaG01_1.Replace("ValorIss", "");
                LinhaG01_1 = LinhaG01_1.Replace("IssRetido", "1");
            }
            else
            {
                LinhaG01_1 = LinhaG01_1.Replace("ValorIssRetido", "");
                LinhaG01_1 = LinhaG01_1.Replace("ValorIss", valores.Element(real + "ValorIss").Value);
                LinhaG01_1 = LinhaG01_1.Replace("IssRetido", "2");
            }
            
            // BaseCalculo and ValorLiquidoNfse are never read from the XML; they are always
            // emitted empty.
            LinhaG01_1 = LinhaG01_1.Replace("BaseCalculo", "");
            Posicao = "Aliquota";
            LinhaG01_1 = LinhaG01_1.Replace("Aliquota", valores.Element(real + "Aliquota").Value);
            LinhaG01_1 = LinhaG01_1.Replace("ValorLiquidoNfse", "");
            Posicao = "DescontoIncondicionado";
            LinhaG01_1 = LinhaG01_1.Replace("DescontoIncondicionado", valores.Element(real + "DescontoIncondicionado") != null ? valores.Element(real + "DescontoIncondicionado").Value : "");
            Posicao = "DescontoCondicionado";
            LinhaG01_1 = LinhaG01_1.Replace("DescontoCondicionado", valores.Element(real + "DescontoCondicionado") != null ? valores.Element(real + "DescontoCondicionado").Value : "");
            Posicao = "ResponsavelRetencao";
            LinhaG01_1 = LinhaG01_1.Replace("ResponsavelRetencaoV2", servico.Element(real + "ResponsavelRetencao") != null ? servico.Element(real + "ResponsavelRetencao").Value : "");
            Posicao = "ExigibilidadeISS";
            // ExigibilidadeISS is required and is read from Servico.
            LinhaG01_1 = LinhaG01_1.Replace("ExigibilidadeISSV2", servico.Element(real + "ExigibilidadeISS").Value);

            sb.Append(LinhaG01_1);

            Posicao = "CpfCnpj";
            // The provider line repeats the batch-level CpfCnpj and InscricaoMunicipal for every
            // RPS, so each RPS block contains its own H line.
            LinhaH1 = LinhaH1.Replace("CpfCnpjPrestador", loteRps.Element(real + "CpfCnpj").Elements().FirstOrDefault().Value);
            Posicao = "InscricaoMunicipal";
            LinhaH1 = LinhaH1.Replace("InscricaoPrestador", loteRps.Element(real + "InscricaoMunicipal").Value);

            sb.Append(LinhaH1);

            var tomador = infDPS.Element(real + "Tomador") ?? new XElement(real + "Tomador");

            Posicao = "CpfCnpj";
            // The Elements chain returns an empty sequence rather than null when
            // IdentificacaoTomador is missing. FirstOrDefault then yields null, which becomes an
            // empty field.
            var cpfcnpj = tomador.Elements(real + "IdentificacaoTomador").Elements(real + "CpfCnpj").FirstOrDefault();
            LinhaI1 = LinhaI1.Replace("CpfCnpjTomador", cpfcnpj != null ? cpfcnpj.Elements().FirstOrDefault().Value : "");
            Posicao = "InscricaoMunicipal";
            var inscitomador = tomador.Elements(real + "IdentificacaoTomador").Elements(real + "InscricaoMunicipal").FirstOrDefault();
            LinhaI1 = LinhaI1.Replace("InscricaoTomador", inscitomador != null ? inscitomador.Value : "");
            Posicao = "RazaoSocial";
            var razaosocialtomador = tomador.Element(real + "RazaoSocial");
            LinhaI1 = LinhaI1.Replace("RazaoSocialTomador", razaosocialtomador != null ? razaosocialtomador.Value : "");

            sb.Append(LinhaI1);

            var endTomador = tomador.Element(real + "Endereco");
            // Unlike K, L and M, line J is omitted entirely when the taker has no Endereco
            // element.
            if (endTomador != null)
            {
                Posicao = "NumeroEndereco";
                var numero = endTomador.Element(real + "Numero");
                // The number is replaced before the street because of the substring overlap noted
                // on the template.
                LinhaJ1 = LinhaJ1.Replace("NumeroEnderecoTomador", numero != null ? numero.Value : "");
                Posicao = "Endereco";
                var enderecotomador = endTomador.Element(real + "Endereco");
                LinhaJ1 = LinhaJ1.Replace("EnderecoTomador", enderecotomador != null ? enderecotomador.Value : "");
                Posicao = "Complemento";
                var complementotomador = endTomador.Element(real + "Complemento");
                LinhaJ1 = LinhaJ1.Replace("ComplementoTomador", complementotomador != null ? complementotomador.Value : "");
                Posicao = "Bairro";
                var bairrotomador = endTomador.Element(real + "Bairro");
                LinhaJ1 = LinhaJ1.Replace("BairroTomador", bairrotomador != null ? bairrotomador.Value : "");
                Posicao = "CodigoMunicipio";
                var codigomunicipiotomador = endTomador.Element(real + "CodigoMunicipio");
                LinhaJ1 = LinhaJ1.Replace("CodigoMunicipioTomador", codigomunicipiotomador != null ? codigomunicipiotomador.Value : "");
                Posicao = "Uf";
                var uftomador = endTomador.Element(real + "Uf");
                LinhaJ1 = LinhaJ1.Replace("UfTomador", uftomador != null ? uftomador.Value : "");
                Posicao = "Cep";
                var ceptomador = endTomador.Element(real + "Cep");
                LinhaJ1 = LinhaJ1.Replace("CepTomador", ceptomador != null ? ceptomador.Value : "");
                Posicao = "CodigoPais";
                var codigopaistomador = endTomador.Element(real + "CodigoPais");
                LinhaJ1 = LinhaJ1.Replace("CodigoPaisTomadorV2", codigopaistomador != null ? codigopaistomador.Value : "");

                sb.Append(LinhaJ1);
            }

            Posicao = "Contato";
            // Telefone and Email are each optional inside Contato.
            if (tomador.Element(real + "Contato") != null)
            {
                LinhaK1 = LinhaK1.Replace("ContatoTelefone", tomador.Element(real + "Contato").Element(real + "Telefone") != null ? tomador.Element(real + "Contato").Element(real + "Telefone").Value : "");
                LinhaK1 = LinhaK1.Replace("EMAILTOMADOR", tomador.Element(real + "Contato").Element(real + "Email") != null ? tomador.Element(real + "Contato").Element(real + "Email").Value : "");
            }
            else
            {
                LinhaK1 = LinhaK1.Replace("ContatoTelefone", "").Replace("EMAILTOMADOR", "");
            }

            // K, L and M are appended whether or not their source elements exist. When a source
            // element is absent, their fields are left empty.
            sb.Append(LinhaK1);

            var intermediario = infDPS.Element(real + "Intermediario");

            Posicao = "Intermediario";

            // An Intermediario element, when present, must contain IdentificacaoIntermediario with
            // CpfCnpj and InscricaoMunicipal, plus RazaoSocial. Otherwise one of these calls
            // throws.
            if (infDPS.Element(real + "Intermediario") != null)
            {                
                LinhaL1 = LinhaL1.Replace("CpfCnpjIntermediario", intermediario.Element(real + "IdentificacaoIntermediario").Element(real + "CpfCnpj").Elements().FirstOrDefault().Value);
                LinhaL1 = LinhaL1.Replace("RazaoSocialIntermediario", intermediario.Element(real + "RazaoSocial").Value);
                LinhaL1 = LinhaL1.Replace("InscricaoIntermediario", intermediario.Element(real + "IdentificacaoIntermediario").Element(real + "InscricaoMunicipal").Value);
            }
            else
            {
                LinhaL1 = LinhaL1.Replace("CpfCnpjIntermediario", "").Replace("RazaoSocialIntermediario", "").Replace("InscricaoIntermediario", "");
            }

            sb.Append(LinhaL1);
            
            Posicao = "ConstrucaoCivil";

            // A ConstrucaoCivil element, when present, must contain both CodigoObra and Art.
            if (infDPS.Element(real + "ConstrucaoCivil") != null)
            {               
                LinhaM1 = LinhaM1.Replace("CCCodigoObra", infDPS.Element(real + "ConstrucaoCivil").Element(real + "CodigoObra").Value);
                LinhaM1 = LinhaM1.Replace("CCArt", infDPS.Element(real + "ConstrucaoCivil").Element(real + "Art").Value);
            }
            else
            {
                LinhaM1 = LinhaM1.Replace("CCCodigoObra", "").Replace("CCArt", "");
            }

            sb.Append(LinhaM1);
        }

        var txt = sb.ToString();
        // The count is substituted into the finished text, which fills the placeholder left in
        // line A. Example: a ListaRps with 3 children gives "| 3 |" as the last A field.
        txt = txt.Replace("QuantidadeRps", listaRp.Elements().Count().ToString());

        Log.Debug(String.Format("TXT Gerado:{0}{1}", Environment.NewLine, txt));
        return txt;
    }
    catch (Exception ex)
    {
        // The error text combines the exception message with the last Posicao value, so it shows
        // which element was being read when the failure happened.
        var retErro = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1054"
            + "|Ocorreu um erro da conversão do EnviarLoteRpsEnvio para TXT.|", ex.Message + "Posição:" + Posicao);
        return retErro.MsgErrToStringTxt();
    }
}
}

/// <summary>
/// Builds a single line "ConsultarLoteRps|cpfcnpj|inscricao|protocolo|". Protocolo and Prestador
/// are required. A missing InscricaoMunicipal or CpfCnpj leaves its field empty, for example
/// "ConsultarLoteRps||123|456|". Failures return the -1055 error text.
/// </summary>
public string ConvertConsultarLoteRpsEnvioToTxt(string xml)
{
using (NDC.Push("ConvertConsultarLoteRpsEnvioToTxt"))
{
    try
    {
        var xdoc = XDocument.Parse(xml);
        var main = xdoc.Root;
        XNamespace real = XNamespace.Get("http://www.abrasf.org.br/nfse.xsd");

        var protocolo = main.Element(real + "Protocolo").Value.ToString();

        var inscricaomunicipal = String.Empty;
        var cpfcnpj = String.Empty;

        var prestador = main.Element(real + "Prestador");

        if (prestador.Element(real + "InscricaoMunicipal") != null)
            inscricaomunicipal = prestador.Element(real + "InscricaoMunicipal").Value.ToString();

        if (prestador.Element(real + "CpfCnpj") != null)
            cpfcnpj = prestador.Element(real + "CpfCnpj").Elements().FirstOrDefault().Value.ToString();

        return "ConsultarLoteRps|" + cpfcnpj + "|"
            + inscricaomunicipal + "|" + protocolo + "|";
    }
    catch (Exception ex)
    {
        var retErro = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1055"
            + "|Ocorreu um erro de conversão ConsultarLoteRpsEnvio para TXT.|", ex.Message);
        return retErro.MsgErrToStringTxt();
    }
}
}

/// <summary>
/// Builds a single line "CancelarNfse|cpfcnpj|inscricao|numero|codigo|" from
/// Pedido/InfPedidoCancelamento. IdentificacaoNfse, CpfCnpj and Numero are required.
/// CodigoCancelamento and InscricaoMunicipal are optional and become empty fields. Failures return
/// the -1056 error text.
/// </summary>
public string ConvertCancelarNfseToTxt(string xml)
{
using (NDC.Push("ConvertCancelarNfseToTxt"))
{
    try
    {
        var xdoc = XDocument.Parse(xml);
        var main = xdoc.Root;
        XNamespace real = XNamespace.Get("http://www.abrasf.org.br/nfse.xsd");
        var infpedcanc = main.Element(real + "Pedido").Element(real + "InfPedidoCancelamento");

        var codigocancelamento = String.Empty;

        if (infpedcanc.Element(real + "CodigoCancelamento") != null)
            codigocancelamento = infpedcanc.Element(real + "CodigoCancelamento").Value;

        var identinfse = infpedcanc.Element(real + "IdentificacaoNfse");

        var inscricaomunicipal = String.Empty;

        // Reads the first child element of CpfCnpj. If CpfCnpj has no children, this throws and
        // the method returns the error text.
        var cpfcnpj = identinfse.Element(real + "CpfCnpj").Elements().FirstOrDefault().Value.ToString();
        var numero = identinfse.Element(real + "Numero").Value;

        if (identinfse.Element(real + "InscricaoMunicipal") != null)
            inscricaomunicipal = identinfse.Element(real + "InscricaoMunicipal").Value;

        return "CancelarNfse|" + cpfcnpj + "|" + inscricaomunicipal + "|" + numero + "|" + codigocancelamento + "|";
    }
    catch (Exception ex)
    {
        var retErro = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1056"
            + "|Ocorreu um erro de conversão CancelarNfse para TXT.|", ex.Message);
        return retErro.MsgErrToStringTxt();
    }
}
}
}
}
