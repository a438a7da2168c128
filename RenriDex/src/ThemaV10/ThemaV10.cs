/*
 * Adapts the program's NFS-e operations to the ThemaV10 SOAP services: sending RPS batches,
 * querying batch status, batches and NFS-e, and cancelling an NFS-e. A text batch is parsed by
 * TabelaDados into a generic or an Abrasf object. InicializarGenerico or InicializarAbrasf maps it
 * onto an EnviarLoteRpsEnvio, which is serialized, then signed per Rps and as a whole by
 * InternalRecepcionarLoteRps before it is posted. The query and cancel methods share one shape:
 * adjust SSL handling, load and check the certificate, build and serialize the request, call the
 * proxy, restore SSL handling in finally. Failures come back as serialized RetNfseEasy messages
 * rather than exceptions.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using RenriDex.Entidades;
using ProjetoBase = RenriDex.Main;
using RenriDex.FrameWork;
using System.IO;
using nsThemaV10;
using ProtocoloThemaV10 = RenriDex.AbacoV10.ProtocoloAbacoV10;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Protocols;
using System.ServiceModel;
using log4net;

namespace RenriDex.ThemaV10
{
    /// <summary>
    /// Concrete Implementacao for ThemaV10 municipalities. Each method pushes its own name onto the
    /// log4net NDC stack inside a using block, so the entry is popped on any return or exception
    /// and nested calls appear as a path in log lines.
    /// </summary>
    class ThemaV10 : FrameWork.Implementacao
    {
        /// <summary>
        /// Static and shared by all calls, with one value per thread. Each error path overwrites it just before it
        /// serializes it, so read it only right after it is set.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// Static, unlike the thread-static field above, so one value is shared by every instance
        /// and every thread, and the last constructed instance's municipality setting wins. It is
        /// the argument passed to EasySslValidator.OverrideValidation before the SOAP calls.
        /// </summary>
        internal static Boolean SetExpect100Continue = false;

        /// <summary>
        /// Construtor da classe, você pode utilizar este método para configurações diversas como: caminhos, nomes de arquivos, ou seja, qualquer uma variável que sirva para mais de um método (por isso fique a vontade para mudar os parâmetros deste método).
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        public ThemaV10(string codIbgeMunicipio)
        {
            // The disposable returned by Push pops the entry when the using block ends, so the NDC
            // stack stays balanced even if reading the configuration throws.
            using (ThreadContext.Stacks["NDC"].Push("ThemaV10"))
            {
                // Sets the culture for the constructing thread only. The later DateTime.Parse,
                // decimal.Parse and Convert calls read dots as decimal separators, so "1234.56"
                // becomes 1234.56, but only when they run on this same thread; calls on other
                // threads use that thread's culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                ProjetoBase.Log.Debug($"Entrando no contrutor da classe, codIbgeMunicípio:[{codIbgeMunicipio}].");
                // Reads the municipality's expect100 attribute and parses it straight into the
                // static field. Boolean.TryParse accepts "true" or "false" in any letter case,
                // with surrounding whitespace, so "True" sets the flag, while "1", "yes" or an
                // empty value fail.
                bool parsed = Boolean.TryParse(SharedUtils.MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, SharedUtils.MunicipioKeyValues.expect100), out SetExpect100Continue);
                if (!parsed)
                {
                    // TryParse has already written false on failure; this assignment makes the
                    // fallback explicit before the error is logged.
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        /// <summary>
        /// Generic send entry point. The content is the text layout, not XML, so it goes through
        /// RecepcionarLoteRpsTxt for parsing, mapping and signing.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método ThemaV10.EnviarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }    
        }

        /// <summary>
        /// Two-step query: it asks for the batch status first and fetches the full batch only when
        /// that status allows it. Both calls use the same protocol and certificate arguments.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método ThemaV10.ConsultarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                string retorno = ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
                int situacaoFinal = ProcessarConsultaSituacao(retorno);
                // Status values up to 2 return the status reply as-is. So does the -1 returned
                // when no Situacao line is found, which lets an error reply from the first call
                // reach the caller unchanged. A status of 3 or more, for example 4, triggers
                // ConsultarLoteRps with the same arguments, and its reply is returned instead.
                return situacaoFinal <= 2 ? retorno : ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Extracts the numeric status from a status-query reply. It reuses the XML-to-text
        /// conversion and reads the first pipe-delimited line that starts with Situacao.
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            using (ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                // The municipality code is passed empty because it only appears in log text. If
                // conversion fails, the result is a MensagemNfseEasy error line, which contains no
                // Situacao line, so this method returns -1.
                string retornoSituacao = ConverterXml2Txt("", consulta);
                // Splitting on the newline characters one by one turns "\r\n" into an empty piece
                // between them, and RemoveEmptyEntries drops it. Each text line therefore becomes
                // one entry with either Windows or Unix line endings.
                string[] listaRetorno = retornoSituacao.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // This is a prefix test, so any line whose text begins with Situacao matches, and
                // the first such line wins.
                string filtro = listaRetorno.FirstOrDefault(x => x.StartsWith("Situacao"));
                if (filtro == null)
                {
                    ProjetoBase.Log.Debug($"Erro no ConsultarSituacaoLoteRps {consulta}");
                    return -1;
                }
                var dadosFiltro = filtro.Split("|".ToCharArray());
                // Takes the third field: a line "Situacao|x|4" splits into "Situacao", "x" and "4"
                // and returns 4. A line with fewer than three fields throws
                // IndexOutOfRangeException, and a non-numeric field throws FormatException.
                // Neither is caught here, so both propagate to ConsultarLoteGenerico's caller.
                return Int32.Parse(dadosFiltro[2]);
            }
        }

        /// <summary>
        /// Delegates directly to CancelarNfse with the same arguments; the generic arguments need
        /// no extra mapping.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método ThemaV10.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Uses no network and no certificate and only formats its inputs, so it can confirm that a
        /// call for a given municipality reaches this implementation.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug($"Entrando no método ThemaV10.Echo(). codIbgeMunicípio:[{codIbgeMunicipio}].");
                return $"Método chamado ThemaV10.Echo(). Código IBGE:[{codIbgeMunicipio}]. Texto ECHO[{texto}].";
            }
        }
        
        /// <summary>
        /// Converts a service reply into the program's text format using the AbacoV10 protocol
        /// parser, which is imported under the ProtocoloThemaV10 alias.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug($"Entrando no método ThemaV10.ConverterXml2Txt(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                try
                {
                    return ProtocoloThemaV10.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error(
                        $"[ThemaV10] Erro em ws.InternalRecepcionarLoteRps().{Environment.NewLine}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {Environment.NewLine}Codigo Municipio: [{codIbgeMunicipio}], {Environment.NewLine}XML Recebido: {xml}",
                        ex);
                    // A conversion failure returns the error as text through MsgErrToStringTxt,
                    // matching the text output of the success path, whereas the SOAP methods
                    // return SerializeToXml. The message carries code -1031 and the exception
                    // text.
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|",
                        ex.Message);
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// XML entry point. The caller supplies a ready EnviarLoteRpsEnvio document, which skips
        /// parsing and mapping and goes straight to signing and sending.
        /// </summary>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug($"Entrando no método ThemaV10.RecepcionarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Text entry point: parses the batch, maps it to the Thema request, serializes it and
        /// hands the XML to InternalRecepcionarLoteRps. Errors raised here while parsing or
        /// building become a -1037 XML message. Errors during signing or sending are handled inside
        /// InternalRecepcionarLoteRps.
        /// </summary>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                ProjetoBase.Log.Debug($"Entrando no método ThemaV10.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                ProjetoBase.Log.Debug("Entrando no método Webiss.Echo. Município: " + codIbgeMunicipio);
                ProjetoBase.Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");

                // Names the step reached so the catch can report it in the -1037 message. The
                // Inicializar methods update it through their out parameter as they go.
                string posicaoCodigo = String.Empty;

                try
                {
                    // These initial objects are only placeholders. The Gerar call for the chosen
                    // layout replaces its object through the out parameter, and only that object
                    // is passed to its Inicializar method.
                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var lote = new Entidades.Generico.Lote();

                    // A batch whose text starts with "GN" is read as the generic layout. Any other
                    // start, including lowercase "gn", is read as the Abrasf layout. A null batch
                    // throws NullReferenceException here, which the catch reports as -1037.
                    var envioGenerico = conteudoLoteTxt.StartsWith("GN");


                    posicaoCodigo = "Iniciando validação de dados.";
                    if (envioGenerico)
                    {
                        // The parser writes its result message straight into the thread-static
                        // retNfseEasy through the out argument. When it returns false, that
                        // message is serialized and returned without building or sending anything.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out lote, out retNfseEasy)) return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy)) return retNfseEasy.SerializeToXml();
                    }
                    
                    // Because posicaoCodigo is passed as out, each label the mapper assigns lands
                    // in this method's variable at once. If a field then fails to parse, the catch
                    // reports the last label reached, for example "Aliquota" for an unreadable
                    // rate.
                    var enviarLoteRpsEnvio = envioGenerico
                                                 ? InicializarGenerico(out posicaoCodigo, lote)
                                                 : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);
                                                
                    //Grava em XML.                    
                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    var streamFile = SharedUtils.XmlUtils.SerializeToXmlStream(enviarLoteRpsEnvio);

                    // Flushing and rewinding to position 0 make ReadToEnd read the whole
                    // serialized document from its start, whatever position the serializer left
                    // the stream at.
                    streamFile.Flush();
                    streamFile.Position = 0;

                    var textReader = new StreamReader(streamFile);
                    string xmlLoteRPS = textReader.ReadToEnd();
                    // Closing the reader also closes the stream underneath it, and the stream is
                    // then closed again directly.
                    textReader.Close();
                    streamFile.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";
                    // InternalRecepcionarLoteRps catches its own failures and returns a message,
                    // so its outcome, success or error, is returned here unchanged.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, xmlLoteRPS, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // Combines the last step label with the exception text. For example, a PIS
                    // value that fails decimal.Parse yields "(ThemaV10) Erro em
                    // RecepcionarLoteRpsTxt: Valor PIS. Erro: " followed by the parser's message.
                    string msgerr = "(ThemaV10) Erro em RecepcionarLoteRpsTxt: " + posicaoCodigo + ". Erro: " + ex.Message;
                    ProjetoBase.Log.Error(msgerr, ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|",
                        msgerr);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }
        
        /// <summary>
        /// Asks the consult service for the processing status of a sent batch. The batch is
        /// identified by the provider's CNPJ, its municipal registration and the protocol returned
        /// on sending.
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                ProjetoBase.Log.Debug($"Entrando no método ThemaV10.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    // Adjusts SSL and expect-100 handling for this call. The finally block
                    // restores it, which also covers the early returns for certificate problems
                    // below.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    //Carregando certificado
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The third argument is true whenever the X509KeyStorageFlags app setting
                    // holds any non-blank text. The status out value reports a loading problem
                    // instead of an exception.
                    var cert = SharedUtils.CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(ProjetoBase.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.OK)
                    {
                        // Each listed state returns its own code: -1058 for an incomplete chain,
                        // -1059 for an expired certificate, -1060 for an empty one. These returns
                        // build a fresh RetNfseEasy and leave the thread-static field untouched.
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CadeiaCompletaNaoEncotrada:
                                return new RetNfseEasy(
                                    "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                                return new RetNfseEasy(
                                        "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CertificadoVazio:
                                return new RetNfseEasy(
                                        "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                        }
                    }

                    //Preenchendo os dados
                    var consulta = new ConsultarSituacaoLoteRpsEnvio();
                    // The request carries only the provider identification and the protocol, and
                    // no signature is added to this query.
                    consulta.Prestador = new tcIdentificacaoPrestador();
                    consulta.Prestador.Cnpj = cnpj;
                    consulta.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consulta.Protocolo = protocolo;

                    //Serializando objeto para string (XML)
                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xmlEnviar = SharedUtils.XmlUtils.Serialize(consulta);

                    // The serialized XML goes through RemoverNamespaceW3C, given the root element
                    // name, before it is logged and sent, so the logged document matches what is
                    // posted.
                    xmlEnviar = SharedUtils.XmlUtils.RemoverNamespaceW3C(xmlEnviar, "ConsultarSituacaoLoteRpsEnvio");

                    ProjetoBase.Log.Debug(
                        $"Documento XML do pedido Consultar Situacao Lote de NFS-e sem Assinatura:{Environment.NewLine}{xmlEnviar}");

                    //Chamando o WebService
                    var ws = WsHelper.GetWebService<wsThemaConsultarV10.NFSEconsulta>(codIbgeMunicipio,
                                                                                    "ConsultarSituacaoLoteRps");
                    // The proxy was looked up with the operation key "ConsultarSituacaoLoteRps",
                    // while the other queries use "ConsultarNfse", all on the NFSEconsulta proxy
                    // type. Adding the certificate lets the HTTPS connection present it as the
                    // client certificate.
                    ws.ClientCertificates.Add(cert);
                    EasySslValidator.ShowPropertiesServicePoint(ws.Url);
                    
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (ThemaV10) ws.ConsultarSituacaoLoteRps().");

                    // The reply is returned as raw text without parsing. ConsultarLoteGenerico
                    // reads its status through ProcessarConsultaSituacao.
                    var retorno = ws.consultarSituacaoLoteRps(xmlEnviar);

                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarSituacaoLoteRps(): {Environment.NewLine}{retorno}");

                    return retorno;
                }
                catch (CryptographicException ex)
                {
                    // Catch order matters: CryptographicException and WebException come before the
                    // general Exception, so certificate failures get -1028 and network failures
                    // get -1026. Anything else gets -1032, and each path stores its message in the
                    // thread-static field before serializing it.
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsThemaConsultarV10) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsThemaConsultarV10) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsThemaConsultarV10) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs after every path through the try, including the certificate-status
                    // returns and the results from the catch blocks.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Looks up an NFS-e by the RPS that produced it, given its number, series and type.
        /// </summary>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("consultarNfsePorRps"))
            {
                ProjetoBase.Log.Debug($"Entrando no método ThemaV10.ConsultarNfsePorRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    // Same override-and-restore pairing as the status query; the finally block
                    // below undoes it on every path.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    //Carregando certificado
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // Certificate loading and its three status codes are the same as in
                    // ConsultarSituacaoLoteRps.
                    var cert = SharedUtils.CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(ProjetoBase.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CadeiaCompletaNaoEncotrada:
                                return new RetNfseEasy(
                                    "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                                return new RetNfseEasy(
                                        "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CertificadoVazio:
                                return new RetNfseEasy(
                                        "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                        }
                    }

                    //Preenchendo os dados
                    var consulta = new ConsultarNfseRpsEnvio();
                    consulta.Prestador = new tcIdentificacaoPrestador();
                    consulta.Prestador.Cnpj = cnpj;
                    consulta.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    // Number and series are copied as given; only the type is converted.
                    consulta.IdentificacaoRps = new tcIdentificacaoRps();
                    consulta.IdentificacaoRps.Numero = numRps;
                    consulta.IdentificacaoRps.Serie = serieRps;
                    try
                    {
                        // Convert.ToSByte accepts -128 to 127, so "1" gives 1, while "abc" or
                        // "200" throw. A null string gives 0 rather than an error.
                        consulta.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This failure returns a plain sentence instead of a serialized
                        // RetNfseEasy, and the finally block still restores the SSL handling.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    //Serializando objeto para string (XML)
                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xmlEnviar = SharedUtils.XmlUtils.Serialize(consulta);

                    // Same namespace post-processing as the other requests, keyed by this
                    // request's root element name.
                    xmlEnviar = SharedUtils.XmlUtils.RemoverNamespaceW3C(xmlEnviar, "ConsultarNfseRpsEnvio");

                    ProjetoBase.Log.Debug(
                        $"Documento XML do pedido Consultar NFS-e por RPS sem Assinatura:{Environment.NewLine}{xmlEnviar}");

                    //Chamando o WebService
                    var ws = WsHelper.GetWebService<wsThemaConsultarV10.NFSEconsulta>(codIbgeMunicipio, "ConsultarNfse");
                    // Uses the same "ConsultarNfse" operation key as ConsultarNfse and
                    // ConsultarLoteRps. Unlike those two, it does not log the service-point
                    // properties before the call.
                    ws.ClientCertificates.Add(cert);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (ThemaV10) ws.ConsultarNfsePorRps().");

                    // The reply is returned as raw text without parsing.
                    var retorno = ws.consultarNfsePorRps(xmlEnviar);

                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarNfsePorRps(): {Environment.NewLine}{retorno}");

                    return retorno;
                }
                catch (CryptographicException ex)
                {
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (ThemaV10) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (ThemaV10) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (ThemaV10) ws.ConsultarNfsePorRps().", ex);
                    // -1033 covers any failure in this query that is neither cryptographic nor
                    // network related.
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml(); ;
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Fetches the full contents of a batch by its protocol. ConsultarLoteGenerico calls it
        /// only when the status check reports a value above 2.
        /// </summary>
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("consultarLoteRps"))
            {
                ProjetoBase.Log.Debug($"Entrando no método ThemaV10.ConsultarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    // Same override-and-restore pairing as the other SOAP methods.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    //Carregando certificado
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var cert = SharedUtils.CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(ProjetoBase.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CadeiaCompletaNaoEncotrada:
                                return new RetNfseEasy(
                                    "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                                return new RetNfseEasy(
                                        "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CertificadoVazio:
                                return new RetNfseEasy(
                                        "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                        }
                    }

                    //Preenchendo os dados
                    var consulta = new ConsultarLoteRpsEnvio();
                    // Same request shape as the status query: provider identification plus
                    // protocol, posted to a different operation.
                    consulta.Prestador = new tcIdentificacaoPrestador();
                    consulta.Prestador.Cnpj = cnpj;
                    consulta.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consulta.Protocolo = protocolo;

                    //Serializando objeto para string (XML)
                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xmlEnviar = SharedUtils.XmlUtils.Serialize(consulta);

                    xmlEnviar = SharedUtils.XmlUtils.RemoverNamespaceW3C(xmlEnviar, "ConsultarLoteRpsEnvio");

                    ProjetoBase.Log.Debug(
                        $"Documento XML do pedido Consultar Lote Rps sem Assinatura:{Environment.NewLine}{xmlEnviar}");

                    //Chamando o WebService
                    var ws = WsHelper.GetWebService<wsThemaConsultarV10.NFSEconsulta>(codIbgeMunicipio, "ConsultarNfse");
                    // The proxy lookup used the key "ConsultarNfse", the same key used by
                    // ConsultarNfse and ConsultarNfsePorRps.
                    ws.ClientCertificates.Add(cert);
                    EasySslValidator.ShowPropertiesServicePoint(ws.Url);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (ThemaV10) ws.ConsultarLoteRps().");

                    // The reply is returned as raw text without parsing; ConsultarLoteGenerico
                    // passes it on unchanged.
                    var retorno = ws.consultarLoteRps(xmlEnviar);

                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarNfsePorRps(): {Environment.NewLine}{retorno}");

                    return retorno;
                }
                catch (CryptographicException ex)
                {
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (ThemaV10) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (ThemaV10) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // -1034 covers any failure in this query that is neither cryptographic nor
                    // network related.
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (ThemaV10) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Delegates to ConsultarNfse with every filter unchanged.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método ThemaV10.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Queries NFS-e by any combination of filters. The provider block is always sent, and each
        /// optional block appears only when its key argument is non-empty.
        /// </summary>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfSe, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                ProjetoBase.Log.Debug($"Entrando no método ThemaV10.ConsultarNfse(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    //Carregando certificado
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var cert = SharedUtils.CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(ProjetoBase.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CadeiaCompletaNaoEncotrada:
                                return new RetNfseEasy(
                                    "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                                return new RetNfseEasy(
                                        "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CertificadoVazio:
                                return new RetNfseEasy(
                                        "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                        }
                    }

                    //Preenchendo os dados
                    var consulta = new ConsultarNfseEnvio();
                    consulta.Prestador = new tcIdentificacaoPrestador();
                    consulta.Prestador.Cnpj = cnpjEmissor;
                    consulta.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    // A null or empty number leaves NumeroNfse unset, so the search is not limited
                    // to one note.
                    if (!String.IsNullOrEmpty(numNfSe))
                    { consulta.NumeroNfse = numNfSe; }
                    // The period is sent only when both dates are given, so a single date on its
                    // own is ignored. StringToDate does the parsing, so its accepted formats
                    // apply.
                    if (!String.IsNullOrEmpty(dataInicial) && !String.IsNullOrEmpty(dataFinal))
                    {
                        consulta.PeriodoEmissao = new ConsultarNfseEnvioPeriodoEmissao();
                        consulta.PeriodoEmissao.DataInicial = SharedUtils.ConvertUtils.StringToDate(dataInicial);
                        consulta.PeriodoEmissao.DataFinal = SharedUtils.ConvertUtils.StringToDate(dataFinal);
                    }
                    if (!String.IsNullOrEmpty(cnpjTomador))
                    {
                        consulta.Tomador = new tcIdentificacaoTomador();
                        consulta.Tomador.CpfCnpj = new tcCpfCnpj();
                        consulta.Tomador.CpfCnpj.Item = cnpjTomador;
                        // Characters are counted after removing '.', '-' and '/'.
                        // "12.345.678/0001-90" leaves 14 and is sent as Cnpj, while
                        // "123.456.789-01" leaves 11 and is sent as Cpf. Item itself keeps the
                        // formatting as given.
                        if (SharedUtils.FormatarUtils.RemoveFormat(cnpjTomador, ".-/").Length >
                            12)
                            consulta.Tomador.CpfCnpj.ItemElementName = nsThemaV10.ItemChoiceType.Cnpj;
                        else
                            consulta.Tomador.CpfCnpj.ItemElementName = nsThemaV10.ItemChoiceType.Cpf;
                        consulta.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }
                    // The intermediary block is created only when its CPF/CNPJ is given, so a name
                    // or registration alone is not sent. It uses the same Cpf/Cnpj rule as the
                    // tomador.
                    if (!String.IsNullOrEmpty(cnpjIntermediario))
                    {
                        consulta.IntermediarioServico = new tcIdentificacaoIntermediarioServico();

                        consulta.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        consulta.IntermediarioServico.CpfCnpj.Item = cnpjIntermediario;
                        if (SharedUtils.FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/").Length >
                            12)
                            consulta.IntermediarioServico.CpfCnpj.ItemElementName = nsThemaV10.ItemChoiceType.Cnpj;
                        else
                            consulta.IntermediarioServico.CpfCnpj.ItemElementName = nsThemaV10.ItemChoiceType.Cpf;

                        consulta.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                        consulta.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
                    }

                    //Serializando objeto para string (XML)
                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xmlEnviar = SharedUtils.XmlUtils.Serialize(consulta);

                    xmlEnviar = SharedUtils.XmlUtils.RemoverNamespaceW3C(xmlEnviar, "ConsultarNfseEnvio");

                    ProjetoBase.Log.Debug(
                        $"Documento XML do pedido Consultar NFS-e sem Assinatura:{Environment.NewLine}{xmlEnviar}");

                    //Chamando o WebService
                    var ws = WsHelper.GetWebService<wsThemaConsultarV10.NFSEconsulta>(codIbgeMunicipio, "ConsultarNfse");
                    ws.ClientCertificates.Add(cert);
                    // Service-point properties are logged for the endpoint URL before the call.
                    EasySslValidator.ShowPropertiesServicePoint(ws.Url);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (ThemaV10) ws.ConsultarNfse().");

                    // The reply is returned as raw text without parsing.
                    var retorno = ws.consultarNfse(xmlEnviar);

                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarNfse(): {Environment.NewLine}{retorno}");

                    return retorno;
                }
                catch (CryptographicException ex)
                {
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (ThemaV10) ws.ConsultarNfse().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (ThemaV10) ws.ConsultarNfse().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (ThemaV10) ws.ConsultarNfse().", ex);
                    // -1035 covers any failure in this query that is neither cryptographic nor
                    // network related.
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Builds, signs and sends a cancellation request for one NFS-e, then rewrites empty
        /// cancellation timestamps in the reply.
        /// </summary>
        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                ProjetoBase.Log.Debug($"Entrando no método ThemaV10.CancelarNfse(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    // Same override-and-restore pairing as the other SOAP methods.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    //Carregando certificado
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var cert = SharedUtils.CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(ProjetoBase.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CadeiaCompletaNaoEncotrada:
                                return new RetNfseEasy(
                                    "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                                return new RetNfseEasy(
                                        "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CertificadoVazio:
                                return new RetNfseEasy(
                                        "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                        }
                    }

                    //Preenchendo os dados
                    var cancelarNfseEnvio = new CancelarNfseEnvio();
                    // The pedido nests InfPedidoCancelamento, which holds the NFS-e
                    // identification, the cancellation code and the element Id.
                    cancelarNfseEnvio.Pedido = new tcPedidoCancelamento();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = cnpj;
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal =
                        inscricaoEmissor;
                    // Converts the trimmed municipality code, so " 1234567 " becomes 1234567.
                    // Non-numeric text throws FormatException, which the last catch reports as
                    // -1036.
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio =
                        Convert.ToInt32(codIbgeMunicipio.Trim());
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;
                    // id à ser assinado
                    var id = $"Canc{cnpj}{numNFSe}";
                    // The Id is "Canc" followed by the CNPJ and the NFS-e number; CNPJ
                    // 11222333000144 with number 57 gives "Canc1122233300014457". The same CNPJ
                    // and number always produce the same Id.
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.id = id;

                    //Serializando objeto para string (XML)
                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xmlEnviar = SharedUtils.XmlUtils.Serialize(cancelarNfseEnvio);

                    xmlEnviar = SharedUtils.XmlUtils.RemoverNamespaceW3C(xmlEnviar, "CancelarNfseEnvio");

                    ProjetoBase.Log.Debug("Convertendo string para array de bytes");
                    // The serialized string is turned into UTF-8 bytes in a MemoryStream because
                    // the signing helper works on streams.
                    var fluxoEnviar = new MemoryStream(SharedUtils.ConvertUtils.StringToUTF8ByteArray(xmlEnviar));

                    //Assinando XML
                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                    // Signs at the path CancelarNfseEnvio/Pedido. The returned stream holds the
                    // signed document and is what gets converted back to text.
                    fluxoEnviar = SharedUtils.AssinaDocs.AssinaLote(fluxoEnviar, "CancelarNfseEnvio/Pedido", cert);

                    var xmlAssinado = SharedUtils.XmlUtils.MsToString(fluxoEnviar);

                    ProjetoBase.Log.Debug(
                        $"Documento XML do pedido de Cancelamento Assinado:{Environment.NewLine}{xmlAssinado}");

                    //Chamando o webservice
                    var ws = WsHelper.GetWebService<wsThemaCancelarV10.NFSEcancelamento>(codIbgeMunicipio, "CancelarNfse");
                    // Cancellation uses its own NFSEcancelamento proxy type, looked up with the
                    // key "CancelarNfse".
                    ws.ClientCertificates.Add(cert);
                    EasySslValidator.ShowPropertiesServicePoint(ws.Url);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (ThemaV10) ws.CancelarNfse().");

                    // The signed text, not the unsigned xmlEnviar, is what gets posted.
                    var retorno = ws.cancelarNfse(xmlAssinado);

                    //REGRA ESPECIFICA DE MUNICIPIO: PARÂMETROS FORAM RETIRADOS DO SCHEMA, 
                    //MAS SE FAZEM NECESSÁRIOS PARA CUMPIR DETERMINADO COMPORTAMENTO, ALEM DE SUA DOCUMENTACAO ESTAR INCOMPLETA
                    retorno = retorno.Replace("<DataHoraCancelamento></DataHoraCancelamento>", "<DataHoraCancelamento>0001-01-01T12:00:00</DataHoraCancelamento>");
                    // Both the empty-pair form and the self-closing form of an empty
                    // DataHoraCancelamento get the same fixed value, while a filled-in timestamp
                    // is left as received. The rewrite happens before logging, so the log shows
                    // the adjusted reply.
                    retorno = retorno.Replace( "<DataHoraCancelamento/>", "<DataHoraCancelamento>0001-01-01T12:00:00</DataHoraCancelamento>");
                    ProjetoBase.Log.Debug($"Retorno do ws.CancelarNfse(): {Environment.NewLine}{retorno}");

                    return retorno;
                }
                catch (CryptographicException ex)
                {
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (ThemaV10) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (ThemaV10) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (ThemaV10) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs after every path through the try, including the certificate returns and
                    // the results from the catch blocks.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Static core of sending: it signs and posts an EnviarLoteRpsEnvio document given as XML
        /// text. Both RecepcionarLoteRps and RecepcionarLoteRpsTxt reach it. It returns either the
        /// service reply or a serialized error message, and failures inside its try block never
        /// escape as exceptions.
        /// </summary>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug($"Entrando no método ThemaV10.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    // The override comes before certificate loading, so the finally restore also
                    // covers the certificate-status returns.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    //Carregando certificado
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // Certificate loading and its three status codes are the same as in the query
                    // methods.
                    var cert = SharedUtils.CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !String.IsNullOrWhiteSpace(ProjetoBase.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CadeiaCompletaNaoEncotrada:
                                return new RetNfseEasy(
                                    "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                                return new RetNfseEasy(
                                        "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.CertificadoVazio:
                                return new RetNfseEasy(
                                        "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                        }
                    }

                    ProjetoBase.Log.Debug("Certificado carregado.");

                    //Assinando XML
                    conteudoLoteXml = SharedUtils.XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, "EnviarLoteRpsEnvio");
                    // Namespace cleanup happens before any signing, because changing the text
                    // after signing would invalidate the signatures.
                    var fluxoLoteXml = new MemoryStream(SharedUtils.ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    const string loteRpsTagPai = "ListaRps";
                    const string loteRpsTagAssinatura = "Rps";
                    // Each Rps inside ListaRps is signed first, and the whole EnviarLoteRpsEnvio
                    // is signed afterwards, so the outer signature covers the Rps signatures
                    // already in place. Reversing the order would change the signed content after
                    // the outer digest was computed.
                    fluxoLoteXml = SharedUtils.AssinaDocs.AssinaListaRps(fluxoLoteXml, loteRpsTagPai, loteRpsTagAssinatura, cert);

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    //Assinando lote
                    var xmlParaEnvio =
                        SharedUtils.XmlUtils.MsToString(SharedUtils.AssinaDocs.AssinaLote(fluxoLoteXml, "EnviarLoteRpsEnvio", cert));
                
                    ProjetoBase.Log.Debug(
                        $"Assinatura do lote terminada. NFS-e assinada:{Environment.NewLine}{xmlParaEnvio}");

                    //Chamando o WebService
                    var ws = WsHelper.GetWebService<wsThemaLoteRps.NFSEremessa>(codIbgeMunicipio, "RecepcionarLoteRps");
                    // The remessa proxy is looked up with the key "RecepcionarLoteRps" and
                    // presents the same certificate that signed the batch.
                    ws.ClientCertificates.Add(cert);
                    EasySslValidator.ShowPropertiesServicePoint(ws.Url);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (ThemaV10) ws.RecepcionarLoteRps().");

                    // The reply is returned as raw text, typically carrying the protocol that the
                    // later queries need.
                    var retorno = ws.recepcionarLoteRps(xmlParaEnvio);

                    ProjetoBase.Log.Debug($"Retorno do ws.RecepcionarLoteRps(): {Environment.NewLine}{retorno}");

                    return retorno;
                }
                catch (CryptographicException ex)
                {
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (ThemaV10) ws.recepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (ThemaV10) ws.recepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    // This is the same -1037 code that RecepcionarLoteRpsTxt uses for its own
                    // failures, so the code alone does not show which stage failed; the logged
                    // message does.
                    ProjetoBase.Log.Error("Erro em (ThemaV10) ws.recepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy(
                        "MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|",
                        msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Maps an Abrasf-layout batch onto the Thema request object. Records are copied in list
        /// order into an array sized from the list count. Any parse failure throws out to the
        /// caller, with posicaoCodigo naming the last labelled step.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";
            var listaRPSthema = new tcRps[loteRpsAbrasf.ListaRps.Count];
            var conta = 0;
            // Only some steps set a label, so a failure in an unlabelled step such as DataEmissao
            // reports the previous one. That is "Inicia loop" for the first record, or the last
            // label left by the previous record for later ones.
            foreach (RpsAbrasf reg in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug($"Criando registro do RPS n. {conta + 1}.");

                var rpsThema = new tcRps();
                var infoRpsThema = new tcInfRps();
                rpsThema.InfRps = infoRpsThema;
                infoRpsThema.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = reg.Num,
                    Serie = reg.Serie,
                    Tipo = SharedUtils.ConvertUtils.GetSbyte(reg.Tipo)
                };

                // An explicit Id wins; otherwise the Id is built from number, series and type, so
                // number "10", series "A" and type "1" give "Rps10A1". Two records with the same
                // three values therefore get the same Id.
                infoRpsThema.id = !String.IsNullOrEmpty(reg.IdRps) ? reg.IdRps : $"Rps{reg.Num}{reg.Serie}{reg.Tipo}";

                // DateTime.Parse uses the current thread's culture, which is en-US only on the
                // thread that ran the constructor.
                infoRpsThema.DataEmissao = DateTime.Parse(reg.DataEmissao);
                // NaturezaOperacao has no empty check, so an empty string throws FormatException
                // while null converts to 0.
                infoRpsThema.NaturezaOperacao = Convert.ToSByte(reg.NaturezaOperacao);

                ProjetoBase.Log.Debug("Testando entrada na Conversão NATUREZAOPERACAO.");
                ProjetoBase.Log.Debug(" --> Recebido o valor NATUREZAOPERACAO: " + reg.NaturezaOperacao);
                ProjetoBase.Log.Debug(" --> Convertido NATUREZAOPERACAO:  " + infoRpsThema.NaturezaOperacao);

                posicaoCodigo = "RegimeEspecialTributacao";
                // XxxSpecified flags follow the XmlSerializer convention for optional value-type
                // elements: the element is written only when its flag is true. Each optional field
                // here sets its flag only after a successful parse.
                if (!String.IsNullOrEmpty(reg.RegimeEspecialTributacao))
                {
                    infoRpsThema.RegimeEspecialTributacao = Convert.ToSByte(reg.RegimeEspecialTributacao);
                    infoRpsThema.RegimeEspecialTributacaoSpecified = true;
                }
                var tempOptanteSimples = reg.OptanteSimplesNacional;
                // Only "S" or "1" count as yes and become 1. Everything else, including "N", "0",
                // empty or null, becomes 2. IncentivadorCultural and IssRetido follow the same
                // rule.
                infoRpsThema.OptanteSimplesNacional = (tempOptanteSimples == "S" || tempOptanteSimples == "1")
                                                      ? (sbyte)1
                                                      : (sbyte)2;
                var tempIncentivadorCultural = reg.IncentivadorCultural;
                infoRpsThema.IncentivadorCultural = (tempIncentivadorCultural == "S" || tempIncentivadorCultural == "1")
                                                        ? (sbyte) 1
                                                        : (sbyte) 2;

                infoRpsThema.Status = SharedUtils.ConvertUtils.GetSbyte(reg.Status);

                posicaoCodigo = "RpsSubstituida";
                // The substituted-RPS block is added only when its number is present; series and
                // type are copied as given, even if empty.
                if (!String.IsNullOrEmpty(reg.NumSubst))
                    infoRpsThema.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = reg.NumSubst,
                        Serie = reg.SerieSubst,
                        Tipo = SharedUtils.ConvertUtils.GetSbyte(reg.TipoSubst)
                    };

                // Valores is always created. ValorServicos is set without a Specified flag, so an
                // empty text leaves it at the decimal default 0.
                infoRpsThema.Servico = new tcDadosServico {Valores = new tcValores()};
                posicaoCodigo = "Valor Serviços";
                if (!String.IsNullOrEmpty(reg.ValorServicos))
                    infoRpsThema.Servico.Valores.ValorServicos = decimal.Parse(reg.ValorServicos);
                if (!String.IsNullOrEmpty(reg.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infoRpsThema.Servico.Valores.ValorDeducoes = decimal.Parse(reg.ValorDeducoes);
                    infoRpsThema.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(reg.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infoRpsThema.Servico.Valores.ValorPis = decimal.Parse(reg.ValorPis);
                    infoRpsThema.Servico.Valores.ValorPisSpecified = true;
                }
                if (!String.IsNullOrEmpty(reg.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infoRpsThema.Servico.Valores.ValorCofins = decimal.Parse(reg.ValorCofins);
                    infoRpsThema.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!String.IsNullOrEmpty(reg.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infoRpsThema.Servico.Valores.ValorInss = decimal.Parse(reg.ValorInss);
                    infoRpsThema.Servico.Valores.ValorInssSpecified = true;
                }
                if (!String.IsNullOrEmpty(reg.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infoRpsThema.Servico.Valores.ValorIr = decimal.Parse(reg.ValorIr);
                    infoRpsThema.Servico.Valores.ValorIrSpecified = true;
                }
                if (!String.IsNullOrEmpty(reg.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infoRpsThema.Servico.Valores.ValorCsll = decimal.Parse(reg.ValorCsll);
                    infoRpsThema.Servico.Valores.ValorCsllSpecified = true;
                }
                var tempIssRetido = reg.IssRetido;
                infoRpsThema.Servico.Valores.IssRetido = (tempIssRetido == "S" || tempIssRetido == "1")
                                                         ? (sbyte)1
                                                         : (sbyte)2;
                if (!String.IsNullOrEmpty(reg.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infoRpsThema.Servico.Valores.OutrasRetencoes = decimal.Parse(reg.OutrasRetencoes);
                    infoRpsThema.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(reg.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infoRpsThema.Servico.Valores.BaseCalculo = decimal.Parse(reg.BaseCalculo);
                    infoRpsThema.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!String.IsNullOrEmpty(reg.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // new Decimal(1, 0, 0, false, 2) is 0.01, so the rate is divided by 100: "5"
                    // becomes 0.05 and "2.5" becomes 0.025.
                    infoRpsThema.Servico.Valores.Aliquota = decimal.Parse(reg.Aliquota)*(new Decimal(01, 0, 0, false, 2));
                    infoRpsThema.Servico.Valores.AliquotaSpecified = true;
                }
                if (!String.IsNullOrEmpty(reg.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infoRpsThema.Servico.Valores.ValorLiquidoNfse = decimal.Parse(reg.ValorLiquidoNfse);
                    infoRpsThema.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!String.IsNullOrEmpty(reg.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infoRpsThema.Servico.Valores.ValorIssRetido = decimal.Parse(reg.ValorIssRetido);
                    infoRpsThema.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!String.IsNullOrEmpty(reg.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infoRpsThema.Servico.Valores.ValorIss = decimal.Parse(reg.ValorIss);
                    infoRpsThema.Servico.Valores.ValorIssSpecified = true;
                }
                if (!String.IsNullOrEmpty(reg.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infoRpsThema.Servico.Valores.DescontoCondicionado = decimal.Parse(reg.DescontoCondicionado);
                    infoRpsThema.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!String.IsNullOrEmpty(reg.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infoRpsThema.Servico.Valores.DescontoIncondicionado = decimal.Parse(reg.DescontoIncondicionado);
                    infoRpsThema.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                infoRpsThema.Servico.ItemListaServico = reg.ItemListaServico;

                if (!String.IsNullOrEmpty(reg.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // Convert.ToInt32 rejects separators, so a formatted CNAE such as "62.01-5"
                    // throws, and the error names "Código CNAE".
                    infoRpsThema.Servico.CodigoCnae = Convert.ToInt32(reg.CodigoCnae);
                    infoRpsThema.Servico.CodigoCnaeSpecified = true;
                }

                if (!String.IsNullOrEmpty(reg.CodigoTributacaoMunicipio))
                    infoRpsThema.Servico.CodigoTributacaoMunicipio = reg.CodigoTributacaoMunicipio;

                infoRpsThema.Servico.Discriminacao = reg.Discriminacao;

                if (!String.IsNullOrEmpty(reg.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // CodigoMunicipio is set without a Specified flag, and a non-numeric value
                    // throws under the "Código Município" label.
                    infoRpsThema.Servico.CodigoMunicipio = int.Parse(reg.CodigoMunicipio);
                }

                infoRpsThema.Prestador = new tcIdentificacaoPrestador
                {
                    Cnpj = reg.CpfCnpjPrestador,
                    InscricaoMunicipal = reg.InscricaoPrestador
                };
                // The tomador object is always created, even when every tomador field is empty.
                infoRpsThema.Tomador = new tcDadosTomador();
                if (!String.IsNullOrEmpty(reg.RazaoSocialTomador)) infoRpsThema.Tomador.RazaoSocial = reg.RazaoSocialTomador;
                // Identification is created when either the CPF/CNPJ or the registration is
                // present, and each part is filled only when given.
                if (!String.IsNullOrEmpty(reg.CpfCnpjTomador) || !String.IsNullOrEmpty(reg.InscricaoTomador))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";
                    infoRpsThema.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!String.IsNullOrEmpty(reg.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CNPJ/CPF tomador";
                        // A lone "." stands for an absent document: Item becomes null and no
                        // element name is chosen. Otherwise the length of the raw text, with no
                        // formatting removed, picks the element: 14 characters give Cnpj and 11
                        // give Cpf.
                        infoRpsThema.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                                                                            {
                                                                                Item = reg.CpfCnpjTomador.Equals(".")
                                                                                               ? null
                                                                                               : reg.CpfCnpjTomador
                                                                            };
                        if (infoRpsThema.Tomador.IdentificacaoTomador.CpfCnpj.Item != null)
                        {
                            infoRpsThema.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                                infoRpsThema.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11
                                    ? ItemChoiceType.Cnpj
                                    : ItemChoiceType.Cpf;
                        }
                    }
                    if (!String.IsNullOrEmpty(reg.InscricaoTomador)) infoRpsThema.Tomador.IdentificacaoTomador.InscricaoMunicipal = reg.InscricaoTomador;
                }
                // The address block depends only on the street. Number, complement, district,
                // city, state and postcode are dropped when the street is empty.
                if (!String.IsNullOrEmpty(reg.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infoRpsThema.Tomador.Endereco = new tcEndereco
                                                    {
                                                        Endereco = reg.EnderecoTomador,
                                                        Numero = reg.NumeroEnderecoTomador
                                                    };
                    if (!String.IsNullOrEmpty(reg.ComplementoTomador)) infoRpsThema.Tomador.Endereco.Complemento = reg.ComplementoTomador;
                    if (!String.IsNullOrEmpty(reg.BairroTomador)) infoRpsThema.Tomador.Endereco.Bairro = reg.BairroTomador;

                    if (!String.IsNullOrEmpty(reg.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infoRpsThema.Tomador.Endereco.CodigoMunicipio = int.Parse(reg.CodigoMunicipioTomador);
                        infoRpsThema.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    // Uf is copied without any check, even when empty.
                    infoRpsThema.Tomador.Endereco.Uf = reg.UfTomador;

                    if (!String.IsNullOrEmpty(reg.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        // The postcode is parsed as an integer, so "90010000" becomes 90010000, a
                        // leading zero is lost ("01001000" becomes 1001000), and a hyphenated
                        // "90010-000" throws under "Cep do Tomador".
                        infoRpsThema.Tomador.Endereco.Cep = int.Parse(reg.CepTomador);
                        infoRpsThema.Tomador.Endereco.CepSpecified = true;
                    }
                }
                // The contact block appears when either email or phone is given, and each part is
                // set only when non-empty.
                if (!String.IsNullOrEmpty(reg.EmailTomador) || !String.IsNullOrEmpty(reg.TelefoneTomador))
                {
                    infoRpsThema.Tomador.Contato = new tcContato();
                    if (!String.IsNullOrEmpty(reg.EmailTomador)) infoRpsThema.Tomador.Contato.Email = reg.EmailTomador;
                    if (!String.IsNullOrEmpty(reg.TelefoneTomador)) infoRpsThema.Tomador.Contato.Telefone = reg.TelefoneTomador;
                }

                // The intermediary block is created when any of name, registration or CPF/CNPJ is
                // present. Its CPF/CNPJ follows the same "." and length rules as the tomador.
                if (!String.IsNullOrEmpty(reg.RazaoSocialIntermediario) ||
                    !String.IsNullOrEmpty(reg.InscricaoIntermediario) ||
                    !String.IsNullOrEmpty(reg.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF/CNPJ Intermediário";
                    infoRpsThema.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                    if (!String.IsNullOrEmpty(reg.RazaoSocialIntermediario))
                        infoRpsThema.IntermediarioServico.RazaoSocial = reg.RazaoSocialIntermediario;
                    if (!String.IsNullOrEmpty(reg.InscricaoIntermediario))
                        infoRpsThema.IntermediarioServico.InscricaoMunicipal = reg.InscricaoIntermediario;
                    if (!String.IsNullOrEmpty(reg.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CNPJ/CPF Intermediário";
                        infoRpsThema.IntermediarioServico.CpfCnpj = new tcCpfCnpj
                                                                    {
                                                                        Item = reg.CpfCnpjIntermediario.Equals(".")
                                                                                       ? null
                                                                                       : reg.CpfCnpjIntermediario
                                                                    };
                        if (infoRpsThema.IntermediarioServico.CpfCnpj.Item != null)
                        {
                            infoRpsThema.IntermediarioServico.CpfCnpj.ItemElementName =
                                infoRpsThema.IntermediarioServico.CpfCnpj.Item.Length > 11
                                    ? ItemChoiceType.Cnpj
                                    : ItemChoiceType.Cpf;
                        }
                    }
                }
                //Construção Civil
                if (!String.IsNullOrEmpty(reg.CCCodigoObra))
                {
                    // Construction data is added only when a work code is present; the ART number
                    // is copied even if empty.
                    posicaoCodigo = "Código de Obra";
                    infoRpsThema.ContrucaoCivil = new tcDadosConstrucaoCivil
                                                  {
                                                      Art = reg.CCArt,
                                                      CodigoObra = reg.CCCodigoObra
                                                  };
                }

                // conta tracks the next free slot, so records keep the order of ListaRps.
                listaRPSthema[conta] = rpsThema;
                conta++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            posicaoCodigo = "Informações Prestador";
            //Aqui começam coisas do LOTE e não dos RPS
            var enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();
            var infoLoteRpsThema = new tcLoteRps();
            enviarLoteRpsEnvio.LoteRps = infoLoteRpsThema;
            // The batch header uses the batch-level provider fields, not the ones on each RPS.
            infoLoteRpsThema.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            infoLoteRpsThema.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            infoLoteRpsThema.NumeroLote = loteRpsAbrasf.NumLote;

            // The fallback Id concatenates CNPJ, registration and batch number; "11222333000144",
            // "12345" and "7" give "Lote11222333000144123457".
            infoLoteRpsThema.id = !String.IsNullOrEmpty(loteRpsAbrasf.IdLote) ? loteRpsAbrasf.IdLote : $"Lote{loteRpsAbrasf.CpfCnpjPrestador}{loteRpsAbrasf.InscriaoPrestador}{loteRpsAbrasf.NumLote}";

            // QuantidadeRps is the list count, which is also the array length, so the stated
            // quantity matches the RPS actually sent.
            infoLoteRpsThema.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            infoLoteRpsThema.ListaRps = listaRPSthema;

            return enviarLoteRpsEnvio;
        }
        
        /// <summary>
        /// Same mapping as InicializarAbrasf for the generic layout, reading grouped sub-objects
        /// (Valores, Prestador, Tomador, Intermediario) instead of flat fields. These sub-objects
        /// are dereferenced without null checks. A record that lacks one throws
        /// NullReferenceException, which RecepcionarLoteRpsTxt turns into a -1037 message.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Entidades.Generico.Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";
            var listaRPSthema = new tcRps[loteRps.ListaRps.Count];
            var conta = 0;
            // posicaoCodigo labels behave as in the Abrasf mapping, so unlabelled failures report
            // the previous label.
            foreach (Entidades.Generico.Rps reg in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug($"Criando registro do RPS n. {conta + 1}.");

                var rpsThema = new tcRps();
                var infoRpsThema = new tcInfRps();
                rpsThema.InfRps = infoRpsThema;
                infoRpsThema.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = reg.Numero,
                    Serie = reg.Serie,
                    Tipo = SharedUtils.ConvertUtils.GetSbyte(reg.Tipo)
                };

                // Same Id fallback as the Abrasf mapping: number "10", series "A" and type "1"
                // give "Rps10A1".
                infoRpsThema.id = !String.IsNullOrEmpty(reg.Id) ? reg.Id : $"Rps{reg.Numero}{reg.Serie}{reg.Tipo}";

                infoRpsThema.DataEmissao = DateTime.Parse(reg.DataEmissao);
                // The nature value comes from NaturezaOperacaoExigibilidadeIss and follows the
                // same conversion rules as the Abrasf mapping.
                infoRpsThema.NaturezaOperacao = Convert.ToSByte(reg.NaturezaOperacaoExigibilidadeIss);

                ProjetoBase.Log.Debug("Testando entrada na Conversão NATUREZAOPERACAO.");
                ProjetoBase.Log.Debug(" --> Recebido o valor NATUREZAOPERACAO: " + reg.NaturezaOperacaoExigibilidadeIss);
                ProjetoBase.Log.Debug(" --> Convertido NATUREZAOPERACAO:  " + infoRpsThema.NaturezaOperacao);

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!String.IsNullOrEmpty(reg.RegimeEspecialTributacao))
                {
                    infoRpsThema.RegimeEspecialTributacao = Convert.ToSByte(reg.RegimeEspecialTributacao);
                    infoRpsThema.RegimeEspecialTributacaoSpecified = true;
                }
                var tempOptanteSimples = reg.OptanteSimplesNacional;
                infoRpsThema.OptanteSimplesNacional = (tempOptanteSimples == "S" || tempOptanteSimples == "1")
                                                      ? (sbyte)1
                                                      : (sbyte)2;
                // Reads IncentivadorCulturalFiscal with the same rule: only "S" or "1" give 1.
                var tempIncentivadorCultural = reg.IncentivadorCulturalFiscal;
                infoRpsThema.IncentivadorCultural = (tempIncentivadorCultural == "S" || tempIncentivadorCultural == "1")
                                                        ? (sbyte) 1
                                                        : (sbyte) 2;

                infoRpsThema.Status = SharedUtils.ConvertUtils.GetSbyte(reg.Status);

                posicaoCodigo = "RpsSubstituida";
                if (!String.IsNullOrEmpty(reg.NumSubstituido))
                    infoRpsThema.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = reg.NumSubstituido,
                        Serie = reg.SerieSubstituido,
                        Tipo = SharedUtils.ConvertUtils.GetSbyte(reg.TipoSubstituido)
                    };

                infoRpsThema.Servico = new tcDadosServico { Valores = new tcValores() };
                posicaoCodigo = "Valor Serviços";

                // Values are read from the nested Valores object; a blank ValorServicos leaves the
                // default 0 in place.
                if (!String.IsNullOrEmpty(reg.Valores.ValorServicos))
                    infoRpsThema.Servico.Valores.ValorServicos = decimal.Parse(reg.Valores.ValorServicos);
                if (!String.IsNullOrEmpty(reg.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infoRpsThema.Servico.Valores.ValorDeducoes = decimal.Parse(reg.Valores.ValorDeducoes);
                    infoRpsThema.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(reg.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infoRpsThema.Servico.Valores.ValorPis = decimal.Parse(reg.Valores.ValorPis);
                    infoRpsThema.Servico.Valores.ValorPisSpecified = true;
                }
                if (!String.IsNullOrEmpty(reg.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infoRpsThema.Servico.Valores.ValorCofins = decimal.Parse(reg.Valores.ValorCofins);
                    infoRpsThema.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!String.IsNullOrEmpty(reg.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infoRpsThema.Servico.Valores.ValorInss = decimal.Parse(reg.Valores.ValorInss);
                    infoRpsThema.Servico.Valores.ValorInssSpecified = true;
                }
                if (!String.IsNullOrEmpty(reg.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infoRpsThema.Servico.Valores.ValorIr = decimal.Parse(reg.Valores.ValorIr);
                    infoRpsThema.Servico.Valores.ValorIrSpecified = true;
                }
                if (!String.IsNullOrEmpty(reg.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infoRpsThema.Servico.Valores.ValorCsll = decimal.Parse(reg.Valores.ValorCsll);
                    infoRpsThema.Servico.Valores.ValorCsllSpecified = true;
                }
                var tempIssRetido = reg.IssRetido;
                infoRpsThema.Servico.Valores.IssRetido = (tempIssRetido == "S" || tempIssRetido == "1")
                                                         ? (sbyte)1
                                                         : (sbyte)2;
                if (!String.IsNullOrEmpty(reg.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infoRpsThema.Servico.Valores.OutrasRetencoes = decimal.Parse(reg.Valores.OutrasRetencoes);
                    infoRpsThema.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!String.IsNullOrEmpty(reg.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infoRpsThema.Servico.Valores.BaseCalculo = decimal.Parse(reg.Valores.BaseCalculo);
                    infoRpsThema.Servico.Valores.BaseCalculoSpecified = true;
                }

                // Same division by 100 as the Abrasf mapping, so "3" is sent as 0.03.
                if (!String.IsNullOrEmpty(reg.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // tag aliquota nao aceita dois digitos no T2, tem que mandar .02...
                    infoRpsThema.Servico.Valores.Aliquota = decimal.Parse(reg.Valores.Aliquota) * (new Decimal(01, 0, 0, false, 2));
                    infoRpsThema.Servico.Valores.AliquotaSpecified = true;
                }

                if (!String.IsNullOrEmpty(reg.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infoRpsThema.Servico.Valores.ValorLiquidoNfse = decimal.Parse(reg.Valores.ValorLiquidoNfse);
                    infoRpsThema.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }

                if (!String.IsNullOrEmpty(reg.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infoRpsThema.Servico.Valores.ValorIssRetido = decimal.Parse(reg.Valores.ValorIssRetido);
                    infoRpsThema.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!String.IsNullOrEmpty(reg.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infoRpsThema.Servico.Valores.ValorIss = decimal.Parse(reg.Valores.ValorIss);
                    infoRpsThema.Servico.Valores.ValorIssSpecified = true;
                }

                if (!String.IsNullOrEmpty(reg.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infoRpsThema.Servico.Valores.DescontoCondicionado = decimal.Parse(reg.Valores.DescontoCondicionado);
                    infoRpsThema.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!String.IsNullOrEmpty(reg.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infoRpsThema.Servico.Valores.DescontoIncondicionado = decimal.Parse(reg.Valores.DescontoIncondicionado);
                    infoRpsThema.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                infoRpsThema.Servico.ItemListaServico = reg.ItemListaServico;

                if (!String.IsNullOrEmpty(reg.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infoRpsThema.Servico.CodigoCnae = Convert.ToInt32(reg.CodigoCnae);
                    infoRpsThema.Servico.CodigoCnaeSpecified = true;
                }

                if (!String.IsNullOrEmpty(reg.CodigoTributacaoMunicipio))
                    infoRpsThema.Servico.CodigoTributacaoMunicipio = reg.CodigoTributacaoMunicipio;

                infoRpsThema.Servico.Discriminacao = reg.Discriminacao;
                if (!String.IsNullOrEmpty(reg.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infoRpsThema.Servico.CodigoMunicipio = int.Parse(reg.CodigoMunicipio);
                }

                infoRpsThema.Prestador = new tcIdentificacaoPrestador
                {
                    Cnpj = reg.Prestador.CpfCnpjPrestador,
                    InscricaoMunicipal = reg.Prestador.InscricaoMunicipalPrestador
                };
                // As in the Abrasf mapping, the tomador object always exists, and its sub-blocks
                // depend on which fields are filled.
                infoRpsThema.Tomador = new tcDadosTomador();
                if (!String.IsNullOrEmpty(reg.Tomador.RazaoSocialTomador)) infoRpsThema.Tomador.RazaoSocial = reg.Tomador.RazaoSocialTomador;
                if (!String.IsNullOrEmpty(reg.Tomador.CpfCnpjTomador) || !String.IsNullOrEmpty(reg.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";
                    infoRpsThema.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!String.IsNullOrEmpty(reg.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CNPJ/CPF tomador";
                        infoRpsThema.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = reg.Tomador.CpfCnpjTomador.Equals(".")
                                           ? null
                                           : reg.Tomador.CpfCnpjTomador
                        };
                        // Same rules as the Abrasf mapping: "." clears the document, and raw
                        // length above 11 selects Cnpj.
                        if (infoRpsThema.Tomador.IdentificacaoTomador.CpfCnpj.Item != null)
                        {
                            infoRpsThema.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                                infoRpsThema.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11
                                    ? ItemChoiceType.Cnpj
                                    : ItemChoiceType.Cpf;
                        }
                    }

                    if (!String.IsNullOrEmpty(reg.Tomador.InscricaoMunicipalTomador)) infoRpsThema.Tomador.IdentificacaoTomador.InscricaoMunicipal = reg.Tomador.InscricaoMunicipalTomador;

                }

                if (!String.IsNullOrEmpty(reg.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infoRpsThema.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = reg.Tomador.EnderecoTomador,
                        Numero = reg.Tomador.NumeroEnderecoTomador
                    };
                    if (!String.IsNullOrEmpty(reg.Tomador.ComplementoTomador)) infoRpsThema.Tomador.Endereco.Complemento = reg.Tomador.ComplementoTomador;
                    if (!String.IsNullOrEmpty(reg.Tomador.BairroTomador)) infoRpsThema.Tomador.Endereco.Bairro = reg.Tomador.BairroTomador;

                    if (!String.IsNullOrEmpty(reg.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infoRpsThema.Tomador.Endereco.CodigoMunicipio = int.Parse(reg.Tomador.CodigoMunicipioTomador);
                        infoRpsThema.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infoRpsThema.Tomador.Endereco.Uf = reg.Tomador.UfTomador;

                    if (!String.IsNullOrEmpty(reg.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infoRpsThema.Tomador.Endereco.Cep = int.Parse(reg.Tomador.CepTomador);
                        infoRpsThema.Tomador.Endereco.CepSpecified = true;
                    }
                }

                // The phone comes from TelefoneCompletoTomador; either it or the email is enough
                // to create the contact block.
                if (!String.IsNullOrEmpty(reg.Tomador.EmailTomador) || !String.IsNullOrEmpty(reg.Tomador.TelefoneCompletoTomador))
                {
                    infoRpsThema.Tomador.Contato = new tcContato();
                    if (!String.IsNullOrEmpty(reg.Tomador.EmailTomador)) infoRpsThema.Tomador.Contato.Email = reg.Tomador.EmailTomador;
                    if (!String.IsNullOrEmpty(reg.Tomador.TelefoneCompletoTomador)) infoRpsThema.Tomador.Contato.Telefone = reg.Tomador.TelefoneCompletoTomador;
                }


                // The intermediary block is created when any of its three fields is present, using
                // the same CPF/CNPJ rules as the tomador.
                if (!String.IsNullOrEmpty(reg.Intermediario.RazaoSocial) ||
                    !String.IsNullOrEmpty(reg.Intermediario.Inscricao) ||
                    !String.IsNullOrEmpty(reg.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF/CNPJ Intermediário";
                    infoRpsThema.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                    if (!String.IsNullOrEmpty(reg.Intermediario.RazaoSocial))
                        infoRpsThema.IntermediarioServico.RazaoSocial = reg.Intermediario.RazaoSocial;
                    if (!String.IsNullOrEmpty(reg.Intermediario.Inscricao))
                        infoRpsThema.IntermediarioServico.InscricaoMunicipal = reg.Intermediario.Inscricao;
                    if (!String.IsNullOrEmpty(reg.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CNPJ/CPF Intermediário";
                        infoRpsThema.IntermediarioServico.CpfCnpj = new tcCpfCnpj
                        {
                            Item = reg.Intermediario.CpfCnpj.Equals(".") ? null : reg.Intermediario.CpfCnpj
                        };
                        if (infoRpsThema.IntermediarioServico.CpfCnpj.Item != null)
                        {
                            infoRpsThema.IntermediarioServico.CpfCnpj.ItemElementName = infoRpsThema.IntermediarioServico.CpfCnpj.Item.Length > 11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf;
                        }
                    }
                }
               
                //Construção Civil
                if (!String.IsNullOrEmpty(reg.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infoRpsThema.ContrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = reg.CcArt,
                        CodigoObra = reg.CcCodigoObra
                    };
                }

                // Records are stored in list order, one slot per entry of ListaRps.
                listaRPSthema[conta] = rpsThema;
                conta++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            posicaoCodigo = "Informações Prestador";
            //Aqui começam coisas do LOTE e não dos RPS
            var enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();
            var infoLoteRpsThema = new tcLoteRps();
            enviarLoteRpsEnvio.LoteRps = infoLoteRpsThema;
            // The batch header takes the sender's CNPJ and registration, which are separate from
            // the per-RPS provider fields.
            infoLoteRpsThema.Cnpj = loteRps.CpfCnpjRemetente;
            infoLoteRpsThema.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            infoLoteRpsThema.NumeroLote = loteRps.Numero;

            // Same Id fallback as the Abrasf mapping, built from the sender fields and the batch
            // number.
            infoLoteRpsThema.id = !String.IsNullOrEmpty(loteRps.Id) ? loteRps.Id : $"Lote{loteRps.CpfCnpjRemetente}{loteRps.InscriaoMunicipalRemetente}{loteRps.Numero}";

            infoLoteRpsThema.QuantidadeRps = loteRps.ListaRps.Count;
            infoLoteRpsThema.ListaRps = listaRPSthema;

            // The returned object is serialized by RecepcionarLoteRpsTxt and then signed and sent
            // by InternalRecepcionarLoteRps.
            return enviarLoteRpsEnvio;
        }
    }
}
