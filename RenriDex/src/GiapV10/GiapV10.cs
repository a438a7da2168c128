/*
 * Builds and sends NFS-e requests for the GiapV10 web service. Each send or cancel call turns its
 * input into an `nsGiapV10.Nfse` object, serializes it to XML, and passes it to the `run`
 * operation of a `wsnfsehomologa` client with a token and an operation code. The raw reply string
 * is returned to the caller. Certificate validation is overridden before any network work and
 * restored in a `finally` block, so every exit path, including early returns, restores it.
 * Failures come back as a serialized `RetNfseEasy` XML message instead of an exception. The
 * message object lives in a thread-static field that each call overwrites.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using SharedUtils;
using RenriDex.wsGiapV10;

namespace RenriDex.GiapV10
{
    /// <summary>
    /// Implements the `Implementacao` operations for this provider. The query operation is answered
    /// with a fixed error, and only send and cancel reach the web service.
    /// </summary>
    class GiapV10 : Implementacao
    {
        /// <summary>
        /// Each thread sees its own copy, so concurrent calls on different threads do not overwrite
        /// each other's message. `TabelaDados` writes into it through its out parameters when
        /// parsing a lot fails.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// Static, so it is shared by every instance and thread. Whichever constructor ran last
        /// decides the value used by later calls.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        public GiapV10(string codIbgeMunicipio)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("GiapV10"))
            {
                // The culture change stays on the calling thread after the constructor returns.
                // Later `DateTime.Parse` calls in the initializers read dates under en-US rules if
                // they run on this thread.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                // especificar o padrão americano para o SDK de assinatura digital e outros tipos de exceptions.
                Log.Debug(String.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // Lendo se é para setar o Expect100Continue, parâmetro do arquivo municipio.config.
                bool success = Boolean.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.expect100), out SetExpect100Continue);
                // A missing or non-boolean `expect100` value makes `TryParse` fail. The code then
                // falls back to false and logs the error instead of throwing.
                if (!success)
                {
                    SetExpect100Continue = false;
                    Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        /// <summary>
        /// Ignores every argument and always returns the serialized -1038 message, so no request is
        /// made to the provider.
        /// </summary>
        internal override string ConsultarNfseGenerico(
                                string codIbgeMunicipio,
                                string cnpjEmissor,
                                string inscricaoEmissor,
                                string numNfse,
                                string dataInicial,
                                string dataFinal,
                                string cnpjTomador,
                                string inscricaoTomador,
                                string cnpjIntermediario,
                                string inscricaoIntermediario,
                                string razaoSocialIntermediario,
                                string certFileNameOrThumbPrint,
                                string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|",
                    "Caso necessite, acione o suporte da Mivilia, infelizmente, o sistema GiapV10 não possui este método e nem a maioria existente no modelo Abrasf.");
                return retNfseEasy.SerializeToXml();
            }
        }

        //Submit ws implementation
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                Log.Debug(String.Format("Entrando no método GiapV10.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                // Set by the initializer through its out parameter just before it parses the
                // emission date, and appended to the log in the general catch. It stays empty if
                // the failure happens before that point. It stays "DataEmissao" for any failure
                // after it, including the city split.
                string posCodigo = string.Empty;

                try
                {
                    // Must run before the client call. The `finally` block restores it even when
                    // the method returns early because the lot text did not parse.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    LoteRpsAbrasf lote = new LoteRpsAbrasf();
                    Lote loteGen = new Lote();

                    // A "GN" prefix selects the generic layout, and anything else is parsed as
                    // Abrasf. A null `conteudoLoteTxt` throws here and ends in the -1032 message.
                    var ehGenerico = conteudoLoteTxt.StartsWith("GN");

                    // Only the first RPS of the parsed lot is sent. The remaining RPS are not used
                    // by this method.
                    if (ehGenerico)
                    {
                        // On a parse failure `TabelaDados` has already filled `retNfseEasy`
                        // through its out parameter, so that message is what gets returned.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteGen, out retNfseEasy)) return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out lote, out retNfseEasy)) return retNfseEasy.SerializeToXml();
                    }

                    // Inicializando o objeto que representa a mensagem do web service específico do fornecedor.
                    nsGiapV10.Nfse providerNfse = ehGenerico
                        ? InicilizarGenerico(loteGen.ListaRps.FirstOrDefault(), out posCodigo, codIbgeMunicipio)
                        : InicilizarAbrasf(lote.ListaRps.FirstOrDefault(), out posCodigo, codIbgeMunicipio);

                    //serializando
                    MemoryStream msProviderSchema = XmlUtils.SerializeToStreamSimpleXml(providerNfse);
                    // The stream position is left at its end after serialization. Rewinding to 0
                    // is what lets `ReadToEnd` return the XML instead of an empty string.
                    msProviderSchema.Flush();
                    msProviderSchema.Position = 0;
                    StreamReader srProviderSchema = new StreamReader(msProviderSchema);
                    string xmlContent = srProviderSchema.ReadToEnd();
                    srProviderSchema.Close();
                    msProviderSchema.Close();

                    Log.Debug("XML gerado: " + xmlContent);

                    // The client endpoint is resolved per municipality code.
                    var client = WsHelper.GetWebService<wsnfsehomologa>(codIbgeMunicipio);

                    Log.Debug("Iniciando chamada ao Web Service (GiapV10) ws.EnviarLoteGenerico().");

                    // A non-blank `Autenticacao.Token` in the generic lot takes precedence, and
                    // otherwise `certFileNameOrThumbPrint` is sent as the token. In the Abrasf
                    // branch `loteGen` is never filled from the input, so the token comes only
                    // from the freshly constructed `Lote`'s defaults.
                    var token = !(loteGen.Autenticacao == null || String.IsNullOrWhiteSpace(loteGen.Autenticacao.Token)) ? loteGen.Autenticacao.Token : certFileNameOrThumbPrint;
                    // Operation code "5" is the same value both initializers write into
                    // `EmissaoNota.Operacao`.
                    string result = client.run(token, xmlContent, "5");
                    
                    
                    Log.Debug(String.Format("Retorno do ws.EnviarLoteGenerico(): {0}{1}", Environment.NewLine, result));
                    // The provider's reply is returned unchanged and is not wrapped in a
                    // `RetNfseEasy`.
                    return result;
                }
                catch (WebException ex)
                {
                    // `WebException` derives from `Exception`, so this catch must stay before the
                    // general one to get the network-specific -1026 code.
                    string errMessage = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (GiapV10) ws.EnviarLoteGenerico().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", errMessage);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // Any other failure, including null fields, a bad date, or a city setting
                    // without '/', becomes -1032. The log line carries the `posCodigo` checkpoint.
                    string errMessage = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (GiapV10) ws.EnviarLoteGenerico():" + posCodigo, ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", errMessage);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }


        /// <summary>
        /// Sends a cancellation with operation code "4". The request `Nfse` carries only
        /// `CancelaNota`, and `EmissaoNota` is left unset.
        /// </summary>
        internal override string CancelarNfseGiap(
                            string codIbgeMunicipio,
                            string cnpj,
                            string inscricao,
                            string numRps,
                            string numNFSe,
                            string codCancelamento,
                            string operacao,
                            string token,
                            string certFileNameOrThumbPrint,
                            string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseGiap"))
            {
                Log.Debug(String.Format("Entrando no método GiapV10.CancelarNfseGiap(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Inicializando o objeto que representa a mensagem do web service específico do fornecedor.
                    nsGiapV10.Nfse providerNfse = new nsGiapV10.Nfse();
                    // The reason code, operation, and identifiers are copied as given, without
                    // validation or conversion.
                    nsGiapV10.CancelaNota provCanc = new nsGiapV10.CancelaNota();
                    provCanc.CodigoMotivo = codCancelamento;
                    provCanc.InscricaoMunicipal = inscricao;
                    provCanc.NumeroNota = numNFSe;
                    provCanc.NumeroRps = numRps;
                    provCanc.Operacao = operacao;
                    providerNfse.CancelaNota = provCanc;

                    //serializando
                    MemoryStream msProviderSchema = XmlUtils.SerializeToStreamSimpleXml(providerNfse);
                    msProviderSchema.Flush();
                    msProviderSchema.Position = 0;
                    StreamReader srProviderSchema = new StreamReader(msProviderSchema);
                    string xmlContent = srProviderSchema.ReadToEnd();
                    srProviderSchema.Close();
                    msProviderSchema.Close();

                    Log.Debug("XML gerado: " + xmlContent);

                    var client = WsHelper.GetWebService<wsnfsehomologa>(codIbgeMunicipio);

                    // A non-blank `token` argument wins, and otherwise `certFileNameOrThumbPrint`
                    // is used, mirroring the send path.
                    string result = client.run(!String.IsNullOrWhiteSpace(token) ? token : certFileNameOrThumbPrint,
                        xmlContent, "4");

                    Log.Debug(String.Format("Retorno do ws.CancelarNfseGiap(): {0}{1}", Environment.NewLine, result));

                    return result;
                }
                catch (WebException ex)
                {
                    string errMessage = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (GiapV10) ws.CancelarNfseGiap().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", errMessage);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string errMessage = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (GiapV10) ws.CancelarNfseGiap().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", errMessage);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Maps one Abrasf RPS onto the provider's emission message. It receives the first RPS of
        /// the lot, so an empty list passes null and the first dereference throws. Decimal strings
        /// have '.' swapped for ',', so "1234.56" becomes "1234,56". Any null money field throws on
        /// `Replace`.
        /// </summary>
        private static nsGiapV10.Nfse InicilizarAbrasf(RpsAbrasf rpsAbrasf, out string posicaoCodigo, string codIbgeMunicipio)
        {
            nsGiapV10.Nfse nfse = new nsGiapV10.Nfse();
            nsGiapV10.EmissaoNota emissaoNota = new nsGiapV10.EmissaoNota();
            nfse.EmissaoNota = emissaoNota;
            emissaoNota.AliquotaSimplesNascional = rpsAbrasf.Aliquota.Replace('.', ',');
            emissaoNota.CnaeItemLista = rpsAbrasf.CodigoTributacaoMunicipio;
            nsGiapV10.DadosTomador ddosTomador = new nsGiapV10.DadosTomador();
            emissaoNota.DadosTomador = ddosTomador;
            ddosTomador.Bairro = rpsAbrasf.BairroTomador;
            ddosTomador.Cep = rpsAbrasf.CepTomador;
            ddosTomador.Cidade = rpsAbrasf.CodigoMunicipioTomador;
            ddosTomador.Complemento = rpsAbrasf.ComplementoTomador;
            ddosTomador.Email = rpsAbrasf.EmailTomador;
            ddosTomador.Endereco = rpsAbrasf.EnderecoTomador;
            ddosTomador.InscMunicipalTomador = rpsAbrasf.InscricaoTomador;
            ddosTomador.InscricaoEstadual = rpsAbrasf.InscricaoEstadualTomador;
            // More than 11 characters goes to `NumCnpj`, and otherwise to `NumCpf`. An 11-digit
            // value fills only `NumCpf` and a 14-digit value fills only `NumCnpj`, so exactly one
            // of the two is set.
            if (rpsAbrasf.CpfCnpjTomador.Length > 11) ddosTomador.NumCnpj = rpsAbrasf.CpfCnpjTomador;
            else ddosTomador.NumCpf = rpsAbrasf.CpfCnpjTomador;
            ddosTomador.Numero = rpsAbrasf.NumeroEnderecoTomador;
            ddosTomador.RazaoSocial = rpsAbrasf.RazaoSocialTomador;
            ddosTomador.Telefone = rpsAbrasf.TelefoneTomador;
            ddosTomador.Uf = rpsAbrasf.UfTomador;
            // Checkpoint written before parsing so the caller's log can show how far mapping got.
            posicaoCodigo = "DataEmissao";
            // Parsed with the thread's current culture and re-emitted as day/month/four-digit year
            // for `DataCompetencia`.
            var dataConvertida = DateTime.Parse(rpsAbrasf.DataEmissao);
            emissaoNota.DataCompetencia = dataConvertida.ToString("dd/MM/yyyy");
            emissaoNota.DescontosLegais = rpsAbrasf.DescontoIncondicionado.Replace('.', ',');
            emissaoNota.DescricaoObservacao = rpsAbrasf.Discriminacao;
            emissaoNota.IdBloco = rpsAbrasf.Num;
            emissaoNota.InscricaoMunicipal = rpsAbrasf.InscricaoPrestador;
            var issRetido = rpsAbrasf.IssRetido;
            // Only "S" or "1" map to "S". Every other value, including null, "N" and lowercase
            // "s", maps to "N".
            emissaoNota.IssPagoTomadorServico = issRetido == "S" || issRetido == "1" ? "S" : "N";
            // The `cidade` setting is read as "City/UF". For example, "Cidade / GO" gives "Cidade"
            // and "GO" after trimming. Segments after the second are ignored. A value without '/'
            // throws `IndexOutOfRangeException` at the UF line.
            var cidade = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.cidade);

            emissaoNota.NomCidadePrestacao =
                cidade.Split('/')[0].Trim();
            emissaoNota.NomUfPrestacao = cidade.Split('/')[1].Trim();
            emissaoNota.NumeroCnaeAtividade = rpsAbrasf.CodigoCnae;
            // Must match the operation code passed to `client.run` in `EnviarLoteGenerico`.
            emissaoNota.Operacao = "5";
            emissaoNota.ValorCofins = rpsAbrasf.ValorCofins.Replace('.', ',');
            emissaoNota.ValorCssl = rpsAbrasf.ValorCsll.Replace('.', ',');
            emissaoNota.ValorInss = rpsAbrasf.ValorInss.Replace('.', ',');
            emissaoNota.ValorIrrf = rpsAbrasf.ValorIr.Replace('.', ',');
            emissaoNota.ValorNf = rpsAbrasf.ValorServicos.Replace('.', ',');
            emissaoNota.ValorPis = rpsAbrasf.ValorPis.Replace('.', ',');
            return nfse;
        }

        /// <summary>
        /// Same mapping as the Abrasf initializer, but reads the generic RPS through its nested
        /// `Valores`, `Tomador` and `Prestador` objects. A null nested object, or a null RPS from
        /// an empty list, throws.
        /// </summary>
        private static nsGiapV10.Nfse InicilizarGenerico(Rps rps, out string posicaoCodigo, string codIbgeMunicipio)
        {
            nsGiapV10.Nfse nfse = new nsGiapV10.Nfse();
            nsGiapV10.EmissaoNota emissaoNota = new nsGiapV10.EmissaoNota();
            nfse.EmissaoNota = emissaoNota;
            emissaoNota.AliquotaSimplesNascional = rps.Valores.Aliquota.Replace('.', ',');
            emissaoNota.CnaeItemLista = rps.CodigoTributacaoMunicipio;


            emissaoNota.DadosTomador = new nsGiapV10.DadosTomador
            {
                Bairro = rps.Tomador.BairroTomador,
                Cep = rps.Tomador.CepTomador,
                Cidade = rps.Tomador.CodigoMunicipioTomador,
                Complemento = rps.Tomador.ComplementoTomador,
                Email = rps.Tomador.EmailTomador,
                Endereco = rps.Tomador.EnderecoTomador,
                InscMunicipalTomador = rps.Tomador.InscricaoMunicipalTomador,
                InscricaoEstadual = rps.Tomador.InscricaoEstadualTomador,
                Numero = rps.Tomador.NumeroEnderecoTomador,
                RazaoSocial = rps.Tomador.RazaoSocialTomador,
                Telefone = rps.Tomador.TelefoneCompletoTomador,
                Uf = rps.Tomador.UfTomador,
            };
            // Applied after the object initializer with the same rule: more than 11 characters
            // fills `NumCnpj`, otherwise `NumCpf`.
            if (rps.Tomador.CpfCnpjTomador.Length > 11) emissaoNota.DadosTomador.NumCnpj = rps.Tomador.CpfCnpjTomador;
            else emissaoNota.DadosTomador.NumCpf = rps.Tomador.CpfCnpjTomador;
            posicaoCodigo = "DataEmissao";
            var dataConvertida = DateTime.Parse(rps.DataEmissao);
            emissaoNota.DataCompetencia = dataConvertida.ToString("dd/MM/yyyy");
            emissaoNota.DescontosLegais = rps.Valores.DescontoIncondicionado.Replace('.', ',');
            emissaoNota.DescricaoObservacao = rps.Discriminacao;
            emissaoNota.IdBloco = rps.Numero;
            emissaoNota.InscricaoMunicipal = rps.Prestador.InscricaoMunicipalPrestador;
            var issRetido = rps.IssRetido;
            // "S" or "1" give "S", and everything else gives "N".
            emissaoNota.IssPagoTomadorServico = issRetido == "S" || issRetido == "1" ? "S" : "N";
            // Same "City/UF" split as the Abrasf path, with the same failure when the '/' is
            // missing.
            var cidade = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.cidade);

            emissaoNota.NomCidadePrestacao =
                cidade.Split('/')[0].Trim();
            emissaoNota.NomUfPrestacao = cidade.Split('/')[1].Trim();
            emissaoNota.NumeroCnaeAtividade = rps.CodigoCnae;
            // Must match the operation code sent to the service.
            emissaoNota.Operacao = "5";
            emissaoNota.ValorCofins = rps.Valores.ValorCofins.Replace('.', ',');
            emissaoNota.ValorCssl = rps.Valores.ValorCsll.Replace('.', ',');
            emissaoNota.ValorInss = rps.Valores.ValorInss.Replace('.', ',');
            emissaoNota.ValorIrrf = rps.Valores.ValorIr.Replace('.', ',');
            emissaoNota.ValorNf = rps.Valores.ValorServicos.Replace('.', ',');
            emissaoNota.ValorPis = rps.Valores.ValorPis.Replace('.', ',');
            return nfse;
        }

    }
}
