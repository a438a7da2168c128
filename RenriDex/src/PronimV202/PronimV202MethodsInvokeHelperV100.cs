/*
 * Builds the 1.00 request types for municipalities whose model is not '2', from either the ABRASF
 * or the generic parsed lot. Each builder first fills the tcRps array in list order, then creates
 * the EnviarLoteRpsEnvio with its tcLoteRps and attaches the array. The mapping follows the 2.02
 * builders with 1.00 rules. The operation nature is required and ISS withheld is a yes/no flag
 * inside Valores. The rate is divided by 100, the provider comes from each RPS, documents go into
 * plain Cnpj elements, and default ids carry no prefix.
 */
using System;
using RenriDex.Entidades;
using RenriDex.FrameWork;
using SharedUtils;

namespace RenriDex.PronimV202
{
    internal partial class PronimV202
    {
        private RenriDex.PronimV100.EnviarLoteRpsEnvio InicializarAbrasfV100(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Hashtable.");
            posicaoCodigo = "Inicia loop";
            // Sized to the list count; s indexes it and the log numbers RPS from s + 1.
            RenriDex.PronimV100.tcRps[] xlistaRps = new RenriDex.PronimV100.tcRps[loteRpsAbrasf.ListaRps.Count];
            int s = 0;

            foreach (var d in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (s + 1) + ".");

                //cria um RPS
                var classeRps = new RenriDex.PronimV100.tcRps();
                var xrps = new RenriDex.PronimV100.tcInfRps();

                classeRps.InfRps = xrps;

                // Number, series and type are copied as given; GetSbyte converts the type.
                xrps.IdentificacaoRps = new RenriDex.PronimV100.tcIdentificacaoRps()
                {
                    Numero = d.Num,
                    Serie = d.Serie,
                    Tipo = ConvertUtils.GetSbyte(d.Tipo)
                };

                // The default id is number + series + type with no prefix, so 15, A and 1 give
                // '15A1'.
                if (!string.IsNullOrEmpty(d.IdRps))
                    xrps.Id = d.IdRps;
                else
                    xrps.Id = d.Num + d.Serie + d.Tipo;
                posicaoCodigo = "Data de Emissão";
                xrps.DataEmissao = DateTime.Parse(d.DataEmissao);
                posicaoCodigo = "Natureza Operação";
                // Converted to int first, then to sbyte. Non-numeric text throws FormatException
                // and a value outside -128..127 throws OverflowException, both reported under
                // 'Natureza Operação'.
                xrps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(d.NaturezaOperacao));
                posicaoCodigo = "RegimeEspecialTributacao";
                // Unlike the 2.02 builder, '0' is not filtered here; any non-empty value, '0'
                // included, is parsed and sent.
                if (!String.IsNullOrEmpty(d.RegimeEspecialTributacao))
                {
                    xrps.RegimeEspecialTributacao = Convert.ToSByte(d.RegimeEspecialTributacao);
                    xrps.RegimeEspecialTributacaoSpecified = true;
                }
                var optanteSimpN = d.OptanteSimplesNacional;
                xrps.OptanteSimplesNacional = (sbyte)((optanteSimpN == "S" || optanteSimpN == "1") ? 1 : 2);
                var Incentivador = d.IncentivadorCultural;
                // The same S/1 rule feeds the 1.00 IncentivadorCultural element.
                xrps.IncentivadorCultural = (sbyte)((Incentivador == "S" || Incentivador == "1") ? 1 : 2);
                posicaoCodigo = "Status";
                xrps.Status = ConvertUtils.GetSbyte(d.Status);

                posicaoCodigo = "RpsSubstituida";
                // The substituted RPS is emitted only when its number is present.
                if (!string.IsNullOrEmpty(d.NumSubst))
                {
                    xrps.RpsSubstituido = new RenriDex.PronimV100.tcIdentificacaoRps()
                    {
                        Numero = d.NumSubst,
                        Serie = d.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(d.TipoSubst)
                    };
                }
                // The 1.00 tcValores also carries IssRetido, base, net value and withheld ISS.
                xrps.Servico = new RenriDex.PronimV100.tcDadosServico { Valores = new RenriDex.PronimV100.tcValores() };
                posicaoCodigo = "Valor Serviços";
                // The same en-US decimal rules apply: '.' is the decimal point and ',' a thousands
                // separator.
                if (!string.IsNullOrEmpty(d.ValorServicos))
                    xrps.Servico.Valores.ValorServicos = decimal.Parse(d.ValorServicos);
                if (!string.IsNullOrEmpty(d.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    xrps.Servico.Valores.ValorDeducoes = decimal.Parse(d.ValorDeducoes);
                    xrps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    xrps.Servico.Valores.ValorPis = decimal.Parse(d.ValorPis);
                    xrps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    xrps.Servico.Valores.ValorCofins = decimal.Parse(d.ValorCofins);
                    xrps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    xrps.Servico.Valores.ValorInss = decimal.Parse(d.ValorInss);
                    xrps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    xrps.Servico.Valores.ValorIr = decimal.Parse(d.ValorIr);
                    xrps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    xrps.Servico.Valores.ValorCsll = decimal.Parse(d.ValorCsll);
                    xrps.Servico.Valores.ValorCsllSpecified = true;
                }
                var issRetido = d.IssRetido;
                // Here IssRetido is a yes/no flag: 'S' or '1' gives 1 and anything else 2, so it
                // never throws, unlike the sbyte.Parse in the 2.02 builder.
                xrps.Servico.Valores.IssRetido = (sbyte)((issRetido == "S" || issRetido == "1") ? 1 : 2);
                if (!string.IsNullOrEmpty(d.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    xrps.Servico.Valores.OutrasRetencoes = decimal.Parse(d.OutrasRetencoes);
                    xrps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                // BaseCalculo exists only in the 1.00 values and is optional.
                if (!string.IsNullOrEmpty(d.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    xrps.Servico.Valores.BaseCalculo = decimal.Parse(d.BaseCalculo);
                    xrps.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The input rate is a percentage stored as a fraction: '5' becomes 0.05 and
                    // '2.5' becomes 0.025.
                    xrps.Servico.Valores.Aliquota = decimal.Parse(d.Aliquota) * 0.01M;
                    xrps.Servico.Valores.AliquotaSpecified = true;
                }
                // Net value and withheld ISS are optional 1.00-only fields, each with its
                // Specified flag.
                if (!string.IsNullOrEmpty(d.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    xrps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(d.ValorLiquidoNfse);
                    xrps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    xrps.Servico.Valores.ValorIssRetido = decimal.Parse(d.ValorIssRetido);
                    xrps.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    xrps.Servico.Valores.ValorIss = decimal.Parse(d.ValorIss);
                    xrps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    xrps.Servico.Valores.DescontoCondicionado = decimal.Parse(d.DescontoCondicionado);
                    xrps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    xrps.Servico.Valores.DescontoIncondicionado = decimal.Parse(d.DescontoIncondicionado);
                    xrps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                // Item code and description are copied without a presence check, so a null source
                // leaves the element null.
                xrps.Servico.ItemListaServico = d.ItemListaServico;
                if (!string.IsNullOrEmpty(d.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    xrps.Servico.CodigoCnae = Convert.ToInt32(d.CodigoCnae);
                    xrps.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.CodigoTributacaoMunicipio))
                    xrps.Servico.CodigoTributacaoMunicipio = d.CodigoTributacaoMunicipio;
                xrps.Servico.Discriminacao = d.Discriminacao;
                if (!string.IsNullOrEmpty(d.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // The service city code gets no Specified flag, as in the 2.02 builder.
                    xrps.Servico.CodigoMunicipio = int.Parse(d.CodigoMunicipio);
                }

                //monta os dados do prestador
                xrps.Prestador = new RenriDex.PronimV100.tcIdentificacaoPrestador
                {
                    Cnpj = d.CpfCnpjPrestador,
                    InscricaoMunicipal = d.InscricaoPrestador
                };

                //monta os dados do tomador
                xrps.Tomador = new RenriDex.PronimV100.tcDadosTomador();
                // The Prestador set just above reads the per-RPS fields CpfCnpjPrestador and
                // InscricaoPrestador and puts the document in Cnpj whatever its length.
                if (!string.IsNullOrEmpty(d.RazaoSocialTomador))
                    xrps.Tomador.RazaoSocial = d.RazaoSocialTomador;
                if (!string.IsNullOrEmpty(d.CpfCnpjTomador) || !string.IsNullOrEmpty(d.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    xrps.Tomador.IdentificacaoTomador = new RenriDex.PronimV100.tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(d.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        xrps.Tomador.IdentificacaoTomador.CpfCnpj = new RenriDex.PronimV100.tcCpfCnpj();
                        xrps.Tomador.IdentificacaoTomador.CpfCnpj.Item = d.CpfCnpjTomador;
                        // CPF or CNPJ is picked by the length of the copied text; more than 11
                        // characters means Cnpj.
                        xrps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (xrps.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11 ? RenriDex.PronimV100.ItemChoiceType.Cnpj : RenriDex.PronimV100.ItemChoiceType.Cpf);
                    }
                    if (!string.IsNullOrEmpty(d.InscricaoTomador))
                        xrps.Tomador.IdentificacaoTomador.InscricaoMunicipal = d.InscricaoTomador;
                }
                if (!string.IsNullOrEmpty(d.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    // In 1.00, address number and state are set only when non-blank, and a postal
                    // code also sets CepSpecified.
                    xrps.Tomador.Endereco = new RenriDex.PronimV100.tcEndereco { Endereco = d.EnderecoTomador };
                    if (!string.IsNullOrWhiteSpace(d.NumeroEnderecoTomador))
                        xrps.Tomador.Endereco.Numero = d.NumeroEnderecoTomador;
                    if (!string.IsNullOrEmpty(d.ComplementoTomador))
                        xrps.Tomador.Endereco.Complemento = d.ComplementoTomador;
                    if (!string.IsNullOrEmpty(d.BairroTomador))
                        xrps.Tomador.Endereco.Bairro = d.BairroTomador;
                    if (!string.IsNullOrEmpty(d.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        xrps.Tomador.Endereco.CodigoMunicipio = int.Parse(d.CodigoMunicipioTomador);
                        xrps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    if (!string.IsNullOrWhiteSpace(d.UfTomador))
                        xrps.Tomador.Endereco.Uf = d.UfTomador;
                    if (!string.IsNullOrEmpty(d.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        xrps.Tomador.Endereco.Cep = d.CepTomador;
                        xrps.Tomador.Endereco.CepSpecified = true;
                    }
                }
                // Contato is created when either e-mail or phone exists.
                if (!string.IsNullOrEmpty(d.EmailTomador) || !string.IsNullOrEmpty(d.TelefoneTomador))
                {
                    xrps.Tomador.Contato = new RenriDex.PronimV100.tcContato();
                    if (!string.IsNullOrEmpty(d.EmailTomador))
                        xrps.Tomador.Contato.Email = d.EmailTomador;
                    if (!string.IsNullOrEmpty(d.TelefoneTomador))
                        xrps.Tomador.Contato.Telefone = d.TelefoneTomador;
                }
                if (!string.IsNullOrEmpty(d.RazaoSocialIntermediario) || !string.IsNullOrEmpty(d.InscricaoIntermediario) || !string.IsNullOrEmpty(d.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    // The nested initializer does not create a tcCpfCnpj; it sets Item on the
                    // instance the new object's CpfCnpj property already returns. That instance is
                    // replaced below when a CPF/CNPJ is given.
                    xrps.IntermediarioServico = new RenriDex.PronimV100.tcIdentificacaoIntermediarioServico { CpfCnpj = { Item = d.CpfCnpjIntermediario } };
                    if (!string.IsNullOrEmpty(d.RazaoSocialIntermediario))
                        xrps.IntermediarioServico.RazaoSocial = d.RazaoSocialIntermediario;
                    if (!string.IsNullOrEmpty(d.InscricaoIntermediario))
                        xrps.IntermediarioServico.InscricaoMunicipal = d.InscricaoIntermediario;
                    if (!string.IsNullOrEmpty(d.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        xrps.IntermediarioServico.CpfCnpj = new RenriDex.PronimV100.tcCpfCnpj();
                        xrps.IntermediarioServico.CpfCnpj.Item = d.CpfCnpjIntermediario;
                        xrps.IntermediarioServico.CpfCnpj.ItemElementName = (xrps.IntermediarioServico.CpfCnpj.Item.Length > 11 ? RenriDex.PronimV100.ItemChoiceType.Cnpj : RenriDex.PronimV100.ItemChoiceType.Cpf);
                    }
                }
                if (!string.IsNullOrEmpty(d.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    // ContrucaoCivil is the 1.00 property name; Art is copied with the work code.
                    xrps.ContrucaoCivil =
                        new RenriDex.PronimV100.tcDadosConstrucaoCivil { Art = d.CCArt, CodigoObra = d.CCCodigoObra };
                }
                xlistaRps[s] = classeRps;
                s++;
            }
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            // The lot is built only after every RPS succeeded, so this label marks the lot-header
            // stage and remains after success.
            posicaoCodigo = "Informações Prestador";

            var ler = new RenriDex.PronimV100.EnviarLoteRpsEnvio();

            //inicializa o lote
            var lr = new RenriDex.PronimV100.tcLoteRps();
            ler.LoteRps = lr;

            // The provider document goes into the plain Cnpj element with no CPF/CNPJ choice.
            lr.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            lr.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            lr.NumeroLote = loteRpsAbrasf.NumLote;
            // The default lot id is CPF/CNPJ + inscription + lot number with no prefix, so
            // 12345678000199, 123 and 7 give '123456780001991237'.
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                lr.Id = loteRpsAbrasf.IdLote;
            else
                lr.Id = loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;
            lr.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;

            //adiciona os RPS's na Lote
            lr.ListaRps = xlistaRps;

            return ler;
        }

        /// <summary>
        /// Generic-layout counterpart of InicializarAbrasfV100. Values come from the nested
        /// d.Valores, d.Tomador, d.Intermediario and d.Prestador objects, which are dereferenced
        /// without checks.
        /// </summary>
        private RenriDex.PronimV100.EnviarLoteRpsEnvio InicializarGenericoV100(out string posicaoCodigo, Entidades.Generico.Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Hashtable.");
            posicaoCodigo = "Inicia loop";
            RenriDex.PronimV100.tcRps[] xlistaRps = new RenriDex.PronimV100.tcRps[loteRps.ListaRps.Count];
            int s = 0;
            foreach (var d in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (s + 1) + ".");

                //cria um RPS
                var classeRps = new RenriDex.PronimV100.tcRps();
                var xrps = new RenriDex.PronimV100.tcInfRps();
                classeRps.InfRps = xrps;
                xrps.IdentificacaoRps = new RenriDex.PronimV100.tcIdentificacaoRps()
                {
                    Numero = d.Numero,
                    Serie = d.Serie,
                    Tipo = ConvertUtils.GetSbyte(d.Tipo)
                };
                // Default id again is number + series + type with no prefix.
                if (!string.IsNullOrEmpty(d.Id))
                    xrps.Id = d.Id;
                else
                    xrps.Id = d.Numero + d.Serie + d.Tipo;
                posicaoCodigo = "Data de Emissão";
                xrps.DataEmissao = DateTime.Parse(d.DataEmissao);
                posicaoCodigo = "Natureza Operação";
                // The shared NaturezaOperacaoExigibilidadeIss field supplies the operation nature
                // here, with the same int-then-sbyte conversion and the same failure cases.
                xrps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(d.NaturezaOperacaoExigibilidadeIss));
                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(d.RegimeEspecialTributacao))
                {
                    xrps.RegimeEspecialTributacao = Convert.ToSByte(d.RegimeEspecialTributacao);
                    xrps.RegimeEspecialTributacaoSpecified = true;
                }
                var optanteSimpN = d.OptanteSimplesNacional;
                xrps.OptanteSimplesNacional = (sbyte)((optanteSimpN == "S" || optanteSimpN == "1") ? 1 : 2);
                var Incentivador = d.IncentivadorCulturalFiscal;
                // IncentivadorCulturalFiscal feeds the 1.00 IncentivadorCultural flag.
                xrps.IncentivadorCultural = (sbyte)((Incentivador == "S" || Incentivador == "1") ? 1 : 2);
                posicaoCodigo = "Status";
                xrps.Status = ConvertUtils.GetSbyte(d.Status);

                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(d.NumSubstituido))
                {
                    xrps.RpsSubstituido = new RenriDex.PronimV100.tcIdentificacaoRps()
                    {
                        Numero = d.NumSubstituido,
                        Serie = d.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(d.TipoSubstituido)
                    };
                }
                // Monetary values below come from d.Valores; IssRetido is the exception.
                xrps.Servico = new RenriDex.PronimV100.tcDadosServico { Valores = new RenriDex.PronimV100.tcValores() };
                posicaoCodigo = "Valor Serviços";
                if (!string.IsNullOrEmpty(d.Valores.ValorServicos))
                    xrps.Servico.Valores.ValorServicos = decimal.Parse(d.Valores.ValorServicos);
                if (!string.IsNullOrEmpty(d.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    xrps.Servico.Valores.ValorDeducoes = decimal.Parse(d.Valores.ValorDeducoes);
                    xrps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    xrps.Servico.Valores.ValorPis = decimal.Parse(d.Valores.ValorPis);
                    xrps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    xrps.Servico.Valores.ValorCofins = decimal.Parse(d.Valores.ValorCofins);
                    xrps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    xrps.Servico.Valores.ValorInss = decimal.Parse(d.Valores.ValorInss);
                    xrps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    xrps.Servico.Valores.ValorIr = decimal.Parse(d.Valores.ValorIr);
                    xrps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    xrps.Servico.Valores.ValorCsll = decimal.Parse(d.Valores.ValorCsll);
                    xrps.Servico.Valores.ValorCsllSpecified = true;
                }
                var issRetido = d.IssRetido;
                // IssRetido is read from the record itself, not from d.Valores, and mapped with
                // the S/1 rule.
                xrps.Servico.Valores.IssRetido = (sbyte)((issRetido == "S" || issRetido == "1") ? 1 : 2);
                if (!string.IsNullOrEmpty(d.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    xrps.Servico.Valores.OutrasRetencoes = decimal.Parse(d.Valores.OutrasRetencoes);
                    xrps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    xrps.Servico.Valores.BaseCalculo = decimal.Parse(d.Valores.BaseCalculo);
                    xrps.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The same percentage-to-fraction step: '5' becomes 0.05.
                    xrps.Servico.Valores.Aliquota = decimal.Parse(d.Valores.Aliquota) * 0.01M;
                    xrps.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    xrps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(d.Valores.ValorLiquidoNfse);
                    xrps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    xrps.Servico.Valores.ValorIssRetido = decimal.Parse(d.Valores.ValorIssRetido);
                    xrps.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    xrps.Servico.Valores.ValorIss = decimal.Parse(d.Valores.ValorIss);
                    xrps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    xrps.Servico.Valores.DescontoCondicionado = decimal.Parse(d.Valores.DescontoCondicionado);
                    xrps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    xrps.Servico.Valores.DescontoIncondicionado = decimal.Parse(d.Valores.DescontoIncondicionado);
                    xrps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                // Item code and description are copied as given.
                xrps.Servico.ItemListaServico = d.ItemListaServico;
                if (!string.IsNullOrEmpty(d.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    xrps.Servico.CodigoCnae = Convert.ToInt32(d.CodigoCnae);
                    xrps.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.CodigoTributacaoMunicipio))
                    xrps.Servico.CodigoTributacaoMunicipio = d.CodigoTributacaoMunicipio;
                xrps.Servico.Discriminacao = d.Discriminacao;
                if (!string.IsNullOrEmpty(d.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    xrps.Servico.CodigoMunicipio = int.Parse(d.CodigoMunicipio);
                }

                //monta os dados do prestador
                xrps.Prestador = new RenriDex.PronimV100.tcIdentificacaoPrestador
                {
                    Cnpj = d.Prestador.CpfCnpjPrestador,
                    InscricaoMunicipal = d.Prestador.InscricaoMunicipalPrestador
                };

                //monta os dados do tomador
                xrps.Tomador = new RenriDex.PronimV100.tcDadosTomador();
                // The Prestador just above comes from d.Prestador of each RPS, not from the lot
                // sender as in the 2.02 generic builder.
                if (!string.IsNullOrEmpty(d.Tomador.RazaoSocialTomador))
                    xrps.Tomador.RazaoSocial = d.Tomador.RazaoSocialTomador;
                if (!string.IsNullOrEmpty(d.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(d.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    xrps.Tomador.IdentificacaoTomador = new RenriDex.PronimV100.tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(d.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        xrps.Tomador.IdentificacaoTomador.CpfCnpj = new RenriDex.PronimV100.tcCpfCnpj();
                        xrps.Tomador.IdentificacaoTomador.CpfCnpj.Item = d.Tomador.CpfCnpjTomador;
                        xrps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (xrps.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11 ? RenriDex.PronimV100.ItemChoiceType.Cnpj : RenriDex.PronimV100.ItemChoiceType.Cpf);
                    }
                    if (!string.IsNullOrEmpty(d.Tomador.InscricaoMunicipalTomador))
                        xrps.Tomador.IdentificacaoTomador.InscricaoMunicipal = d.Tomador.InscricaoMunicipalTomador;
                }
                // The street alone decides whether any address data is sent; number and state need
                // non-blank text.
                if (!string.IsNullOrEmpty(d.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    xrps.Tomador.Endereco = new RenriDex.PronimV100.tcEndereco { Endereco = d.Tomador.EnderecoTomador };
                    if (!string.IsNullOrWhiteSpace(d.Tomador.NumeroEnderecoTomador))
                        xrps.Tomador.Endereco.Numero = d.Tomador.NumeroEnderecoTomador;
                    if (!string.IsNullOrEmpty(d.Tomador.ComplementoTomador))
                        xrps.Tomador.Endereco.Complemento = d.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(d.Tomador.BairroTomador))
                        xrps.Tomador.Endereco.Bairro = d.Tomador.BairroTomador;
                    if (!string.IsNullOrEmpty(d.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        xrps.Tomador.Endereco.CodigoMunicipio = int.Parse(d.Tomador.CodigoMunicipioTomador);
                        xrps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    if (!string.IsNullOrWhiteSpace(d.Tomador.UfTomador))
                        xrps.Tomador.Endereco.Uf = d.Tomador.UfTomador;
                    if (!string.IsNullOrEmpty(d.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        xrps.Tomador.Endereco.Cep = d.Tomador.CepTomador;
                        xrps.Tomador.Endereco.CepSpecified = true;
                    }
                }
                // Phone comes from TelefoneCompletoTomador in the generic layout.
                if (!string.IsNullOrEmpty(d.Tomador.EmailTomador) || !string.IsNullOrEmpty(d.Tomador.TelefoneCompletoTomador))
                {
                    xrps.Tomador.Contato = new RenriDex.PronimV100.tcContato();
                    if (!string.IsNullOrEmpty(d.Tomador.EmailTomador))
                        xrps.Tomador.Contato.Email = d.Tomador.EmailTomador;
                    if (!string.IsNullOrEmpty(d.Tomador.TelefoneCompletoTomador))
                        xrps.Tomador.Contato.Telefone = d.Tomador.TelefoneCompletoTomador;
                }
                if (!string.IsNullOrEmpty(d.Intermediario.RazaoSocial) || !string.IsNullOrEmpty(d.Intermediario.Inscricao) || !string.IsNullOrEmpty(d.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    // Same nested-initializer behaviour as the ABRASF builder: Item is set on the
                    // existing CpfCnpj instance.
                    xrps.IntermediarioServico = new RenriDex.PronimV100.tcIdentificacaoIntermediarioServico { CpfCnpj = 
                    { Item = d.Intermediario.CpfCnpj } };
                    if (!string.IsNullOrEmpty(d.Intermediario.RazaoSocial))
                        xrps.IntermediarioServico.RazaoSocial = d.Intermediario.RazaoSocial;
                    if (!string.IsNullOrEmpty(d.Intermediario.Inscricao))
                        xrps.IntermediarioServico.InscricaoMunicipal = d.Intermediario.Inscricao;
                    if (!string.IsNullOrEmpty(d.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        xrps.IntermediarioServico.CpfCnpj = new RenriDex.PronimV100.tcCpfCnpj();
                        xrps.IntermediarioServico.CpfCnpj.Item = d.Intermediario.CpfCnpj;
                        xrps.IntermediarioServico.CpfCnpj.ItemElementName = (xrps.IntermediarioServico.CpfCnpj.Item.Length > 11 ? RenriDex.PronimV100.ItemChoiceType.Cnpj : RenriDex.PronimV100.ItemChoiceType.Cpf);
                    }
                }
                if (!string.IsNullOrEmpty(d.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    xrps.ContrucaoCivil =
                        new RenriDex.PronimV100.tcDadosConstrucaoCivil { Art = d.CcArt, CodigoObra = d.CcCodigoObra };
                }
                xlistaRps[s] = classeRps;
                s++;
            }
            // The label switches to the lot-header stage once every RPS is built.
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";

            var ler = new RenriDex.PronimV100.EnviarLoteRpsEnvio();

            //inicializa o lote
            var lr = new RenriDex.PronimV100.tcLoteRps();
            ler.LoteRps = lr;

            // Sender CPF/CNPJ goes into Cnpj regardless of length.
            lr.Cnpj = loteRps.CpfCnpjRemetente;
            lr.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            lr.NumeroLote = loteRps.Numero;
            // The default id is sender CPF/CNPJ + inscription + lot number, with no prefix.
            if (!string.IsNullOrEmpty(loteRps.Id))
                lr.Id = loteRps.Id;
            else
                lr.Id = loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;
            lr.QuantidadeRps = loteRps.ListaRps.Count;

            //adiciona os RPS's na Lote
            lr.ListaRps = xlistaRps;

            return ler;
        }
    }
}
