/*
 * Maps each record type of a pipe-delimited text layout to the positions of its fields. Each
 * record type has a header string listing its tag and column names, followed by int constants
 * giving each column's position, where the tag counts as position 0 and columns count from 1 in
 * header order. Position values repeat across record types, so a constant only has meaning
 * together with the line tag it belongs to; the names, not the values, keep them apart.
 */
namespace RenriDex.Entidades.Generico
{
    public static class PosicaoInformacoes
    {
        /// <summary>
        /// Splitting this header on '|' gives the tag at index 0, IdLote at 1 through QuantidadeRps
        /// at 5, and an empty trailing piece after the final bar; the constants below follow that
        /// numbering.
        /// </summary>
        public const string CabecLinhaGn01 = "GN01 | IdLote | NumeroLote | CpfCnpjRemetenteLote | InscricaoMunicipalRemetenteLote | QuantidadeRps |";

        /// <summary>
        /// Because these are const, their values are copied into referencing code at compile time,
        /// so renumbering a column requires rebuilding every assembly that uses it.
        /// </summary>
        public const int IdLote = 1;
        public const int NumeroLote = 2;
        public const int CpfCnpjRemetente = 3;
        public const int InscriaoMunicipalRemetente = 4;
        public const int QuantidadeRps = 5;

        public const string CabecLinhaGn02 = "GN02 | CodigoCidade | RazaoSocialRemetente | DtInicio | DtFim | ValorTotalServicos | ValorTotalDeducoes |";

        /// <summary>
        /// GN02 reuses positions 1 to 6, so CodigoCidade and IdLote both equal 1; reading a GN02
        /// line with a GN01 constant returns a value from another column without raising any error.
        /// </summary>
        public const int CodigoCidade = 1;
        public const int RazaoSocialRemetente = 2;
        public const int DtInicio = 3;
        public const int DtFim = 4;
        public const int ValorTotalServicos = 5;
        public const int ValorTotalDeducoes = 6;

        public const string CabecLinhaGn03 = "GN03 | Token | Usuario | Senha | SenhaCriptografada | CodigoContribuinte |";

        public const int Token = 1;
        public const int Usuario = 2;
        public const int Senha = 3;
        /// <summary>
        /// Position of the header column SenhaCriptografada.
        /// </summary>
        public const int EhSenhaCriptografada = 4;
        public const int CodigoContribuinte = 5;

        public const string CabecLinhaGn04 = "GN04 | Operacao |";

        /// <summary>
        /// OperacaoWs is the single GN04 column; GN22 has its own Operacao column at 4, held by the
        /// constant Operacao.
        /// </summary>
        public const int OperacaoWs = 1;

        public const string CabecLinhaGn05 = "GN05 | TipoTributacaoPrestador | DtAdesaoSimplesNacional | AliquotaIss |";

        public const int TipoTributacaoPrestador = 1;
        public const int DtAdesaoSimplesNacional = 2;
        /// <summary>
        /// Holds the GN05 header column AliquotaIss, at position 3.
        /// </summary>
        public const int AliquotaIssIp = 3;

        /// <summary>
        /// GN10 has seven columns, so its highest position is SituacaoRps = 7.
        /// </summary>
        public const string CabecLinhaGn10 = "GN10 | IdRps | NumeroRps | SerieRps | TipoRps | DataEmissao | Status | SituacaoRPS |";

        public const int IdRps = 1;
        public const int NumeroRps = 2;
        public const int SerieRps = 3;
        public const int TipoRps = 4;
        public const int DataEmissao = 5;
        public const int Status = 6;
        public const int SituacaoRps = 7;

        public const string CabecLinhaGn11 = "GN11 | SeriePrestacao | TipoRecolhimento | MotCancelamento |";

        public const int SeriePrestacao = 1;
        public const int TipoRecolhimento = 2;
        public const int MotCancelamento = 3;

        /// <summary>
        /// GN12 has five columns about the substituted RPS and NFS-e, numbered 1 to 5.
        /// </summary>
        public const string CabecLinhaGn12 = "GN12 | NumRpsSubstituido | SerieRpsSubstituido | TipoRpsSubstituido | NumNfseSubstituido | DataEmissaoNfseSubstituida |";

        public const int NumRpsSubstituido = 1;
        public const int SerieRpsSubstituido = 2;
        public const int TipoRpsSubstituido = 3;
        public const int NumNfseSubstituido = 4;
        public const int DataEmissaoNfseSubstituida = 5;

        public const string CabecLinhaGn13 = "GN13 | NumeroNFD | SerieDocumento |";

        public const int NumeroNfd = 1;
        public const int SerieDocumento = 2;

        public const string CabecLinhaGn20 = "GN20 | DataCompetencia | RegimeEspecialTributacao | OptanteSimplesNacional | IncentivadorCulturalFiscal |";

        public const int DataCompetencia = 1;
        public const int RegimeEspecialTributacao = 2;
        public const int OptanteSimplesNacional = 3;
        public const int IncentivadorCulturalFiscal = 4;


        public const string CabecLinhaGn21 = "GN21 | IssRetido | ResponsavelRetencao | ItemListaServico | CodigoCnae | CodigoTributacaoMunicipio | CodigoMunucipo | CodigoPais |";

        public const int IssRetido = 1;
        public const int ResponsavelRetencao = 2;
        public const int ItemListaServico = 3;
        public const int CodigoCnae = 4;
        public const int CodigoTributacaoMunicipio = 5;
        public const int CodigoMunicipo = 6;
        public const int CodigoPais = 7;

        /// <summary>
        /// The header's first column joins two names with an underscore, while the constant
        /// NaturezaOperacaoExigibilidadeIss drops it; both refer to position 1.
        /// </summary>
        public const string CabecLinhaGn22 = "GN22 | NaturezaOperacao_ExigibilidadeISS | MunicipioIncidencia | NumeroProcesso | Operacao | Tributacao |";

        public const int NaturezaOperacaoExigibilidadeIss = 1;
        public const int MunicipioIncidencia = 2;
        public const int NumeroProcesso = 3;
        public const int Operacao = 4;
        public const int Tributacao = 5;

        /// <summary>
        /// GN23, GN24, GN25, GN29 and GN30 each carry a single text column, so all five constants
        /// for them equal 1.
        /// </summary>
        public const string CabecLinhaGn23 = "GN23 | DescricaoNaturezaOperacao_ExigibilidadeISS |";

        public const int DescricaoNaturezaOperacaoExigibilidadeIss = 1;

        public const string CabecLinhaGn24 = "GN24 | DescricaoItemListaServico |";

        public const int DescricaoItemListaServico = 1;

        public const string CabecLinhaGn25 = "GN25 | DescricaoCnae |";

        public const int DescricaoCnae = 1;

        public const string CabecLinhaGn29 = "GN29 | DiscriminacaoDeducao |";

        public const int DiscriminacaoDeducao = 1;

        public const string CabecLinhaGn30 = "GN30 | Discriminacao |";

        public const int Discriminacao = 1;

        /// <summary>
        /// GN31 is the widest line here, with ten columns; Desconto at 10 is its last.
        /// </summary>
        public const string CabecLinhaGn31 = "GN31 | DiscriminacaoServico | Quantidade | ValorUnitario | ValorTotal | Tributavel | CodigoAtividade | Aliquota | ImpostoRetido | Unidade | Desconto |";

        public const int DiscriminacaoServico = 1;
        public const int Quantidade = 2;
        public const int ValorUnitario = 3;
        public const int ValorTotal = 4;
        public const int Tributavel = 5;
        public const int CodigoAtividade = 6;
        /// <summary>
        /// The GN31 Aliquota column; the name Aliquota is already taken by GN41's position 2.
        /// </summary>
        public const int AliquotaAtividade = 7;
        public const int ImpostoRetido = 8;
        public const int Unidade = 9;
        public const int Desconto = 10;

        /// <summary>
        /// GN32 repeats the column names CodigoMunicipioPrestacao and NomeMunicipioPrestacao from
        /// GN64, and ValorISS from GN41; the constants below carry an Atividade suffix so their
        /// names stay distinct.
        /// </summary>
        public const string CabecLinhaGn32 = "GN32 | CodigoMunicipioPrestacao | NomeMunicipioPrestacao | SituacaoTributaria | Deducao | ValorISS |";

        public const int CodigoMunicipioPrestacaoAtividade = 1;
        public const int NomeMunicipioPrestacaoAtividade = 2;
        public const int SituacaoTributaria = 3;
        public const int Deducao = 4;
        public const int ValorIssAtividade = 5;

        /// <summary>
        /// GN40 carries eight amount columns, ending with OutrasRetencoes at 8.
        /// </summary>
        public const string CabecLinhaGn40 = "GN40 | ValorServicos | ValorDeducoes | ValorPis | ValorCofins | ValorInss | ValorIr | ValorCsll | OutrasRetencoes |";

        public const int ValorServicos = 1;
        public const int ValorDeducoes = 2;
        public const int ValorPis = 3;
        public const int ValorCofins = 4;
        public const int ValorInss = 5;
        public const int ValorIr = 6;
        public const int ValorCsll = 7;
        public const int OutrasRetencoes = 8;

        /// <summary>
        /// GN41 positions; ValorIss here is 1, while ValorIssAtividade for GN32 is 5.
        /// </summary>
        public const string CabecLinhaGn41 = "GN41 | ValorIss | Aliquota | DescontoIncondiconado | DescontoCondicionado | ValorIssRetido | BaseCalculo | ValorLiquidoNfse |";

        public const int ValorIss = 1;
        public const int Aliquota = 2;
        public const int DescontoIncondiconado = 3;
        public const int DescontoCondicionado = 4;
        public const int ValorIssRetido = 5;
        public const int BaseCalculo = 6;
        public const int ValorLiquidoNfse = 7;

        public const string CabecLinhaGn42 = "GN42 | AliquotaPis | AliquotaCofins | AliquotaInss | AliquotaIr | AliquotaCsll |";

        public const int AliquotaPis = 1;
        public const int AliquotaCofins = 2;
        public const int AliquotaInss = 3;
        public const int AliquotaIr = 4;
        public const int AliquotaCsll = 5;

        /// <summary>
        /// GN43 has seven columns, ending with ValorDeduzir at 7.
        /// </summary>
        public const string CabecLinhaGn43 = "GN43 | DeducaoPor | TipoDeducao | CpfCnpjReferencia | NumeroReferencia | ValorTotalReferencia | PercentualDeduzir | ValorDeduzir |";

        public const int DeducaoPor = 1;
        public const int TipoDeducao = 2;
        public const int CpfCnpjReferencia = 3;
        public const int NumeroReferencia = 4;
        public const int ValorTotalReferencia = 5;
        public const int PercentualDeduzir = 6;
        public const int ValorDeduzir = 7;

        public const string CabecLinhaGn50 = "GN50 | Condicao | QtdParcelas |";

        public const int Condicao = 1;
        public const int QtdParcelas = 2;

        public const string CabecLinhaGn51 = "GN51 | Parcela | DataVencimento | Valor |";

        /// <summary>
        /// NumeroParcela reads the header column Parcela, at position 1.
        /// </summary>
        public const int NumeroParcela = 1;
        public const int DataVencimento = 2;
        public const int Valor = 3;

        /// <summary>
        /// GN60 to GN63 spread provider data over four lines, and each line restarts its numbering
        /// at position 1.
        /// </summary>
        public const string CabecLinhaGn60 = "GN60 | CpfCnpjPrestador | InscricaoMunicipalPrestador | RazaoSocialPrestador | NomeFantasiaPrestador | InscricaoEstadualPrestador |";

        public const int CpfCnpjPrestador = 1;
        public const int InscricaoMunicipalPrestador = 2;
        public const int RazaoSocialPrestador = 3;
        public const int NomeFantasiaPrestador = 4;
        public const int InscricaoEstadualPrestador = 5;

        public const string CabecLinhaGn61 = "GN61 | EnderecoPrestador | NumeroPrestador | ComplementoPrestador | BairroPrestador |";

        public const int EnderecoPrestador = 1;
        /// <summary>
        /// Reads the header column NumeroPrestador.
        /// </summary>
        public const int NumeroEnderecoPrestador = 2;
        public const int ComplementoPrestador = 3;
        public const int BairroPrestador = 4;

        public const string CabecLinhaGn62 = "GN62 | CodigoMunicipioPrestador | NomeMunicipioPrestador | UfPrestador | CepPrestador |";

        public const int CodigoMunicipioPrestador = 1;
        public const int NomeMunicipioPrestador = 2;
        public const int UfPrestador = 3;
        public const int CepPrestador = 4;

        public const string CabecLinhaGn63 = "GN63 | DddPrestador | TelefonePrestador | Ramal | Fax | EmailPrestador |";

        public const int DddPrestador = 1;
        public const int TelefonePrestador = 2;
        /// <summary>
        /// GN63's header names Ramal and Fax without a suffix; RamalPrestador takes Ramal at 3 and
        /// Fax keeps the bare name at 4, while GN73 uses RamalTomador and FaxTomador for the same
        /// positions.
        /// </summary>
        public const int RamalPrestador = 3;
        public const int Fax = 4;
        public const int EmailPrestador = 5;

        /// <summary>
        /// GN64 puts CodigoPaisPrestacao at 3 ahead of UfPrestacao at 4, unlike GN62, where the Uf
        /// column is at 3.
        /// </summary>
        public const string CabecLinhaGn64 = "GN64 | CodigoMunicipioPrestacao | NomeMunicipioPrestacao | CodigoPaisPrestacao | UfPrestacao |";

        public const int CodigoMunicipioPrestacao = 1;
        public const int NomeMunicipioPrestacao = 2;
        public const int CodigoPaisPrestacao = 3;
        public const int UfPrestacao = 4;

        /// <summary>
        /// GN65 has seven address columns, ending with CepPrestacao at 7.
        /// </summary>
        public const string CabecLinhaGn65 = "GN65 | TipoLogradouroPrestacao | EnderecoPrestacao | NumeroEnderecoPrestacao | ComplementoPrestacao | TipoBairroPrestacao | BairroPrestacao | CepPrestacao |";

        public const int TipoLogradouroPrestacao = 1;
        public const int EnderecoPrestacao = 2;
        public const int NumeroEnderecoPrestacao = 3;
        public const int ComplementoPrestacao = 4;
        public const int TipoBairroPrestacao = 5;
        public const int BairroPrestacao = 6;
        public const int CepPrestacao = 7;

        /// <summary>
        /// GN70 to GN74 hold taker and intermediary data; GN70 has seven columns, with TipoTomador
        /// last at 7.
        /// </summary>
        public const string CabecLinhaGn70 = "GN70 | CpfCnpjTomador | InscricaoMunicipalTomador | RazaoSocialTomador | NomeFantasiaTomador | InscricaoEstadualTomador | DocTomadorEstrangeiro | TipoTomador |";

        public const int CpfCnpjTomador = 1;
        public const int InscricaoMunicipalTomador = 2;
        public const int RazaoSocialTomador = 3;
        public const int NomeFantasiaTomador = 4;
        public const int InscricaoEstadualTomador = 5;
        public const int DocTomadorEstrangeiro = 6;
        public const int TipoTomador = 7;

        public const string CabecLinhaGn71 = "GN71 | TipoLogradouroTomador | EnderecoTomador | NumeroTomador | ComplementoTomador | TipoBairroTomador | BairroTomador |";

        public const int TipoLogradouroTomador = 1;
        public const int EnderecoTomador = 2;
        public const int NumeroTomador = 3;
        public const int ComplementoTomador = 4;
        public const int TipoBairroTomador = 5;
        public const int BairroTomador = 6;

        /// <summary>
        /// GN72 adds the country code and name at 5 and 6, after the postal code at 4.
        /// </summary>
        public const string CabecLinhaGn72 = "GN72 | CodigoMunicipioTomador | NomeMunicipioTomador | UfTomador | CepTomador | CodigoPaisTomador | NomePaisTomador |";

        public const int CodigoMunicipioTomador = 1;
        public const int NomeMunicipioTomador = 2;
        public const int UfTomador = 3;
        public const int CepTomador = 4;
        public const int CodigoPaisTomador = 5;
        public const int NomePaisTomador = 6;

        public const string CabecLinhaGn73 = "GN73 | DddTomador | TelefoneTomador | Ramal | Fax | EmailTomador |";

        public const int DddTomador = 1;
        public const int TelefoneTomador = 2;
        public const int RamalTomador = 3;
        public const int FaxTomador = 4;
        public const int EmailTomador = 5;

        public const string CabecLinhaGn74 = "GN74 | CpfCnpjIntermediario | InscricaoIntermediario | RazaoSocialIntermediario |";

        public const int CpfCnpjIntermediario = 1;
        public const int InscricaoIntermediario = 2;
        public const int RazaoSocialIntermediario = 3;

        /// <summary>
        /// The header columns CCCodigoObra and CCArt map to the constants CcCodigoObra and CcArt.
        /// </summary>
        public const string CabecLinhaGn80 = "GN80 | CCCodigoObra | CCArt | TipoObra |";

        public const int CcCodigoObra = 1;
        public const int CcArt = 2;
        public const int TipoObra = 3;

        public const string CabecLinhaGn100 = "GN100 | CaminhoLogoPdf | RodapeTextoLivre |";

        public const int CaminhoLogoPdf = 1;
        public const int RodapeTextoLivre = 2;

        /// <summary>
        /// GN101 positions run from 1 to 5.
        /// </summary>
        public const string CabecLinhaGn101 = "GN101 | NumNFSe | CodVerificacao | DataEmissaoNfse | DataCancelamento | NumNFSeSubstituida |";

        public const int NumNfse = 1;
        public const int CodVerificacao = 2;
        public const int DataEmissaoNfse = 3;
        public const int DataCancelamento = 4;
        public const int NumNfseSubstituida = 5;

        /// <summary>
        /// GN102 holds four name and description pairs: pair k has its name at 2k - 1 and its
        /// description at 2k, so pair 3 sits at positions 5 and 6.
        /// </summary>
        public const string CabecLinhaGn102 = "GN102 | nomeCampo1 | descricaoCampo1 | nomeCampo2 | descricaoCampo2 | nomeCampo3 | descricaoCampo3 | nomeCampo4 | descricaoCampo4 |";

        public const int NomeCampo1 = 1;
        public const int DescricaoCampo1 = 2;
        public const int NomeCampo2 = 3;
        public const int DescricaoCampo2 = 4;
        public const int NomeCampo3 = 5;
        public const int DescricaoCampo3 = 6;
        public const int NomeCampo4 = 7;
        public const int DescricaoCampo4 = 8;

    }
}
