/*
 * Connects the framework's Implementacao operations to one municipal NFS-e web service that uses
 * schema version 2.01: it builds request objects, signs them with an X.509 certificate and returns
 * the service's XML reply as a string. Text content is parsed by TabelaDados, mapped by
 * InicializarAbrasf or InicializarGenerico into an EnviarLoteRpsSincronoEnvio, serialized, and
 * handed as XML to InternalRecepcionarLoteRpsV2 or InternalGerarNfseV2, which sign and send it.
 * Each network call runs between EasySslValidator.OverrideValidation and a RestoreValidation in a
 * finally block. Exceptions are caught in every operation and returned as a serialized RetNfseEasy
 * with an operation-specific negative code. Two static fields are shared: a per-thread result
 * object and a flag read from the municipality configuration by the constructor.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml.Schema;
using log4net;
using SharedUtils;
using System.Threading;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using RenriDex.Entidades;
using RenriDex.FrameWork;
using nsVitoriaESV21;

namespace RenriDex.VitoriaESV201
{
    /// <summary>
    /// Each override logs its entry, pushes a log4net NDC context and then either delegates or
    /// builds a request. The two static Internal methods hold the signing and sending steps shared
    /// by the XML and text entry points, and they read only static state.
    /// </summary>
    internal class VitoriaESV201 : RenriDex.FrameWork.Implementacao
    {
        #region Essenciais

        /// <summary>
        /// Thread-static, so each thread has its own result object and concurrent requests on
        /// different threads do not overwrite each other's error; on one thread it is shared by
        /// every instance, and each catch block that uses it replaces it before serializing. As
        /// with any ThreadStatic field, the null initializer runs only on the thread that
        /// initializes the type, so other threads also start with the default null.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// Static but not thread-static: every constructor call overwrites it from the municipality
        /// configuration, so the value read by the most recently constructed instance is what every
        /// later call passes to EasySslValidator.OverrideValidation, whatever municipality that
        /// call is for.
        /// </summary>
        internal static bool SetExpect100Continue = false;
        /// <summary>
        /// Expression-bodied, so "2.01" is produced on each read; the same value is written into
        /// the version fields of the request header objects and the versao field of each lote.
        /// </summary>
        internal static string VersaoSchema => "2.01";

        /// <summary>
        /// Reads the SetExpect100Continue attribute for the given municipality code from the
        /// municipality configuration and parses it as a boolean. Text that bool.TryParse rejects,
        /// such as "yes", "1" or a missing value, leaves the flag false and is logged as an error
        /// instead of being thrown.
        /// </summary>
        public VitoriaESV201(string codIbgeMunicipio)
        {
            // Pushing onto the log4net NDC stack tags every log line written inside the using
            // block with this name; disposing the returned scope pops it again, even when the body
            // returns early or throws. Nested calls push further names, so a text batch logs under
            // both RecepcionarLoteRpsTxtV2 and InternalRecepcionarLoteRpsV2.
            using (ThreadContext.Stacks["NDC"].Push("VitoriaESV201"))
            {
                // Sets the calling thread's culture to en-US. decimal.Parse and DateTime.Parse in
                // the Inicializar methods use the current thread culture, so when they later run
                // on this same thread an amount like "1500.75" is read with the dot as the decimal
                // separator; a thread that never ran this constructor keeps its own culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                ProjetoBase.Log.Debug($"Entrando no contrutor da classe, codIbgeMunicípio:[{codIbgeMunicipio}].");

                // TryParse writes straight into the static field through the out argument, so the
                // shared flag changes at this point; on failure TryParse itself leaves it false
                // before the check below.
                var parsed = bool.TryParse(
                    SharedUtils
                    .MunicipioSettings
                    .GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.SetExpect100Continue), out SetExpect100Continue);
                if (!parsed)
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. " +
                                          "Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }
        #endregion
        #region WebService Methods

        /// <summary>
        /// Text-based send entry point: the content goes through RecepcionarLoteRpsTxtV2, so it
        /// must be in one of the layouts TabelaDados accepts rather than XML.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método VitoriaESV21.EnviarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }
        /// <summary>
        /// Forwards every argument unchanged to ConsultarLoteRpsV2, so the lote query has one
        /// implementation for both entry points.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método VitoriaESV21.ConsultarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }
        /// <summary>
        /// Forwards to CancelarNfseV2 with the same argument order; an empty codCancelamento
        /// reaches it unchanged and is then omitted from the request there.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método VitoriaESV21.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return CancelarNfseV2(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }
        /// <summary>
        /// Método que retorna uma estrutura com informações para Teste de envio de xml e conexão com o servidor de destino.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            // Touches no network, certificate or configuration; the reply only echoes the
            // municipality code and the text, which shows that a call reached this implementation
            // without contacting the service.
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug($"Entrando no método VitoriaESV21.Echo(). codIbgeMunicípio:[{codIbgeMunicipio}].");
                string retorno = $"Método chamado VitoriaESV21.Echo(). " +
                                 $"Código IBGE:[{codIbgeMunicipio}]. " +
                                 $"Texto ECHO[{texto}].";
                return retorno;
            }
        }
        /// <summary>
        /// Método que recebe um xml de retorno do servidor e 
        /// retorna as informaçoes da RetNfse.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug($"Entrando no método VitoriaESV21.ConverterXml2Txt(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                // GetProtocolo turns the service's XML reply into the text form returned to the
                // caller; any exception it raises, including one from malformed XML, lands in the
                // catch below.
                try
                {
                    return ProtocoloVitoriaESV201.GetProtocolo(xml);
                }
                catch (Exception excecao)
                {
                    //Log
                    ProjetoBase.Log.Error($"[VitoriaESV21] Erro em ws.ConverterXml2Txt()." +
                                          $"{Environment.NewLine}" +
                                          $"--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. " +
                                          $"{Environment.NewLine}" +
                                          $"Codigo Municipio: [{codIbgeMunicipio}], " +
                                          $"{Environment.NewLine}" +
                                          $"XML Recebido: {xml}", excecao);

                    //RetornoWebService
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|",
                        excecao.Message);
                    // Unlike the other operations, this error path returns the text form from
                    // MsgErrToStringTxt instead of serialized XML, matching the text output of the
                    // success path; the thread-static retNfseEasy is replaced as a side effect.
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }
        /// <summary>
        /// Metodo para Recepcionar Rps em formato XML
        /// </summary>
        internal override string RecepcionarLoteRpsV2(
            string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            // Caller-supplied XML goes straight to the shared signing and sending routine with no
            // local parsing, so the document must already carry the EnviarLoteRpsSincronoEnvio
            // root and ListaRps/Rps structure that InternalRecepcionarLoteRpsV2 works on.
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método VitoriaESV21.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }
        /// <summary>
        /// Método que recebe um arquivo no formato txt para ser convertido em xml (conforme schema de cada provedor)
        /// e enviado para o Webservice da cidade conveniada no EasyNfse.
        /// </summary>
        /// <param name="codIbgeMunicipio">Codigo ibge da cidade conveniada</param>
        /// <param name="conteudoLoteTxt">conteúdo do arquivo texto </param>
        /// <param name="certFileNameOrThumbPrint">Certificado A1/A3</param>
        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método VitoriaESV21.RecepcionarLoteRpsTxtV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                // Local result holder: this method uses it instead of the thread-static
                // retNfseEasy, so a parse failure here leaves the shared field untouched.
                RetNfseEasy retornoNfse;
                // Holds the current stage for the error message built in the catch block. Because
                // it is passed as an out argument to the Inicializar methods, every label they
                // assign is written straight into this variable, so an exception thrown midway
                // reports the last label reached, such as "Valor PIS".
                string passo = string.Empty;
                try
                {
                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteRps = new Entidades.Generico.Lote();

                    // A leading "GN" selects the generic layout; any other content, including an
                    // empty string, goes to the Abrasf parser. A null content throws here and ends
                    // in the -1020 reply below.
                    var isGenerico = conteudoLoteTxt.StartsWith("GN");

                    passo = "Iniciando validação de dados.";
                    if (isGenerico)
                    {
                        // Each parser returns false with a ready RetNfseEasy when validation
                        // fails; that object is serialized and returned before any mapping,
                        // signing or network work happens.
                        if (!RenriDex.FrameWork.TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out retornoNfse))
                            return retornoNfse.SerializeToXml();
                    }
                    else
                    {
                        if (!RenriDex.FrameWork.TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retornoNfse))
                            return retornoNfse.SerializeToXml();
                    }
                    // Only the parser for the chosen layout filled its out object; the other
                    // variable still holds the empty instance created above and is not read.
                    var enviarLoteEnvio = isGenerico ? InicializarGenerico(out passo, loteRps) : InicializarAbrasf(out passo, loteRpsAbrasf);

                    ProjetoBase.Log.Debug("Inicia serialização do lote.");

                    // The stream is rewound to position 0 before reading so ReadToEnd returns the
                    // whole serialized envelope regardless of where the serializer left the
                    // position.
                    var loteMs = enviarLoteEnvio.SerializeToXmlStream();
                    loteMs.Flush();
                    loteMs.Position = 0;
                    var trReader = new StreamReader(loteMs);
                    var xml = trReader.ReadToEnd();
                    trReader.Close();
                    loteMs.Close();

                    //Enviar lote!
                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    passo = "Executando chamada do método para envio do lote.";
                    // From here the XML follows the same path as RecepcionarLoteRpsV2, so
                    // certificate, signing or web service failures come back with that routine's
                    // codes (-1058, -1060, -1059 or -1037), not as -1020.
                    return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, xml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception excecao)
                {
                    //Log
                    var errMessage = MessageUtils.ExtractMessageAndStackTrace(excecao);
                    // Appending passo names the failing step for whoever reads the reply, e.g.
                    // "Erro em RecepcionarLoteRpsTxtV2: Valor Cofins" when a Cofins amount like
                    // "abc" fails decimal.Parse.
                    errMessage += Environment.NewLine + "Erro em RecepcionarLoteRpsTxtV2: " + passo;
                    ProjetoBase.Log.Error($"Erro em (VitoriaESV21) ws.RecepcionarLoteRpsTxtV2().", excecao);

                    //RetornoWebService
                    retornoNfse = new RetNfseEasy(
                        "MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|",
                        errMessage);
                    return retornoNfse.SerializeToXml();
                }
            }
        }
        /// <summary>
        /// Método que recebe o conteúdo do Rps em formato XML e gera uma NFS-e.
        /// </summary>
        internal override string GerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método VitoriaESV21.GerarNfseV2(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senha);
            }
        }
        /// <summary>
        /// Método que recebe o conteúdo do Rps em formato Txt (3 configurações diferentes conforme prefeitura ou provedor) e gera uma NFS-e.
        /// </summary>
        internal override string GerarNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseTxtV2"))
            {
                // Same text parsing and mapping as the batch path, but the result is reduced to a
                // single RPS and sent through GerarNfse instead of the synchronous lote call.
                ProjetoBase.Log.Debug($"Entrando no método VitoriaESV21.GerarNfseV2Txt(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                string passo = string.Empty;
                try
                {
                    var rps = new LoteRpsAbrasf();
                    var loteRps = new Entidades.Generico.Lote();

                    // Same layout choice as the batch path: content starting with "GN" is generic,
                    // anything else is Abrasf.
                    var isGenerico = conteudoRpsTxt.StartsWith("GN");

                    passo = "Iniciando validação de dados.";
                    if (isGenerico)
                    {
                        // Here the parsers write their failure object into the thread-static
                        // retNfseEasy, so a validation error replaces the per-thread result before
                        // it is serialized and returned.
                        if (!RenriDex.FrameWork.TabelaDados.GerarGenerico(conteudoRpsTxt, out loteRps, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        if (!RenriDex.FrameWork.TabelaDados.GerarAbrasf(conteudoRpsTxt, out rps, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }

                    // The single-RPS request reuses the batch mapping: a full
                    // EnviarLoteRpsSincronoEnvio is built first, so lote-level fields such as the
                    // prestador must be present in the text even though only one RPS is used.
                    var enviarLoteEnvio = isGenerico ? InicializarGenerico(out passo, loteRps) : InicializarAbrasf(out passo, rps);

                    // Only the first RPS of the parsed content is sent; any further RPS are mapped
                    // and then dropped. An empty list makes First throw InvalidOperationException,
                    // which is reported as -1053 with the last step label.
                    var gerarNfseEnvio = new GerarNfseEnvio
                    {
                        Rps = enviarLoteEnvio.LoteRps.ListaRps.First()
                    };

                    ProjetoBase.Log.Debug("Inicia serialização do Rps.");

                    // As in the batch path, the stream is rewound before reading so the string
                    // contains the whole serialized GerarNfseEnvio.
                    var rpsMs = gerarNfseEnvio.SerializeToXmlStream();
                    rpsMs.Flush();
                    rpsMs.Position = 0;
                    var trReader = new StreamReader(rpsMs);
                    var xml = trReader.ReadToEnd();
                    trReader.Close();
                    rpsMs.Close();

                    //Enviar gerarNfse
                    ProjetoBase.Log.Debug("Executando chamada do método para envio do Rps.");
                    passo = "Executando chamada do método para envio do Rps.";
                    // Hands over to InternalGerarNfseV2, which signs the Rps element and calls the
                    // service; its own failures come back with the same -1053 code this method's
                    // catch uses.
                    return InternalGerarNfseV2(codIbgeMunicipio, xml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception excecao)
                {
                    //Log
                    var errMessage = MessageUtils.ExtractMessageAndStackTrace(excecao);
                    errMessage += Environment.NewLine + "Erro em GerarNfseTxtV2: " + passo;
                    ProjetoBase.Log.Error($"Erro em (VitoriaESV21) ws.GerarNfseTxtV2().", excecao);

                    //RetornoWebService
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|",
                        errMessage);
                    // Replaces the thread-static result object; the attached message includes the
                    // passo label, which tells mapping failures apart from a failure inside
                    // InternalGerarNfseV2.
                    return retNfseEasy.SerializeToXml();
                }
            }
        }
        /// <summary>
        /// Builds an unsigned lote-query request from the prestador identity and the protocol,
        /// sends it with the client certificate attached to the web service proxy, and returns the
        /// service's XML reply unchanged.
        /// </summary>
        internal override string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método VitoriaESV21.ConsultarLoteRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                // The finally block restores the validator on every exit from this try, including
                // the early returns for certificate problems.
                try
                {
                    //Para evitar erros com servidores inválidos estou sobrescrevendo a validação do Cert.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    //Busca o certificado no repositório
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The third argument is true whenever the X509KeyStorageFlags app setting
                    // holds any non-blank text; its actual value is not consulted here. The
                    // certificate's condition comes back through the out parameter rather than as
                    // an exception.
                    var cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Valida)
                    {
                        // Only three non-valid states produce a reply here: CadeiaIncompleta gives
                        // -1058, Erro gives -1060 and VencidoValido gives -1059. Any other state
                        // different from Valida leaves the switch without a return, and the
                        // request continues with the certificate that was returned.
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CadeiaIncompleta:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Erro:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.VencidoValido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();
                        }
                    }

                    //Configuração das variáveis
                    var consultarLoteEnvio = new ConsultarLoteRpsEnvio();

                    
                    consultarLoteEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarLoteEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
                    consultarLoteEnvio.Prestador.CpfCnpj.Item = cnpj;
                    // Item keeps cnpj exactly as passed, while the element type is chosen from the
                    // length of cnpj.RemoveFormat(): more than 11 characters tags it Cnpj, 11 or
                    // fewer tags it Cpf, matching the 14-digit CNPJ and 11-digit CPF lengths. A
                    // null cnpj throws here and is reported as -1034.
                    if (cnpj.RemoveFormat().Length > 11)
                        consultarLoteEnvio.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        consultarLoteEnvio.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                    // InscricaoMunicipal and Protocolo are copied as given, with no trimming or
                    // validation; an empty protocol is still serialized and sent.
                    consultarLoteEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarLoteEnvio.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // Serialized without a signature; this string is the only payload passed to
                    // the service call.
                    var consultarLoteXml = consultarLoteEnvio.Serialize();
                    ProjetoBase.Log.Debug($"Objeto ConsultaLote serializado: {consultarLoteXml}");

                  

                    //CabeçalhoMsg para consulta
                    var cabecalho = new cabecalho();     //##WS
                    cabecalho.versao = VersaoSchema;
                    cabecalho.versaoDados = VersaoSchema;
                    string strCabecalho = cabecalho.Serialize();


                    //Consulta Lote RPS
                    ProjetoBase.Log.Debug($"Iniciando chamada ao Web Service (VitoriaESV21) ws.ConsultarLoteRpsV2().");


                    // WsHelper resolves the proxy for the municipality code, and adding the
                    // certificate to ClientCertificates presents it as the client credential on
                    // the HTTPS connection.
                    var nfseWs = WsHelper.GetWebService<wsVitoriaESV21.NotaFiscalService>(codIbgeMunicipio);         //##WS
                    nfseWs.ClientCertificates.Add(cert);

                    //###METODO WS
                    var xmlRetornado = nfseWs.ConsultarLoteRps(
                                                               consultarLoteXml);         //##WS

                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarLoteRpsV2(): {Environment.NewLine}{xmlRetornado}");
                    // The raw reply is returned as-is; turning it into text is a separate call to
                    // ConverterXml2Txt.
                    return xmlRetornado;
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error($"Erro em (VitoriaESV21) ws.ConsultarLoteRpsV2().", e);
                    var errMessage = MessageUtils.ExtractMessageAndStackTrace(e);
                    // Any exception, from a null cnpj to a failure in the web service call, is
                    // reported as -1034 with the extracted message and stack trace; the
                    // thread-static result object is replaced.
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|",
                        errMessage);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs after each return above, so the validator override is undone when this
                    // call ends.
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        /// <summary>
        /// Passes all thirteen arguments, including the date range and the tomador and
        /// intermediário filters, to ConsultarNfse unchanged.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método VitoriaESV21.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return
                    ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Looks up an NFS-e by the RPS behind it: the prestador identity plus RPS number, series
        /// and type form an unsigned request that is sent with the client certificate attached.
        /// </summary>
        internal override string ConsultarNfsePorRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método VitoriaESV21.ConsultarNfsePorRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    //Para evitar erros com servidores inválidos estou sobrescrevendo a validação do Cert.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    //Busca o certificado no repositório
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    // Same certificate-state handling as the lote query: three states map to
                    // -1058, -1060 and -1059, and other non-valid states continue.
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Valida)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CadeiaIncompleta:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Erro:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.VencidoValido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();
                        }
                    }

                    //Configuração das variáveis
                    var consultarRpsEnvio = new ConsultarNfseRpsEnvio();
                    consultarRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
                    consultarRpsEnvio.Prestador.CpfCnpj.Item = cnpj;
                    // Same rule as the lote query: the length of cnpj.RemoveFormat() above 11 tags
                    // the value as Cnpj, otherwise Cpf, while Item keeps the text as passed.
                    if(cnpj.RemoveFormat().Length > 11)
                        consultarRpsEnvio.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        consultarRpsEnvio.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                        consultarRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();
                    // Number and series are copied as given; only the type needs a numeric
                    // conversion.
                    consultarRpsEnvio.IdentificacaoRps.Numero = numRps;
                    consultarRpsEnvio.IdentificacaoRps.Serie = serieRps;
                    
                        try
                        {
                            // tipoRps must fit a signed byte: "1" becomes 1, while "200" overflows
                            // and "A" is not a number, and both are caught below. A null tipoRps
                            // converts to 0 without an exception.
                            consultarRpsEnvio.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);    
                        }
                        catch(Exception)
                        {
                            ProjetoBase.Log.Error($"TipoRps deve ser um tipo SByte (Signed Byte)");
                            // This failure returns a plain message string rather than a serialized
                            // RetNfseEasy, so the caller receives text instead of XML; the finally
                            // block still restores the validator.
                            return "TipoRps deve ser um tipo SByte (Signed Byte)";
                        }
                        

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // Serialized without signing; unlike the lote query, the request body is not
                    // written to the debug log.
                    var consultarRpsXml = consultarRpsEnvio.Serialize();



                    //CabeçalhoMsg para consulta
                    var cabecalho = new cabecalho();        //##WS
                    cabecalho.versao = VersaoSchema;
                    cabecalho.versaoDados = VersaoSchema;
                    string strCabecalho = cabecalho.Serialize();


                    //Consulta NFSe Por RPS
                    ProjetoBase.Log.Debug($"Iniciando chamada ao Web Service (VitoriaESV21) ws.ConsultarNfsePorRpsV2().");
                    // The proxy is resolved per municipality and carries the certificate as its
                    // client credential.
                    var nfseWs = WsHelper.GetWebService<wsVitoriaESV21.NotaFiscalService>(codIbgeMunicipio);       //##WS
                    nfseWs.ClientCertificates.Add(cert);


                    //###METODO WS
                    var xmlRetornado = nfseWs.ConsultarNfsePorRps(
                                                                   consultarRpsXml);         //##WS




                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarNfsePorRpsV2(): {Environment.NewLine}{xmlRetornado}");
                    // Returned unchanged for the caller, or ConverterXml2Txt, to interpret.
                    return xmlRetornado;
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error($"Erro em (VitoriaESV21) ws.CancelarNfseV2().", e);
                    var errMessage = MessageUtils.ExtractMessageAndStackTrace(e);
                    // Every exception in this method, including a null cnpj, becomes -1033 with
                    // the extracted message and stack trace; the thread-static result object is
                    // replaced.
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|",
                        errMessage);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Builds a cancellation request, signs its Pedido element with the certificate and sends
        /// it. Unlike the queries, the request is built and serialized before the certificate is
        /// loaded, so a bad municipality code or cancellation code fails before any certificate
        /// work.
        /// </summary>
        internal override string CancelarNfseV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
        using (ThreadContext.Stacks["NDC"].Push("CancelarNfseV2"))
        {
            ProjetoBase.Log.Debug($"Entrando no método VitoriaESV21.CancelarNfseV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
            try
            {
                //Para evitar erros com servidores inválidos estou sobrescrevendo a validação do Cert.
                EasySslValidator.OverrideValidation(SetExpect100Continue);


                //Configuração das variáveis
                var cancelarEnvio = new CancelarNfseEnvio();
                cancelarEnvio.Pedido = new tcPedidoCancelamento();
                cancelarEnvio.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                cancelarEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                cancelarEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
                cancelarEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = cnpj;
                // The length of cnpj.RemoveFormat() above 11 tags the identifier as Cnpj,
                // otherwise Cpf; Item keeps the text as passed.
                if (cnpj.RemoveFormat().Length > 11)
                    cancelarEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                else
                    cancelarEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                cancelarEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                cancelarEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                // The municipality code is trimmed and converted to an int, so " 1234567 " becomes
                // 1234567, while a non-numeric code throws FormatException and ends as -1036.
                cancelarEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());
                // CodigoCancelamento is emitted only when a code is given; setting the Specified
                // flag is what makes XmlSerializer write the optional element, and leaving it
                // false omits it.
                if (!string.IsNullOrEmpty(codCancelamento))
                {
                    cancelarEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento = ConvertUtils.GetUltimoSbyte(codCancelamento);
                    cancelarEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                }

                // The Id joins cnpj, the NFS-e number and the local time of day. For cnpj
                // "12345678000199", number "45" and 14:05:09.123 it is
                // "Canc_1234567800019945-14h05m9s123ms", because the single s format writes
                // seconds without padding while HH and mm pad to two digits.
                var idCancelamento = $"Canc_{cnpj}{numNFSe}{DateTime.Now.ToString("-HH'h'mm'm's's'fff'ms'")}";
                cancelarEnvio.Pedido.InfPedidoCancelamento.Id = idCancelamento;

                //Assinatura
                ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                string strXml = cancelarEnvio.Serialize();
                // The namespace handling runs on the serialized string before signing, so the
                // signature is computed over the same text that is later sent.
                strXml = XmlUtils.RemoverNamespaceW3C(strXml, "CancelarNfseEnvio");
                //Busca o certificado no repositório
                CertificadoUtils.SituacaoCertificado situacaoCertificado;
                var cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                // Same three certificate states map to -1058, -1060 and -1059 as in the queries;
                // other non-valid states go on to signing.
                if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Valida)
                {
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CadeiaIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                .SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Erro:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                .SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.VencidoValido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                .SerializeToXml();
                    }
                }
                //Salva arquivo XML numa MemoryStream
                var ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(strXml));

                ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                // "CancelarNfseEnvio/Pedido" is the path of the element AssinaLote signs; the
                // returned stream replaces ms, and MsToString turns it back into the string that
                // is both logged and sent.
                ms = AssinaDocs.AssinaLote(ms, "CancelarNfseEnvio/Pedido", cert);
                var xmlAssinado = XmlUtils.MsToString(ms);
                ProjetoBase.Log.Debug($"Documento XML do pedido de Cancelamento Assinado:{Environment.NewLine}{xmlAssinado}");

                ProjetoBase.Log.Debug($"Iniciando chamada ao Web Service (VitoriaESV21) ws.CancelarNfseV2().");
                var nfseWs = WsHelper.GetWebService<wsVitoriaESV21.NotaFiscalService>(codIbgeMunicipio);
                nfseWs.ClientCertificates.Add(cert);
                // The signed request goes to the proxy that also presents the certificate as
                // client credential; the reply is returned raw.
                var retornoXml = nfseWs.CancelarNfse(xmlAssinado);

                ProjetoBase.Log.Debug($"Retorno do CancelarNfseV2(): {Environment.NewLine}{retornoXml}");
                return retornoXml;
            }
            catch (Exception e)
            {
                ProjetoBase.Log.Error($"Erro em (VitoriaESV21) ws.CancelarNfseV2().", e);
                var errMessage = MessageUtils.ExtractMessageAndStackTrace(e);
                // Any failure, from the municipality code conversion to the service call, is
                // reported as -1036 with the extracted message and stack trace.
                retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|",
                    errMessage);
                return retNfseEasy.SerializeToXml();
            }
            finally
            {
                EasySslValidator.RestoreValidation();
            }
        }
        }

        #endregion
        #region Métodos Internos

        /// <summary>
        /// Shared back end of both batch entry points: it adjusts the EnviarLoteRpsSincronoEnvio
        /// document, loads the certificate, signs every Rps under ListaRps and then the whole
        /// envelope, and sends it through RecepcionarLoteRpsSincrono, returning the reply text.
        /// </summary>
        static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método VitoriaESV21.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    //Para evitar erros com servidores inválidos estou sobrescrevendo a validação do Cert.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);


                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    //Altera o xml
                    conteudoLoteXml = XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, "EnviarLoteRpsSincronoEnvio");

                    //Busca o certificado no repositório
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // Certificate states are handled as in the other operations: -1058, -1060 or
                    // -1059, with other non-valid states continuing to signing.
                    var cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Valida)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CadeiaIncompleta:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Erro:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.VencidoValido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();
                        }
                    }
                    ProjetoBase.Log.Debug("Certificado carregado.");

                    // The document is turned into UTF-8 bytes because the AssinaDocs methods take
                    // and return streams.
                    var ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));
                    var tagListaRps = "ListaRps";
                    var tagRps = "Rps";
                    // Each Rps inside ListaRps is signed first, one signature per RPS; the
                    // envelope is signed afterwards so its signature covers the already signed
                    // RPS, and reversing the order would change content after the envelope
                    // signature was computed.
                    ms = AssinaDocs.AssinaListaRps(ms, tagListaRps, tagRps, cert);  //##WS

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    var tagAssinatura = "EnviarLoteRpsSincronoEnvio";                 //##WS
                    var msAssinado = AssinaDocs.AssinaLote(ms, tagAssinatura, cert);      //##WS
                    // GetFormatXml is applied only to the logged copy, so the string that is sent
                    // keeps the signer's exact output and its signatures still match.
                    var xmlAssinado = msAssinado.MsToString();

                    ProjetoBase.Log.Debug($"Assinatura do lote terminada. NFS-e assinada:{Environment.NewLine}" +
                                          $"{xmlAssinado.GetFormatXml()}");

                    //CabeçalhoMsg
                    var cabecalho = new cabecalho();     //##WS
                    cabecalho.versao = VersaoSchema;
                    cabecalho.versaoDados = VersaoSchema;
                    string strCabecalho = cabecalho.Serialize();


                    //Envio do LOTE
                    ProjetoBase.Log.Debug($"Iniciando chamada ao Web Service (VitoriaESV21) ws.RecepcionarLoteRpsTxtV2().");
                    // The proxy is resolved per municipality and carries the same certificate used
                    // for signing as its client credential.
                    var nfseWs = WsHelper.GetWebService<wsVitoriaESV21.NotaFiscalService>(codIbgeMunicipio);           //##WS
                    nfseWs.ClientCertificates.Add(cert);

                    //##METODO WS
                    var xmlRetornado = nfseWs.RecepcionarLoteRpsSincrono(
                                                                         xmlAssinado);       //##WS



                    ProjetoBase.Log.Debug($"Retorno do RecepcionarLoteRpsTxtV2(): {Environment.NewLine}{xmlRetornado}");
                    // The reply is returned as received; the catch below is reached only by
                    // exceptions, not by error messages inside a successful reply.
                    return xmlRetornado;
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error($"Erro em (VitoriaESV21) ws.RecepcionarLoteRpsTxtV20().", e);
                    var errMessage = MessageUtils.ExtractMessageAndStackTrace(e);
                    // Any exception in this method, from the namespace step through signing to the
                    // service call, is reported as -1037 with the extracted message and stack
                    // trace.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|",
                        errMessage);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        /// <summary>
        /// Single-RPS counterpart of InternalRecepcionarLoteRpsV2: it adjusts a GerarNfseEnvio
        /// document, signs only its Rps element and sends it through GerarNfse; there is no second,
        /// envelope-level signature.
        /// </summary>
        static string InternalGerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalGerarNfseV2"))
            {
                ProjetoBase.Log.Debug($"Entrando no método VitoriaESV21.InternalGerarNfseV2(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    //Para evitar erros com servidores inválidos estou sobrescrevendo a validação do Cert.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    //Altera o xml
                    conteudoRpsXml = XmlUtils.RemoverNamespaceW3C(conteudoRpsXml, "GerarNfseEnvio");

                    //Busca o certificado no repositório
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // Same certificate-state handling as the other operations: -1058, -1060 or
                    // -1059, with other non-valid states continuing.
                    var cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Valida)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CadeiaIncompleta:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Erro:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.VencidoValido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();
                        }
                    }

                    var ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoRpsXml));

                    var tag = "GerarNfseEnvio/Rps";
                    // "GerarNfseEnvio/Rps" is the path AssinaRps signs; the returned stream
                    // replaces the input and becomes the string that is logged and sent unchanged.
                    ms = AssinaDocs.AssinaRps(ms, tag, cert);  //##WS

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    var xmlAssinado = ms.MsToString();

                    ProjetoBase.Log.Debug($"Assinatura do RPS terminada. XML assinado:{Environment.NewLine}" +
                                          $"{xmlAssinado}");


                    //Envio do RPS!
                    ProjetoBase.Log.Debug($"Iniciando chamada ao Web Service (VitoriaESV21) ws.GerarNfse().");
                    // The proxy is resolved per municipality and carries the signing certificate
                    // as its client credential.
                    var nfseWs = WsHelper.GetWebService<wsVitoriaESV21.NotaFiscalService>(codIbgeMunicipio);               //##WS
                    nfseWs.ClientCertificates.Add(cert);


                    //##METODO WS
                    var xmlRetornado = nfseWs.GerarNfse(
                                                         xmlAssinado);      //##WS  
                                                     


                    ProjetoBase.Log.Debug($"Retorno do ws.GerarNfse(): {Environment.NewLine}{xmlRetornado}");
                    return xmlRetornado;
                }
                catch (Exception e)
                {
                    //Log
                    ProjetoBase.Log.Error($"Erro em (VitoriaESV21) ws.InternalGerarNfseV2().", e);

                    //RetornoWebService
                    var errMessage = MessageUtils.ExtractMessageAndStackTrace(e);
                    // -1053 is also the code GerarNfseTxtV2 uses for mapping errors, so the
                    // attached message is what tells a sending failure apart from a mapping
                    // failure.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|",
                        errMessage);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #region Classes Auxiliares
        /// <summary>
        /// Maps a parsed Abrasf-layout batch into the service's types. Each RPS is built field by
        /// field into a tcDeclaracaoPrestacaoServico; optional fields are copied only when their
        /// text is non-empty, with the matching Specified flag set so XmlSerializer emits the
        /// element. posicaoCodigo is updated before conversions that can fail, and conversion
        /// errors propagate as exceptions to the caller.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            // The array is sized from ListaRps.Count and filled through the counter i in
            // enumeration order, so RPS keep the order they had in the text; an empty list gives
            // an empty array and QuantidadeRps 0.
            var rpsArray = new tcDeclaracaoPrestacaoServico[loteRpsAbrasf.ListaRps.Count];
            var i = 0;

            foreach (var rpsAbrasf in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug($"Criando registro do RPS n. {i + 1}.");
                var rpsVt = new tcDeclaracaoPrestacaoServico();
                var rpsVtInf = new tcInfDeclaracaoPrestacaoServico();
                var rpsVtInfRps = new tcInfRps();

                rpsVt.InfDeclaracaoPrestacaoServico = rpsVtInf;
                rpsVtInf.Rps = rpsVtInfRps;
                rpsVtInfRps.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = rpsAbrasf.Num,
                    Serie = rpsAbrasf.Serie,
                    Tipo = ConvertUtils.GetSbyte(rpsAbrasf.Tipo)
                };

                // A supplied IdRps is kept; otherwise the Id is "Rps" + number + series + type, so
                // number "15", series "A" and type "1" give "Rps15A1".
                if (!string.IsNullOrEmpty(rpsAbrasf.IdRps))
                {
                    rpsVtInf.Id = rpsAbrasf.IdRps;
                }
                else
                {
                    //Preenche o ID do Rps
                    rpsVtInf.Id = "Rps" + rpsAbrasf.Num + rpsAbrasf.Serie + rpsAbrasf.Tipo;
                }

                // DateTime.Parse uses the current thread culture; a missing DataEmissao throws and
                // ends the whole batch, with the label still "Inicia loop" for the first RPS or
                // the last label set while building the previous one.
                rpsVtInfRps.DataEmissao = DateTime.Parse(rpsAbrasf.DataEmissao);
                rpsVtInfRps.Status = ConvertUtils.GetSbyte(rpsAbrasf.Status);

                posicaoCodigo = "RegimeEspecialTributacao";
                // The regime is optional: empty text or "0" leaves it out of the XML, while "3"
                // becomes 3 with its Specified flag set; a value outside -128..127 makes
                // Convert.ToSByte throw under the "RegimeEspecialTributacao" label.
                if (!string.IsNullOrEmpty(rpsAbrasf.RegimeEspecialTributacao))
                {
                    if (rpsAbrasf.RegimeEspecialTributacao != "0")
                    {
                    rpsVtInf.RegimeEspecialTributacao = Convert.ToSByte(rpsAbrasf.RegimeEspecialTributacao);
                    rpsVtInf.RegimeEspecialTributacaoSpecified = true;
                }
                }
                // Only "S" and "1" count as yes and give 1; any other value, including "N",
                // lowercase "s", an empty string or null, gives 2.
                switch (rpsAbrasf.OptanteSimplesNacional)
                {
                    case "S":
                    case "1":
                        rpsVtInf.OptanteSimplesNacional = 1;
                        break;
                    default:
                        rpsVtInf.OptanteSimplesNacional = 2;
                        break;
                }
                // IncentivadorCultural is mapped the same way into IncentivoFiscal: "S" or "1"
                // give 1, anything else 2.
                switch (rpsAbrasf.IncentivadorCultural)
                {
                    case "S":
                    case "1":
                        rpsVtInf.IncentivoFiscal = 1;
                        break;
                    default:
                        rpsVtInf.IncentivoFiscal = 2;
                        break;
                }
                // Competencia is filled only when the text has non-whitespace content; otherwise
                // the property keeps the value of the new object.
                if (!string.IsNullOrWhiteSpace(rpsAbrasf.CompetenciaV2))
                    rpsVtInf.Competencia = DateTime.Parse(rpsAbrasf.CompetenciaV2);

                rpsVtInfRps.Status = ConvertUtils.GetSbyte(rpsAbrasf.Status);

                posicaoCodigo = "RpsSubstituida";
                // The substituted-RPS block appears only when NumSubst is non-empty; its series
                // and type are then copied and converted as given.
                if (!string.IsNullOrEmpty(rpsAbrasf.NumSubst))
                {
                    rpsVtInfRps.RpsSubstituido = new tcIdentificacaoRps()
                    {
                        Numero = rpsAbrasf.NumSubst,
                        Serie = rpsAbrasf.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(rpsAbrasf.TipoSubst)
                    };
                }

                // Service and amounts objects are always created, so the service block is present
                // even when every amount text is empty.
                rpsVtInf.Servico = new tcDadosServico();
                rpsVtInf.Servico.Valores = new tcValoresDeclaracaoServico();

                // ValorServicos has no Specified flag: when its text is empty the property is
                // simply not assigned. Each optional amount below is parsed only when non-empty,
                // e.g. "150.00" sets ValorPis to 150.00 with ValorPisSpecified true, while empty
                // text leaves the element out.
                posicaoCodigo = "Valor Serviços";
                //Começa o preenchimento do Rps
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorServicos))
                    rpsVtInf.Servico.Valores.ValorServicos = decimal.Parse(rpsAbrasf.ValorServicos);
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    rpsVtInf.Servico.Valores.ValorDeducoes = decimal.Parse(rpsAbrasf.ValorDeducoes);
                    rpsVtInf.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    rpsVtInf.Servico.Valores.ValorPis = decimal.Parse(rpsAbrasf.ValorPis);
                    rpsVtInf.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    rpsVtInf.Servico.Valores.ValorCofins = decimal.Parse(rpsAbrasf.ValorCofins);
                    rpsVtInf.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    rpsVtInf.Servico.Valores.ValorInss = decimal.Parse(rpsAbrasf.ValorInss);
                    rpsVtInf.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    rpsVtInf.Servico.Valores.ValorIr = decimal.Parse(rpsAbrasf.ValorIr);
                    rpsVtInf.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    rpsVtInf.Servico.Valores.ValorCsll = decimal.Parse(rpsAbrasf.ValorCsll);
                    rpsVtInf.Servico.Valores.ValorCsllSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    rpsVtInf.Servico.Valores.OutrasRetencoes = decimal.Parse(rpsAbrasf.OutrasRetencoes);
                    rpsVtInf.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    rpsVtInf.Servico.Valores.Aliquota = decimal.Parse(rpsAbrasf.Aliquota);
                    rpsVtInf.Servico.Valores.AliquotaSpecified = true;
                }
                // ValorIss is parsed from text like the other amounts; no value is computed from
                // Aliquota and ValorServicos here.
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    rpsVtInf.Servico.Valores.ValorIss = decimal.Parse(rpsAbrasf.ValorIss);
                    rpsVtInf.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    rpsVtInf.Servico.Valores.DescontoCondicionado = decimal.Parse(rpsAbrasf.DescontoCondicionado);
                    rpsVtInf.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    rpsVtInf.Servico.Valores.DescontoIncondicionado = decimal.Parse(rpsAbrasf.DescontoIncondicionado);
                    rpsVtInf.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                //Fim do preenchimento de Valores
                rpsVtInf.Servico.IssRetido = sbyte.Parse(rpsAbrasf.IssRetido);
                // IssRetido, assigned just before, is parsed with sbyte.Parse and no empty check,
                // so it is a required field: empty or null text throws while the label still names
                // the last amount step reached.
                if (!string.IsNullOrEmpty(rpsAbrasf.ItemListaServico)) rpsVtInf.Servico.ItemListaServico = rpsAbrasf.ItemListaServico;
                // ResponsavelRetencao is converted by ConvertUtils.GetSbyte and emitted only with
                // its Specified flag set.
                if (!string.IsNullOrEmpty(rpsAbrasf.ResponsavelRetencaoV2))
                {
                    posicaoCodigo = "Responsável retenção";
                    rpsVtInf.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rpsAbrasf.ResponsavelRetencaoV2);
                    rpsVtInf.Servico.ResponsavelRetencaoSpecified = true;
                }
                // Convert.ToInt32 turns "4520" into 4520; non-numeric text throws under the
                // "Código CNAE" label.
                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    rpsVtInf.Servico.CodigoCnae = Convert.ToInt32(rpsAbrasf.CodigoCnae);
                    rpsVtInf.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoTributacaoMunicipio))
                {
                    rpsVtInf.Servico.CodigoTributacaoMunicipio = rpsAbrasf.CodigoTributacaoMunicipio;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.Discriminacao)) rpsVtInf.Servico.Discriminacao = rpsAbrasf.Discriminacao;
                // Servico.CodigoMunicipio has no Specified flag; with empty text it is left
                // unassigned, and otherwise int.Parse must succeed.
                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    rpsVtInf.Servico.CodigoMunicipio = int.Parse(rpsAbrasf.CodigoMunicipio);
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoPaisV2)) rpsVtInf.Servico.CodigoPais = rpsAbrasf.CodigoPaisV2;
                // ExigibilidadeISSV2 is required in the same way as IssRetido: sbyte.Parse throws
                // on empty or null text, and the error then carries whichever label was set most
                // recently.
                rpsVtInf.Servico.ExigibilidadeISS = sbyte.Parse(rpsAbrasf.ExigibilidadeISSV2);
                // MunicipioIncidencia is optional and emitted only through its Specified flag;
                // non-numeric text throws under the "Município Incidência" label.
                if (!string.IsNullOrEmpty(rpsAbrasf.MunicipioIncidenciaV2))
                {
                    posicaoCodigo = "Município Incidência";
                    rpsVtInf.Servico.MunicipioIncidencia = Convert.ToInt32(rpsAbrasf.MunicipioIncidenciaV2);
                    rpsVtInf.Servico.MunicipioIncidenciaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.NumeroProcessoV2)) rpsVtInf.Servico.NumeroProcesso = rpsAbrasf.NumeroProcessoV2;

                //Dados do prestador, estes são iguais para todos os Rps, 
                //porém devem ser inclusos em cada Rps
                posicaoCodigo = "Dados do prestador";
                // The prestador block comes from the lote header, so every RPS in the batch
                // carries the same CpfCnpjPrestador and InscriaoPrestador. Here the raw string
                // length decides the tag, 14 characters giving Cnpj and 11 giving Cpf; a null
                // CpfCnpjPrestador throws under the "Dados do prestador" label.
                rpsVtInf.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRpsAbrasf.CpfCnpjPrestador,
                        ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11
                            ? ItemChoiceType.Cnpj
                            : ItemChoiceType.Cpf
                    },
                    InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador
                };

                //------------- Dados tomador------------

                rpsVtInf.Tomador = new tcDadosTomador();
                // The tomador object is always created; its parts are added only when their source
                // text is present.
                if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialTomador)) rpsVtInf.Tomador.RazaoSocial = rpsAbrasf.RazaoSocialTomador;
                // IdentificacaoTomador exists when either a CPF/CNPJ or a municipal registration
                // is present; with only the registration, the CpfCnpj child stays unset, and the
                // raw length above 11 selects Cnpj.
                if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador) || !string.IsNullOrEmpty(rpsAbrasf.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    rpsVtInf.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        rpsVtInf.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rpsAbrasf.CpfCnpjTomador,
                            ItemElementName = rpsAbrasf.CpfCnpjTomador.Length > 11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf
                        };
                    }
                    if (!string.IsNullOrEmpty(rpsAbrasf.InscricaoTomador)) rpsVtInf.Tomador.IdentificacaoTomador.InscricaoMunicipal = rpsAbrasf.InscricaoTomador;
                }
                // The address is built only when EnderecoTomador is non-empty; Numero and Uf are
                // then copied even when empty, while complement, district, city code, country and
                // CEP are added only when present, and the city code must pass int.Parse.
                if (!string.IsNullOrEmpty(rpsAbrasf.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    rpsVtInf.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = rpsAbrasf.EnderecoTomador,
                        Numero = rpsAbrasf.NumeroEnderecoTomador
                    };
                    if (!string.IsNullOrEmpty(rpsAbrasf.ComplementoTomador)) rpsVtInf.Tomador.Endereco.Complemento = rpsAbrasf.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rpsAbrasf.BairroTomador)) rpsVtInf.Tomador.Endereco.Bairro = rpsAbrasf.BairroTomador;
                    if (!string.IsNullOrEmpty(rpsAbrasf.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        rpsVtInf.Tomador.Endereco.CodigoMunicipio = int.Parse(rpsAbrasf.CodigoMunicipioTomador);
                        rpsVtInf.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    rpsVtInf.Tomador.Endereco.Uf = rpsAbrasf.UfTomador;
                    if (!string.IsNullOrEmpty(rpsAbrasf.CodigoPaisTomadorV2)) rpsVtInf.Tomador.Endereco.CodigoPais = rpsAbrasf.CodigoPaisTomadorV2;
                    if (!string.IsNullOrEmpty(rpsAbrasf.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        rpsVtInf.Tomador.Endereco.Cep = rpsAbrasf.CepTomador;
                    }
                }
                // Contato is created only when an e-mail or a phone is present, and each of the
                // two is copied only when non-empty.
                if (!string.IsNullOrEmpty(rpsAbrasf.EmailTomador) || !string.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                {
                    rpsVtInf.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rpsAbrasf.EmailTomador)) rpsVtInf.Tomador.Contato.Email = rpsAbrasf.EmailTomador;
                    if (!string.IsNullOrEmpty(rpsAbrasf.TelefoneTomador)) rpsVtInf.Tomador.Contato.Telefone = rpsAbrasf.TelefoneTomador;
                }

                //------------- Dados Intermediário------------
                if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario) || !string.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario) || !string.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                {
                    // Any one of razão social, registration or CPF/CNPJ creates the intermediário
                    // block, and IdentificacaoIntermediario is then always created inside it, even
                    // when only the razão social was given.
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    rpsVtInf.Intermediario = new tcDadosIntermediario();
                    if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario)) rpsVtInf.Intermediario.RazaoSocial = rpsAbrasf.RazaoSocialIntermediario;
                    rpsVtInf.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario)) rpsVtInf.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rpsAbrasf.InscricaoIntermediario;
                    if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        rpsVtInf.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rpsAbrasf.CpfCnpjIntermediario,
                            ItemElementName = rpsAbrasf.CpfCnpjIntermediario.Length > 11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf
                        };
                    }

                }

                //------------- Construção Civil ------------
                if (!string.IsNullOrEmpty(rpsAbrasf.CCCodigoObra))
                {
                    // Construction data is added only when a work code exists; Art is copied as
                    // given, even when empty.
                    posicaoCodigo = "Código de Obra";
                    rpsVtInf.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rpsAbrasf.CCArt,
                        CodigoObra = rpsAbrasf.CCCodigoObra
                    };
                }

                // Storing at index i and advancing afterwards keeps array slots aligned with
                // enumeration order; an exception abandons the whole batch, so a partly filled
                // array is never returned.
                rpsArray[i] = rpsVt;
                i++;

            }
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            var enviarLoteEnvio = new EnviarLoteRpsSincronoEnvio();
            // QuantidadeRps is the count of parsed RPS, the same number used to size the array, so
            // the declared quantity matches the list that is sent.
            var loteRpsVt = new tcLoteRps
            {
                CpfCnpj = new tcCpfCnpj
                {
                    Item = loteRpsAbrasf.CpfCnpjPrestador,
                    ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                },                           
                InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador,
                NumeroLote = loteRpsAbrasf.NumLote,
                Id = loteRpsAbrasf.IdLote,
                versao = VersaoSchema,
                QuantidadeRps = loteRpsAbrasf.ListaRps.Count,
                ListaRps = rpsArray
            };

            // Id is first set from IdLote in the initializer and then decided again: a non-empty
            // IdLote is kept, otherwise it becomes "Lote" + CPF/CNPJ + registration + lote number,
            // so "12345678000199", "4567" and "10" give "Lote12345678000199456710".
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote)) loteRpsVt.Id = loteRpsAbrasf.IdLote;
            else loteRpsVt.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;

            enviarLoteEnvio.LoteRps = loteRpsVt;

            return enviarLoteEnvio;
        }
        /// <summary>
        /// Generic-layout twin of InicializarAbrasf with the same output shape and the same rules
        /// for ids, optional fields, Specified flags and yes/no mappings. Only the sources differ:
        /// amounts are read from rpsGen.Valores, buyer data from rpsGen.Tomador, intermediary data
        /// from rpsGen.Intermediario and the prestador from the lote's remetente fields.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarGenerico(out string posicaoCodigo, Entidades.Generico.Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            // Sized from ListaRps.Count and filled in enumeration order, so an empty generic lote
            // produces an empty array and QuantidadeRps 0.
            var rpsArray = new tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];
            var i = 0;

            foreach (var rpsGen in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug($"Criando registro do RPS n. {i + 1}.");
                var rpsVt = new tcDeclaracaoPrestacaoServico();
                var rpsVtInf = new tcInfDeclaracaoPrestacaoServico();
                var rpsVtInfRps = new tcInfRps();

                rpsVt.InfDeclaracaoPrestacaoServico = rpsVtInf;
                rpsVtInf.Rps = rpsVtInfRps;
                rpsVtInfRps.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = rpsGen.Numero,
                    Serie = rpsGen.Serie,
                    Tipo = ConvertUtils.GetSbyte(rpsGen.Tipo)
                };

                // A supplied Id is kept; otherwise it is "Rps" + Numero + Serie + Tipo, so "7",
                // "B" and "1" give "Rps7B1".
                if (!string.IsNullOrEmpty(rpsGen.Id))
                {
                    rpsVtInf.Id = rpsGen.Id;
                }
                else
                {
                    //Preenche o ID do Rps
                    rpsVtInf.Id = "Rps" + rpsGen.Numero + rpsGen.Serie + rpsGen.Tipo;
                }

                // A missing DataEmissao throws under the "Inicia loop" label for the first RPS, or
                // the last label of the previous RPS for later ones.
                rpsVtInfRps.DataEmissao = DateTime.Parse(rpsGen.DataEmissao);
                rpsVtInfRps.Status = ConvertUtils.GetSbyte(rpsGen.Status);

                posicaoCodigo = "RegimeEspecialTributacao";
                // Empty text or "0" omits the regime; other values go through Convert.ToSByte with
                // the Specified flag set.
                if (!string.IsNullOrEmpty(rpsGen.RegimeEspecialTributacao))
                {
                    if (rpsGen.RegimeEspecialTributacao != "0")
                    {
                    rpsVtInf.RegimeEspecialTributacao = Convert.ToSByte(rpsGen.RegimeEspecialTributacao);
                    rpsVtInf.RegimeEspecialTributacaoSpecified = true;
                }
                }

                // "S" and "1" give 1; every other value, null included, gives 2.
                switch (rpsGen.OptanteSimplesNacional)
                {
                    case "S":
                    case "1":
                        rpsVtInf.OptanteSimplesNacional = 1;
                        break;
                    default:
                        rpsVtInf.OptanteSimplesNacional = 2;
                        break;

                }
                // The generic field IncentivadorCulturalFiscal feeds IncentivoFiscal with the same
                // "S"/"1" to 1, otherwise 2 rule.
                switch (rpsGen.IncentivadorCulturalFiscal)
                {
                    case "S":
                    case "1":
                        rpsVtInf.IncentivoFiscal = 1;
                        break;
                    default:
                        rpsVtInf.IncentivoFiscal = 2;
                        break;
                }
                // DataCompetencia is parsed only when it has non-whitespace content.
                if (!string.IsNullOrWhiteSpace(rpsGen.DataCompetencia))
                    rpsVtInf.Competencia = DateTime.Parse(rpsGen.DataCompetencia);

                rpsVtInfRps.Status = ConvertUtils.GetSbyte(rpsGen.Status);

                posicaoCodigo = "RpsSubstituida";
                // The substituted RPS is described only when NumSubstituido is non-empty.
                if (!string.IsNullOrEmpty(rpsGen.NumSubstituido))
                {
                    rpsVtInfRps.RpsSubstituido = new tcIdentificacaoRps()
                    {
                        Numero = rpsGen.NumSubstituido,
                        Serie = rpsGen.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(rpsGen.TipoSubstituido)
                    };
                }

                rpsVtInf.Servico = new tcDadosServico();
                rpsVtInf.Servico.Valores = new tcValoresDeclaracaoServico();

                // Amounts are read from the nested rpsGen.Valores object, so it must be present
                // for every RPS; each optional amount is parsed only when non-empty and flagged as
                // specified, and ValorServicos has no flag.
                posicaoCodigo = "Valor Serviços";
                //Começa o preenchimento do Rps
                if (!string.IsNullOrEmpty(rpsGen.Valores.ValorServicos))
                    rpsVtInf.Servico.Valores.ValorServicos = decimal.Parse(rpsGen.Valores.ValorServicos);
                if (!string.IsNullOrEmpty(rpsGen.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    rpsVtInf.Servico.Valores.ValorDeducoes = decimal.Parse(rpsGen.Valores.ValorDeducoes);
                    rpsVtInf.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGen.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    rpsVtInf.Servico.Valores.ValorPis = decimal.Parse(rpsGen.Valores.ValorPis);
                    rpsVtInf.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGen.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    rpsVtInf.Servico.Valores.ValorCofins = decimal.Parse(rpsGen.Valores.ValorCofins);
                    rpsVtInf.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGen.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    rpsVtInf.Servico.Valores.ValorInss = decimal.Parse(rpsGen.Valores.ValorInss);
                    rpsVtInf.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGen.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    rpsVtInf.Servico.Valores.ValorIr = decimal.Parse(rpsGen.Valores.ValorIr);
                    rpsVtInf.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGen.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    rpsVtInf.Servico.Valores.ValorCsll = decimal.Parse(rpsGen.Valores.ValorCsll);
                    rpsVtInf.Servico.Valores.ValorCsllSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGen.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    rpsVtInf.Servico.Valores.OutrasRetencoes = decimal.Parse(rpsGen.Valores.OutrasRetencoes);
                    rpsVtInf.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGen.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    rpsVtInf.Servico.Valores.Aliquota = decimal.Parse(rpsGen.Valores.Aliquota);
                    rpsVtInf.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGen.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    rpsVtInf.Servico.Valores.ValorIss = decimal.Parse(rpsGen.Valores.ValorIss);
                    rpsVtInf.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsGen.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    rpsVtInf.Servico.Valores.DescontoCondicionado = decimal.Parse(rpsGen.Valores.DescontoCondicionado);
                    rpsVtInf.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGen.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    rpsVtInf.Servico.Valores.DescontoIncondicionado = decimal.Parse(rpsGen.Valores.DescontoIncondicionado);
                    rpsVtInf.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                //Fim do preenchimento de Valores
                rpsVtInf.Servico.IssRetido = sbyte.Parse(rpsGen.IssRetido);
                // IssRetido, assigned just before, is required: sbyte.Parse throws on empty or
                // null text, reported under the last amount label set.
                if (!string.IsNullOrEmpty(rpsGen.ItemListaServico)) rpsVtInf.Servico.ItemListaServico = rpsGen.ItemListaServico;
                if (!string.IsNullOrEmpty(rpsGen.ResponsavelRetencao))
                {
                    posicaoCodigo = "Responsável retenção";
                    rpsVtInf.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rpsGen.ResponsavelRetencao);
                    rpsVtInf.Servico.ResponsavelRetencaoSpecified = true;
                }
                // Non-numeric CNAE text throws under the "Código CNAE" label.
                if (!string.IsNullOrEmpty(rpsGen.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    rpsVtInf.Servico.CodigoCnae = Convert.ToInt32(rpsGen.CodigoCnae);
                    rpsVtInf.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGen.CodigoTributacaoMunicipio))
                {
                    rpsVtInf.Servico.CodigoTributacaoMunicipio = rpsGen.CodigoTributacaoMunicipio;
                }
                if (!string.IsNullOrEmpty(rpsGen.Discriminacao)) rpsVtInf.Servico.Discriminacao = rpsGen.Discriminacao;
                if (!string.IsNullOrEmpty(rpsGen.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    rpsVtInf.Servico.CodigoMunicipio = int.Parse(rpsGen.CodigoMunicipio);
                }
                if (!string.IsNullOrEmpty(rpsGen.CodigoPais)) rpsVtInf.Servico.CodigoPais = rpsGen.CodigoPais;
                // NaturezaOperacaoExigibilidadeIss feeds ExigibilidadeISS and is required;
                // sbyte.Parse throws on empty or null text.
                rpsVtInf.Servico.ExigibilidadeISS = sbyte.Parse(rpsGen.NaturezaOperacaoExigibilidadeIss);
                if (!string.IsNullOrEmpty(rpsGen.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência";
                    rpsVtInf.Servico.MunicipioIncidencia = Convert.ToInt32(rpsGen.MunicipioIncidencia);
                    rpsVtInf.Servico.MunicipioIncidenciaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsGen.NumeroProcesso)) rpsVtInf.Servico.NumeroProcesso = rpsGen.NumeroProcesso;

                //Dados do prestador, estes são iguais para todos os Rps, 
                //porém devem ser inclusos em cada Rps
                posicaoCodigo = "Dados do prestador";
                // The prestador comes from the lote's remetente fields and is repeated in every
                // RPS; the raw length above 11 selects Cnpj.
                rpsVtInf.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRps.CpfCnpjRemetente,
                        ItemElementName = loteRps.CpfCnpjRemetente.Length > 11
                            ? ItemChoiceType.Cnpj
                            : ItemChoiceType.Cpf
                    },
                    InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente
                };

                //------------- Dados tomador------------

                rpsVtInf.Tomador = new tcDadosTomador();
                // Buyer data is read from the nested rpsGen.Tomador object, so it must be present
                // for every RPS even when its fields are empty.
                if (!string.IsNullOrEmpty(rpsGen.Tomador.RazaoSocialTomador)) rpsVtInf.Tomador.RazaoSocial = rpsGen.Tomador.RazaoSocialTomador;
                // IdentificacaoTomador is created when a CPF/CNPJ or a municipal registration is
                // present, with the CPF/CNPJ child only when that value exists.
                if (!string.IsNullOrEmpty(rpsGen.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(rpsGen.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    rpsVtInf.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rpsGen.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        rpsVtInf.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rpsGen.Tomador.CpfCnpjTomador,
                            ItemElementName = rpsGen.Tomador.CpfCnpjTomador.Length > 11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf
                        };
                    }
                    if (!string.IsNullOrEmpty(rpsGen.Tomador.InscricaoMunicipalTomador)) rpsVtInf.Tomador.IdentificacaoTomador.InscricaoMunicipal = rpsGen.Tomador.InscricaoMunicipalTomador;
                }
                // The address exists only with a non-empty street; Numero and Uf are copied
                // unconditionally, and the city code must pass int.Parse.
                if (!string.IsNullOrEmpty(rpsGen.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    rpsVtInf.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = rpsGen.Tomador.EnderecoTomador,
                        Numero = rpsGen.Tomador.NumeroEnderecoTomador
                    };
                    if (!string.IsNullOrEmpty(rpsGen.Tomador.ComplementoTomador)) rpsVtInf.Tomador.Endereco.Complemento = rpsGen.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rpsGen.Tomador.BairroTomador)) rpsVtInf.Tomador.Endereco.Bairro = rpsGen.Tomador.BairroTomador;
                    if (!string.IsNullOrEmpty(rpsGen.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        rpsVtInf.Tomador.Endereco.CodigoMunicipio = int.Parse(rpsGen.Tomador.CodigoMunicipioTomador);
                        rpsVtInf.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    rpsVtInf.Tomador.Endereco.Uf = rpsGen.Tomador.UfTomador;
                    if (!string.IsNullOrEmpty(rpsGen.Tomador.CodigoPaisTomador)) rpsVtInf.Tomador.Endereco.CodigoPais = rpsGen.Tomador.CodigoPaisTomador;
                    if (!string.IsNullOrEmpty(rpsGen.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        rpsVtInf.Tomador.Endereco.Cep = rpsGen.Tomador.CepTomador;
                    }
                }

                // Contato is created only when an e-mail or the full phone text is present.
                if (!string.IsNullOrEmpty(rpsGen.Tomador.EmailTomador) || !string.IsNullOrEmpty(rpsGen.Tomador.TelefoneCompletoTomador))
                {
                    rpsVtInf.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rpsGen.Tomador.EmailTomador)) rpsVtInf.Tomador.Contato.Email = rpsGen.Tomador.EmailTomador;
                    if (!string.IsNullOrEmpty(rpsGen.Tomador.TelefoneCompletoTomador)) rpsVtInf.Tomador.Contato.Telefone = rpsGen.Tomador.TelefoneCompletoTomador;
                }

                //------------- Dados Intermediário------------
                if (!string.IsNullOrEmpty(rpsGen.Intermediario.RazaoSocial) || !string.IsNullOrEmpty(rpsGen.Intermediario.Inscricao) || !string.IsNullOrEmpty(rpsGen.Intermediario.CpfCnpj))
                {
                    // rpsGen.Intermediario is dereferenced for every RPS by the condition above,
                    // so each generic RPS must carry an Intermediario object; when any of its
                    // three fields is set, IdentificacaoIntermediario is always created.
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    rpsVtInf.Intermediario = new tcDadosIntermediario();
                    if (!string.IsNullOrEmpty(rpsGen.Intermediario.RazaoSocial)) rpsVtInf.Intermediario.RazaoSocial = rpsGen.Intermediario.RazaoSocial;
                    rpsVtInf.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rpsGen.Intermediario.Inscricao)) rpsVtInf.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rpsGen.Intermediario.Inscricao;
                    if (!string.IsNullOrEmpty(rpsGen.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        rpsVtInf.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rpsGen.Intermediario.CpfCnpj,
                            ItemElementName = rpsGen.Intermediario.CpfCnpj.Length > 11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf
                        };
                    }
                }

                //------------- Construção Civil ------------
                if (!string.IsNullOrEmpty(rpsGen.CcCodigoObra))
                {
                    // Construction data appears only with a work code; CcArt is copied as given.
                    posicaoCodigo = "Código de Obra";
                    rpsVtInf.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rpsGen.CcArt,
                        CodigoObra = rpsGen.CcCodigoObra
                    };
                }

                // Index and counter advance together, keeping array order equal to the order of
                // the parsed list.
                rpsArray[i] = rpsVt;
                i++;

            }
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            var enviarLoteEnvio = new EnviarLoteRpsSincronoEnvio();
            // Lote header fields come from the remetente data; QuantidadeRps equals the array
            // length because both come from ListaRps.Count.
            var loteRpsVt = new tcLoteRps
            {
                CpfCnpj = new tcCpfCnpj
                {
                    Item = loteRps.CpfCnpjRemetente,
                    ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                },
                InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente,
                NumeroLote = loteRps.Numero,
                Id = loteRps.Id,
                versao = VersaoSchema,
                QuantidadeRps = loteRps.ListaRps.Count,
                ListaRps = rpsArray
            };

            // A non-empty lote Id is kept; otherwise it is "Lote" + remetente CPF/CNPJ +
            // registration + lote number, following the same rule as the Abrasf mapping.
            if (!string.IsNullOrEmpty(loteRps.Id)) loteRpsVt.Id = loteRps.Id;
            else loteRpsVt.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;

            enviarLoteEnvio.LoteRps = loteRpsVt;

            return enviarLoteEnvio;
        }
        #endregion
        }
}
