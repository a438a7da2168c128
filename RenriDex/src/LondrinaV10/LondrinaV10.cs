/*
 * Implements the Londrina operations on top of Implementacao: issuing a note from a text batch,
 * querying a note by number, cancelling a note, and turning the service's XML replies into
 * pipe-separated text. Each web call follows one path. It overrides SSL validation using the
 * Expect100Continue flag read in the constructor, builds a request object from string inputs, gets
 * a ModuloEmissorNFSe client from WsHelper, serializes either the error array or the result, and
 * restores validation in finally. Failures inside these operations are caught and returned as a
 * serialized RetNfseEasy carrying a numeric code, not thrown.
 */
namespace RenriDex.LondrinaV10
{
    using System;
    using Entidades.Generico;
    using FrameWork;
    using RenriDex.wsLondrinaV10;
    using SharedUtils;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Globalization;

    class LondrinaV10 : Implementacao
    {
        /// <summary>
        /// One instance per thread. TabelaDados.GerarGenerico fills it with the parse error, and
        /// the catch blocks overwrite it before serializing it as the reply.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy RetNfseEasy = null;
        /// <summary>
        /// Static, so every constructor call overwrites it for all instances. The value read for
        /// the last municipality constructed is the one later calls pass to EasySslValidator.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        public LondrinaV10(string codIbgeMunicipio)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("LondrinaV10"))
            {
                //Força o uso de ponto na formatação de doubles
                var currentCulture = new CultureInfo("en-US");
                // Changes the culture of the calling thread for everything it does afterwards, not
                // just this object. Calls made later on this thread then parse with en-US rules,
                // including DateTime.TryParse in InicilizarGenerico.
                Thread.CurrentThread.CurrentCulture = currentCulture;

                Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                string atributoExpect100 = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100Continue);
                // TryParse accepts only true or false, ignoring case. Any other text, or a missing
                // attribute, lands in the branch below and forces false.
                bool result = Boolean.TryParse(atributoExpect100, out SetExpect100Continue);
                if (result == false)
                {
                    SetExpect100Continue = false;
                    Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        /// <summary>
        /// Issues one note. It parses the text batch into a Lote, maps its first RPS into
        /// tcDescricaoRps, logs the XML with the password masked, and calls GerarNota. It returns
        /// the serialized error array when Resultado is 0, otherwise the serialized tcRetornoNota.
        /// The certFileNameOrThumbPrint and senha arguments are used as the login CPF and password.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("GerarNota"))
            {
                Log.Debug(string.Format("Entrando no método LondrinaV10.GerarNota(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                // Receives, through InicilizarGenerico's out parameter, the name of the last field
                // step reached. Because out arguments are passed by reference, it still holds that
                // step when the mapping throws, and the general catch appends it to the log.
                string posicao = string.Empty;

                try
                {
                    // Paired with RestoreValidation in finally, which also runs after the early
                    // return below and after any exception.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // [1] carregar o arquivo em uma lista mestre!
                    Lote lote;
                    // On a parse failure, GerarGenerico leaves the error in RetNfseEasy, and that
                    // is returned as XML without calling the service.
                    if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out lote, out RetNfseEasy))
                    {
                        return RetNfseEasy.SerializeToXml();
                    }

                    // Construir xml
                    tcDescricaoRps tcDescricaoNotaFiscal = InicilizarGenerico(lote, certFileNameOrThumbPrint, senha, out posicao);
                    // The returned stream is positioned at its end after writing. Flush and the
                    // rewind to 0 are needed so that ReadToEnd yields the whole document.
                    var xml = SharedUtils.XmlUtils.SerializeToStreamSimpleXml(tcDescricaoNotaFiscal);
                    xml.Flush();
                    xml.Position = 0;
                    var reader = new StreamReader(xml);
                    var innerXml = reader.ReadToEnd();
                    reader.Close();
                    xml.Close();
                    // Masks the password only when it is non-empty, since Replace with an empty
                    // search string would throw. Every occurrence of the password text in the XML
                    // is replaced by asterisks.
                    Log.Debug("XML gerado: " + (string.IsNullOrEmpty(tcDescricaoNotaFiscal.senha) ? innerXml : innerXml.Replace(tcDescricaoNotaFiscal.senha, "********")));

                    //---------------------------------------------------------------------
                    // Acessa XML
                    var ws = WsHelper.GetWebService<ModuloEmissorNFSe>(codIbgeMunicipio);

                    Log.Debug("Iniciando chamada ao Web Service (LondrinaV10) ws.EnviarLoteGenerico().");

                    tcEstruturaDescricaoErros[] erros;
                    tcRetornoNota retorno = ws.GerarNota(tcDescricaoNotaFiscal, out erros);

                    // The service signals failure with Resultado 0; in that case only the erros
                    // array is serialized and returned.
                    string strRetorno = retorno.Resultado == 0 ? erros.Serialize() : retorno.Serialize();

                    Log.Debug(string.Format("Retorno do ws.GerarNota(): {0}{1}", Environment.NewLine, strRetorno));

                    // Retorno
                    return strRetorno;

                }
                catch (WebException ex)
                {
                    string exMessage = MessageUtils.ExtractMessageAndStackTrace(ex);

                    Log.Error("Erro em (LondrinaV10) ws.GerarNota().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", exMessage);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string exMessage = MessageUtils.ExtractMessageAndStackTrace(ex);

                    Log.Error("Erro em (LondrinaV10) ws.GerarNota():" + posicao, ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", exMessage);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// A nota de Londrina é gerada como em EnviarLoteGenerico, com o login (CPF e senha) do usuário.
        /// </summary>
        internal override string GerarNotaTxtLondrina(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha, string cpf, string senhaUsuario)
        {
            // The cpf and senhaUsuario arguments go into the slots EnviarLoteGenerico treats as
            // login CPF and password. The certificate arguments of this overload are not passed
            // on.
            return EnviarLoteGenerico(codIbgeMunicipio, conteudoLoteTxt, cpf, senhaUsuario);
        }

        /// <summary>
        /// Queries one issued note. inscricaoEmissor becomes the integer ccm, protocolo is parsed
        /// as the note number, and the certificate argument is sent as the CPF login. It returns
        /// the serialized errors if any came back, otherwise the service's raw reply string.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
            string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNotaPrestador"))
            {
                Log.Debug(string.Format("Entrando no método LondrinaV10.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    tcConsultarNfseServicoPrestadoEnvio tcConsultarNfseServicoPrestadoEnvio = new tcConsultarNfseServicoPrestadoEnvio();

                    int temp;
                    // Non-integer input throws here and is turned into the -1035 reply by the
                    // catch below. For example, an inscription of 12.345 fails, while 12345
                    // passes.
                    if (!int.TryParse(inscricaoEmissor, out temp))
                    {
                        throw new Exception("Inscrição estadual inválida. Deve ser um número inteiro.");
                    }
                    tcConsultarNfseServicoPrestadoEnvio.ccm = temp;
                    tcConsultarNfseServicoPrestadoEnvio.cnpj = cnpj;
                    tcConsultarNfseServicoPrestadoEnvio.cpf = certFileNameOrThumbPrint;
                    tcConsultarNfseServicoPrestadoEnvio.senha = senha;

                    if (!int.TryParse(protocolo, out temp))
                    {
                        throw new Exception("Número da nota inválida. Deve ser um número inteiro.");
                    }
                    tcConsultarNfseServicoPrestadoEnvio.numero_nfse = temp;

                    // Acessa XML
                    var ws = WsHelper.GetWebService<ModuloEmissorNFSe>(codIbgeMunicipio);

                    Log.Debug("Iniciando chamada ao Web Service (LondrinaV10) ws.ConsultarNotaPrestador().");

                    tcEstruturaDescricaoErros[] erros;
                    string retorno = ws.ConsultarNfseServicoPrestado(tcConsultarNfseServicoPrestadoEnvio, out erros);

                    // A null or empty error array means success, and the reply string is returned
                    // unchanged.
                    string strRetorno = erros != null && erros.Any() ? erros.Serialize() : retorno;

                    Log.Debug(string.Format("Retorno do ws.ConsultarSituacaoLoteRps(): {0}{1}", Environment.NewLine, strRetorno));

                    // Retorno
                    return strRetorno;
                }
                catch (Exception ex)
                {
                    string exMessage = MessageUtils.ExtractMessageAndStackTrace(ex);

                    Log.Error("Erro em (LondrinaV10) ws.ConsultarNotaPrestador()", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", exMessage);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Cancels one note. ccm, note number and cancellation code must each parse as integers.
        /// The certificate argument is sent as the CPF login, and the reply follows the same
        /// Resultado 0 rule as issuing.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
            string numNfSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseGiap"))
            {
                Log.Debug(string.Format("Entrando no método LondrinaV10.CancelarNfseGiap(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    tcDescricaoCancelaNota tcDescricaoCancelaNota = new tcDescricaoCancelaNota();

                    int temp;
                    if (!int.TryParse(inscricaoEmissor, out temp))
                    {
                        throw new Exception("Inscrição estadual inválida. Deve ser um número inteiro.");
                    }
                    tcDescricaoCancelaNota.ccm = temp;
                    tcDescricaoCancelaNota.cnpj = cnpj;
                    tcDescricaoCancelaNota.cpf = certFileNameOrThumbPrint;
                    tcDescricaoCancelaNota.senha = senha;

                    if (!int.TryParse(numNfSe, out temp))
                    {
                        throw new Exception("Número da nota inválida. Deve ser um número inteiro.");
                    }
                    tcDescricaoCancelaNota.nota = temp;

                    // Only the integer parse is checked here. A number outside the listed 1 to 5
                    // is sent to the service as is.
                    if (!int.TryParse(codCancelamento, out temp))
                    {
                        string msg = "Código de cancelamento inválido." + Environment.NewLine;
                        msg = msg + "1 – Erro na emissão (Não utilizado – efetuar substituição)" + Environment.NewLine;
                        msg = msg + "2 – Serviço não prestado" + Environment.NewLine;
                        msg = msg + "3 – Erro de assinatura (Somente p/ uso Prefeitura)" + Environment.NewLine;
                        msg = msg + "4 – Duplicidade da nota" + Environment.NewLine;
                        msg = msg + "5 – Erro de processamento (Somente p/ uso Prefeitura)" + Environment.NewLine;
                        throw new Exception(msg);
                    }
                    tcDescricaoCancelaNota.cod_cancelamento = temp;

                    var ws = WsHelper.GetWebService<ModuloEmissorNFSe>(codIbgeMunicipio);

                    tcEstruturaDescricaoErros[] erros;
                    tcRetornoNota retorno = ws.CancelarNota(tcDescricaoCancelaNota, out erros);

                    // Same choice as in EnviarLoteGenerico: errors when Resultado is 0, otherwise
                    // the return object.
                    string xml = retorno.Resultado == 0 ? erros.Serialize() : retorno.Serialize();
                    Log.Debug(string.Format("Retorno do ws.CancelarNfse(): {0}{1}", Environment.NewLine, xml));

                    return xml;
                }
                catch (WebException ex)
                {
                    string exMessage = MessageUtils.ExtractMessageAndStackTrace(ex);

                    Log.Error("Erro em (LondrinaV10) ws.CancelarNfse().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", exMessage);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    string exMessage = MessageUtils.ExtractMessageAndStackTrace(ex);

                    Log.Error("Erro em (LondrinaV10) ws.CancelarNfse().", ex);
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", exMessage);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Converts a service XML reply into the pipe-separated text format by root element. A
        /// parse failure is returned as code -1031 in text form through MsgErrToStringTxt, not as
        /// XML like the other methods.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                Log.Debug(string.Format("Entrando no método LondrinaV10.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try
                {
                    return ProtocoloLondrinaV10.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    Log.Error(
                        $"[LondrinaV10] Erro em ws.ConverterXml2Txt().{Environment.NewLine}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {Environment.NewLine}Codigo Municipio: [{codIbgeMunicipio}], {Environment.NewLine}XML Recebido: {xml}",
                        ex);
                    string exMessage = MessageUtils.ExtractMessageAndStackTrace(ex);

                    return new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", exMessage).MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// Maps the first RPS of the batch into the Londrina request. Each integer field is parsed
        /// with int.TryParse and throws a message on failure. posicaoCodigo is set before each
        /// group so the caller can tell which step failed. Other RPS in ListaRps are ignored, and
        /// First throws if the list is empty.
        /// </summary>
        private static tcDescricaoRps InicilizarGenerico(Lote loteRps, string loginCpf, string senha, out string posicaoCodigo)
        {
            var rps = loteRps.ListaRps.First();
            posicaoCodigo = "Inscrição Municipal";

            int temp;
            if (!int.TryParse(rps.Prestador.InscricaoMunicipalPrestador, out temp))
            {
                throw new Exception("Inscrição Municipal do prestador deve ser um inteiro.");
            }

            // An empty login or password argument falls back to the batch's Autenticacao values; a
            // non-empty argument takes precedence.
            tcDescricaoRps tcDescricaoRpsNota = new tcDescricaoRps
            {
                ccm = temp,
                cnpj = rps.Prestador.CpfCnpjPrestador,
                cpf = !string.IsNullOrEmpty(loginCpf) ? loginCpf : loteRps.Autenticacao.Usuario,
                senha = !string.IsNullOrEmpty(senha) ? senha : loteRps.Autenticacao.Senha,
            };

            posicaoCodigo = "ItemListaServico";
            if (!int.TryParse(rps.ItemListaServico, out temp))
            {
                throw new Exception("Item lista de serviço deve ser um inteiro.");
            }
            tcDescricaoRpsNota.servico = temp;

            // These values are copied without checks. Their conversion, if any, depends on the
            // property types of tcDescricaoRps.
            tcDescricaoRpsNota.situacao = rps.Situacao;
            tcDescricaoRpsNota.codigo_obra = rps.CcCodigoObra;
            tcDescricaoRpsNota.obra_art = rps.CcArt;
            tcDescricaoRpsNota.aliquota = rps.Valores.Aliquota;

            tcDescricaoRpsNota.cod_municipio_prestacao_servico = rps.Prestacao.CodigoMunicipioPrestacao;
            tcDescricaoRpsNota.cod_pais_prestacao_servico = rps.Prestacao.CodigoPaisPrestacao;
            tcDescricaoRpsNota.cod_municipio_incidencia = rps.MunicipioIncidencia;

            posicaoCodigo = "Incentivo Fiscal";
            if (!int.TryParse(rps.IncentivadorCulturalFiscal, out temp))
            {
                throw new Exception("incentivoFiscal deve ser um inteiro.");
            }
            tcDescricaoRpsNota.incentivo_fiscal = temp;

            // The note value sent is ValorLiquidoNfse, not a gross service value.
            tcDescricaoRpsNota.valor = rps.Valores.ValorLiquidoNfse;
            tcDescricaoRpsNota.@base = rps.Valores.BaseCalculo;

            posicaoCodigo = "Valores";
            tcDescricaoRpsNota.retencao_iss = rps.Valores.ValorIssRetido;
            tcDescricaoRpsNota.ir = rps.Valores.ValorIr;
            tcDescricaoRpsNota.pis = rps.Valores.ValorPis;
            tcDescricaoRpsNota.cofins = rps.Valores.ValorCofins;
            tcDescricaoRpsNota.csll = rps.Valores.ValorCsll;
            tcDescricaoRpsNota.inss = rps.Valores.ValorInss;

            tcDescricaoRpsNota.descricaoNF = rps.Discriminacao;

            posicaoCodigo = "TipoTomador";

            int temp2;
            // temp2 is used for the taker type so the parsed value survives until the assignment
            // after the Tomador position is set.
            if (!int.TryParse(rps.Tomador.TipoTomador, out temp2))
            {
                string msg = "Tipo do tomador deve ser (Manual Londrina (V1.03)):" + Environment.NewLine;
                msg = msg + "1 – PFNI (Somente com Autorização da Prefeitura)" + Environment.NewLine;
                msg = msg + "2 – Pessoa Física" + Environment.NewLine;
                msg = msg + "3 – Jurídica do Município" + Environment.NewLine;
                msg = msg + "4 – Jurídica de Fora" + Environment.NewLine;
                msg = msg + "5 – Jurídica de Fora do País." + Environment.NewLine;
                throw new Exception(msg);
            }

            posicaoCodigo = "Tomador";
            tcDescricaoRpsNota.tomador_tipo = temp2;
            tcDescricaoRpsNota.tomador_cnpj = rps.Tomador.CpfCnpjTomador;
            tcDescricaoRpsNota.tomador_email = rps.Tomador.EmailTomador;
            tcDescricaoRpsNota.tomador_im = rps.Tomador.InscricaoMunicipalTomador;
            tcDescricaoRpsNota.tomador_ie = rps.Tomador.InscricaoEstadualTomador;
            tcDescricaoRpsNota.tomador_razao = rps.Tomador.RazaoSocialTomador;
            tcDescricaoRpsNota.tomador_endereco = rps.Tomador.EnderecoTomador;
            tcDescricaoRpsNota.tomador_numero = rps.Tomador.NumeroEnderecoTomador;
            tcDescricaoRpsNota.tomador_complemento = rps.Tomador.ComplementoTomador;
            tcDescricaoRpsNota.tomador_bairro = rps.Tomador.BairroTomador;
            tcDescricaoRpsNota.tomador_CEP = rps.Tomador.CepTomador;
            tcDescricaoRpsNota.tomador_cod_cidade = rps.Tomador.CodigoMunicipioTomador;
            tcDescricaoRpsNota.tomador_fone = rps.Tomador.TelefoneCompletoTomador;
            tcDescricaoRpsNota.tomador_ramal = rps.Tomador.Ramal;
            tcDescricaoRpsNota.tomador_fax = rps.Tomador.Fax;

            posicaoCodigo = "NumeroRps";
            if (!int.TryParse(rps.Numero, out temp2))
            {
                throw new Exception("Número rps deve ser um inteiro.");
            }
            tcDescricaoRpsNota.rps_num = temp2;
            tcDescricaoRpsNota.rps_serie = rps.Serie;
            posicaoCodigo = "TipoRps";
            int temp3;
            if (!int.TryParse(rps.Tipo, out temp3))
            {
                string msg = "Tipo rps deve ser um inteiro. (Manual Londrina (V1.03)):" + Environment.NewLine;
                msg = msg + "1 – RPS" + Environment.NewLine;
                msg = msg + "2 – Nota Fiscal Conjugada (Mista) (Não utilizado)" + Environment.NewLine;
                msg = msg + "3 – Cupom (Não utilizado)" + Environment.NewLine;
                throw new Exception(msg);
            }
            tcDescricaoRpsNota.rps_tipo = temp3;

            posicaoCodigo = "DataEmissao";
            DateTime tempDateTime;
            // Parses with the current thread culture. On a thread set to en-US by the constructor,
            // 03/04/2024 reads as March 4, giving rps_dia 4 and rps_mes 3.
            if (!DateTime.TryParse(rps.DataEmissao, out tempDateTime))
            {
                throw new Exception("Erro na data de emissão do RPS.");
            }

            tcDescricaoRpsNota.rps_dia = tempDateTime.Day;
            tcDescricaoRpsNota.rps_mes = tempDateTime.Month;
            tcDescricaoRpsNota.rps_ano = tempDateTime.Year;

            // The substituted-note and substituted-RPS numbers are optional. When empty, the
            // fields stay unset; when present, they must be integers.
            if (!string.IsNullOrEmpty(rps.NumNfseSubstituido))
            {
                posicaoCodigo = "numeroNfseSubstituda";
                if (!int.TryParse(rps.NumNfseSubstituido, out temp))
                {
                    throw new Exception("Número da Nfse substituída deve ser um inteiro.");
                }
                tcDescricaoRpsNota.nfse_substituida = temp;
            }

            if (!string.IsNullOrEmpty(rps.NumSubstituido))
            {
                posicaoCodigo = "numeroRpsSubstituido";
                if (!int.TryParse(rps.NumSubstituido, out temp))
                {
                    throw new Exception("Número do RPS substituída deve ser um inteiro.");
                }
                tcDescricaoRpsNota.rps_substituido = temp;
            }

            return tcDescricaoRpsNota;
        }
    }
}
