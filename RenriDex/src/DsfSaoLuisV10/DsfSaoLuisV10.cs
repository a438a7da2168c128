/*
 * Sends NFS-e requests to the São Luís DSF web service proxy LoteRpsService and turns every
 * outcome into a string for the generic Implementacao interface. Lot submission can start as TXT
 * or XML. TabelaDados parses TXT into a typed Lote (content starting with "GN") or into
 * hashtables. InicializarGenerico or InicializarDsf turns that into a ReqEnvioLoteRPS, which is
 * serialized and passed to InternalRecepcionarLoteRps, the same routine XML input uses for signing
 * and sending. Lot and sequence queries and cancellation build their requests in place, check the
 * certificate, attach it to the proxy and return the reply unchanged. The four methods that call
 * the service run between EasySslValidator.OverrideValidation and a RestoreValidation in finally,
 * and their caught exceptions become coded RetNfseEasy messages.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using log4net;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using SharedUtils;

using Deducao = RenriDex.Entidades.Generico.Deducao;
using NsDsfSaoLuis = RenriDex.DsfSaoLuisV10.nsDsfSaoLuisV10;


namespace RenriDex.DsfSaoLuisV10
{
    /// <summary>
    /// Holds no per-instance data: both fields are static, so SetExpect100Continue is shared by
    /// every instance and rewritten by each constructor call, while retNfseEasy keeps one value per
    /// thread.
    /// </summary>
    internal class DsfSaoLuisV10 : Implementacao
    {
        #region Campos

        /// <summary>
        /// This field is static, so every instance writes the same error object, one per thread.
        /// Each method builds its return value right after assigning it, so callers do not rely on
        /// it surviving between calls.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;

        /// <summary>
        /// Filled in by the constructor from the municipality config and passed to
        /// EasySslValidator.OverrideValidation before each service call; being static, the value
        /// set by the most recently constructed instance is the one all instances and threads use.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        #endregion Campos

        #region Construtor

        /// <summary>
        /// Implementação do central DSF (Dsf São Luis V10).
        /// Esse central é um encapsulamento para a implementação antiga da WEBISS.
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        public DsfSaoLuisV10(string codIbgeMunicipio)
        {
            // Pushes a log4net context label that is popped when the using block disposes it, so
            // only log lines written inside the block carry this label.
            using (ThreadContext.Stacks["NDC"].Push("DsfV10"))
            {
                // The en-US culture makes later decimal.Parse and DateTime.Parse calls read "." as
                // the decimal separator and dates month first; under a culture with a comma
                // decimal separator, "1500.75" could be read differently or rejected.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].",
                    codIbgeMunicipio));

                // TryParse accepts only "true" or "false" in any letter case, so "1", "sim" or a
                // null value all fail; it writes through out straight into the static field, which
                // therefore already holds false after a failed parse.
                var haSetExpect100Continue = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio,
                    MunicipioKeyValues.SetExpect100Continue), out SetExpect100Continue);

                // A failed parse is only logged; construction still completes and the service
                // calls then run with the false setting.
                if (!haSetExpect100Continue)
                {
                    SetExpect100Continue = false;
                    Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        #endregion Construtor

        #region EnviarLoteGenerico


        /// <summary>
        /// TXT entry point of the generic interface; it adds a log context and returns
        /// RecepcionarLoteRpsTxt's result unchanged, which is either the service reply or a
        /// serialized error.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                Log.Debug(string.Format("Entrando no método DsfV10.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        #endregion EnviarLoteGenerico

        #region CancelarNfseGenerico

        /// <summary>
        /// Forwards every argument in the same order to CancelarNfse and returns its result; the
        /// DSF-specific cancellation with city code and verification code is CancelarNfseDsf.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                Log.Debug(string.Format("Entrando no método DsfV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        #endregion CancelarNfseGenerico

        #region Echo

        /// <summary>
        /// Never contacts the web service: it formats the municipality code and the received text
        /// back into a message, so a reply only shows that the call reached this class.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                Log.Debug(string.Format("Entrando no método DsfV10.Echo(). codIbgeMunicípio:[{0}].",
                    codIbgeMunicipio));
                return string.Format("Método chamado DsfV10.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}]."
                    , codIbgeMunicipio, texto);
            }
        }

        #endregion Echo

        #region ConverterXml2Txt

        /// <summary>
        /// The success value is exactly what ProtocoloDsfSaoLuisV10.GetProtocolo returns for the
        /// given XML; any exception from it is turned into code -1031.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                Log.Debug(string.Format("Entrando no método DsfV10.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try
                {
                    return ProtocoloDsfSaoLuisV10.GetProtocolo(xml);
                }
                catch (Exception e)
                {
                    Log.Error(string.Format("[DsfV10] Erro em ws.InternalRecepcionarLoteRps().{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}Codigo Municipio: [{1}], {0}XML Recebido: {2}"
                        , Environment.NewLine, codIbgeMunicipio, xml), e);
                    // ExtractMessageAndStackTrace flattens the exception into the detail text of
                    // the returned message, while the full exception object goes to the log on the
                    // line above.
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    // Assigns the thread-static field and reads it back on the next line, so only
                    // the current thread sees this value; code -1031 is used for every exception
                    // GetProtocolo raises, whatever its cause.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|"
                        , errorMsg);
                    // The error is returned through MsgErrToStringTxt, the text form of
                    // RetNfseEasy, rather than SerializeToXml, so callers of this method receive
                    // text-formatted errors.
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        #endregion ConverterXml2Txt

        #region Public

        #region RecepcionarLoteRps

        /// <summary>
        /// XML entry point: the caller supplies a ready lot document, so TXT parsing and object
        /// building are skipped and the XML goes straight to certificate checking, signing and
        /// sending.
        /// </summary>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                Log.Debug(string.Format("Entrando no método DsfV10.RecepcionarLoteRps(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        #endregion RecepcionarLoteRps

        #region RecepcionarLoteRpsTxt

        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                Log.Debug(
                    string.Format("Entrando no método DsfV10.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                Log.Debug("Entrando no método Webiss.Echo. Município: " + codIbgeMunicipio);
                Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");

                //Declara variável utilizada para identificar o trecho do código em que está ocorrendo o processamento.
                var posicaoCodigo = "";
                // posicaoCodigo records the last step reached. The Inicializar methods write to it
                // through out, which passes the variable by reference, so when one of their parses
                // throws, the catch below still sees the name of the field being read, for example
                // "AliquotaPis" for a bad PIS rate.
                try
                {
                    // The culture is set again here because the request may run on a different
                    // thread from the one that ran the constructor; all decimal and date parsing
                    // in the Inicializar methods depends on it.
                    Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                    // valuesCab and arRpss are replaced by GerarDsf's out arguments: the header
                    // fields and a list with one Hashtable per RPS.
                    var valuesCab = new Hashtable();
                    //Aqui está sendo inicializado um ArrayList para armazenar os lotes que contém os RPS's
                    var arRpss = new ArrayList();
                    var htLote = new Hashtable();
                    // Replaced by GerarGenerico's out value when the generic layout is chosen;
                    // otherwise it stays an unused empty Lote.
                    var loteRps = new Lote();

                    // The layout is decided only by the first two characters: "GN"
                    // (case-sensitive) selects the generic layout and anything else, including an
                    // empty string, is treated as DSF; null content throws and ends as code -1020.
                    var layoutGenerico = conteudoLoteTxt.StartsWith("GN");

                    if (layoutGenerico)
                    {
                        // A false return means the parser rejected the input. The RetNfseEasy it
                        // wrote through out into the thread-static field is returned as XML, and
                        // nothing is sent to the service.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out retNfseEasy)) return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        if (!TabelaDados.GerarDsf(conteudoLoteTxt, out arRpss, out valuesCab, out retNfseEasy)) return retNfseEasy.SerializeToXml();
                    }

                    // Both builders return the same ReqEnvioLoteRPS type, so every step after this
                    // line is identical for the two layouts.
                    var lote = layoutGenerico ? InicializarGenerico(out posicaoCodigo, loteRps) : InicializarDsf(out posicaoCodigo, valuesCab, arRpss);

                    Log.Debug("Inicia serialização do lote.");
                    var msLote = lote.SerializeToStreamDsf();
                    msLote.Flush();
                    // ReadToEnd reads from the current position, so the stream is rewound to 0 to
                    // read the whole serialized document wherever serialization left the position.
                    msLote.Position = 0;

                    var srLote = new StreamReader(msLote);
                    var xmlLote = srLote.ReadToEnd();

                    // Closing the reader also closes the stream it wraps, so the following Close
                    // has no further effect.
                    srLote.Close();
                    msLote.Close();

                    Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";

                    // The serialized XML goes through the same routine as RecepcionarLoteRps, so
                    // TXT and XML submissions share certificate checks, signing and the choice
                    // between the production and test endpoints.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, xmlLote, certFileNameOrThumbPrint, senha);
                }
                catch (Exception e)
                {
                    // Combines the step name with the exception text, for example "Erro em
                    // ReceptionarLoteRpsTxt: ValorPis. Erro: " followed by the FormatException
                    // message when a PIS value is not numeric.
                    var msgerro = "Erro em ReceptionarLoteRpsTxt: " + posicaoCodigo + ". Erro: " + e.Message;
                    Log.Error(string.Format("(DsfV10) Erro em RecepcionarLoteRpsTxt:[{0}]", posicaoCodigo), e);
                    // This local hides the thread-static field of the same name, so the field
                    // keeps its earlier value. Errors from parsing, building or serialization all
                    // return code -1020; failures while sending never reach this catch, because
                    // InternalRecepcionarLoteRps catches its own exceptions.
                    var retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|"
                        , msgerro);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        #endregion RecepcionarLoteRpsTxt

        #region ConsultarNfsePorRps

        /// <summary>
        /// Consultar Nfse por RPS NÃO ESTÁ IMPLEMENTADO NO λRenriDex.
        /// 
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="cnpj"></param>
        /// <param name="inscricaoEmissor"></param>
        /// <param name="numRps"></param>
        /// <param name="serieRps"></param>
        /// <param name="tipoRps"></param>
        /// <param name="certFileNameOrThumbPrint"></param>
        /// <param name="senha"></param>
        /// <returns></returns>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                Log.Debug(
                    string.Format("Entrando no método DsfV10.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    throw new Exception("Método Não Implementado. Acione o Suporte Mivilia.");
                }
                catch (System.Security.Cryptography.CryptographicException e)
                {
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.ConsultarNfsePorRps().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException e)
                {
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.ConsultarNfsePorRps().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception e)
                {
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.ConsultarNfsePorRps().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        #endregion ConsultarNfsePorRps

        #region ConsultarLoteRpsDsf

        /// <summary>
        /// Queries an already sent lot by city code, sender CPF/CNPJ and lot number; the request
        /// XML is sent unsigned, unlike submission and cancellation, which go through AssinaLote.
        /// </summary>
        internal override string ConsultarLoteRpsDsf(string codIbgeMunicipio, string codCidade, string cnpjRemetente, string numLote, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsDsf"))
            {
                Log.Debug(
                    string.Format("Entrando no método DsfV10.ConsultarLoteRpsDsf(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    // The finally block calls RestoreValidation, and finally runs on every path
                    // out of the try: normal returns, the early certificate returns and each
                    // caught exception.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;

                    // The third argument is true whenever the X509KeyStorageFlags app setting
                    // holds any non-blank text; the certificate's state comes back through
                    // situacaoCertificado.
                    var certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                                            !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                                            out situacaoCertificado);

                    // Only DentroDoPrazoDeUso passes without a message. The three states handled
                    // below return codes -1058, -1059 and -1060 without calling the service. Any
                    // other state matches no case and falls through to building the request.
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.DentroDoPrazoDeUso)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CertificadoFaltandoCertificationAuthority:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Inexistente:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                        }
                    }

                    #region Consulta

                    // uint.Parse and long.Parse throw for non-numeric or out-of-range text, for
                    // example a lot number of "12A"; that exception lands in the general catch and
                    // becomes code -1032, while Versao is always 1.
                    var consulta = new NsDsfSaoLuis.ReqConsultaLote
                    {
                        Cabecalho = new NsDsfSaoLuis.ReqConsultaLoteCabecalho
                        {
                            CodCidade = uint.Parse(codCidade),
                            CPFCNPJRemetente = cnpjRemetente,
                            NumeroLote = long.Parse(numLote),
                            Versao = 1
                        }
                    };

                    Log.Debug("Serializando o objeto para consulta");
                    var msConsulta = consulta.SerializeToStreamDsf();
                    msConsulta.Flush();

                    msConsulta.Position = 0;
                    var srConsulta = new StreamReader(msConsulta);
                    var strValores = srConsulta.ReadToEnd();
                    srConsulta.Close();

                    msConsulta.Close();

                    // GetFormatXml only formats the logged copy; the service receives the
                    // unformatted strValores.
                    Log.Debug(string.Format("XML ConsultaLote:{0}{1}", Environment.NewLine, strValores.GetFormatXml()));

                    #endregion Consulta

                    // The proxy is looked up by the municipality code the caller passed in.
                    var ws = WsHelper.GetWebService<RenriDex.wsDsfSaoLuisV10.LoteRpsService>(codIbgeMunicipio);

                    // The certificate is attached for TLS client authentication on this proxy; the
                    // query body itself carries no signature.
                    ws.ClientCertificates.Add(certificado);

                    Log.Debug("Iniciando chamada ao Web Service (DsfV10) ws.ConsultarLoteRpsDsf().");
                    // The reply is returned as received, without inspection, so a rejection by the
                    // service reaches the caller as a normal return value.
                    var retorno = ws.consultarLote(strValores);

                    Log.Debug(string.Format("Retorno do ws.ConsultarLoteRpsDsf(): {0}{1}", Environment.NewLine, retorno));

                    return retorno;

                }
                catch (System.Security.Cryptography.CryptographicException e)
                {
                    // The order of the catch blocks matters: CryptographicException and
                    // WebException are tested before Exception. They give -1028 for certificate or
                    // key errors and -1026 for network errors, and everything else, such as a
                    // parse error, gets this method's general code.
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.ConsultarLoteRpsDsf().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException e)
                {
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.ConsultarLoteRpsDsf().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception e)
                {
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.ConsultarLoteRpsDsf().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion ConsultarLoteRpsDsf

        #region ConsultarSequencialRpsDsf

        /// <summary>
        /// WEBISS 10.20 - [13/06/2016]
        /// <para> O Webservice de consulta descrito nesta seção tem por objetivo permitir</para>
        /// <para>que o cliente consulte o número da NFS-e (Nota Fiscal de Serviço Eletrônica) do prestador</para>
        /// <para>e informe o, visando a construção das notas. A consulta é ativada pelo método ws.consultarSequencialRps.</para>
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="codCidade"></param>
        /// <param name="cnpjRemetente"></param>
        /// <param name="inscricao"></param>
        /// <param name="seriePrestacao"></param>
        /// <param name="certFileNameOrThumbPrint"></param>
        /// <param name="senha"></param>
        /// <returns></returns>
        internal override string ConsultarSequencialRpsDsf(string codIbgeMunicipio, string codCidade, string cnpjRemetente, string inscricao, string seriePrestacao, string certFileNameOrThumbPrint, string senha)
        {
            // NDC.Push is log4net's older API for the same "NDC" context stack that the other
            // methods reach through ThreadContext.Stacks.
            using (NDC.Push("ConsultarSequencialRpsDsf"))
            {
                Log.Debug(
                    string.Format("Entrando no método DsfV10.ConsultarSequencialRpsDsf(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;

                    var certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                                            !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                                            out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.DentroDoPrazoDeUso)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CertificadoFaltandoCertificationAuthority:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Inexistente:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                        }
                    }

                    #region Consulta

                    // IMPrestador is zero-padded to 11 characters, so "12345" becomes
                    // "00000012345". sbyte.Parse accepts only -128 to 127, so a series of "200"
                    // throws OverflowException and returns code -1032. SeriePrestacaoSpecified =
                    // true makes the XML serializer emit the series element.
                    var consulta = new NsDsfSaoLuis.ConsultaSeqRps
                    {
                        Cabecalho = new NsDsfSaoLuis.ConsultaSeqRpsCabecalho()
                        {
                            CodCid = uint.Parse(codCidade),   //Codigo do Municipio
                            CPFCNPJRemetente = cnpjRemetente,    // CPNJ/CPF do Remetente
                            IMPrestador = inscricao.PadLeft(11, '0'),          //Inscrição Municipal do Prestador 
                            SeriePrestacao = sbyte.Parse(seriePrestacao),
                            SeriePrestacaoSpecified = true
                        }
                    };

                    Log.Debug("Serializando o objeto para consulta");
                    var msConsulta = consulta.SerializeToStreamDsf();
                    msConsulta.Flush();

                    msConsulta.Position = 0;
                    var srConsulta = new StreamReader(msConsulta);
                    var strValores = srConsulta.ReadToEnd();
                    srConsulta.Close();

                    msConsulta.Close();

                    Log.Debug(string.Format("XML ConsultaLote:{0}{1}", Environment.NewLine, strValores.GetFormatXml()));

                    #endregion Consulta

                    // The proxy and certificate are set up as in ConsultarLoteRpsDsf; only the
                    // service operation called differs.
                    var ws = WsHelper.GetWebService<RenriDex.wsDsfSaoLuisV10.LoteRpsService>(codIbgeMunicipio);

                    ws.ClientCertificates.Add(certificado);

                    Log.Debug("Iniciando chamada ao Web Service (DsfV10) ws.ConsultarSequencialRpsDsf().");
                    // The serialized request is sent unsigned; the reply string is returned to the
                    // caller without inspection.
                    var retorno = ws.consultarSequencialRps(strValores);

                    Log.Debug(string.Format("Retorno do ws.ConsultarSequencialRpsDsf(): {0}{1}", Environment.NewLine, retorno));

                    return retorno;
                }
                catch (System.Security.Cryptography.CryptographicException e)
                {
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.ConsultarSequencialRpsDsf().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException e)
                {
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.ConsultarSequencialRpsDsf().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception e)
                {
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.ConsultarSequencialRpsDsf().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }

            }
        }

        #endregion ConsultarSequencialRpsDsf

        #region ConsultarNfseGenerico

        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                Log.Debug(string.Format("Entrando no método DsfV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador
                    , inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }
        }

        #endregion ConsultarNfseGenerico

        #region ConsultarNfse

        /// <summary>
        /// Consultar NFS-e NÃO ESTÁ IMPLEMENTADO NO λRenriDex.
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="cnpjEmissor"></param>
        /// <param name="inscricaoEmissor"></param>
        /// <param name="numNfSe"></param>
        /// <param name="dataInicial"></param>
        /// <param name="dataFinal"></param>
        /// <param name="cnpjTomador"></param>
        /// <param name="inscricaoTomador"></param>
        /// <param name="cnpjIntermediario"></param>
        /// <param name="inscricaoIntermediario"></param>
        /// <param name="razaoSocialIntermediario"></param>
        /// <param name="certFileNameOrThumbPrint"></param>
        /// <param name="senha"></param>
        /// <returns></returns>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfSe, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                Log.Debug(
                    string.Format("Entrando no método DsfV10.ConsultarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    throw new Exception("Método Não Implementado. Acione o Suporte Mivilia.");
                }
                catch (System.Security.Cryptography.CryptographicException e)
                {
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.ConsultarNfse().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException e)
                {
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.ConsultarNfse().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception e)
                {
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.ConsultarNfse().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                }
            }
        }

        #endregion ConsultarNfse

        #region CancelarNfseDsf

        /// <summary>
        /// Cancels one NFS-e. It builds a ReqCancelamentoNFSe with a one-note lot, serializes it,
        /// signs the XML with the client certificate and sends the signed string through
        /// ws.cancelar.
        /// </summary>
        internal override string CancelarNfseDsf(string codIbgeMunicipio, string codCidade, string cnpjRemetente, string inscricao, string numNFSe, string codVerificacao, string motCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (NDC.Push("CancelarNfseDsf"))
            {
                Log.Debug(
                    string.Format("Entrando no método DsfV10.CancelarNfseDsf(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Element name with prefix that is passed to AssinaLote together with the
                    // serialized stream; submission uses its own value for ReqEnvioLoteRPS.
                    const string nsRef = "ns1:ReqCancelamentoNFSe";

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;

                    var certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                                            !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                                            out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.DentroDoPrazoDeUso)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CertificadoFaltandoCertificationAuthority:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Inexistente:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                        }
                    }

                    var cancelamentoNFSe = new NsDsfSaoLuis.ReqCancelamentoNFSe();

                    // transacao = true and Versao = 1 are the same for every cancellation; only
                    // the city code and the sender vary.
                    var cabecalho = new NsDsfSaoLuis.ReqCancelamentoNFSeCabecalho
                    {
                        CodCidade = uint.Parse(codCidade),
                        CPFCNPJRemetente = cnpjRemetente,
                        transacao = true,
                        Versao = 1
                    };

                    cancelamentoNFSe.Cabecalho = cabecalho;

                    var lote = new NsDsfSaoLuis.tpLoteCancelamentoNFSe();
                    // Ids are derived from the note number, so "1234" gives "lote:1234" here and
                    // "nota:1234" below. numNFSe must also parse as long for NumeroNota, or the
                    // general catch returns -1036.
                    lote.Id = "lote:" + numNFSe.ToString();
                    // The lot always holds exactly one note, so each call cancels a single NFS-e.
                    lote.Nota = new NsDsfSaoLuis.tpNotaCancelamentoNFSe[1];

                    // The prestador inscription is zero-padded to 11 characters, the same padding
                    // used when lots are submitted.
                    var nota = new NsDsfSaoLuis.tpNotaCancelamentoNFSe
                    {
                        CodigoVerificacao = codVerificacao,
                        Id = "nota:" + numNFSe.ToString(),
                        InscricaoMunicipalPrestador = inscricao.PadLeft(11, '0'),
                        MotivoCancelamento = motCancelamento,
                        NumeroNota = long.Parse(numNFSe)
                    };

                    lote.Nota[0] = nota;
                    cancelamentoNFSe.Lote = lote;

                    Log.Debug("Serializando o objeto para consulta");
                    // The unsigned XML stream goes straight into AssinaLote, and MsToString turns
                    // the signed stream into the string that becomes the request body.
                    var msLoteCancelamento = cancelamentoNFSe.SerializeToStreamDsf();

                    Log.Debug("Assinatura dos Rps's terminados.");

                    var loteCancelamentoAssinado = (msLoteCancelamento.AssinaLote(nsRef, certificado)).MsToString();

                    Log.Debug("Assinatura do lote terminada.");
                    Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada SEM FORMATAÇÃO:{0}{1}",
                        Environment.NewLine, loteCancelamentoAssinado));

                    var ws = WsHelper.GetWebService<RenriDex.wsDsfSaoLuisV10.LoteRpsService>(codIbgeMunicipio);

                    ws.ClientCertificates.Add(certificado);

                    Log.Debug("Iniciando chamada ao Web Service (DsfV10) ws.CancelarNfseDsf().");
                    // The signed string is posted with the certificate attached to the proxy, and
                    // the reply comes back without inspection.
                    var retorno = ws.cancelar(loteCancelamentoAssinado);

                    Log.Debug(string.Format("Retorno do ws.CancelarNfseDsf(): {0}{1}", Environment.NewLine, retorno));

                    return retorno;

                }
                catch (System.Security.Cryptography.CryptographicException e)
                {
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.CancelarNfseDsf().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException e)
                {
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.CancelarNfseDsf().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception e)
                {
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.CancelarNfseDsf().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion CancelarNfseDsf

        #endregion Public

        #region Private

        #region InternalRecepcionarLoteRps

        /// <summary>
        /// Final step shared by both submission paths: it checks the certificate, encodes the XML
        /// as UTF-8 bytes, signs it under the ns1:ReqEnvioLoteRPS reference and posts it to enviar
        /// or testeEnviar. It is static and reads only its arguments, the static fields and Main's
        /// settings.
        /// </summary>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                Log.Debug(
                    string.Format("Entrando no método DsfV10.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Element name with prefix handed to AssinaLote; it belongs to the
                    // ReqEnvioLoteRPS request type that the Inicializar methods build.
                    const string nsRef = "ns1:ReqEnvioLoteRPS";

                    Log.Debug("XML recebido foi validado corretamente.");

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;

                    var certificadoA1 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                                            !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                                            out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.DentroDoPrazoDeUso)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.CertificadoFaltandoCertificationAuthority:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Inexistente:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                        }
                    }

                    Log.Debug("Certificado carregado.");

                    // The XML text is turned into UTF-8 bytes in a MemoryStream because AssinaLote
                    // works on a stream, not a string.
                    var ms = new MemoryStream(conteudoLoteXml.StringToUTF8ByteArray());

                    Log.Debug("Assinatura dos Rps's terminados.");

                    // MsToString converts the signed stream back into the string that is logged
                    // and posted.
                    var loteAssinado = (ms.AssinaLote(nsRef, certificadoA1)).MsToString();

                    Log.Debug("Assinatura do lote terminada.");
                    Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada SEM FORMATAÇÃO:{0}{1}",
                        Environment.NewLine,
                        loteAssinado));

                    var ws = WsHelper.GetWebService<RenriDex.wsDsfSaoLuisV10.LoteRpsService>(codIbgeMunicipio);

                    // The same certificate that signed the XML is also attached to the proxy for
                    // the TLS connection.
                    ws.ClientCertificates.Add(certificadoA1);

                    string retorno;
                    // Main.Ambiente is upper-cased and checked for a leading "P", so "Producao" or
                    // "p" go to enviar and any other value, such as "Homologacao", goes to
                    // testeEnviar. A null Ambiente throws and is returned as code -1015.
                    if (Main.Ambiente.ToUpper().StartsWith("P"))
                    {
                        Log.Debug("Iniciando chamada ao Web Service (DsfV10) ws.enviar().");
                        retorno = ws.enviar(loteAssinado);
                    }
                    else
                    {
                        Log.Debug("Iniciando chamada ao Web Service (DsfV10) ws.testeEnviar().");
                        retorno = ws.testeEnviar(loteAssinado);
                    }

                    Log.Debug(string.Format("Retorno do ws.enviar() ou ws.testeEnviar(): {0}{1}", Environment.NewLine, retorno));

                    return retorno;
                }
                catch (System.Security.Cryptography.CryptographicException e)
                {
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.InternalRecepcionarLoteRps().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException e)
                {
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.InternalRecepcionarLoteRps().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception e)
                {
                    var errorMsg = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (DsfV10) ws.InternalRecepcionarLoteRps().", e);
                    // Code -1015 covers every exception that is neither cryptographic nor
                    // network-related, including format errors while the certificate is loaded or
                    // the XML is signed.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |"
                        , errorMsg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion InternalRecepcionarLoteRps

        #endregion Private

        #region Inicializar DSF/Generico

        /// <summary>
        /// Builds the submission object from the DSF TXT layout. htLote holds header fields under
        /// upper-case keys such as CODCIDADE, and arRpss holds one Hashtable per RPS, each with
        /// SERVICOS and DEDUCOES ArrayLists. Every value is read as a string and parsed here, so a
        /// missing key gives null and the matching Parse throws ArgumentNullException.
        /// posicaoCodigo is set before each parse that can fail.
        /// </summary>
        public NsDsfSaoLuis.ReqEnvioLoteRPS InicializarDsf(out string posicaoCodigo, Hashtable htLote, ArrayList arRpss)
        {
            Log.Debug("Dados do arquivo copiados para o Hashtable.");

            posicaoCodigo = "Inicia loop";

            Log.Debug("Criando registro do lote");
            var lote = new NsDsfSaoLuis.ReqEnvioLoteRPS();

            var cabecalho = new NsDsfSaoLuis.ReqEnvioLoteRPSCabecalho();

            posicaoCodigo = "CodCidade";
            cabecalho.CodCidade = uint.Parse((string)htLote["CODCIDADE"]);
            cabecalho.CPFCNPJRemetente = (string)htLote["CPFCNPJREMETENTE"];

            posicaoCodigo = "DtFim";
            // Dates are parsed under the thread culture, which is en-US when called from
            // RecepcionarLoteRpsTxt, so a slash-separated date is read month first.
            cabecalho.dtFim = DateTime.Parse((string)htLote["DTFIM"]);

            posicaoCodigo = "DtInicio";
            cabecalho.dtInicio = DateTime.Parse((string)htLote["DTINICIO"]);

            cabecalho.MetodoEnvio = NsDsfSaoLuis.tpMetodoEnvio.WS;

            // QtdRPS is copied as text and not compared with arRpss.Count; the size of the RPS
            // array comes from the list, not from this value.
            cabecalho.QtdRPS = ((string)htLote["QTDRPS"]);
            cabecalho.RazaoSocialRemetente = (string)htLote["RAZAOSOCIALREMETENTE"];
            cabecalho.transacao = true;

            posicaoCodigo = "ValorTotalDeducoes";
            // The header totals are taken from the file as given; they are not recomputed from the
            // per-RPS totals calculated further down.
            cabecalho.ValorTotalDeducoes = decimal.Parse((string)htLote["VALORTOTALDEDUCOES"]);

            posicaoCodigo = "ValorTotalServicos";
            cabecalho.ValorTotalServicos = decimal.Parse((string)htLote["VALORTOTALSERVICOS"]);

            cabecalho.Versao = 1;        //Codigo da Versão 
            cabecalho.VersaoComponente = null;

            lote.Cabecalho = cabecalho;

            // The RPS array is sized from arRpss.Count and filled by index j, so each list entry
            // fills exactly one slot, and an empty list produces a lot with no RPS.
            var arrayLote = new NsDsfSaoLuis.tpLote
            {
                Id = (string)htLote["IDLOTE"],
                RPS = new NsDsfSaoLuis.tpRPS[arRpss.Count]
            };

            lote.Lote = arrayLote;

            var j = 0;

            // The foreach casts each list element to Hashtable, so an element of any other type
            // throws InvalidCastException.
            foreach (Hashtable values in arRpss)
            {
                Log.Debug("Criando registro do RPS n. " + (j + 1) + ".");

                posicaoCodigo = "Criando Registro RPS: Num, Serie e Tipo";
                var itemLote = new NsDsfSaoLuis.tpRPS
                {
                    Id = (string)values["IDRPS"]
                };

                posicaoCodigo = "NumRps";
                itemLote.NumeroRPS = long.Parse((string)values["NUMRPS"]);
                // Series and type are always NF and RPS, whatever the file holds; "NF" also
                // becomes part of the signature text.
                itemLote.SerieRPS = NsDsfSaoLuis.tpSerieRPS.NF;
                itemLote.TipoRPS = NsDsfSaoLuis.tpTipoRPS.RPS;

                posicaoCodigo = "DataEmissaoRps";
                itemLote.DataEmissaoRPS = DateTime.Parse((string)values["DATAEMISSAORPS"]);
                // Only "C", in either case, marks the RPS as cancelled, and any other value,
                // including an empty one, gives N; a missing key makes ToString throw
                // NullReferenceException.
                itemLote.SituacaoRPS = values["SITUACAORPS"].ToString().ToUpper() == "C" ? NsDsfSaoLuis.tpSituacaoRPS.C : NsDsfSaoLuis.tpSituacaoRPS.N;


                // An empty or missing series defaults to 99. Otherwise Convert.ToSByte accepts
                // -128 to 127, so "150" throws OverflowException, reported as SeriePrestacao.
                if (!string.IsNullOrEmpty((string)values["SERIEPRESTACAO"]))
                {
                    posicaoCodigo = "SeriePrestacao";
                    itemLote.SeriePrestacao = Convert.ToSByte((string)values["SERIEPRESTACAO"]);
                }
                else
                    itemLote.SeriePrestacao = 99;

                posicaoCodigo = "CodigoAtividade";
                itemLote.CodigoAtividade = int.Parse((string)values["CODIGOATIVIDADECNAE"]);

                posicaoCodigo = "AliquotaAtividade";
                itemLote.AliquotaAtividade = decimal.Parse((string)values["ALIQUOTAATIVIDADE"]);

                // Only "R", in either case, selects R and everything else selects A; the signature
                // text later writes A as "N" and R as "S".
                itemLote.TipoRecolhimento = values["TIPORECOLHIMENTO"].ToString().ToUpper() == "R" ? NsDsfSaoLuis.tpTipoRecolhimento.R : NsDsfSaoLuis.tpTipoRecolhimento.A;

                itemLote.MotCancelamento = (string)values["MOTCANCELAMENTO"];

                // The Specified flags tell the XML serializer whether to write the optional
                // numeric fields; they are false for empty input so those elements are left out
                // rather than sent as 0.
                if (!string.IsNullOrEmpty((string)values["NUMERORPSSUBSTITUIDO"]))
                {
                    posicaoCodigo = "NumRpsSubstituto";
                    itemLote.NumeroRPSSubstituido = long.Parse((string)values["NUMERORPSSUBSTITUIDO"]);
                    itemLote.NumeroRPSSubstituidoSpecified = true;
                }
                else
                    itemLote.NumeroRPSSubstituidoSpecified = false;

                // An empty value is stored as null, and the XML serializer omits null string
                // elements, so no empty element is written.
                if (!String.IsNullOrEmpty(((string)values["SERIERPSSUBSTITUIDO"])))
                    itemLote.SerieRPSSubstituido = (string)values["SERIERPSSUBSTITUIDO"];
                else
                    itemLote.SerieRPSSubstituido = null;

                if (!string.IsNullOrEmpty((string)values["NUMERONFSESUBSTITUIDA"]))
                {
                    posicaoCodigo = "NumeroNfseSubstituida";
                    itemLote.NumeroNFSeSubstituida = long.Parse((string)values["NUMERONFSESUBSTITUIDA"]);
                    itemLote.NumeroNFSeSubstituidaSpecified = true;
                }
                else
                    itemLote.NumeroNFSeSubstituidaSpecified = false;

                if (!String.IsNullOrEmpty(((string)values["DATAEMISSAONFSESUBSTITUIDA"])))
                    itemLote.DataEmissaoNFSeSubstituida = (string)values["DATAEMISSAONFSESUBSTITUIDA"];
                else
                    itemLote.DataEmissaoNFSeSubstituida = null;

                posicaoCodigo = "Operacao";
                // Enum.Parse ignores case and accepts a member name or a numeric string, and a
                // numeric string is accepted even if no member has that value; any other unknown
                // name throws ArgumentException, reported as Operacao.
                itemLote.Operacao = (NsDsfSaoLuis.tpOperacao)Enum.Parse(typeof(NsDsfSaoLuis.tpOperacao), (string)values["OPERACAO"], true);

                posicaoCodigo = "Tributacao";
                itemLote.Tributacao = (NsDsfSaoLuis.tpTributacao)Enum.Parse(typeof(NsDsfSaoLuis.tpTributacao), (string)values["TRIBUTACAO"], true);

                posicaoCodigo = "MunicipioPrestacao";
                itemLote.MunicipioPrestacao = uint.Parse((string)values["MUNICIPIOPRESTACAO"]);
                itemLote.MunicipioPrestacaoDescricao = (string)values["MUNICIPIOPRESTACAODESCRICAO"];
                itemLote.DescricaoRPS = (string)values["DESCRICAORPS"];

                itemLote.CPFCNPJIntermediario = (string)values["CPFCNPJINTERMEDIARIO"];
                itemLote.InscricaoMunicipalTomador = (string)values["INSCRICAOMUNICIPALTOMADOR"];

                // The tomador CPF/CNPJ and the foreign document are assigned only when non-blank.
                // Otherwise the properties keep their initial values, and the signature text
                // treats a null CPF/CNPJ as an empty string.
                if (!string.IsNullOrWhiteSpace((string)values["CPFCNPJTOMADOR"]))
                {
                    itemLote.CPFCNPJTomador = (string)values["CPFCNPJTOMADOR"];
                }
                itemLote.RazaoSocialTomador = (string)values["RAZAOSOCIALTOMADOR"];

                if (!string.IsNullOrWhiteSpace((string)values["DOCTOMADORESTRANGEIRO"]))
                {
                    itemLote.DocTomadorEstrangeiro = (string)values["DOCTOMADORESTRANGEIRO"];
                }

                itemLote.TipoLogradouroTomador = (string)values["TIPOLOGRADOUROTOMADOR"];
                itemLote.LogradouroTomador = (string)values["LOGRADOUROTOMADOR"];
                itemLote.NumeroEnderecoTomador = (string)values["NUMEROENDERECOTOMADOR"];
                itemLote.ComplementoEnderecoTomador = (string)values["COMPLEMENTOENDERECOTOMADOR"];
                itemLote.TipoBairroTomador = (string)values["TIPOBAIRROTOMADOR"];
                itemLote.BairroTomador = (string)values["BAIRROTOMADOR"];
                // CidadeTomador has no emptiness check, so an empty or missing value throws, and
                // the error reports the last step name set, MunicipioPrestacao, rather than a name
                // of its own.
                itemLote.CidadeTomador = uint.Parse((string)values["CIDADETOMADOR"]);
                itemLote.CidadeTomadorDescricao = (string)values["CIDADETOMADORDESCRICAO"];
                itemLote.CEPTomador = (string)values["CEPTOMADOR"];
                itemLote.EmailTomador = (string)values["EMAILTOMADOR"];
                itemLote.DDDTomador = (string)values["DDDTOMADOR"];
                itemLote.TelefoneTomador = (string)values["TELEFONETOMADOR"];

                // Zero-padded to 11 characters, so "4567" becomes "00000004567", and a longer
                // value is kept whole; the padded form goes into both the XML and the signature
                // text.
                itemLote.InscricaoMunicipalPrestador = ((string)values["INSCRICAOMUNICIPALPRESTADOR"]).PadLeft(11, '0');
                itemLote.RazaoSocialPrestador = (string)values["RAZAOSOCIALPRESTADOR"];
                itemLote.DDDPrestador = (string)values["DDDPRESTADOR"];
                itemLote.TelefonePrestador = (string)values["TELEFONEPRESTADOR"];


                // The five tax values and five rates below are all required: each goes through
                // decimal.Parse with no emptiness check, and each has its own step name.
                posicaoCodigo = "ValorPis";
                itemLote.ValorPIS = decimal.Parse((string)values["VALORPIS"]);

                posicaoCodigo = "ValorCofins";
                itemLote.ValorCOFINS = decimal.Parse((string)values["VALORCOFINS"]);

                posicaoCodigo = "ValorInss";
                itemLote.ValorINSS = decimal.Parse((string)values["VALORINSS"]);

                posicaoCodigo = "ValorIr";
                itemLote.ValorIR = decimal.Parse((string)values["VALORIR"]);

                posicaoCodigo = "ValorCsll";
                itemLote.ValorCSLL = decimal.Parse((string)values["VALORCSLL"]);

                posicaoCodigo = "AliquotaPis";
                itemLote.AliquotaPIS = decimal.Parse((string)values["ALIQUOTAPIS"]);

                posicaoCodigo = "AliquotaCofins";
                itemLote.AliquotaCOFINS = decimal.Parse((string)values["ALIQUOTACOFINS"]);

                posicaoCodigo = "AliquotaInss";
                itemLote.AliquotaINSS = decimal.Parse((string)values["ALIQUOTAINSS"]);

                posicaoCodigo = "AliquotaIr";
                itemLote.AliquotaIR = decimal.Parse((string)values["ALIQUOTAIR"]);

                posicaoCodigo = "AliquotaCsll";
                itemLote.AliquotaCSLL = decimal.Parse((string)values["ALIQUOTACSLL"]);

                // k is the write index, first for the service items and then, after being reset to
                // zero, for the deductions.
                var k = 0;
                var deducoes = (ArrayList)values["DEDUCOES"];

                itemLote.Deducoes = new NsDsfSaoLuis.tpDeducoes[deducoes.Count];

                // Running totals used only for this RPS's signature text; they restart at zero for
                // each RPS and are not written into the XML.
                decimal totalServicos = 0;
                decimal totalDeducoes = 0;
                var servicos = (ArrayList)values["SERVICOS"];
                itemLote.Itens = new NsDsfSaoLuis.tpItens[servicos.Count];

                // Services must be summed before the deductions are processed, because a
                // percentage deduction is taken from the completed totalServicos.
                foreach (Hashtable servico in servicos)
                {
                    var itemServico = new NsDsfSaoLuis.tpItens();

                    itemServico.DiscriminacaoServico = (string)servico["DISCRIMINACAOSERVICO"];

                    posicaoCodigo = "Quantidade";
                    itemServico.Quantidade = decimal.Parse((string)servico["QUANTIDADE"]);

                    posicaoCodigo = "ValorUnitario";
                    itemServico.ValorUnitario = decimal.Parse((string)servico["VALORUNITARIO"]);

                    posicaoCodigo = "ValorTotal";
                    itemServico.ValorTotal = decimal.Parse((string)servico["VALORTOTAL"]);

                    // The total given in the file is used, not Quantidade times ValorUnitario, so
                    // 2 × 50.00 with a stated VALORTOTAL of 90.00 adds 90.00.
                    totalServicos += itemServico.ValorTotal;

                    if (!string.IsNullOrEmpty((string)servico["TRIBUTAVEL"]))
                    {
                        posicaoCodigo = "Tributavel";
                        itemServico.Tributavel = (NsDsfSaoLuis.tpItemTributavel)Enum.Parse(typeof(NsDsfSaoLuis.tpItemTributavel), (string)servico["TRIBUTAVEL"], true);
                        itemServico.TributavelSpecified = true;
                    }
                    else
                        itemServico.TributavelSpecified = false;

                    itemLote.Itens[k++] = itemServico;
                }

                k = 0;
                foreach (Hashtable deducao in deducoes)
                {
                    var itemDeducao = new NsDsfSaoLuis.tpDeducoes();

                    // When DEDUCAOPOR is empty, DeducaoPor keeps the value a new tpDeducoes starts
                    // with, and that value decides which branch is taken further down.
                    if (!string.IsNullOrEmpty((string)deducao["DEDUCAOPOR"]))
                    {
                        posicaoCodigo = "DeducaoPor";
                        itemDeducao.DeducaoPor = (NsDsfSaoLuis.tpDeducaoPor)Enum.Parse(typeof(NsDsfSaoLuis.tpDeducaoPor), (string)deducao["DEDUCAOPOR"], true);
                    }

                    if (!string.IsNullOrEmpty((string)deducao["TIPODEDUCAO"]))
                    {
                        posicaoCodigo = "TipoDeducao";

                        // Matched by substring on the upper-cased text, in the order shown, so
                        // "Despesas com materiais" maps through "MATER", and a text containing
                        // both "MATER" and "MERCA" takes the first match. SERVICOS and SERVIÇOS
                        // must match exactly. Text matching nothing leaves TipoDeducao at its
                        // initial value.
                        var tipoDeducao = deducao["TIPODEDUCAO"].ToString().ToUpper();

                        if (tipoDeducao.Contains("MATER"))
                        {
                            itemDeducao.TipoDeducao = NsDsfSaoLuis.tpTipoDeducao.DespesascomMateriais;
                        }
                        else if (tipoDeducao.Contains("SUBEMP"))
                        {
                            itemDeducao.TipoDeducao = NsDsfSaoLuis.tpTipoDeducao.DespesascomSubempreitada;
                        }
                        else if (tipoDeducao.Contains("MERCA"))
                        {
                            itemDeducao.TipoDeducao = NsDsfSaoLuis.tpTipoDeducao.DespesascomMercadorias;
                        }
                        else if (tipoDeducao.Contains("VEICU"))
                        {
                            itemDeducao.TipoDeducao = NsDsfSaoLuis.tpTipoDeducao.ServicosdeVeiculacaoeDivulgacao;
                        }
                        else if (tipoDeducao == "SERVICOS" || tipoDeducao == "SERVIÇOS")
                        {
                            itemDeducao.TipoDeducao = NsDsfSaoLuis.tpTipoDeducao.Servicos;
                        }
                        else if (tipoDeducao.Contains("MAPA"))
                        {
                            itemDeducao.TipoDeducao = NsDsfSaoLuis.tpTipoDeducao.MapadeConstCivil;
                        }
                        else if (tipoDeducao.Contains("ITEM"))
                        {
                            itemDeducao.TipoDeducao = NsDsfSaoLuis.tpTipoDeducao.Item;
                        }

                    }

                    itemDeducao.CPFCNPJReferencia = (string)deducao["CPFCNPJREFERENCIA"];

                    if (!string.IsNullOrEmpty((string)deducao["NUMERONFREFERENCIA"]))
                    {
                        posicaoCodigo = "NumeroNfReferencia";
                        itemDeducao.NumeroNFReferencia = long.Parse((string)deducao["NUMERONFREFERENCIA"]);
                        itemDeducao.NumeroNFReferenciaSpecified = true;
                    }
                    else
                        itemDeducao.NumeroNFReferenciaSpecified = false;

                    if (!string.IsNullOrEmpty((string)deducao["VALORTOTALREFERENCIA"]))
                    {
                        posicaoCodigo = "ValorTotalReferencia";
                        itemDeducao.ValorTotalReferencia = decimal.Parse((string)deducao["VALORTOTALREFERENCIA"]);
                        itemDeducao.ValorTotalReferenciaSpecified = true;
                    }
                    else
                        itemDeducao.ValorTotalReferenciaSpecified = false;

                    // Percentage deductions add totalServicos × percent / 100, so services of
                    // 1000.00 with PERCENTUALDEDUZIR 10 add 100.00; any other kind adds
                    // VALORDEDUZIR as a fixed amount. An empty value adds nothing and leaves the
                    // field unset.
                    if (itemDeducao.DeducaoPor == NsDsfSaoLuis.tpDeducaoPor.Percentual)
                    {
                        if (!string.IsNullOrEmpty((string)deducao["PERCENTUALDEDUZIR"]))
                        {
                            posicaoCodigo = "PercentualDeduzir";
                            itemDeducao.PercentualDeduzir = decimal.Parse((string)deducao["PERCENTUALDEDUZIR"]);

                            totalDeducoes += totalServicos * itemDeducao.PercentualDeduzir * 0.01M;
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty((string)deducao["VALORDEDUZIR"]))
                        {
                            posicaoCodigo = "ValorDeduzir";
                            itemDeducao.ValorDeduzir = decimal.Parse((string)deducao["VALORDEDUZIR"]);

                            totalDeducoes += itemDeducao.ValorDeduzir;
                        }
                    }

                    itemLote.Deducoes[k++] = itemDeducao;
                }

                // Fixed-width text to be signed: prestador inscription, series padded right to 5
                // ("NF   "), RPS number to 12 digits, emission date as yyyyMMdd, tributação name
                // to 2, situation letter, "N" for A or "S" for R, net and deduction totals to 15
                // digits each with the separator removed, activity code to 10 and tomador CPF/CNPJ
                // to 14. Services of 1000.00 with 100.00 deducted give "000000000090000" and then
                // "000000000010000". Values longer than a width are not cut.
                var assinaturaTexto = itemLote.InscricaoMunicipalPrestador + itemLote.SerieRPS.ToString().PadRight(5, ' ')
                                                                           + itemLote.NumeroRPS.ToString().PadLeft(12, '0')
                                                                           + itemLote.DataEmissaoRPS.ToString("yyyyMMdd")
                                                                           + itemLote.Tributacao.ToString().PadRight(2, ' ')
                                                                           + itemLote.SituacaoRPS.ToString()
                                                                           + (itemLote.TipoRecolhimento == NsDsfSaoLuis.tpTipoRecolhimento.A ? "N" : "S")
                                                                           + (totalServicos - totalDeducoes).ToString("F2").Replace(",", "").Replace(".", "").PadLeft(15, '0')
                                                                           + totalDeducoes.ToString("F2").Replace(",", "").Replace(".", "").PadLeft(15, '0')
                                                                           + itemLote.CodigoAtividade.ToString().PadLeft(10, '0')
                                                                           + (itemLote.CPFCNPJTomador ?? "").PadLeft(14, '0');

                // The hash is taken over this exact text for each RPS, so any change in order,
                // widths or the two computed totals changes the Assinatura sent with the RPS.
                var assinatura = assinaturaTexto.AssinaTextoSHA1();
                itemLote.Assinatura = assinatura;

                // j follows the list order and only advances after an RPS is complete and signed,
                // so slot j always holds the j-th list entry.
                arrayLote.RPS[j] = itemLote;

                j++;
            }

            return lote;
        }

        /// <summary>
        /// Same construction as InicializarDsf, but it reads the typed Lote parsed from the GN
        /// layout instead of hashtables. A few rules differ: CodigoServico is also parsed, an empty
        /// tomador inscription becomes a single space, and the tomador CPF/CNPJ and foreign
        /// document are copied without a blank check.
        /// </summary>
        public NsDsfSaoLuis.ReqEnvioLoteRPS InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            Log.Debug("Dados do arquivo copiados para o Hashtable.");

            posicaoCodigo = "Inicia loop";

            Log.Debug("Criando registro do lote");
            var lote = new NsDsfSaoLuis.ReqEnvioLoteRPS();

            var cabecalho = new NsDsfSaoLuis.ReqEnvioLoteRPSCabecalho();

            posicaoCodigo = "CodCidade";
            // A null header property makes Parse throw ArgumentNullException, which the caller
            // reports under the step name set just before.
            cabecalho.CodCidade = uint.Parse(loteRps.CodigoCidade);
            cabecalho.CPFCNPJRemetente = loteRps.CpfCnpjRemetente;

            posicaoCodigo = "DtFim";
            cabecalho.dtFim = DateTime.Parse(loteRps.DtFim);

            posicaoCodigo = "DtInicio";
            cabecalho.dtInicio = DateTime.Parse(loteRps.DtInicio);

            cabecalho.MetodoEnvio = NsDsfSaoLuis.tpMetodoEnvio.WS;

            // As in the DSF path, the RPS count is copied as text, and the array size comes from
            // ListaRps.Count.
            cabecalho.QtdRPS = loteRps.QuantidadeRps;
            cabecalho.RazaoSocialRemetente = loteRps.RazaoSocialRemetente;
            cabecalho.transacao = true;

            posicaoCodigo = "ValorTotalDeducoes";
            cabecalho.ValorTotalDeducoes = decimal.Parse(loteRps.ValorTotalDeducoes);

            posicaoCodigo = "ValorTotalServicos";
            cabecalho.ValorTotalServicos = decimal.Parse(loteRps.ValorTotalServicos);

            cabecalho.Versao = 1;        //Codigo da Versão 
            cabecalho.VersaoComponente = null;

            lote.Cabecalho = cabecalho;

            // A null ListaRps throws here; an empty one produces a lot with no RPS.
            var arrayLote = new NsDsfSaoLuis.tpLote
            {
                Id = loteRps.Id,
                RPS = new NsDsfSaoLuis.tpRPS[loteRps.ListaRps.Count]
            };

            lote.Lote = arrayLote;

            var j = 0;

            foreach (var values in loteRps.ListaRps)
            {
                Log.Debug("Criando registro do RPS n. " + (j + 1) + ".");

                posicaoCodigo = "Criando Registro RPS: Num, Serie e Tipo";
                // NumeroRPS is parsed inside the initializer, so a bad number is reported under
                // "Criando Registro RPS: Num, Serie e Tipo" rather than under a step name of its
                // own.
                var itemLote = new NsDsfSaoLuis.tpRPS
                {
                    Id = values.Id,
                    NumeroRPS = long.Parse(values.Numero),
                    SerieRPS = NsDsfSaoLuis.tpSerieRPS.NF,
                    TipoRPS = NsDsfSaoLuis.tpTipoRPS.RPS,
                };

                posicaoCodigo = "DataEmissaoRps";
                itemLote.DataEmissaoRPS = DateTime.Parse(values.DataEmissao);
                // Situacao must not be null, because ToUpper is called on it directly; "c" or "C"
                // gives C, and every other value gives N.
                itemLote.SituacaoRPS = values.Situacao.ToUpper() == "C" ? NsDsfSaoLuis.tpSituacaoRPS.C : NsDsfSaoLuis.tpSituacaoRPS.N;


                if (!string.IsNullOrEmpty(values.SeriePrestacao))
                {
                    posicaoCodigo = "SeriePrestacao";
                    itemLote.SeriePrestacao = Convert.ToSByte(values.SeriePrestacao);
                }
                else
                    itemLote.SeriePrestacao = 99;

                posicaoCodigo = "CodigoAtividade";
                itemLote.CodigoAtividade = int.Parse(values.CodigoCnae);

                posicaoCodigo = "CodigoServico";
                // Only the generic layout fills CodigoServico; the DSF path leaves it unset.
                itemLote.CodigoServico = int.Parse(values.ItemListaServico);

                posicaoCodigo = "AliquotaAtividade";
                // The activity rate comes from the Valores group, the same group that supplies the
                // tax values and deductions below.
                itemLote.AliquotaAtividade = decimal.Parse(values.Valores.Aliquota);

                itemLote.TipoRecolhimento = values.TipoRecolhimento.ToUpper() == "R" ? NsDsfSaoLuis.tpTipoRecolhimento.R : NsDsfSaoLuis.tpTipoRecolhimento.A;

                itemLote.MotCancelamento = values.MotCancelamento;

                if (!string.IsNullOrEmpty(values.NumSubstituido))
                {
                    posicaoCodigo = "NumRpsSubstituto";
                    itemLote.NumeroRPSSubstituido = long.Parse(values.NumSubstituido);
                    itemLote.NumeroRPSSubstituidoSpecified = true;
                }
                else
                    itemLote.NumeroRPSSubstituidoSpecified = false;

                if (!string.IsNullOrEmpty(values.SerieSubstituido))
                    itemLote.SerieRPSSubstituido = values.SerieSubstituido;
                else
                    itemLote.SerieRPSSubstituido = null;

                if (!string.IsNullOrEmpty(values.NumNfseSubstituido))
                {
                    posicaoCodigo = "NumeroNfseSubstituida";
                    itemLote.NumeroNFSeSubstituida = long.Parse(values.NumNfseSubstituido);
                    itemLote.NumeroNFSeSubstituidaSpecified = true;
                }
                else
                    itemLote.NumeroNFSeSubstituidaSpecified = false;

                if (!string.IsNullOrEmpty(values.DataEmissaoNfseSubstituida))
                    itemLote.DataEmissaoNFSeSubstituida = values.DataEmissaoNfseSubstituida;
                else
                    itemLote.DataEmissaoNFSeSubstituida = null;

                posicaoCodigo = "Operacao";
                itemLote.Operacao = (NsDsfSaoLuis.tpOperacao)Enum.Parse(typeof(NsDsfSaoLuis.tpOperacao), values.Operacao, true);

                posicaoCodigo = "Tributacao";
                itemLote.Tributacao = (NsDsfSaoLuis.tpTributacao)Enum.Parse(typeof(NsDsfSaoLuis.tpTributacao), values.Tributacao, true);

                posicaoCodigo = "MunicipioPrestacao";
                itemLote.MunicipioPrestacao = uint.Parse(values.Prestacao.CodigoMunicipioPrestacao);
                itemLote.MunicipioPrestacaoDescricao = values.Prestacao.NomeMunicipioPrestacao;
                itemLote.DescricaoRPS = values.Discriminacao;

                // Intermediario and Tomador must be non-null objects, because their properties are
                // read without a null check.
                itemLote.CPFCNPJIntermediario = values.Intermediario.CpfCnpj;
                // An empty or null tomador inscription is replaced by a single space.
                itemLote.InscricaoMunicipalTomador = !string.IsNullOrEmpty(values.Tomador.InscricaoMunicipalTomador) ? values.Tomador.InscricaoMunicipalTomador : " ";
                // Copied without a blank check: an empty string is sent as given and becomes 14
                // zeros in the signature text, while a null value makes the PadLeft in the
                // signature text throw.
                itemLote.CPFCNPJTomador = values.Tomador.CpfCnpjTomador;

                itemLote.RazaoSocialTomador = values.Tomador.RazaoSocialTomador;
                itemLote.DocTomadorEstrangeiro = values.Tomador.DocTomadorEstrangeiro;

                itemLote.TipoLogradouroTomador = values.Tomador.TipoLogradouroTomador;
                itemLote.LogradouroTomador = values.Tomador.EnderecoTomador;
                itemLote.NumeroEnderecoTomador = values.Tomador.NumeroEnderecoTomador;
                itemLote.ComplementoEnderecoTomador = values.Tomador.ComplementoTomador;
                itemLote.TipoBairroTomador = values.Tomador.TipoBairroTomador;
                itemLote.BairroTomador = values.Tomador.BairroTomador;
                // Required: an empty municipality code throws, and the error is reported under the
                // last step name set, MunicipioPrestacao.
                itemLote.CidadeTomador = uint.Parse(values.Tomador.CodigoMunicipioTomador);
                itemLote.CidadeTomadorDescricao = values.Tomador.NomeMunicipioTomador;
                itemLote.CEPTomador = values.Tomador.CepTomador;
                itemLote.EmailTomador = values.Tomador.EmailTomador;
                itemLote.DDDTomador = values.Tomador.DddTomador;
                itemLote.TelefoneTomador = values.Tomador.TelefoneTomador;

                // Zero-padded to 11 characters as in the DSF path; a null inscription throws
                // NullReferenceException here.
                itemLote.InscricaoMunicipalPrestador = values.Prestador.InscricaoMunicipalPrestador.PadLeft(11, '0');
                itemLote.RazaoSocialPrestador = values.Prestador.RazaoSocialPrestador;
                itemLote.DDDPrestador = values.Prestador.DddPrestador;
                itemLote.TelefonePrestador = values.Prestador.TelefonePrestador;


                posicaoCodigo = "ValorPis";
                itemLote.ValorPIS = decimal.Parse(values.Valores.ValorPis);

                posicaoCodigo = "ValorCofins";
                itemLote.ValorCOFINS = decimal.Parse(values.Valores.ValorCofins);

                posicaoCodigo = "ValorInss";
                itemLote.ValorINSS = decimal.Parse(values.Valores.ValorInss);

                posicaoCodigo = "ValorIr";
                itemLote.ValorIR = decimal.Parse(values.Valores.ValorIr);

                posicaoCodigo = "ValorCsll";
                itemLote.ValorCSLL = decimal.Parse(values.Valores.ValorCsll);

                posicaoCodigo = "AliquotaPis";
                itemLote.AliquotaPIS = decimal.Parse(values.Valores.AliquotaPis);

                posicaoCodigo = "AliquotaCofins";
                itemLote.AliquotaCOFINS = decimal.Parse(values.Valores.AliquotaCofins);

                posicaoCodigo = "AliquotaInss";
                itemLote.AliquotaINSS = decimal.Parse(values.Valores.AliquotaInss);

                posicaoCodigo = "AliquotaIr";
                itemLote.AliquotaIR = decimal.Parse(values.Valores.AliquotaIr);

                posicaoCodigo = "AliquotaCsll";
                itemLote.AliquotaCSLL = decimal.Parse(values.Valores.AliquotaCsll);

                var k = 0;

                // The deduction list comes from Valores, and its Count sizes the array filled in
                // the second loop.
                var deducoes = values.Valores.Deducoes;

                itemLote.Deducoes = new NsDsfSaoLuis.tpDeducoes[deducoes.Count];

                decimal totalServicos = 0;
                decimal totalDeducoes = 0;
                var servicos = values.ItensServico;
                itemLote.Itens = new NsDsfSaoLuis.tpItens[servicos.Count];

                foreach (var servico in servicos)
                {
                    var itemServico = new NsDsfSaoLuis.tpItens();

                    itemServico.DiscriminacaoServico = servico.DiscriminacaoServico;

                    posicaoCodigo = "Quantidade";
                    itemServico.Quantidade = decimal.Parse(servico.Quantidade);

                    posicaoCodigo = "ValorUnitario";
                    itemServico.ValorUnitario = decimal.Parse(servico.ValorUnitario);

                    posicaoCodigo = "ValorTotal";
                    itemServico.ValorTotal = decimal.Parse(servico.ValorTotal);

                    // The stated ValorTotal of each item is added, not Quantidade times
                    // ValorUnitario.
                    totalServicos += itemServico.ValorTotal;

                    if (!string.IsNullOrEmpty(servico.Tributavel))
                    {
                        posicaoCodigo = "Tributavel";
                        itemServico.Tributavel = (NsDsfSaoLuis.tpItemTributavel)Enum.Parse(typeof(NsDsfSaoLuis.tpItemTributavel), servico.Tributavel, true);
                        itemServico.TributavelSpecified = true;
                    }
                    else
                        itemServico.TributavelSpecified = false;

                    itemLote.Itens[k++] = itemServico;
                }

                k = 0;
                // The explicit Deducao loop type casts each element, so an element of another type
                // throws InvalidCastException.
                foreach (Deducao deducao in deducoes)
                {
                    var itemDeducao = new NsDsfSaoLuis.tpDeducoes();

                    if (!string.IsNullOrEmpty(deducao.DeducaoPor))
                    {
                        posicaoCodigo = "DeducaoPor";
                        itemDeducao.DeducaoPor = (NsDsfSaoLuis.tpDeducaoPor)Enum.Parse(typeof(NsDsfSaoLuis.tpDeducaoPor), deducao.DeducaoPor, true);
                    }

                    if (!string.IsNullOrEmpty(deducao.TipoDeducao))
                    {
                        posicaoCodigo = "TipoDeducao";

                        var tipoDeducao = deducao.TipoDeducao.ToUpper();

                        if (tipoDeducao.Contains("MATER"))
                        {
                            itemDeducao.TipoDeducao = NsDsfSaoLuis.tpTipoDeducao.DespesascomMateriais;
                        }
                        else if (tipoDeducao.Contains("SUBEMP"))
                        {
                            itemDeducao.TipoDeducao = NsDsfSaoLuis.tpTipoDeducao.DespesascomSubempreitada;
                        }
                        else if (tipoDeducao.Contains("MERCA"))
                        {
                            itemDeducao.TipoDeducao = NsDsfSaoLuis.tpTipoDeducao.DespesascomMercadorias;
                        }
                        else if (tipoDeducao.Contains("VEICU"))
                        {
                            itemDeducao.TipoDeducao = NsDsfSaoLuis.tpTipoDeducao.ServicosdeVeiculacaoeDivulgacao;
                        }
                        else if (tipoDeducao == "SERVICOS" || tipoDeducao == "SERVIÇOS")
                        {
                            itemDeducao.TipoDeducao = NsDsfSaoLuis.tpTipoDeducao.Servicos;
                        }
                        else if (tipoDeducao.Contains("MAPA"))
                        {
                            itemDeducao.TipoDeducao = NsDsfSaoLuis.tpTipoDeducao.MapadeConstCivil;
                        }
                        else if (tipoDeducao.Contains("ITEM"))
                        {
                            itemDeducao.TipoDeducao = NsDsfSaoLuis.tpTipoDeducao.Item;
                        }

                    }

                    itemDeducao.CPFCNPJReferencia = deducao.CpfCnpjReferencia;

                    if (!string.IsNullOrEmpty(deducao.NumeroReferencia))
                    {
                        posicaoCodigo = "NumeroNfReferencia";
                        itemDeducao.NumeroNFReferencia = long.Parse(deducao.NumeroReferencia);
                        itemDeducao.NumeroNFReferenciaSpecified = true;
                    }
                    else
                        itemDeducao.NumeroNFReferenciaSpecified = false;

                    if (!string.IsNullOrEmpty(deducao.ValorTotalReferencia))
                    {
                        posicaoCodigo = "ValorTotalReferencia";
                        itemDeducao.ValorTotalReferencia = decimal.Parse(deducao.ValorTotalReferencia);
                        itemDeducao.ValorTotalReferenciaSpecified = true;
                    }
                    else
                        itemDeducao.ValorTotalReferenciaSpecified = false;

                    // Same rule as the DSF path: a percentage is applied to the completed
                    // totalServicos, and otherwise ValorDeduzir is added as given.
                    if (itemDeducao.DeducaoPor == NsDsfSaoLuis.tpDeducaoPor.Percentual)
                    {
                        if (!string.IsNullOrEmpty(deducao.PercentualDeduzir))
                        {
                            posicaoCodigo = "PercentualDeduzir";
                            itemDeducao.PercentualDeduzir = decimal.Parse(deducao.PercentualDeduzir);

                            totalDeducoes += totalServicos * itemDeducao.PercentualDeduzir * 0.01M;
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(deducao.ValorDeduzir))
                        {
                            posicaoCodigo = "ValorDeduzir";
                            itemDeducao.ValorDeduzir = decimal.Parse(deducao.ValorDeduzir);

                            totalDeducoes += itemDeducao.ValorDeduzir;
                        }
                    }

                    itemLote.Deducoes[k++] = itemDeducao;
                }

                // The field order and widths match the DSF signature text exactly; the only
                // difference is the last part, which pads CPFCNPJTomador with no null fallback.
                var assinaturaTexto = itemLote.InscricaoMunicipalPrestador + itemLote.SerieRPS.ToString().PadRight(5, ' ')
                                                                           + itemLote.NumeroRPS.ToString().PadLeft(12, '0')
                                                                           + itemLote.DataEmissaoRPS.ToString("yyyyMMdd")
                                                                           + itemLote.Tributacao.ToString().PadRight(2, ' ')
                                                                           + itemLote.SituacaoRPS.ToString()
                                                                           + (itemLote.TipoRecolhimento == NsDsfSaoLuis.tpTipoRecolhimento.A ? "N" : "S")
                                                                           + (totalServicos - totalDeducoes).ToString("F2").Replace(",", "").Replace(".", "").PadLeft(15, '0')
                                                                           + totalDeducoes.ToString("F2").Replace(",", "").Replace(".", "").PadLeft(15, '0')
                                                                           + itemLote.CodigoAtividade.ToString().PadLeft(10, '0')
                                                                           + itemLote.CPFCNPJTomador.PadLeft(14, '0');

                var assinatura = assinaturaTexto.AssinaTextoSHA1();
                itemLote.Assinatura = assinatura;

                arrayLote.RPS[j] = itemLote;

                j++;
            }

            // Building the lot does not contact the service; RecepcionarLoteRpsTxt serializes the
            // returned object and passes the XML on to InternalRecepcionarLoteRps.
            return lote;
        }

        #endregion Inicializar DSF/Generico

    }
}
