/*
 * Maps parsed RPS lots onto the 2.02 request types. InicializarAbrasf and InicializarGenerico fill
 * the EnviarLoteRpsEnvio lot header from lot-level provider data, and each delegates the RPS array
 * to its matching list builder. Both list builders run the same field-by-field mapping; they
 * differ only in where values live (flat fields on the ABRASF record, nested Valores, Tomador and
 * Intermediario objects on the generic one) and in some field names. Optional text is copied only
 * when non-empty, optional numbers are parsed and their Specified flag set, and required numbers
 * are parsed unconditionally. Each step writes a label to the out parameter posicaoCodigo so the
 * caller can name the failing field.
 */
using System;
using RenriDex.Entidades;
using RenriDex.FrameWork;
using SharedUtils;
using RenriDex.srPronimV202;

namespace RenriDex.PronimV202
{
    internal partial class PronimV202
    {
        /// <summary>
        /// posicaoCodigo is assigned here and again through the list builder, which writes to the
        /// same variable, so after success it holds the builder's last label.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            posicaoCodigo = "Informações Prestador";

            var ler = new EnviarLoteRpsEnvio();
            var lr = new tcLoteRps();
            ler.LoteRps = lr;

            ler.LoteRps = lr;
            // Cpf or Cnpj is chosen by length alone: more than 11 characters, such as a 14-digit
            // number, gives Cnpj; 11 or fewer gives Cpf. The text is measured as given, with no
            // formatting removed.
            lr.CpfCnpj = new tcCpfCnpj
            {
                Item = loteRpsAbrasf.CpfCnpjPrestador,
                ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf,
            };
            lr.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            lr.NumeroLote = loteRpsAbrasf.NumLote;
            // Without an explicit lot id, one is composed as 'Lote' + CPF/CNPJ + inscription + lot
            // number. For example, 12345678000199, 123 and 7 give 'Lote123456780001991237'. Lots
            // sharing these three values get the same id.
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                lr.Id = loteRpsAbrasf.IdLote;
            else
                lr.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;
            
            //2.02 Todos os envios de RPS para o município, deverão ser preenchidos com 2.02
            lr.versao = "2.02";
            // The count comes from the parsed list, so it always equals the length of the array
            // the list builder returns.
            lr.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;

            //adiciona os RPS's na Lote
            lr.ListaRps = InicializarListacDeclaracaoPrestacaoServicoAbrasf(out posicaoCodigo, loteRpsAbrasf);
            return ler;
        }

        /// <summary>
        /// Builds one declaration per parsed RPS, in list order. Nothing is caught here, so one bad
        /// field stops the whole lot and leaves its label in posicaoCodigo.
        /// </summary>
        private tcDeclaracaoPrestacaoServico[] InicializarListacDeclaracaoPrestacaoServicoAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            // The array is sized from the list count and filled by position s; the debug log
            // numbers RPS from s + 1.
            var xlistaRps = new tcDeclaracaoPrestacaoServico[loteRpsAbrasf.ListaRps.Count];
            int s = 0;

            foreach (var d in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (s + 1) + ".");

                //cria um RPS
                var classeRps = new tcDeclaracaoPrestacaoServico();
                var infRps = new tcInfDeclaracaoPrestacaoServico();
                var xrps = new tcInfRps();

                // The three objects are linked before filling, so later steps can write through
                // infRps and xrps alike.
                classeRps.InfDeclaracaoPrestacaoServico = infRps;
                infRps.Rps = xrps;

                xrps.IdentificacaoRps = new tcIdentificacaoRps()
                {
                    Numero = d.Num,
                    Serie = d.Serie,
                    Tipo = ConvertUtils.GetSbyte(d.Tipo)
                };

                // The default RPS id is 'Rps' + number + series + type; number 15, series A and
                // type 1 give 'Rps15A1'.
                if (!string.IsNullOrEmpty(d.IdRps))
                    xrps.Id = d.IdRps;
                else
                    xrps.Id = "Rps" + d.Num + d.Serie + d.Tipo;
                posicaoCodigo = "DataEmissao";
                // Parsed with the running thread's culture, which decides the accepted day and
                // month order. An unparsable value throws with 'DataEmissao' left as the label.
                xrps.DataEmissao = DateTime.Parse(d.DataEmissao);
                posicaoCodigo = "Status";
                xrps.Status = ConvertUtils.GetSbyte(d.Status);
                
                posicaoCodigo = "RegimeEspecialTributacao";
                // '0' is treated like an empty value: RegimeEspecialTributacaoSpecified stays
                // false and the element is left out.
                if (!String.IsNullOrEmpty(d.RegimeEspecialTributacao) && d.RegimeEspecialTributacao != "0")
                {
                    infRps.RegimeEspecialTributacao = Convert.ToSByte(d.RegimeEspecialTributacao);
                    infRps.RegimeEspecialTributacaoSpecified = true;
                }
                var optanteSimpN = d.OptanteSimplesNacional;
                // 'S' or '1' maps to 1; anything else, including 'N', '2', empty or null, maps to
                // 2, so this step never throws.
                infRps.OptanteSimplesNacional = (sbyte)((optanteSimpN == "S" || optanteSimpN == "1") ? 1 : 2);
                var Incentivador = d.IncentivadorCultural;
                // Same S/1 rule feeds IncentivoFiscal from the ABRASF IncentivadorCultural field.
                infRps.IncentivoFiscal = (sbyte)((Incentivador == "S" || Incentivador == "1") ? 1 : 2);

                // GERACAO
                posicaoCodigo = "CompetenciaV2";
                // Whitespace-only text counts as absent here, unlike the IsNullOrEmpty tests used
                // for most other fields.
                if (!string.IsNullOrWhiteSpace(d.CompetenciaV2))
                    infRps.Competencia = DateTime.Parse(d.CompetenciaV2);

                posicaoCodigo = "RpsSubstituida";
                // The substituted-RPS block is emitted only when its number is present. Series and
                // type are copied even if empty.
                if (!string.IsNullOrEmpty(d.NumSubst))
                {
                    xrps.RpsSubstituido = new tcIdentificacaoRps()
                    {
                        Numero = d.NumSubst,
                        Serie = d.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(d.TipoSubst)
                    };
                }
                // Valores is created unconditionally so every assignment below has a target.
                infRps.Servico = new tcDadosServico { Valores = new tcValoresDeclaracaoServico() };
                posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified flag; when the text is empty it keeps whatever
                // the new object holds.
                if (!string.IsNullOrEmpty(d.ValorServicos))
                    infRps.Servico.Valores.ValorServicos = decimal.Parse(d.ValorServicos);
                if (!string.IsNullOrEmpty(d.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    // Under en-US, decimal.Parse reads '.' as the decimal point and ',' as a
                    // thousands separator, so '1,234.50' gives 1234.50 and '10,50' gives 1050.
                    infRps.Servico.Valores.ValorDeducoes = decimal.Parse(d.ValorDeducoes);
                    infRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infRps.Servico.Valores.ValorPis = decimal.Parse(d.ValorPis);
                    infRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infRps.Servico.Valores.ValorCofins = decimal.Parse(d.ValorCofins);
                    infRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infRps.Servico.Valores.ValorInss = decimal.Parse(d.ValorInss);
                    infRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infRps.Servico.Valores.ValorIr = decimal.Parse(d.ValorIr);
                    infRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infRps.Servico.Valores.ValorCsll = decimal.Parse(d.ValorCsll);
                    infRps.Servico.Valores.ValorCsllSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infRps.Servico.Valores.OutrasRetencoes = decimal.Parse(d.OutrasRetencoes);
                    infRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Aliquota))
                {
                    posicaoCodigo = "Aliquota - Grupo G01: digito formato d.dd";
                    // The rate passes through unchanged, so '2.50' stays 2.50; the 1.00 builders
                    // multiply it by 0.01 instead.
                    infRps.Servico.Valores.Aliquota = decimal.Parse(d.Aliquota);
                    infRps.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.ValorIss))
                {
                    posicaoCodigo = "Valor ISS - Grupo G01";
                    infRps.Servico.Valores.ValorIss = decimal.Parse(d.ValorIss);
                    infRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado - Grupo G01";
                    infRps.Servico.Valores.DescontoCondicionado = decimal.Parse(d.DescontoCondicionado);
                    infRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado - Grupo G01";
                    infRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(d.DescontoIncondicionado);
                    infRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                #region Mapeamento campo a campo Pronim202
                posicaoCodigo = "Iss Retido - Grupo G01: 1(sim) ou 2(nao)";
                // Parsed without an empty check, so an empty, null or non-numeric value throws and
                // the caller reports the label set just above.
                infRps.Servico.IssRetido = sbyte.Parse(d.IssRetido); //spec -> requerido (pronim -> opcional) 1 sim 2 nao
                
                posicaoCodigo = "Item Lista Serviço  - Grupo G";
                // The service item code is copied only when present; its format is not checked
                // here.
                if (!string.IsNullOrEmpty(d.ItemListaServico))
                //In - exemplo em campo formato (dígito.dígito.dígito .. n.dígitos) tendo de tamanho 1 a 6 dígitos
                    infRps.Servico.ItemListaServico = d.ItemListaServico; //requerido
                
                posicaoCodigo = "Responsável Retenção - Grupo G01";
                if (!string.IsNullOrEmpty(d.ResponsavelRetencaoV2))
                {
                    posicaoCodigo = "Responsável retenção - Grupo G01 - RESPONSAVELRETENCAOV2";
                    // ConvertUtils.GetSbyte does the conversion, and the element is flagged only
                    // when the source text is present.
                    infRps.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(d.ResponsavelRetencaoV2);
                    infRps.Servico.ResponsavelRetencaoSpecified = true;
                }
                
                posicaoCodigo = "Código Cnae- Grupo G";
                if (!string.IsNullOrEmpty(d.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE - Grupo G";
                    // Convert.ToInt32 throws for non-numeric text; the empty case has already been
                    // excluded above.
                    infRps.Servico.CodigoCnae = Convert.ToInt32(d.CodigoCnae);
                    infRps.Servico.CodigoCnaeSpecified = true;
                }
                
                posicaoCodigo = "Código Tributação Município - Grupo G";
                if (!string.IsNullOrEmpty(d.CodigoTributacaoMunicipio))
                //textual (caracter)
                    infRps.Servico.CodigoTributacaoMunicipio = d.CodigoTributacaoMunicipio; //requerido sem restrição
                
                posicaoCodigo = "Discriminação - Grupo G";
                if (!string.IsNullOrEmpty(d.Discriminacao))
                    infRps.Servico.Discriminacao = d.Discriminacao; //requerido
                
                if (!string.IsNullOrEmpty(d.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município - Grupo G";
                    // CodigoMunicipio has no Specified flag, so with an empty source it keeps the
                    // new object's value.
                    infRps.Servico.CodigoMunicipio = int.Parse(d.CodigoMunicipio); //requerido sem restrição
                }
                
                posicaoCodigo = "Código País - Grupo G";
                if (!string.IsNullOrEmpty(d.CodigoPaisV2))
                //spec: conjunto de caracteres  de 2 a 4 (Mair ou igual a 1058)
                //textual sem máscara
                    infRps.Servico.CodigoPais = d.CodigoPaisV2; //requerido
                
                posicaoCodigo = "Exigibilidade ISS - Grupo G01";
                // Required like IssRetido: parsed with no empty check, so a missing value throws
                // with this label.
                infRps.Servico.ExigibilidadeISS = sbyte.Parse(d.ExigibilidadeISSV2);

                posicaoCodigo = "Município Incidência";
                if (!string.IsNullOrEmpty(d.MunicipioIncidenciaV2))
                {
                    posicaoCodigo = "Município Incidência - Grupo G";
                    // Parsed as int and flagged specified only when the incidence city is present.
                    infRps.Servico.MunicipioIncidencia = Convert.ToInt32(d.MunicipioIncidenciaV2);
                    infRps.Servico.MunicipioIncidenciaSpecified = true;
                }
                
                posicaoCodigo = "Número Processo - Grupo G";
                if (!string.IsNullOrEmpty(d.NumeroProcessoV2))
                //São cinco grupos de algarismos, sendo o 1o por extenso, 2o até 4o pela numeração das varas e seus tribunais superiores, 5o finaliza a sequência numérica existente (Vale lembrar a quantidade máxima de caracteres para o campo de “Número Processo” é 30)
                    infRps.Servico.NumeroProcesso = d.NumeroProcessoV2;

                #endregion Mapeamento campo a campo Pronim202

                //monta os dados do prestador
                posicaoCodigo = "Dados do prestador";
                // The provider block is copied from the lot-level fields into every RPS, so all
                // RPS of a lot carry the same provider identity.
                infRps.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRpsAbrasf.CpfCnpjPrestador,
                        ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf,
                    },
                    InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador
                };

                //monta os dados do tomador
                infRps.Tomador = new tcDadosTomador();
                // Tomador is created for every RPS whether or not any of the fields below is
                // filled.
                posicaoCodigo = "Razão Social Tomador";
                if (!string.IsNullOrEmpty(d.RazaoSocialTomador))
                    infRps.Tomador.RazaoSocial = d.RazaoSocialTomador;
                // The identification block exists when either CPF/CNPJ or inscription is present;
                // each is then filled only if non-empty.
                if (!string.IsNullOrEmpty(d.CpfCnpjTomador) || !string.IsNullOrEmpty(d.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(d.CpfCnpjTomador))
                    {
                        #region Cpf/Cnpj Tomador
                        posicaoCodigo = "CPF/CNPJ tomador";
                        //XSD:NCpfCnpj -> opcional
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = d.CpfCnpjTomador,
                            ItemElementName = d.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf,
                        };
                        #endregion Cpf/Cnpj Tomador
                    }
                    #region Insc. Municipal
                    posicaoCodigo = "Inscrição tomador";
                    if (!string.IsNullOrEmpty(d.InscricaoTomador))
                        infRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = d.InscricaoTomador;
                    #endregion Insc. Municipal
                }
                // The address block depends only on EnderecoTomador. Without a street, no number,
                // district, city, state, country or postal code is sent even when present. Numero
                // and Uf are assigned even when empty.
                if (!string.IsNullOrEmpty(d.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    #region Cod. Municipio e Pais
                    infRps.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = d.EnderecoTomador,
                        Numero = d.NumeroEnderecoTomador,
                    };
                    if (!string.IsNullOrEmpty(d.ComplementoTomador))
                        infRps.Tomador.Endereco.Complemento = d.ComplementoTomador;
                    if (!string.IsNullOrEmpty(d.BairroTomador))
                        infRps.Tomador.Endereco.Bairro = d.BairroTomador;
                    // A non-numeric tomador city code throws with the label 'Código do município
                    // do Tomador'.
                    if (!string.IsNullOrEmpty(d.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infRps.Tomador.Endereco.CodigoMunicipio = int.Parse(d.CodigoMunicipioTomador);
                        infRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    infRps.Tomador.Endereco.Uf = d.UfTomador;
                    posicaoCodigo = "´Código país tomador";
                    if (!string.IsNullOrEmpty(d.CodigoPaisTomadorV2))
                        infRps.Tomador.Endereco.CodigoPais = d.CodigoPaisTomadorV2;
                    posicaoCodigo = "CEP tomador";
                    // The postal code is copied as text and has no Specified flag in this type.
                    if (!string.IsNullOrEmpty(d.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infRps.Tomador.Endereco.Cep = d.CepTomador;
                    }
                    #endregion Cod. Municipio e Pais
                }
                posicaoCodigo = "Contato tomador";
                // Contato is created when either e-mail or phone exists; each is then copied only
                // if non-empty.
                if (!string.IsNullOrEmpty(d.EmailTomador) || !string.IsNullOrEmpty(d.TelefoneTomador))
                {
                    #region Contato
                    infRps.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(d.EmailTomador))
                        infRps.Tomador.Contato.Email = d.EmailTomador;
                    if (!string.IsNullOrEmpty(d.TelefoneTomador))
                        infRps.Tomador.Contato.Telefone = d.TelefoneTomador;
                    #endregion Contato
                }
                posicaoCodigo = "Dados intermediário";
                // Any one of name, inscription or CPF/CNPJ creates the intermediary. Its
                // identification object is then always created, possibly empty.
                if (!string.IsNullOrEmpty(d.RazaoSocialIntermediario) || !string.IsNullOrEmpty(d.InscricaoIntermediario) || !string.IsNullOrEmpty(d.CpfCnpjIntermediario))
                {
                    #region Intermediario
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infRps.Intermediario = new tcDadosIntermediario();
                    #region Razao Social Interm.
                    if (!string.IsNullOrEmpty(d.RazaoSocialIntermediario))
                        infRps.Intermediario.RazaoSocial = d.RazaoSocialIntermediario;
                    #endregion Razao Social Interm.
                    #region Inscricao e Cpf/Cnpj Interm.
                    infRps.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(d.InscricaoIntermediario))
                        infRps.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = d.InscricaoIntermediario;
                    if (!string.IsNullOrEmpty(d.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infRps.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj
                        {
                            Item = d.CpfCnpjIntermediario,
                            ItemElementName = d.CpfCnpjIntermediario.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf,
                        };
                    }
                    #endregion Inscricao e Cpf/Cnpj Interm.
                    #endregion Intermediario
                }
                posicaoCodigo = "Dados obra";
                // Construction data is keyed on the work code; Art is copied alongside it even
                // when empty.
                if (!string.IsNullOrEmpty(d.CCCodigoObra))
                {
                    #region Construção Civil
                    posicaoCodigo = "Código de Obra";
                    infRps.ConstrucaoCivil = new tcDadosConstrucaoCivil()
                    {
                        Art = d.CCArt,
                        CodigoObra = d.CCCodigoObra,
                    };
                    #endregion Construção Civil
                }
                // s advances once per RPS, so after the loop every slot up to the list count is
                // filled.
                xlistaRps[s] = classeRps;
                s++;
            }
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            return xlistaRps;
        }

        /// <summary>
        /// Same lot header as InicializarAbrasf, read from the generic lot's sender fields. It sets
        /// a finer label for each header field, so a header failure names the exact field.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Entidades.Generico.Lote loteRps)
        {
            posicaoCodigo = "Informações Prestador";
            var ler = new EnviarLoteRpsEnvio();
            var lr = new tcLoteRps();
            ler.LoteRps = lr;
            posicaoCodigo = "Informações Prestador: [CPF ou CNPJ]";
            lr.CpfCnpj = new tcCpfCnpj
            {
                Item = loteRps.CpfCnpjRemetente,
                ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf,
            };
            posicaoCodigo = "Informações Prestador: [Insc. Prestador]";
            lr.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            posicaoCodigo = "Informações Prestador: [Num. Lote]";
            lr.NumeroLote = loteRps.Numero;
            // The default id is composed as in the ABRASF path, from sender CPF/CNPJ, inscription
            // and lot number with the 'Lote' prefix.
            if (!string.IsNullOrEmpty(loteRps.Id))
                lr.Id = loteRps.Id;
            else
                lr.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;

            //2.02 Todos os envios de RPS para o município, deverão ser preenchidos com 2.02
            lr.versao = "2.02";
            lr.QuantidadeRps = loteRps.ListaRps.Count;
            //adiciona os RPS's na Lote
            lr.ListaRps = InicializarListacDeclaracaoPrestacaoServicoGenerico(out posicaoCodigo, loteRps);
            return ler;
        }

        /// <summary>
        /// Mirror of the ABRASF list builder over the generic layout. d.Valores, d.Tomador and
        /// d.Intermediario are dereferenced without checks, so the parser must supply them as
        /// objects.
        /// </summary>
        private tcDeclaracaoPrestacaoServico[] InicializarListacDeclaracaoPrestacaoServicoGenerico(out string posicaoCodigo, Entidades.Generico.Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            // Sized from the generic list count and filled by position, as in the ABRASF builder.
            var xlistaRps = new tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];
            int s = 0;

            foreach (var d in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (s + 1) + ".");
                var classeRps = new tcDeclaracaoPrestacaoServico();
                var infRps = new tcInfDeclaracaoPrestacaoServico();
                var xrps = new tcInfRps();

                classeRps.InfDeclaracaoPrestacaoServico = infRps;
                infRps.Rps = xrps;
                xrps.IdentificacaoRps = new tcIdentificacaoRps()
                {
                    Numero = d.Numero,
                    Serie = d.Serie,
                    Tipo = ConvertUtils.GetSbyte(d.Tipo)
                };

                // Default id uses the same 'Rps' + number + series + type composition.
                if (!string.IsNullOrEmpty(d.Id))
                    xrps.Id = d.Id;
                else
                    xrps.Id = "Rps" + d.Numero + d.Serie + d.Tipo;
                posicaoCodigo = "DataEmissao";
                // Culture-dependent parse, as in the ABRASF builder; failure leaves 'DataEmissao'.
                xrps.DataEmissao = DateTime.Parse(d.DataEmissao);
                posicaoCodigo = "Status";
                xrps.Status = ConvertUtils.GetSbyte(d.Status);
                
                posicaoCodigo = "RegimeEspecialTributacao";
                // '0' again counts as absent and leaves the element out.
                if (!string.IsNullOrEmpty(d.RegimeEspecialTributacao) && d.RegimeEspecialTributacao != "0")
                {
                    infRps.RegimeEspecialTributacao = Convert.ToSByte(d.RegimeEspecialTributacao);
                    infRps.RegimeEspecialTributacaoSpecified = true;
                }
                var optanteSimpN = d.OptanteSimplesNacional;
                infRps.OptanteSimplesNacional = (sbyte)((optanteSimpN == "S" || optanteSimpN == "1") ? 1 : 2);
                // The generic field IncentivadorCulturalFiscal feeds the 2.02 IncentivoFiscal
                // element with the same S/1 rule.
                var incentFiscal = d.IncentivadorCulturalFiscal;
                infRps.IncentivoFiscal = (sbyte)((incentFiscal == "S" || incentFiscal == "1") ? 1 : 2);

                // GERACAO
                posicaoCodigo = "CompetenciaV2";
                // Competência comes from DataCompetencia here, still with the whitespace test.
                if (!string.IsNullOrWhiteSpace(d.DataCompetencia))
                    infRps.Competencia = DateTime.Parse(d.DataCompetencia);
                posicaoCodigo = "RpsSubstituida";
                // The substituted RPS is keyed on NumSubstituido in this layout.
                if (!string.IsNullOrEmpty(d.NumSubstituido))
                {
                    xrps.RpsSubstituido = new tcIdentificacaoRps()
                    {
                        Numero = d.NumSubstituido,
                        Serie = d.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(d.TipoSubstituido)
                    };
                }
                // All values below are read from the nested d.Valores object.
                infRps.Servico = new tcDadosServico { Valores = new tcValoresDeclaracaoServico() };
                posicaoCodigo = "Valor Serviços";
                if (!string.IsNullOrEmpty(d.Valores.ValorServicos))
                    infRps.Servico.Valores.ValorServicos = decimal.Parse(d.Valores.ValorServicos);
                if (!string.IsNullOrEmpty(d.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infRps.Servico.Valores.ValorDeducoes = decimal.Parse(d.Valores.ValorDeducoes);
                    infRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infRps.Servico.Valores.ValorPis = decimal.Parse(d.Valores.ValorPis);
                    infRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infRps.Servico.Valores.ValorCofins = decimal.Parse(d.Valores.ValorCofins);
                    infRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infRps.Servico.Valores.ValorInss = decimal.Parse(d.Valores.ValorInss);
                    infRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infRps.Servico.Valores.ValorIr = decimal.Parse(d.Valores.ValorIr);
                    infRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infRps.Servico.Valores.ValorCsll = decimal.Parse(d.Valores.ValorCsll);
                    infRps.Servico.Valores.ValorCsllSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infRps.Servico.Valores.OutrasRetencoes = decimal.Parse(d.Valores.OutrasRetencoes);
                    infRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota - Grupo G01: digito formato d.dd";
                    infRps.Servico.Valores.Aliquota = decimal.Parse(d.Valores.Aliquota);
                    infRps.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS - Grupo G01";
                    infRps.Servico.Valores.ValorIss = decimal.Parse(d.Valores.ValorIss);
                    infRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado - Grupo G01";
                    infRps.Servico.Valores.DescontoCondicionado = decimal.Parse(d.Valores.DescontoCondicionado);
                    infRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(d.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado - Grupo G01";
                    infRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(d.Valores.DescontoIncondicionado);
                    infRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                #region Mapeamento campo a campo Pronim202
                posicaoCodigo = "Iss Retido - Grupo G01: 1(sim) ou 2(nao)";
                // Required and parsed without an empty check, as in the ABRASF builder.
                infRps.Servico.IssRetido = sbyte.Parse(d.IssRetido); //spec -> requerido (pronim -> opcional) 1 sim 2 nao
                
                posicaoCodigo = "Item Lista Serviço  - Grupo G";
                if (!string.IsNullOrEmpty(d.ItemListaServico))
                //In - exemplo em campo formato (dígito.dígito.dígito .. n.dígitos) tendo de tamanho 1 a 6 dígitos
                    infRps.Servico.ItemListaServico = d.ItemListaServico; //requerido
                
                posicaoCodigo = "Responsável Retenção - Grupo G01";
                if (!string.IsNullOrEmpty(d.ResponsavelRetencao))
                {
                    posicaoCodigo = "Responsável retenção - Grupo G01 - RESPONSAVELRETENCAOV2";
                    infRps.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(d.ResponsavelRetencao);//spec->opcional(pronim->opcional) 1 Tomador 2 Prestador
                    infRps.Servico.ResponsavelRetencaoSpecified = true;
                }
                
                posicaoCodigo = "Código Cnae- Grupo G";
                if (!string.IsNullOrEmpty(d.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE - Grupo G";
                    infRps.Servico.CodigoCnae = Convert.ToInt32(d.CodigoCnae);
                    infRps.Servico.CodigoCnaeSpecified = true;
                }
                
                posicaoCodigo = "Código Tributação Município - Grupo G";
                if (!string.IsNullOrEmpty(d.CodigoTributacaoMunicipio))
                //textual (caracter)
                    infRps.Servico.CodigoTributacaoMunicipio = d.CodigoTributacaoMunicipio; //requerido sem restrição
                
                posicaoCodigo = "Discriminação - Grupo G";
                if (!string.IsNullOrEmpty(d.Discriminacao))
                    infRps.Servico.Discriminacao = d.Discriminacao; //requerido
                
                if (!string.IsNullOrEmpty(d.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município - Grupo G";
                    infRps.Servico.CodigoMunicipio = int.Parse(d.CodigoMunicipio); //requerido sem restrição
                }
                
                posicaoCodigo = "Código País - Grupo G";
                if (!string.IsNullOrEmpty(d.CodigoPais))
                //spec: conjunto de caracteres  de 2 a 4 (Mair ou igual a 1058)
                //textual sem máscara
                    infRps.Servico.CodigoPais = d.CodigoPais; //requerido
                
                posicaoCodigo = "Exigibilidade ISS - Grupo G01";// Exigibilidade ISS - 1 a 7 (Completa) e 11 a 15 (Resumida)
                // This one generic field, NaturezaOperacaoExigibilidadeIss, also supplies the
                // operation nature in the 1.00 generic builder; here it must parse as sbyte.
                infRps.Servico.ExigibilidadeISS = sbyte.Parse(d.NaturezaOperacaoExigibilidadeIss);//campo alterado para exigibilidade iss

                posicaoCodigo = "Município Incidência";
                if (!string.IsNullOrEmpty(d.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência - Grupo G";
                    infRps.Servico.MunicipioIncidencia = Convert.ToInt32(d.MunicipioIncidencia);
                    infRps.Servico.MunicipioIncidenciaSpecified = true;
                }
                
                posicaoCodigo = "Número Processo - Grupo G";
                if (!string.IsNullOrEmpty(d.NumeroProcesso))
                //São cinco grupos de algarismos, sendo o 1o por extenso, 2o até 4o pela numeração das varas e seus tribunais superiores, 5o finaliza a sequência numérica existente (Vale lembrar a quantidade máxima de caracteres para o campo de “Número Processo” é 30)
                    infRps.Servico.NumeroProcesso = d.NumeroProcesso;
                
                #endregion Mapeamento campo a campo Pronim202
                
                //monta os dados do prestador
                posicaoCodigo = "Dados do prestador";
                // The provider comes from the lot sender for every RPS; the 1.00 generic builder
                // reads d.Prestador instead.
                infRps.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRps.CpfCnpjRemetente,
                        ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf,
                    },
                    InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente
                };
                
                //monta os dados do tomador
                infRps.Tomador = new tcDadosTomador();
                posicaoCodigo = "Razão Social Tomador";
                // Tomador data is read from the nested d.Tomador object.
                if (!string.IsNullOrEmpty(d.Tomador.RazaoSocialTomador))
                    infRps.Tomador.RazaoSocial = d.Tomador.RazaoSocialTomador;
                if (!string.IsNullOrEmpty(d.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(d.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(d.Tomador.CpfCnpjTomador))
                    {
                        #region Cpf/Cnpj Tomador
                        posicaoCodigo = "CPF/CNPJ tomador";//XSD:NCpfCnpj -> opcional
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = d.Tomador.CpfCnpjTomador,
                            ItemElementName = d.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf,
                        };
                        #endregion Cpf/Cnpj Tomador
                    }
                    #region Insc. Municipal
                    posicaoCodigo = "Inscrição tomador";
                    if (!string.IsNullOrEmpty(d.Tomador.InscricaoMunicipalTomador))
                        infRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = d.Tomador.InscricaoMunicipalTomador;
                    #endregion Insc. Municipal
                }
                // As in the ABRASF builder, the street alone decides whether any address data is
                // sent.
                if (!string.IsNullOrEmpty(d.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    #region Cod. Municipio e Pais
                    infRps.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = d.Tomador.EnderecoTomador,
                        Numero = d.Tomador.NumeroEnderecoTomador,
                    };
                    if (!string.IsNullOrEmpty(d.Tomador.ComplementoTomador))
                        infRps.Tomador.Endereco.Complemento = d.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(d.Tomador.BairroTomador))
                        infRps.Tomador.Endereco.Bairro = d.Tomador.BairroTomador;
                    if (!string.IsNullOrEmpty(d.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infRps.Tomador.Endereco.CodigoMunicipio = int.Parse(d.Tomador.CodigoMunicipioTomador);
                        infRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    infRps.Tomador.Endereco.Uf = d.Tomador.UfTomador;
                    posicaoCodigo = "´Código país tomador";
                    if (!string.IsNullOrEmpty(d.Tomador.CodigoPaisTomador))
                        infRps.Tomador.Endereco.CodigoPais = d.Tomador.CodigoPaisTomador;
                    posicaoCodigo = "CEP tomador";
                    if (!string.IsNullOrEmpty(d.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infRps.Tomador.Endereco.Cep = d.Tomador.CepTomador;
                    }
                    #endregion Cod. Municipio e Pais
                }
                posicaoCodigo = "Contato tomador";
                // Phone comes from TelefoneCompletoTomador in this layout.
                if (!string.IsNullOrEmpty(d.Tomador.EmailTomador) || !string.IsNullOrEmpty(d.Tomador.TelefoneCompletoTomador))
                {
                    #region Contato
                    infRps.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(d.Tomador.EmailTomador))
                        infRps.Tomador.Contato.Email = d.Tomador.EmailTomador;
                    if (!string.IsNullOrEmpty(d.Tomador.TelefoneCompletoTomador))
                        infRps.Tomador.Contato.Telefone = d.Tomador.TelefoneCompletoTomador;
                    #endregion Contato
                }
                posicaoCodigo = "Dados intermediário";
                // Intermediary rules match the ABRASF builder, reading the nested d.Intermediario
                // fields.
                if (!string.IsNullOrEmpty(d.Intermediario.RazaoSocial) || !string.IsNullOrEmpty(d.Intermediario.Inscricao) || !string.IsNullOrEmpty(d.Intermediario.CpfCnpj))
                {
                    #region Intermediario
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infRps.Intermediario = new tcDadosIntermediario();
                    #region Razao Social Interm.
                    if (!string.IsNullOrEmpty(d.Intermediario.RazaoSocial))
                        infRps.Intermediario.RazaoSocial = d.Intermediario.RazaoSocial;
                    #endregion Razao Social Interm.
                    #region Inscricao e Cpf/Cnpj Interm.
                    infRps.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(d.Intermediario.Inscricao))
                        infRps.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = d.Intermediario.Inscricao;
                    if (!string.IsNullOrEmpty(d.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infRps.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj
                        {
                            Item = d.Intermediario.CpfCnpj,
                            ItemElementName = d.Intermediario.CpfCnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf,
                        };
                    }
                    #endregion Inscricao e Cpf/Cnpj Interm.
                    #endregion Intermediario
                }
                posicaoCodigo = "Dados obra";
                // Construction data is keyed on CcCodigoObra, with CcArt copied alongside.
                if (!string.IsNullOrEmpty(d.CcCodigoObra))
                {
                    #region Construção Civil
                    posicaoCodigo = "Código de Obra";
                    infRps.ConstrucaoCivil = new tcDadosConstrucaoCivil()
                    {
                        Art = d.CcArt,
                        CodigoObra = d.CcCodigoObra,
                    };
                    #endregion Construção Civil
                }
                xlistaRps[s] = classeRps;
                s++;
            }
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            return xlistaRps;
        }
    }
}
