/*
 * Builds EloTech schema 2.01 NFS-e request XML for one municipality. RecepcionarLoteRpsTxtV2,
 * reached directly or through EnviarLoteGenerico, parses a text lot with GerarLoteRps, maps it
 * onto the web-service model in InicializarGenericoSincrono and InicializarGenerico, serializes
 * the result to a stream and reads it back as text with GerarLoteRpsXml. CancelarNfseEloTech
 * builds and serializes a cancellation request, and ConverterXml2Txt hands an XML document to
 * ProtocoloEloTechV201. The lot and cancel paths return either the generated XML or a serialized
 * RetNfseEasy error, which is kept in a per-thread static field. A posicaoCodigo breadcrumb,
 * passed by out through the mapping methods, names the step that was running when an exception
 * occurred.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SharedUtils;
using log4net;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using Modelo = RenriDex.wsEloTechV201;


namespace RenriDex.EloTechV201
{
    class EloTechV201 : Implementacao
    {
        /// <summary>
        /// Schema version of the EloTech layout these requests follow, returned as the fixed text
        /// "2.01".
        /// </summary>
        internal static string VersaoSchema
        {
            get { return "2.01"; }
        }
        /// <summary>
        /// Last error or return message built on the current thread; [ThreadStatic] gives each
        /// thread its own copy, so concurrent requests on different threads do not overwrite each
        /// other's errors.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy RetNfseEasy = null;
        /// <summary>
        /// Read from the municipality configuration in the constructor; the field is static, so it
        /// is shared by every instance and thread, and the value from the most recent construction
        /// applies to all of them.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <summary>
        /// Fixes the thread culture and loads the Expect100Continue flag for the given municipality
        /// code.
        /// </summary>
        public EloTechV201(string codIbgeMunicipio)
        {
            // Pushing onto the log4net NDC stack returns a disposable; leaving the using block
            // pops the entry, so log lines written inside carry the "EloTechV201" context only for
            // this call.
            using (ThreadContext.Stacks["NDC"].Push("EloTechV201"))
            {
                // Later decimal.Parse and DateTime.Parse calls run with no explicit culture, so
                // en-US rules apply on this thread: "150.75" parses as 150.75, while "150,75"
                // reads the comma as a group separator and gives 15075.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                ProjetoBase.Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // bool.TryParse accepts only "true" or "false", ignoring case and surrounding
                // spaces; a missing attribute or any other text such as "1" or "sim" fails the
                // parse.
                var success = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.SetExpect100Continue), out SetExpect100Continue);
                if (!success)
                {
                    // TryParse already writes false on failure; the explicit assignment and the
                    // error log keep a bad configuration from failing construction.
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        /// <summary>
        /// Generic entry point for a lot; it adds only an NDC context and a log line, and the
        /// result is exactly what RecepcionarLoteRpsTxtV2 returns.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método EloTechV201.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Builds the cancellation request XML for one NFS-e and returns it as text instead of
        /// sending it; on any exception it returns a serialized RetNfseEasy error with code -1015,
        /// so callers must tell the two results apart by content.
        /// </summary>
        internal override string CancelarNfseEloTech(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numeroNfse, string chaveAcesso, string codCancelamento, string certFileNameOrThumbPrint, string senhaCert, string senhaWs)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseV2 - ws.CancelarNfse()"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método EloTechV201.CancelarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    // Requester document type is chosen from the digit count after stripping ".",
                    // "-" and "/": "12.345.678/0001-90" becomes 14 digits and is tagged Cnpj,
                    // while an 11-digit value is tagged Cpf.
                    var objEnvio = new Modelo.CancelarNfseEnvio()
                    {
                        Pedido = new Modelo.tcPedidoCancelamento()
                        {
                            InfPedidoCancelamento = new Modelo.tcInfPedidoCancelamento()
                            {
                                Numero = numeroNfse,
                                ChaveAcesso = chaveAcesso,
                            }
                        },
                        IdentificacaoRequerente = new Modelo.tcIdentificacaoRequerente()
                        {
                            CpfCnpj = new Modelo.tcCpfCnpj()
                            {
                                Item = cnpj,
                                ItemElementName = FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11 ? Modelo.ItemChoiceType.Cnpj : Modelo.ItemChoiceType.Cpf
                            },   
                            InscricaoMunicipal = inscricaoEmissor,
                            Senha = senhaWs,
                            Homologa = !Main.Ambiente.StartsWith("P")
                        }
                    };

                    // The cancellation code is optional; when it is null or empty,
                    // CodigoCancelamento stays at its default and no conversion runs.
                    if (!string.IsNullOrEmpty(codCancelamento))
                    {
                        objEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento = ConvertUtils.GetUltimoSbyte(codCancelamento);
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");

                    // The serialized text is then passed through RemoverNamespaceW3C with the root
                    // element name "CancelarNfseEnvio" before it is logged and returned.
                    var retorno = XmlUtils.Serialize(objEnvio);

                    retorno = XmlUtils.RemoverNamespaceW3C(retorno, "CancelarNfseEnvio");

                    ProjetoBase.Log.Debug(string.Format("Protocolo de Cancelamento: {0}{1}", Environment.NewLine, retorno));

                    return retorno;
                }
                catch (Exception ex)
                {
                    // The extracted message and stack trace go into the returned error, while the
                    // log receives the exception itself.
                    var errorMsg = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em ws.CancelarNfseV2().", ex);
                    // The error is stored in the per-thread RetNfseEasy field as well as returned,
                    // so later code on this thread can read the same message.
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", errorMsg);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs on every exit path, both after the XML is returned and after the error
                    // is built.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Echoes the municipality code and the text back in a formatted message, with no parsing
        /// or remote work.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método EloTechV201.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                return string.Format("Método chamado EloTechV201.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        /// <summary>
        /// Turns an XML document into the protocol text produced by
        /// ProtocoloEloTechV201.GetProtocolo; when that throws, the logged error includes the whole
        /// received XML.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método EloTechV201.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try
                {
                    return ProtocoloEloTechV201.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error(string.Format("[EloTechV201] Erro em ws.ConverterXml2Txt().{0}--> Erro na analise do documento XML recebido. Verifique se" +
                        " o documento informado está correto. {0}Codigo Municipio: [{1}], {0}XML Recebido: {2}", Environment.NewLine, codIbgeMunicipio, xml), ex);

                    var erroMsg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    // Unlike the lot and cancel paths, this failure is returned through
                    // MsgErrToStringTxt, a text form of the error rather than serialized XML, with
                    // code -1031.
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", erroMsg);
                    return RetNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// Main lot flow: parse the text lot, map it to the synchronous send model, serialize it
        /// and return the XML text; any exception becomes a -1037 error that names the last reached
        /// step.
        /// </summary>
        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método EloTechV201.RecepcionarLoteRpsTxtV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                // Because posicaoCodigo is passed as an out argument, the callees write straight
                // into this local, so it still holds their last label when an exception is thrown
                // partway through mapping.
                var posicaoCodigo = string.Empty;
                try
                {
                    // GerarLoteRps returns either a parsed lot object or an already serialized
                    // error string; the string case is returned unchanged to the caller.
                    var loteRps = GerarLoteRps(out posicaoCodigo, conteudoLoteTxt);
                    if (loteRps is string)
                        return (string)loteRps;

                    ProjetoBase.Log.Debug("Inicializando objeto (Sincrono)");

                    // The returned lot is cast to Lote here; if the object is not a Lote, the cast
                    // throws and the catch below reports the failure with the current
                    // posicaoCodigo.
                    var objEnvio = InicializarGenericoSincrono(out posicaoCodigo, (Lote)loteRps);

                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    posicaoCodigo = "Inicia serialização do lote.";

                    // Serialization writes to a MemoryStream; GerarLoteRpsXml rewinds that stream
                    // and reads it into the returned string.
                    return GerarLoteRpsXml(XmlUtils.SerializeToXmlStream(objEnvio));
                }
                catch (Exception ex)
                {
                    // Example: when a PIS value fails to parse, the message starts with "Erro em
                    // RecepcionarLoteRpsTxtV2: [Valor PIS]. ", followed by the exception message
                    // and stack trace.
                    var errorMsg = string.Format("Erro em RecepcionarLoteRpsTxtV2: [{0}]. ", posicaoCodigo);
                    errorMsg += MessageUtils.ExtractMessageAndStackTrace(ex);
                    
                    ProjetoBase.Log.Error("Erro em (EloTechV201) ws.RecepcionarLoteRpsTxtV2().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", errorMsg);
                    return RetNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Inicializa o modelo do Rps Sincrono
        /// </summary>
        private Modelo.EnviarLoteRpsSincronoEnvio InicializarGenericoSincrono(out string posicaoCodigo, Lote loteRps)
        {
            // Each label assigned below marks the step about to run, so an exception is reported
            // against the field that caused it.
            posicaoCodigo = "Informações Lote";

            var objEnvio = new Modelo.EnviarLoteRpsSincronoEnvio();

            var identificacaoRequerente = new Modelo.tcIdentificacaoRequerente()
            {
                CpfCnpj = new Modelo.tcCpfCnpj()
            };

            posicaoCodigo = "Informações Prestador: [CPF ou CNPJ]";

            // The document type is decided by the length of the value as received: more than 11
            // characters is tagged Cnpj, otherwise Cpf.
            identificacaoRequerente.CpfCnpj.Item = loteRps.CpfCnpjRemetente;
            identificacaoRequerente.CpfCnpj.ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? Modelo.ItemChoiceType.Cnpj : Modelo.ItemChoiceType.Cpf;
            posicaoCodigo = "Informações Prestador: [Insc. Prestador]";
            identificacaoRequerente.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;

            posicaoCodigo = "Informações Prestador: [Senha]";
            identificacaoRequerente.Senha = loteRps.Autenticacao.Senha;
            // The requester is flagged as homologation unless Main.Ambiente starts with "P"; for
            // example, a value starting with "H" gives Homologa = true.
            identificacaoRequerente.Homologa = !Main.Ambiente.StartsWith("P");
            objEnvio.IdentificacaoRequerente = identificacaoRequerente;

            var itensLote = new Modelo.tcLoteRps();
            posicaoCodigo = "Informações Prestador: [Num. Lote]";
            itensLote.NumeroLote = loteRps.Numero;
            // The declared RPS count comes from the same list that InicializarGenerico walks, so
            // it matches the array length it returns.
            itensLote.QuantidadeRps = loteRps.ListaRps.Count;
            // This call replaces posicaoCodigo with its own labels, so after it returns the label
            // reflects the last RPS step, not "Num. Lote".
            itensLote.ListaRps = InicializarGenerico(out posicaoCodigo, loteRps);

            objEnvio.LoteRps = itensLote;

            return objEnvio;
        }

        /// <summary>
        /// Inicializa objeto do Rps Generico
        /// </summary>
        private Modelo.tcDeclaracaoPrestacaoServico[] InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            // Maps each RPS in the lot, in list order, onto one declaration element; the index i
            // keeps array position matched with list position.
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";

            // The array is sized from the list count up front, and every slot is filled at the end
            // of one loop pass.
            var tcRps = new Modelo.tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];

            var i = 0;

            foreach (Rps rps in loteRps.ListaRps)
            {
                // The logged RPS number is 1-based, so the first RPS is logged as "1" while it
                // sits at index 0.
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (i + 1) + ".");

                var tcRpsValor = new Modelo.tcDeclaracaoPrestacaoServico();

                var informeRps = new Modelo.tcInfDeclaracaoPrestacaoServico();
                tcRpsValor.InfDeclaracaoPrestacaoServico = informeRps;

                var tInfRps = new Modelo.tcInfRps();

                informeRps.Rps = tInfRps;

                tInfRps.IdentificacaoRps = new Modelo.tcIdentificacaoRps
                    {
                        Numero = rps.Numero,
                        Serie = rps.Serie,
                        Tipo = ConvertUtils.GetSbyte(rps.Tipo)
                    };

                posicaoCodigo = "Data de Emissão";
                // Emission date is required in practice: DateTime.Parse throws on null or empty,
                // and under en-US a slash date is read month first.
                tInfRps.DataEmissao = DateTime.Parse(rps.DataEmissao);

                posicaoCodigo = "Status";
                tInfRps.Status = ConvertUtils.GetSbyte(rps.Status);


                posicaoCodigo = "Competência";
                // Competence is optional; blank or whitespace-only text leaves it unset.
                if (!string.IsNullOrWhiteSpace(rps.DataCompetencia))
                    informeRps.Competencia = DateTime.Parse(rps.DataCompetencia);

                posicaoCodigo = "RegimeEspecialTributacao";

                // Both an empty value and "0" leave the special regime omitted, because
                // RegimeEspecialTributacaoSpecified stays false; only other values, for example
                // "1", are converted and emitted.
                if (!String.IsNullOrEmpty(rps.RegimeEspecialTributacao) && rps.RegimeEspecialTributacao != "0")
                {
                    informeRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    informeRps.RegimeEspecialTributacaoSpecified = true;
                }

                var incentivadorFiscal = rps.IncentivadorCulturalFiscal;
                // Only "S" or "1" map to 1; any other value, including null or empty, maps to 2.
                informeRps.IncentivoFiscal = (sbyte)((incentivadorFiscal == "S" || incentivadorFiscal == "1") ? 1 : 2);

                tInfRps.Status = ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RpsSubstituida";
                // A substituted RPS block is built only when a substituted number is present;
                // series and type are copied without their own checks.
                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    tInfRps.RpsSubstituido = new Modelo.tcIdentificacaoRps
                    {
                        Numero = rps.NumSubstituido,
                        Serie = rps.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubstituido)
                    };
                }

                // Values starts empty and the item array is sized to the RPS item count; each
                // optional amount below is emitted only when its Specified flag is set.
                informeRps.Servico = new Modelo.tcDadosServico
                    {
                        Valores = new Modelo.tcValoresDeclaracaoServico(),
                        ListaItensServico = new Modelo.tcItemServico[rps.ItensServico.Count]
                    };

                posicaoCodigo = "Valor Serviços";

                // ValorServicos has no Specified flag here; an empty source leaves it at its
                // default of 0.
                if (!string.IsNullOrEmpty(rps.Valores.ValorServicos))
                    informeRps.Servico.Valores.ValorServicos = decimal.Parse(rps.Valores.ValorServicos);

                // The optional amounts all follow one pattern: skip null or empty text, otherwise
                // parse with decimal.Parse under the thread culture and mark the amount as
                // present.
                if (!string.IsNullOrEmpty(rps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    informeRps.Servico.Valores.ValorDeducoes = decimal.Parse(rps.Valores.ValorDeducoes);
                    informeRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    informeRps.Servico.Valores.ValorPis = decimal.Parse(rps.Valores.ValorPis);
                    informeRps.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    informeRps.Servico.Valores.ValorCofins = decimal.Parse(rps.Valores.ValorCofins);
                    informeRps.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    informeRps.Servico.Valores.ValorInss = decimal.Parse(rps.Valores.ValorInss);
                    informeRps.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    informeRps.Servico.Valores.ValorIr = decimal.Parse(rps.Valores.ValorIr);
                    informeRps.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    informeRps.Servico.Valores.ValorCsll = decimal.Parse(rps.Valores.ValorCsll);
                    informeRps.Servico.Valores.ValorCsllSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    informeRps.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.Valores.OutrasRetencoes);
                    informeRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    informeRps.Servico.Valores.Aliquota = decimal.Parse(rps.Valores.Aliquota);
                    informeRps.Servico.Valores.AliquotaSpecified = true;
                }

                // Every item receives the RPS-level list code and CNAE; only the description and
                // the amounts come from the item itself.
                posicaoCodigo = "Itens Serviço";

                for (int x = 0; x < rps.ItensServico.Count; x++)
                {
                    var itemServico = rps.ItensServico[x];

                    informeRps.Servico.ListaItensServico[x] = new Modelo.tcItemServico();
                    informeRps.Servico.ListaItensServico[x].ItemListaServico = rps.ItemListaServico;
                    // Convert.ToInt32 returns 0 for a null CNAE but throws on an empty or
                    // non-numeric string, and that error is labeled "Itens Serviço".
                    informeRps.Servico.ListaItensServico[x].CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    informeRps.Servico.ListaItensServico[x].Descricao = itemServico.DiscriminacaoServico;

                    if (!string.IsNullOrEmpty(itemServico.Tributavel))
                    {
                        posicaoCodigo = "Item Serviço - Tributavel";
                        informeRps.Servico.ListaItensServico[x].Tributavel = Convert.ToSByte(itemServico.Tributavel);
                    }

                    if (!string.IsNullOrEmpty(itemServico.Quantidade))
                    {
                        posicaoCodigo = "Item Serviço - Quantidade";
                        informeRps.Servico.ListaItensServico[x].Quantidade = decimal.Parse(itemServico.Quantidade);
                    }

                    if (!string.IsNullOrEmpty(itemServico.ValorUnitario))
                    {
                        posicaoCodigo = "Item Serviço - ValorUnitario";
                        informeRps.Servico.ListaItensServico[x].ValorUnitario = decimal.Parse(itemServico.ValorUnitario);
                    }

                    if (!string.IsNullOrEmpty(itemServico.Desconto))
                    {
                        posicaoCodigo = "Item Serviço - Desconto";
                        informeRps.Servico.ListaItensServico[x].ValorDesconto = decimal.Parse(itemServico.Desconto);
                    }

                    if (!string.IsNullOrEmpty(itemServico.ValorTotal))
                    {
                        posicaoCodigo = "Item Serviço - ValorTotal";
                        // The item's ValorTotal source field fills the ValorLiquido element.
                        informeRps.Servico.ListaItensServico[x].ValorLiquido = decimal.Parse(itemServico.ValorTotal);
                    }
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    informeRps.Servico.Valores.ValorIss = decimal.Parse(rps.Valores.ValorIss);
                    informeRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    informeRps.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.Valores.DescontoCondicionado);
                    informeRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    informeRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.Valores.DescontoIncondicionado);
                    informeRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // IssRetido is mandatory: null, empty or non-numeric text fails TryParse, and the
                // thrown exception reaches the caller as a -1037 error labeled "Iss Retido".
                posicaoCodigo = "Iss Retido";
                sbyte issRetido;

                if (!sbyte.TryParse(rps.IssRetido, out issRetido))
                {
                    ProjetoBase.Log.Error("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                    throw new Exception("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                }

                informeRps.Servico.IssRetido = issRetido;

                if (!string.IsNullOrEmpty(rps.ItemListaServico))
                    informeRps.Servico.ListaItensServico[0].ItemListaServico = rps.ItemListaServico;

                if (!string.IsNullOrEmpty(rps.ResponsavelRetencao))
                {
                    posicaoCodigo = "Responsável retenção";
                    informeRps.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rps.ResponsavelRetencao);
                    informeRps.Servico.ResponsavelRetencaoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Discriminacao))
                    informeRps.Servico.Discriminacao = rps.Discriminacao;

                // The municipality code is set only for non-blank text; whitespace-only input is
                // skipped, not parsed.
                if (!string.IsNullOrWhiteSpace(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    informeRps.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }

                if (!string.IsNullOrEmpty(rps.CodigoPais))
                    informeRps.Servico.CodigoPais = rps.CodigoPais;

                // sbyte.Parse has no emptiness check here, so a missing ExigibilidadeIss throws
                // and is reported as "ExigibilidadeIss".
                posicaoCodigo = "ExigibilidadeIss";
                informeRps.Servico.ExigibilidadeISS = sbyte.Parse(rps.NaturezaOperacaoExigibilidadeIss);

                if (!string.IsNullOrWhiteSpace(rps.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência";
                    informeRps.Servico.MunicipioIncidencia = Convert.ToInt32(rps.MunicipioIncidencia);
                }

                if (!string.IsNullOrEmpty(rps.NumeroProcesso))
                    informeRps.Servico.NumeroProcesso = rps.NumeroProcesso;

                posicaoCodigo = "Dados do prestador";
                // The loop body only runs when the list has at least one entry, so First() always
                // has an element to return; the provider data of the first RPS is reused for every
                // RPS in the lot.
                var rpsPadrao = loteRps.ListaRps.First();

                // Provider identity comes from the lot header, while contact and address come from
                // the first RPS; an empty trade name falls back to the lot's company name.
                informeRps.DadosPrestador = new Modelo.tcDadosPrestador()
                    {
                        IdentificacaoPrestador = new Modelo.tcIdentificacaoPrestador()
                        {
                            CpfCnpj = new Modelo.tcCpfCnpj()
                            {
                                Item = loteRps.CpfCnpjRemetente,
                                ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? Modelo.ItemChoiceType.Cnpj : Modelo.ItemChoiceType.Cpf,
                            },
                            InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente
                        },
                        RazaoSocial = loteRps.RazaoSocialRemetente,
                        NomeFantasia = !string.IsNullOrEmpty(rpsPadrao.Prestador.NomeFantasiaPrestador) ? rpsPadrao.Prestador.NomeFantasiaPrestador : loteRps.RazaoSocialRemetente,
                        Contato = new Modelo.tcContato
                        {
                            Email = rpsPadrao.Prestador.EmailPrestador,
                            Telefone = rpsPadrao.Prestador.TelefoneCompletoPrestador,

                        },
                        Endereco = new Modelo.tcEndereco()
                        {
                            Bairro = rpsPadrao.Prestador.BairroPrestador,
                            Cep = rpsPadrao.Prestador.CepPrestador,
                            CidadeNome = rpsPadrao.Prestador.NomeMunicipioPrestador,
                            CodigoMunicipio = !string.IsNullOrEmpty(rpsPadrao.Prestador.CodigoMunicipioPrestador) ? int.Parse(rpsPadrao.Prestador.CodigoMunicipioPrestador) : 0,
                            CodigoMunicipioSpecified = !string.IsNullOrEmpty(rpsPadrao.Prestador.CodigoMunicipioPrestador),
                            Endereco = rpsPadrao.Prestador.EnderecoPrestador,
                            Numero = rpsPadrao.Prestador.NumeroEnderecoPrestador,
                            Complemento = rpsPadrao.Prestador.ComplementoPrestador,
                            Uf = rpsPadrao.Prestador.UfPrestador,
                        }
                    };

                // The buyer element is always created, even when every buyer field is empty; its
                // sub-blocks are created only when their source fields have values.
                informeRps.Tomador = new Modelo.tcDadosTomador();

                if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
                    informeRps.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;

                // The identification block is created if either the document or the municipal
                // registration is present, and each of the two fields is then filled only when it
                // has a value.
                if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) ||
                    !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    informeRps.Tomador.IdentificacaoTomador = new Modelo.tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        informeRps.Tomador.IdentificacaoTomador.CpfCnpj = new Modelo.tcCpfCnpj();
                        informeRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = rps.Tomador.CpfCnpjTomador;
                        // As for the provider, the document type follows the raw length: more than
                        // 11 characters gives Cnpj.
                        informeRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = informeRps.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11 ? Modelo.ItemChoiceType.Cnpj : Modelo.ItemChoiceType.Cpf;
                    }

                    if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                        informeRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
                }

                // The buyer address exists only when the street is given; number and state are
                // then copied without their own checks, and the municipality code is parsed and
                // marked present only when it is non-empty.
                if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    informeRps.Tomador.Endereco = new Modelo.tcEndereco()
                    {
                        Endereco = rps.Tomador.EnderecoTomador,
                        Numero = rps.Tomador.NumeroEnderecoTomador
                    };

                    if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
                        informeRps.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador))
                        informeRps.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        informeRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.Tomador.CodigoMunicipioTomador);
                        informeRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    informeRps.Tomador.Endereco.Uf = rps.Tomador.UfTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoPaisTomador))
                        informeRps.Tomador.Endereco.CodigoPais = rps.Tomador.CodigoPaisTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        informeRps.Tomador.Endereco.Cep = rps.Tomador.CepTomador;
                    }
                }

                // Contact is created only if an email or a phone is present, so an RPS without
                // both emits no contact element.
                if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) ||
                    !string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                {
                    informeRps.Tomador.Contato = new Modelo.tcContato();

                    if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador))
                        informeRps.Tomador.Contato.Email = rps.Tomador.EmailTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                        informeRps.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                }

                // The intermediary is emitted when any of name, document or registration is
                // present; its identification block is created in every such case, even when only
                // the name was given.
                if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial) ||
                    !string.IsNullOrEmpty(rps.Intermediario.CpfCnpj) ||
                    !string.IsNullOrEmpty(rps.Intermediario.Inscricao))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    informeRps.Intermediario = new Modelo.tcDadosIntermediario();

                    if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
                        informeRps.Intermediario.RazaoSocial = rps.Intermediario.RazaoSocial;

                    informeRps.Intermediario.IdentificacaoIntermediario = new Modelo.tcIdentificacaoIntermediario();

                    if (!string.IsNullOrEmpty(rps.Intermediario.Inscricao))
                        informeRps.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rps.Intermediario.Inscricao;

                    if (!string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        informeRps.Intermediario.IdentificacaoIntermediario.CpfCnpj = new Modelo.tcCpfCnpj();
                        informeRps.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = rps.Intermediario.CpfCnpj;
                        informeRps.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = informeRps.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item.Length > 11 ? Modelo.ItemChoiceType.Cnpj : Modelo.ItemChoiceType.Cpf;
                    }
                }

                // Civil construction data is added only when a work code exists; the ART is copied
                // as received, even when empty.
                if (!string.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";

                    informeRps.ConstrucaoCivil = new Modelo.tcDadosConstrucaoCivil()
                    {
                        Art = rps.CcArt,
                        CodigoObra = rps.CcCodigoObra
                    };
                }

                // The slot is filled only after every field of this RPS mapped without error, so
                // an exception leaves the method with no partially filled array returned.
                tcRps[i] = tcRpsValor;

                i++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            return tcRps;
        }

        /// <summary>
        /// Gera o objeto do Lote RPS
        /// </summary>
        private object GerarLoteRps(out string posicaoCodigo, string conteudoLoteTxt)
        {
            // A lot whose text starts with "GN" goes through the generic parser, and anything else
            // goes through the ABRASF parser; both parsers report failure through their return
            // value and write the error into the per-thread RetNfseEasy field.
            var gn = conteudoLoteTxt.StartsWith("GN");
            posicaoCodigo = "Iniciando validação de dados.";

            if (gn)
            {
                Lote loteRps;
                if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out RetNfseEasy))
                {
                    // On a parse failure, the error filled in by the parser is serialized and
                    // returned as a string, which RecepcionarLoteRpsTxtV2 detects with its
                    // is-string check.
                    return RetNfseEasy.SerializeToXml();
                }

                return loteRps;
            }

            LoteRpsAbrasf loteRpsAbrasf;
            if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out RetNfseEasy))
            {
                return RetNfseEasy.SerializeToXml();
            }

            // The ABRASF branch returns a LoteRpsAbrasf instance, which the caller then casts to
            // Lote.
            return loteRpsAbrasf;
        }

        /// <summary>
        /// Gera o XML do Lote RPS
        /// </summary>
        private string GerarLoteRpsXml(MemoryStream ms)
        {
            ms.Flush();
            // The serializer leaves the position at the end of the written data; without rewinding
            // to 0, ReadToEnd would return an empty string.
            ms.Position = 0;

            var sr = new StreamReader(ms);
            string retorno = sr.ReadToEnd();

            // Closing the reader also closes the underlying stream, so the following ms.Close()
            // acts on a stream that is already closed.
            sr.Close();
            ms.Close();

            return retorno;
        }
    }
}
