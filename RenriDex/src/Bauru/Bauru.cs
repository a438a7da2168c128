/*
 * Implements the municipal service-invoice operations for one municipality. Each operation turns
 * the program's generic inputs into a call on the generated WebService proxy and returns the reply
 * as an XML string. Sending a batch parses the text batch into a Lote, maps its first RPS into a
 * tcDescricaoRps with InicilizarGenerico and posts it through GerarNota. Querying and cancelling
 * build small request objects from the issuer's numbers and password. Every web call sits between
 * EasySslValidator.OverrideValidation and RestoreValidation and uses the expect100 flag that the
 * constructor reads from configuration. Failures are returned as serialized RetNfseEasy errors,
 * and ConverterXml2Txt hands reply XML to ProtocoloBauru to produce pipe-separated text.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.Threading;
using RenriDex.FrameWork;
using System.Web.Services.Description;
using System.Net;
using SharedUtils;
using RenriDex.wsBauru;
using log4net;
using RenriDex.Entidades.Generico;

namespace RenriDex.Bauru
{
    /// <summary>
    /// Each override logs under its own NDC scope and returns a string on both success and failure,
    /// so callers read errors from the returned document rather than from exceptions.
    /// </summary>
    class Bauru : Implementacao
    {
        #region Atributos

        /// <summary>
        /// Static, so it is shared by every instance, with one value per thread. Each call overwrites it with its
        /// own last error.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy RetNfseEasy = null;
        /// <summary>
        /// Read from the municipality's expect100 setting in the constructor and passed to
        /// EasySslValidator.OverrideValidation before each web call. Unlike RetNfseEasy it is not
        /// thread-static, so one value serves every instance and thread, and the most recent
        /// constructor's value is the one in use.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        #endregion

        #region Construtor
        public Bauru(string codIbgeMunicipio)
        {
            // Tags the constructor's log lines with "Bauru" on the log4net NDC stack; disposing
            // the scope at the end of the using block pops it again.
            using (ThreadContext.Stacks["NDC"].Push("Bauru"))
            {
                // Culture is per thread, so this affects only parsing and formatting done later on
                // the thread that ran the constructor, such as DateTime.TryParse in
                // InicilizarGenerico when it runs on that same thread.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // The attribute arrives as a string and must read true or false, in any letter
                // case, for bool.TryParse to accept it.
                var atributo = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100);
                // TryParse writes straight into the static field and leaves false there when it
                // fails, so for example a value of "yes" yields false and takes the error branch
                // below.
                var setado = bool.TryParse(atributo, out SetExpect100Continue);
                // A missing or unparsable setting is only logged; construction still succeeds,
                // with the flag false.
                if (!setado)
                {
                    SetExpect100Continue = false;
                    Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        #endregion

        #region Metodos Gerar Nota - Enviar Lote - Gerar Protocolo

        /// <summary>
        /// Sends one RPS from a text batch to GerarNota and returns the reply as XML. If
        /// TabelaDados rejects the batch, its RetNfseEasy error is returned without any network
        /// call. Network failures map to code -1026 and any other failure to -1037, and the log for
        /// the latter includes posicao, the field InicilizarGenerico was checking when it threw.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNota"))
            {
                Log.Debug(string.Format("Entrando no método Bauru.GerarNota(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                // Declared outside the try so that the generic catch can log where mapping
                // stopped. It stays empty if the failure happened before InicilizarGenerico
                // assigned it.
                string posicao = string.Empty;
                try
                {
                    // Applied before the batch is parsed so that the finally block's
                    // RestoreValidation pairs with it on every path, including the early return
                    // for an invalid batch.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    Lote loteRps;
                    // When GerarGenerico fails it fills RetNfseEasy with the reason, and that
                    // reason is what gets serialized and returned.
                    if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out RetNfseEasy))
                    {
                        return RetNfseEasy.SerializeToXml();
                    }               

                    // Only the first RPS of the batch is mapped and sent.
                    var rps = InicilizarGenerico(loteRps, senha, out posicao);

                    // This text copy of the request is only logged; the web service receives the
                    // rps object itself.
                    var xmlMemoryStream = XmlUtils.SerializeToStreamSimpleXml(rps);
                    xmlMemoryStream.Flush();
                    // Rewinding to 0 lets ReadToEnd read the whole document from the start,
                    // whatever position serialization left the stream at.
                    xmlMemoryStream.Position = 0;
                    var streamReader = new StreamReader(xmlMemoryStream);
                    var xmlEnvio = streamReader.ReadToEnd();
                    streamReader.Close();
                    xmlMemoryStream.Close();
                    Log.Debug("XML gerado: " + xmlEnvio);

                    var webService = WsHelper.GetWebService<WebService>(codIbgeMunicipio);
                    Log.Debug("Iniciando chamada ao Web Service (Bauru) ws.EnviarLoteGenerico().");
                    tcEstruturaDescricaoErros[] listaMensagemRetorno;
                    var result = webService.GerarNota(rps, out listaMensagemRetorno);
                    // A Resultado of 0 returns the serialized array of tcEstruturaDescricaoErros
                    // messages, and any other value returns the whole result object, so the caller
                    // receives two different XML shapes.
                    var xmlRetornoWs = result.Resultado == 0 ? XmlUtils.Serialize(listaMensagemRetorno) : XmlUtils.Serialize(result);
                    Log.Debug(string.Format("Retorno do ws.GerarNota(): {0}{1}", Environment.NewLine, xmlRetornoWs));
                    return xmlRetornoWs;
                }
                catch (WebException ew)
                {
                    // WebException is caught ahead of the general handler so that network failures
                    // get their own code, -1026, instead of the processing code.
                    var strErrorMessage = MessageUtils.ExtractMessageAndStackTrace(ew);
                    Log.Error("Erro em (Bauru) ws.GerarNota().", ew);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", strErrorMessage);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var strErrorMessage = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (Bauru) ws.GerarNota():" + posicao, ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", strErrorMessage);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs on every exit, including the early return and both catch paths, so the
                    // validation override is undone before the method returns.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #region Métodos Consultar Nota - Consultar Lote - Consultar Situacao Lote

        /// <summary>
        /// Looks up one note for the provider through ConsultarNotaPrestador, using protocolo as
        /// the note number. A null reply becomes the service's message list plus one extra "not
        /// found" message that names that number. Any failure, including a non-integer
        /// inscricaoEmissor or protocolo, returns a -1035 RetNfseEasy document.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNotaPrestador"))
            {
                Log.Debug(string.Format("Entrando no método Bauru.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                // The validation override set below is restored in the finally block on every
                // path.
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var dadosPrestador = new tcDadosPrestador();

                    int result;
                    // The issuer registration becomes the integer ccm. For example "12345" gives
                    // 12345, while "12.345" or a value above int.MaxValue throws here and ends in
                    // the catch below.
                    if (!int.TryParse(inscricaoEmissor, out result)) { throw new Exception("Inscrição estadual inválida. Deve ser um número inteiro."); }
                    dadosPrestador.ccm = result;
                    dadosPrestador.cnpj = cnpj;
                    dadosPrestador.senha = senha;

                    var webService = WsHelper.GetWebService<WebService>(codIbgeMunicipio);
                    Log.Debug("Iniciando chamada ao Web Service (Bauru) ws.ConsultarNotaPrestador().");
                    tcEstruturaDescricaoErros[] listaMsgRetorno;
                    // Unlike the TryParse above, int.Parse throws a FormatException on a
                    // non-numeric protocolo, which the generic catch turns into the -1035 error.
                    var retorno = webService.ConsultarNotaPrestador(dadosPrestador, int.Parse(protocolo), out listaMsgRetorno);
                    string xmlRetorno;
                    if (retorno != null)
                        xmlRetorno = XmlUtils.Serialize(retorno);
                    else
                    {
                        // The returned array is copied into a list so that a message can be
                        // appended; a null array makes ToList throw, which also ends in the -1035
                        // error.
                        var mensagens = listaMsgRetorno.ToList();
                        mensagens.Add(new tcEstruturaDescricaoErros() { DescricaoErro = string.Format("Nota número {0} não encontrada.", protocolo), DescricaoProcesso = "Favor informar o número da nota corretamente." });
                        xmlRetorno = XmlUtils.Serialize(mensagens);
                    }
                    Log.Debug(string.Format("Retorno do ws.ConsultarSituacaoLoteRps(): {0}{1}", Environment.NewLine, xmlRetorno));
                    return xmlRetorno;
                }
                catch (Exception ex)
                {
                    // Every failure here, network errors included, shares code -1035, because this
                    // method has no separate WebException handler.
                    var strErrorMessage = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (Bauru) ws.ConsultarNotaPrestador()", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", strErrorMessage);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #region Cancelar Nfse

        /// <summary>
        /// Cancels one issued note through CancelarNota, sending the issuer number, CNPJ, password,
        /// note number, codCancelamento as the reason, and an empty e-mail. A non-integer
        /// inscricaoEmissor or numNfSe throws before any network call and returns code -1032;
        /// network errors return -1026.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGiap"))
            {
                Log.Debug(string.Format("Entrando no método Bauru.CancelarNfseGiap(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var dadosCancelaNota = new tcDadosCancelaNota();

                    int result;
                    if (!int.TryParse(inscricaoEmissor, out result)) { throw new Exception("Inscrição estadual inválida. Deve ser um número inteiro."); }

                    dadosCancelaNota.ccm = result;
                    dadosCancelaNota.cnpj = cnpj;
                    dadosCancelaNota.senha = senha;

                    int result2;
                    if (!int.TryParse(numNfSe, out result2)) { throw new Exception("Número da nota inválida. Deve ser um número inteiro."); }
                    dadosCancelaNota.nota = result2;
                    dadosCancelaNota.motivo = codCancelamento;
                    dadosCancelaNota.email = "";

                    var webService = WsHelper.GetWebService<WebService>(codIbgeMunicipio);
                    tcEstruturaDescricaoErros[] listaMensagemRetorno;
                    var result3 = webService.CancelarNota(dadosCancelaNota, out listaMensagemRetorno);
                    // Uses the same Resultado rule as EnviarLoteGenerico: 0 returns the message
                    // list, and anything else returns the result object.
                    var xmlRetorno = result3.Resultado == 0 ? XmlUtils.Serialize(listaMensagemRetorno) : XmlUtils.Serialize(result3);
                    Log.Debug(string.Format("Retorno do ws.CancelarNfse(): {0}{1}", Environment.NewLine, xmlRetorno));
                    return xmlRetorno;
                }
                catch (WebException ew)
                {
                    var strErrorMessage = MessageUtils.ExtractMessageAndStackTrace(ew);
                    Log.Error("Erro em (Bauru) ws.CancelarNfse().", ew);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", strErrorMessage);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var strErrorMessage = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (Bauru) ws.CancelarNfse().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", strErrorMessage);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #region Analsiar Xml

        /// <summary>
        /// Converts a reply XML into pipe-separated text through ProtocoloBauru.GetProtocolo. On
        /// failure it logs the full received XML and returns a -1031 message through
        /// MsgErrToStringTxt, so the error comes back as text rather than as XML like the other
        /// methods.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                Log.Debug(string.Format("Entrando no método Bauru.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                try
                {
                    return ProtocoloBauru.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("[Bauru] Erro em ws.ConverterXml2Txt().{0}" +
                            "--> Erro na analise do documento XML recebido. Verifique se " +
                            "o documento informado está correto. {0}" +
                            "Codigo Municipio: [{1}], {0}" +
                            "XML Recebido: {2}", Environment.NewLine, codIbgeMunicipio, xml), ex);

                    var strErrorMessage = MessageUtils.ExtractMessageAndStackTrace(ex);

                    var retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode " +
                                                       "conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", strErrorMessage);
                    return retNfseEasy.MsgErrToStringTxt();
                }                
            }
        }

        #endregion

        #region Montar Mensagens

        /// <summary>
        /// Maps the first RPS of the batch onto a tcDescricaoRps. Before each integer or date
        /// conversion it sets posicaoCodigo to the field name, so a Numero of "A12" throws with
        /// posicaoCodigo = "NumeroRps". Money strings have '.' replaced by ',', so "1500.75" is
        /// sent as "1500,75", and null values stay null. The senha argument is used unless it is
        /// null, empty or whitespace, in which case the batch's Autenticacao.Senha is used.
        /// </summary>
        private static tcDescricaoRps InicilizarGenerico(Lote loteRps, string senha, out string posicaoCodigo)
        {          

            // First throws InvalidOperationException on an empty ListaRps; the caller then reports
            // -1037 with posicao still empty.
            var rps = loteRps.ListaRps.First();
            var retorno = new tcDescricaoRps
            {
                ccm = rps.Prestador.InscricaoMunicipalPrestador,
                cnpj = rps.Prestador.CpfCnpjPrestador,
                senha = (!string.IsNullOrWhiteSpace(senha) ? senha : loteRps.Autenticacao.Senha),
                aliquota_simples = rps.Valores.Aliquota != null ? rps.Valores.Aliquota.Replace(".", ",") : null
            };

            posicaoCodigo = "ItemListaServico";
            int result;
            if (!int.TryParse(rps.ItemListaServico, out result)) { throw new Exception("Item lista de serviço deve ser um inteiro."); }
            posicaoCodigo = "Atividade(CNAE)";
            int result2;
            if (!int.TryParse(rps.CodigoCnae, out result2)) { throw new Exception("Atividade deve ser um inteiro."); }


            retorno.servico = result;
            retorno.id_atividade = result2;
            retorno.situacao = rps.Situacao;
            // valor takes the net value ValorLiquidoNfse, while base below takes BaseCalculo.
            retorno.valor = rps.Valores.ValorLiquidoNfse != null ? rps.Valores.ValorLiquidoNfse.Replace(".", ",") : null;
            retorno.@base = rps.Valores.BaseCalculo != null ? rps.Valores.BaseCalculo.Replace(".", ",") : null;
            retorno.descricaoNF = rps.Discriminacao;

            posicaoCodigo = "TipoTomador";
            int result3;
            // A non-numeric type throws with the list of accepted codes 1 to 5. A numeric value
            // outside that range is not checked here and is passed through as it is.
            if (!int.TryParse(rps.Tomador.TipoTomador, out result3))
            {
                var mensagem = "Tipo do tomador deve ser (Manual Bauru):" + Environment.NewLine;
                mensagem += "1 – PFNI (Somente com Autorização da Prefeitura)" + Environment.NewLine;
                mensagem += "2 – Pessoa Física" + Environment.NewLine;
                mensagem += "3 – Jurídica do Município" + Environment.NewLine;
                mensagem += "4 – Jurídica de Fora" + Environment.NewLine;
                mensagem += "5 – Jurídica de Fora do País." + Environment.NewLine;
                throw new Exception(mensagem);
            }
            posicaoCodigo = "Tomador";
            retorno.tomador_tipo = result3;
            retorno.tomador_cnpj = rps.Tomador.CpfCnpjTomador;
            retorno.tomador_email = rps.Tomador.EmailTomador;
            retorno.tomador_ie = rps.Tomador.InscricaoEstadualTomador;
            retorno.tomador_im = rps.Tomador.InscricaoMunicipalTomador;
            retorno.tomador_razao = rps.Tomador.RazaoSocialTomador;
            retorno.tomador_fantasia = rps.Tomador.NomeFantasiaTomador;
            retorno.tomador_endereco = rps.Tomador.EnderecoTomador;
            retorno.tomador_numero = rps.Tomador.NumeroEnderecoTomador;
            retorno.tomador_complemento = rps.Tomador.ComplementoTomador;
            retorno.tomador_bairro = rps.Tomador.BairroTomador;
            retorno.tomador_CEP = rps.Tomador.CepTomador;
            retorno.tomador_cod_cidade = rps.Tomador.CodigoMunicipioTomador;
            retorno.tomador_fone = rps.Tomador.TelefoneCompletoTomador;
            retorno.tomador_ramal = rps.Tomador.Ramal;
            retorno.tomador_fax = rps.Tomador.Fax;

            posicaoCodigo = "NumeroRps";
            int result4;
            if (!int.TryParse(rps.Numero, out result4)) { throw new Exception("Número rps deve ser um inteiro."); }

            retorno.rps_num = result4;
            retorno.rps_serie = rps.Serie;

            posicaoCodigo = "DataEmissao";
            DateTime dtaEmi;
            // Parsed with the current thread's culture, and the day, month and year are then sent
            // as three separate integers.
            if (!DateTime.TryParse(rps.DataEmissao, out dtaEmi)) { throw new Exception("Erro na data de emissão do RPS."); }
            retorno.rps_dia = dtaEmi.Day;
            retorno.rps_mes = dtaEmi.Month;
            retorno.rps_ano = dtaEmi.Year;

            posicaoCodigo = "Valores";
            // The withheld amounts get the same dot-to-comma conversion as the other values.
            retorno.retencao_iss = rps.Valores.ValorIssRetido != null ? rps.Valores.ValorIssRetido.Replace(".", ",") : null;
            retorno.pis = rps.Valores.ValorPis != null ? rps.Valores.ValorPis.Replace(".", ",") : null;
            retorno.cofins = rps.Valores.ValorCofins != null ? rps.Valores.ValorCofins.Replace(".", ",") : null;
            retorno.inss = rps.Valores.ValorInss != null ? rps.Valores.ValorInss.Replace(".", ",") : null;
            retorno.irrf = rps.Valores.ValorIr != null ? rps.Valores.ValorIr.Replace(".", ",") : null;
            retorno.csll = rps.Valores.ValorCsll != null ? rps.Valores.ValorCsll.Replace(".", ",") : null;

            // TipoObra is optional: null or empty leaves tipo_obra at its default, and only a
            // non-empty value must be an integer.
            if (!string.IsNullOrEmpty(rps.TipoObra))
            {
                posicaoCodigo = "TipoObra";

                int result5;
                if (!int.TryParse(rps.TipoObra, out result5))
                {
                    var mensagem = "Tipo da obra deve ser (Manual Bauru):" + Environment.NewLine;
                    mensagem += "1 – Minha Casa Minha Vida" + Environment.NewLine;
                    mensagem += "2 – Regime Presumido" + Environment.NewLine;
                    mensagem += "3 – Regime Ordinário" + Environment.NewLine;
                    throw new Exception(mensagem);
                }
                retorno.tipo_obra = result5;
            }



            // The emission fields reuse the RPS date, so they always equal rps_dia, rps_mes and
            // rps_ano.
            retorno.dia_emissao = dtaEmi.Day;
            retorno.mes_emissao = dtaEmi.Month;
            retorno.ano_emissao = dtaEmi.Year;

            return retorno;
        }

        #endregion
    }
}
