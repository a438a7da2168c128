/*
 * Implements the municipal NFS-e operations for one web-service layout: sending a batch of RPS,
 * querying batch status, batch contents, an NFS-e by RPS or by filters, and cancelling an NFS-e.
 * Each network operation loads and checks the certificate, builds a typed request or a
 * hand-written SOAP body, and either calls the service or, when GetWebService gives no proxy,
 * returns the request XML without calling anything. Batch sending turns text or XML input into an
 * EnviarLoteRpsEnvio, signs each RPS and then the whole batch, and strips signatures from the
 * reply. Caught exceptions become RetNfseEasy messages stored in the per-thread retNfseEasy field
 * before being returned, and each network method pairs EasySslValidator.OverrideValidation with
 * RestoreValidation in a finally block.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using log4net;
using log4net.Config;
using RenriDex.Entidades;
using SharedUtils;
using RenriDex.FrameWork;
using RenriDex.wsTinusV10RecepcionarLoteRps;
using RenriDex.Entidades.Generico;

namespace RenriDex.TinusV10
{
    /// <summary>
    /// Classe de conexão com o webservice da Tinus.
    /// </summary>
    internal class TinusV10 : RenriDex.FrameWork.Implementacao
    {
        /// <summary>
        /// Holds the last message built on the current thread. ThreadStatic gives each thread its
        /// own copy, so concurrent calls on different threads do not overwrite each other's value.
        /// Every catch block assigns it just before serializing it, and the TabelaDados.Gerar*
        /// calls write it through their out parameter. A caller that reads it afterward therefore
        /// sees the most recent failure on its own thread. On a thread that has not hit one of
        /// those paths yet it is null.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy;
        /// <summary>
        /// Passed to EasySslValidator.OverrideValidation by every service call in this class. It is
        /// a plain static, not ThreadStatic, so each constructor run overwrites the value used by
        /// all instances on all threads. The setting of the most recently constructed municipality
        /// is the one in force.
        /// </summary>
        internal static bool SetExpect100Continue;

        /// <summary>
        /// Reads the municipality's SetExpect100Continue attribute from the municipality
        /// configuration and stores it in the shared static flag. Any value bool.TryParse rejects,
        /// including a missing (null) attribute, leaves the flag false and logs an error. A
        /// misconfigured municipality therefore never stops construction; it only turns the flag
        /// off.
        /// </summary>
        public TinusV10(string codIbgeMunicipio)
        {
            // Each method pushes its own name onto the log4net NDC stack inside a using block. Log
            // lines are then tagged with the nested call path, for example an outer send method
            // followed by InternalRecepcionarLoteRps. The entry is popped when the block is
            // disposed, even when the body returns early or throws.
            using (log4net.ThreadContext.Stacks["NDC"].Push("TinusV10"))
            {
                // Forces en-US culture on the constructing thread, so later DateTime.Parse,
                // decimal.Parse and Convert calls on that thread treat '.' as the decimal
                // separator. For example "1234.56" parses as 1234.56, where a culture that uses
                // '.' as a grouping mark would read it as 123456. Only this thread is changed; a
                // method called later from another thread parses with that thread's own culture.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                ProjetoBase.Log.Debug(
                    string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].",
                        codIbgeMunicipio));
                var setExpect =
                    MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio,
                        MunicipioKeyValues.SetExpect100Continue);
                // TryParse accepts "true" or "false" in any letter case, with surrounding
                // whitespace allowed. On failure it already sets the out value to false; the
                // explicit assignment below keeps that outcome independent of the parse result.
                var parsed = bool.TryParse(setExpect, out SetExpect100Continue);
                if (!parsed)
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        #region "Rotinas Internas"
        /// <summary>
        /// Generic batch-send entry. It always takes the text path, so conteudoLoteTxt must be a
        /// batch in one of the text layouts (a GN-prefixed generic text or the Abrasf text), not
        /// XML. The result is the reply XML, the signed batch when no service URL is configured, or
        /// a serialized error.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TinusV10.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Generic batch query. It passes every argument unchanged to ConsultarLoteRps, which
        /// returns the reply XML or a serialized error.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo,
                                          string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TinusV10.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Reads the numeric batch status out of a status reply. The XML is converted to pipe text
        /// with ConverterXml2Txt, the first line starting with "Situacao" is taken, and its third
        /// pipe-separated field is returned. For a line "Situacao|A|4|" the split gives
        /// ["Situacao","A","4",""] and the result is 4. When no line starts with "Situacao", the
        /// reply is logged and -1 is returned.
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                // An empty municipality code is passed because ConverterXml2Txt uses that argument
                // only in its log messages.
                var ret = ConverterXml2Txt("", consulta);
                // Splitting on both '\r' and '\n' with RemoveEmptyEntries handles CRLF and LF
                // endings alike. The empty piece that would appear between '\r' and '\n' is
                // dropped, so every element is a real line.
                var listaLinhas = ret.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                var linhaSituacao = listaLinhas.FirstOrDefault(x => x.StartsWith("Situacao"));
                if (linhaSituacao == null)
                {
                    ProjetoBase.Log.Debug($"Erro no ConsultarSituacaoLoteRps {consulta}");
                    return -1;
                }

                // Precondition: the Situacao line has at least three fields and the third is an
                // integer. Otherwise the array index or int.Parse throws, and the exception goes
                // to the caller because this method has no catch.
                var campos = linhaSituacao.Split("|".ToCharArray());
                return int.Parse(campos[2]);
            }
        }
        #endregion

        #region "Implementacoes"
        /// <summary>
        /// Generic cancel entry. It forwards all arguments unchanged to CancelarNfse.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TinusV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Connectivity test that never contacts the web service. It only logs, then returns a
        /// fixed message that echoes the municipality code and the text back.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(
                    string.Format("Entrando no método TinusV10.Echo(). codIbgeMunicípio:[{0}].",
                        codIbgeMunicipio));
                return
                    string.Format(
                        "Método chamado TinusV10.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].",
                        codIbgeMunicipio,
                        texto);
            }
        }

        /// <summary>
        /// Converte o XML da resposta do web service para arquivo TXT. 
        /// </summary>
        /// <param name="codIbgeMunicipio">Código IBGE do município</param>
        /// <param name="xml">XML que será convertido para TXT</param>
        /// <returns>Arquivo TXT contendo a resposta</returns>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TinusV10.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try
                {
                    // GetProtocolo does the actual XML-to-text conversion. Any exception it throws
                    // is caught below instead of reaching the caller.
                    return ProtocoloTinusV10.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    // On failure the caller gets pipe text from MsgErrToStringTxt rather than the
                    // XML the other error paths return, so this method's result is text in both
                    // outcomes. The full received XML is written to the error log together with
                    // the municipality code.
                    ProjetoBase.Log.Error(
                        string.Format(
                            "[TinusV10] Erro em ws.InternalRecepcionarLoteRps().{0}--> Erro na analise do documento XML recebido.", Environment.NewLine) +
                        string.Format(
                            " Verifique se o documento informado está correto. {0}Codigo Municipio: [{1}], {0}XML Recebido: {2}",
                            Environment.NewLine, codIbgeMunicipio, xml), ex);
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", msgExtraidas);
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// Converte o XML recebido para o Objeto EnviarLoteRpsEnvio e envia o lote
        /// </summary>        
        /// <param name="codIbgeMunicipio">Código IBGE do município</param>
        /// <param name="conteudoLoteXml">XML que será convertido para o Objeto, os dados do lote</param>
        /// <param name="certFileNameOrThumbPrint">Certificado ou caso seja A3, o ThumbPrint</param>
        /// <param name="senha">Senha do certificado</param>
        /// <returns></returns>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TinusV10.RecepcionarLoteRps(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // Deserializes the caller's XML straight into the request type. This skips the
                // text parsing and field conversion done in RecepcionarLoteRpsTxt. LoadObject runs
                // outside any try block here, so a load failure propagates to the caller instead
                // of becoming a RetNfseEasy message.
                var lote = (EnviarLoteRpsEnvio)ProtocoloTinusV10.LoadObject(conteudoLoteXml, typeof(EnviarLoteRpsEnvio));
                return InternalRecepcionarLoteRps(codIbgeMunicipio, lote, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Converter os dados do TXT para o Objeto EnviarLoteRpsEnvio e Assinar
        /// </summary>        
        /// <param name="codIbgeMunicipio">Código IBGE do município</param>
        /// <param name="conteudoLoteTxt">Arquivo TXT contendo o XML que será convertido para o Objeto, os dados do lote</param>
        /// <param name="certFileNameOrThumbPrint">Certificado ou caso seja A3, o ThumbPrint</param>
        /// <param name="senha">Senha do certificado</param>
        /// <returns>String contendo o XML com o resultado da execução do método</returns>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TinusV10.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                ProjetoBase.Log.Debug("Entrando no método Tinus.Echo. Município: " + codIbgeMunicipio);
                ProjetoBase.Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");
                // Records the last step reached. The catch block appends it to the error detail,
                // so the message shows how far processing got before the failure.
                var posicionalCodigo = string.Empty;
                try
                {
                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteRpsGenerico = new Lote();
                    
                    // A batch text starting with "GN" is treated as the generic layout; any other
                    // start, including an empty text, goes down the Abrasf path. A null text
                    // throws on StartsWith inside the try block and is reported with code -1037.
                    var layoutGenerico = conteudoLoteTxt.StartsWith("GN");
                    posicionalCodigo = "Iniciando validação de dados.";

                    if (layoutGenerico)
                    {
                        // GerarGenerico and GerarAbrasf parse the text into the intermediate batch
                        // object. When they return false, the message they passed back through
                        // retNfseEasy is serialized and returned at once, with no certificate,
                        // signing or network work.
                        if (!RenriDex.FrameWork.TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRpsGenerico, out retNfseEasy)) return retNfseEasy.SerializeToXml();   //Processa arquivo TXT
                    }
                    else
                    {
                        if (!RenriDex.FrameWork.TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy)) return retNfseEasy.SerializeToXml();   //Processa arquivo TXT                    
                    }

                    // posicionalCodigo is an out argument, which C# passes by reference. Each
                    // label the Inicializar method writes is therefore visible here at once. If a
                    // parse inside it throws, the catch below sees the label of the field being
                    // converted, for example "Aliquota" when the rate text is not a number.
                    var lote = layoutGenerico ? InicializarGenerico(out posicionalCodigo, loteRpsGenerico)                             // Efetua as validações dos campos do Objeto e Popula o Objeto
                        : InicializarAbrasf(out posicionalCodigo, loteRpsAbrasf);                  

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    // Once the batch object is built, the label changes to the sending step.
                    // Exceptions raised inside InternalRecepcionarLoteRps's own try block are
                    // turned into messages there and returned, so they never reach this catch with
                    // that label.
                    posicionalCodigo = "Executando chamada do método para envio do lote.";
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, lote, certFileNameOrThumbPrint, senha);

                }
                catch (Exception ex)
                {
                    // -1037 is the same code and text that InternalRecepcionarLoteRps uses for
                    // general failures. The appended posicionalCodigo in the detail is what tells
                    // a text-conversion failure apart from a sending failure.
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    msgExtraidas = msgExtraidas + "Erro em RecepcionarLoteRpsTxt: " + posicionalCodigo;
                    ProjetoBase.Log.Error("Erro em (wsBoaNTinusV10otaV10) ws.RecepcionarLoteRpsTxt().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Queries the processing status of a batch by protocol. The steps are: override SSL
        /// validation, load and check the certificate, build the typed request, serialize it for
        /// the log, then call the generated proxy and serialize its typed reply. The request is not
        /// signed; the certificate is only attached to the client.
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TinusV10.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                try
                {
                    // OverrideValidation is paired with RestoreValidation in the finally block.
                    // The override is therefore undone on every exit, including the early
                    // certificate returns and the return when no service URL is configured.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    string tipoRecursoWs = "ConsultarSituacaoLoteRps";
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The third argument is true whenever the X509KeyStorageFlags application
                    // setting is non-blank. The out status decides which of the early returns
                    // below applies.
                    var certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    // Only three statuses stop the call, each with its own message: -1058 for an
                    // incomplete chain, -1059 for an expired certificate, -1060 for a missing one.
                    // Any other status continues with the loaded certificate. These returns build
                    // a fresh RetNfseEasy without storing it in retNfseEasy.
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CadeiaIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    var pedido = new wsTinusV10ConsultarSituacaoLoteRps.ConsultarSituacaoLoteRpsEnvio
                    {
                        Prestador = new wsTinusV10ConsultarSituacaoLoteRps.tcIdentificacaoPrestador
                        {
                            Cnpj = cnpj,
                            InscricaoMunicipal = inscricaoEmissor
                        },
                        Protocolo = protocolo
                    };

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // Serialized here for the debug log. The same string is the return value when
                    // no service URL is configured.
                    var xmlLote = XmlUtils.Serialize(pedido);
                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Consulta Situacao Lote sem Assinatura:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlLote)));

                    // The proxy is looked up by municipality code and resource name. When it is
                    // null, the log says no URL was configured, and the serialized request is
                    // returned as a dry run without contacting any service.
                    var ws = WsHelper.GetWebService<wsTinusV10ConsultarSituacaoLoteRps.ConsultarSituacaoLoteRps>(codIbgeMunicipio, tipoRecursoWs);
                    if (ws == null)
                    {
                        ProjetoBase.Log.Debug("URL do Web Service não informada. Retornando XML assinado do ws.ConsultarSituacaoLoteRps()");
                        return xmlLote;
                    }

                    // The certificate is attached to the proxy for client authentication on the
                    // HTTPS connection.
                    ws.ClientCertificates.Add(certificado);
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TinusV10) ws.ConsultarSituacaoLoteRpsEnvio().");
                    // The typed reply is serialized twice: once for the debug log and once as the
                    // return value.
                    var result = ws.CallConsultarSituacaoLoteRps(pedido);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarSituacaoLoteRps(): {0}{1}", Environment.NewLine, XmlUtils.Serialize(result)));
                    return XmlUtils.Serialize(result);
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsTinusConsultarSituacaoV10) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    // WebException covers failures raised while sending the request or receiving
                    // the reply. These are reported as a network-access error with code -1026.
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsTinusConsultarSituacaoV10) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsTinusConsultarSituacaoV10) ws.ConsultarSituacaoLoteRps().", ex);
                    // Any other exception, including serialization failures, is reported with code
                    // -1032, which identifies this operation.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs on every exit path, so the validation override made at the top never
                    // outlives this call.
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        
        /// <summary>
        /// Looks up an NFS-e by the RPS that generated it, using the same certificate, dry-run and
        /// error pattern as the other query methods. The series is optional. The RPS type must
        /// convert to a signed byte, and it gets its own error code when it does not.
        /// </summary>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps,
                                        string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TinusV10.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    const string tipoRecursoWs = "ConsultarNfsePorRps";
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CadeiaIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    var pedido = new wsTinusV10ConsultarNfsePorRps.ConsultarNfseRpsEnvio();
                    pedido.Prestador = new wsTinusV10ConsultarNfsePorRps.tcIdentificacaoPrestador { Cnpj = cnpj, InscricaoMunicipal = inscricaoEmissor };
                    pedido.IdentificacaoRps = new wsTinusV10ConsultarNfsePorRps.tcIdentificacaoRps { Numero = numRps, };
                    // A blank or whitespace-only series is left unset, so the request carries no
                    // series value. Any other text is copied as given.
                    if (!string.IsNullOrWhiteSpace(serieRps)) pedido.IdentificacaoRps.Serie = serieRps;
                    try
                    {
                        // Convert.ToSByte parses the type text with the thread culture. "1"
                        // becomes 1, and a null string becomes 0 without error. An empty string,
                        // "abc" or "200" (outside -128..127) throws and is answered here with code
                        // -1052 instead of reaching the outer handlers.
                        pedido.IdentificacaoRps.Tipo = System.Convert.ToSByte(tipoRps);
                    }
                    catch (Exception ex)
                    {
                        var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte).", ex);
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1052|TipoRps deve ser um tipo SByte (Signed Byte).|", msgExtraidas);
                        return retNfseEasy.SerializeToXml();
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xmlLote = XmlUtils.Serialize(pedido);
                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Consulta NFS-e por RPS sem Assinatura:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlLote)));
                   
                    // No configured URL means a dry run: the serialized unsigned request is
                    // returned instead of calling the service.
                    var ws = WsHelper.GetWebService<wsTinusV10ConsultarNfsePorRps.ConsultarNfsePorRps>(codIbgeMunicipio, tipoRecursoWs);
                    if (ws == null)
                    {
                        ProjetoBase.Log.Debug("URL do Web Service não informada. Retornando XML assinado do ws.ConsultarNfsePorRps()");
                        return xmlLote;
                    }

                    ws.ClientCertificates.Add(certificado);
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TinusV10) ws.ConsultarNfsePorRps().");
                    var result = ws.CallConsultarNfsePorRps(pedido);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, XmlUtils.Serialize(result)));
                    // The generated proxy does the SOAP work here, unlike ConsultarLoteRps and
                    // CancelarNfse, which post hand-written bodies.
                    return XmlUtils.Serialize(result);
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsTinusConsultarNfsePorRpsV10) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsTinusConsultarNfsePorRpsV10) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsTinusConsultarNfsePorRpsV10) ws.ConsultarNfsePorRps().", ex);
                    // -1033 identifies a general failure of this lookup, as opposed to the shared
                    // cryptographic and network codes above.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Realiza a consulta do lote de RPS na NFSe Tinus
        /// </summary>
        /// <param name="codIbgeMunicipio">Código IBGE do município</param>
        /// <param name="cnpj">CNPJ do Prestador</param>
        /// <param name="inscricaoEmissor">Inscrição do Prestador</param>
        /// <param name="protocolo">Protocolo gerado na hora de enviar o lote</param>
        /// <param name="certFileNameOrThumbPrint">Nome do arquivo de certificado ou thumbprint</param>
        /// <param name="senha">Senha do certificado</param>
        /// <returns>Resposta da execução do método que é uma string em formato XML</returns>
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TinusV10.ConsultarLoteRps(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CadeiaIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    // The typed request is used only for the debug log and for the dry-run return.
                    // When a URL exists, the call below posts a hand-written SOAP body instead of
                    // using the proxy's call method.
                    var pedido = new wsTinusV10ConsultarLoteRps.ConsultarLoteRpsEnvio
                    {
                        Prestador = new wsTinusV10ConsultarLoteRps.tcIdentificacaoPrestador
                        {
                            Cnpj = cnpj,
                            InscricaoMunicipal = inscricaoEmissor
                        },
                        Protocolo = protocolo
                    };

                    ProjetoBase.Log.Debug("Serializando o objeto para debug");
                    var xmlLote = XmlUtils.Serialize(pedido);
                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Consulta Lote sem Assinatura:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlLote)));
                    
                    var ws = WsHelper.GetWebService<wsTinusV10ConsultarLoteRps.ConsultarLoteRps>(codIbgeMunicipio, "ConsultarLoteRps");
                    if (ws == null)
                    {
                        ProjetoBase.Log.Debug("URL do Web Service não informada. Retornando XML assinado do ws.ConsultarLoteRps()");
                        return xmlLote;
                    }

                    ws.ClientCertificates.Add(certificado);
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TinusV10) ws.ConsultarLoteRps().");

                    // The body namespace follows the service host: a URL containing the www2
                    // prefix gets the www2 namespace, and any other URL gets the www one. The
                    // SOAPAction value passed below keeps the www form in both cases.
                    var namespaceTinus = ws.Url.Contains("http://www2") ? "http://www2.tinus.com.br" : "http://www.tinus.com.br";
                    // The body is built with string.Format: {0} cnpj, {1} registration, {2}
                    // protocol, {3} namespace. The values are inserted into the XML text exactly
                    // as given. The shared _soapHeader and _soapHeaderTail strings close the
                    // envelope around it.
                    var soapResult = HelperWs.CallWebService(ws.Url, "http://www.tinus.com.br/WSNFSE.ConsultarLoteRps.ConsultarLoteRps"
                        , _soapHeader,
                        string.Format("<ConsultarLoteRps xmlns=\"{3}\"><Arg><Prestador><Cnpj>{0}</Cnpj><InscricaoMunicipal>{1}</InscricaoMunicipal></Prestador><Protocolo>{2}</Protocolo></Arg></ConsultarLoteRps>", cnpj, inscricaoEmissor, protocolo, namespaceTinus)
                        , _soapHeaderTail);

                    // Only the inner content of ConsultarLoteRpsResult is kept, with signatures
                    // removed. It is wrapped in a ConsultarLoteRpsResposta root carrying the
                    // standard xsi and xsd prefixes, so callers get a document rooted like the
                    // other replies.
                    var xmlRetorno = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + GetXmlRetornoSoapConsultarLoteRps(soapResult) + "</ConsultarLoteRpsResposta>";

                    // The finished string is passed through XmlUtils.Serialize only for this log
                    // line; the unmodified string is what the method returns.
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarLoteRps(): {0}{1}", Environment.NewLine, XmlUtils.Serialize(xmlRetorno)));
                    return xmlRetorno;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsTinusConsultarV10) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsTinusConsultarV10) ws.ConsultarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsTinusConsultarV10) ws.ConsultarLoteRps().", ex);
                    // -1034 marks a general failure in this query. Failures while cutting the
                    // result out of the SOAP reply, such as a missing result tag, also end here.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Generic NFS-e query. It passes all filters unchanged to ConsultarNfse; the entry log
        /// line names the cancel method but logs the same municipality code.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse,
                                       string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador,
                                       string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario,
                                       string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TinusV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador,
                    inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario,
                    certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Queries NFS-e by any combination of number, emission period, taker and intermediary.
        /// Each filter is added only when its input is non-empty, so an empty string means no
        /// filter and that property of the request stays null. The provider's CNPJ and registration
        /// are always sent.
        /// </summary>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfSe,
                                  string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador,
                                  string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario,
                                  string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TinusV10.ConsultarNfse(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    const string tipoRecursoWs = "ConsultarNfse";
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags),out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CadeiaIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    var pedido = new wsTinusV10ConsultarNfse.ConsultarNfseEnvio
                    {
                        Prestador = new wsTinusV10ConsultarNfse.tcIdentificacaoPrestador
                        {
                            Cnpj = cnpjEmissor,
                            InscricaoMunicipal = inscricaoEmissor
                        },
                    };

                    if (!String.IsNullOrEmpty(numNfSe))
                    {
                        pedido.NumeroNfse = numNfSe;
                    }

                    // The period is added only when both dates are given; a single date is
                    // ignored. DateTime.Parse uses the thread culture, so on an en-US thread a
                    // day/month text is read as month/day.
                    if (!String.IsNullOrEmpty(dataInicial) && !String.IsNullOrEmpty(dataFinal))
                    {
                        pedido.PeriodoEmissao = new wsTinusV10ConsultarNfse.PeriodoEmissao
                        {
                            DataInicial = DateTime.Parse(dataInicial),
                            DataFinal = DateTime.Parse(dataFinal)
                        };
                    }

                    if (!String.IsNullOrEmpty(cnpjTomador))
                    {
                        pedido.Tomador = new wsTinusV10ConsultarNfse.tcIdentificacaoTomador
                        {
                            CpfCnpj = new wsTinusV10ConsultarNfse.tcCpfCnpj()
                        };
                        // After '.', '-' and '/' are removed, more than 12 characters means CNPJ
                        // and anything shorter means CPF. "12.345.678/0001-90" becomes 14 digits
                        // and goes to Cnpj; "123.456.789-09" becomes 11 and goes to Cpf. The
                        // stripped text is what gets sent.
                        if (FormatarUtils.RemoveFormat(cnpjTomador, ".-/").Length > 12)
                            pedido.Tomador.CpfCnpj.Cnpj = FormatarUtils.RemoveFormat(cnpjTomador, ".-/");
                        else pedido.Tomador.CpfCnpj.Cpf = FormatarUtils.RemoveFormat(cnpjTomador, ".-/");

                        // The taker's municipal registration is copied even when empty, as long as
                        // a document was given.
                        pedido.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }

                    if (!String.IsNullOrEmpty(cnpjIntermediario))
                    {
                        pedido.IntermediarioServico = new wsTinusV10ConsultarNfse.tcIdentificacaoIntermediarioServico
                        {
                            CpfCnpj = new wsTinusV10ConsultarNfse.tcCpfCnpj()
                        };

                        // Same CPF/CNPJ rule as for the taker. The intermediary's registration and
                        // name are copied even when empty once its document is present; without a
                        // document, no intermediary filter is sent even if a name is given.
                        if (FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/").Length > 12)
                            pedido.IntermediarioServico.CpfCnpj.Cnpj = FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/");
                        else pedido.IntermediarioServico.CpfCnpj.Cpf = FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/");

                        pedido.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                        pedido.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para debug");
                    var xmlPedido = XmlUtils.Serialize(pedido);
                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Consulta NFS-e sem Assinatura:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlPedido)));
                    
                    // No configured URL means a dry run that returns the unsigned request XML.
                    var ws = WsHelper.GetWebService<wsTinusV10ConsultarNfse.ConsultarNfse>(codIbgeMunicipio, tipoRecursoWs);
                    if (ws == null)
                    {
                        ProjetoBase.Log.Debug("URL do Web Service não informada. Retornando XML assinado do ws.CancelarNfse()");
                        return xmlPedido;
                    }

                    ws.ClientCertificates.Add(certificado);
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TinusV10) ws.ConsultarNfse().");
                    var result = ws.CallConsultarNfse(pedido);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfse(): {0}{1}", Environment.NewLine, XmlUtils.Serialize(result)));
                    return XmlUtils.Serialize(result);
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsTinusConsultarNfseV10) ws.ConsultarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsTinusConsultarNfseV10) ws.ConsultarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (wsTinusConsultarNfseV10) ws.ConsultarNfse().", ex);
                    // -1035 identifies a general failure of this query. This includes a date that
                    // DateTime.Parse rejects, because the parse runs inside the try block.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Cancels an NFS-e. The request is signed on the Pedido element. The signature block is
        /// then cut out of the signed XML and placed into a hand-written SOAP body that repeats the
        /// same fields and id. codIbgeMunicipio must be numeric, because int.Parse converts it for
        /// the request; otherwise the general handler answers with -1036.
        /// </summary>
        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TinusV10.CancelarNfse(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CadeiaIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    var pedido = new wsTinusV10CancelarNfse.CancelarNfseEnvio
                    {
                        Pedido = new wsTinusV10CancelarNfse.tcPedidoCancelamento
                        {
                            InfPedidoCancelamento = new wsTinusV10CancelarNfse.tcInfPedidoCancelamento
                            {
                                IdentificacaoNfse = new wsTinusV10CancelarNfse.tcIdentificacaoNfse
                                {
                                    Cnpj = cnpj,
                                    InscricaoMunicipal = inscricaoEmissor,
                                    Numero = numNFSe,
                                    CodigoMunicipio = int.Parse(codIbgeMunicipio)
                                }
                            }
                        }
                    };
                    // The cancellation code is set after the object initializer and is copied as
                    // given; it is repeated in the SOAP body below.
                    pedido.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;
                    // The id attribute is "Canc" followed by the CNPJ and the NFS-e number. For
                    // example, cnpj "11222333000181" and number "57" give "Canc1122233300018157".
                    // The same id is written into the SOAP body.
                    var id = string.Format("Canc{0}{1}", cnpj, numNFSe);
                    pedido.Pedido.InfPedidoCancelamento.id = id;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xmlPedido = XmlUtils.Serialize(pedido);

                    ProjetoBase.Log.Debug("Convertendo string para array de bytes");
                    // The serialized XML is turned into UTF-8 bytes because the signer works on a
                    // stream. It returns a new stream holding the signed document.
                    var mem = new System.IO.MemoryStream(ConvertUtils.StringToUTF8ByteArray(xmlPedido));

                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                    // The path CancelarNfseEnvio/Pedido tells AssinaLote which element to sign.
                    // The signature must be in place before the extraction below looks for the
                    // first Signature element.
                    mem = AssinaDocs.AssinaLote(mem, "CancelarNfseEnvio/Pedido", certificado);

                    var cancXmlAssinado = XmlUtils.MsToString(mem);
                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(cancXmlAssinado)));
                    
                    var ws = WsHelper.GetWebService<wsTinusV10CancelarNfse.CancelarNfse>(codIbgeMunicipio, "CancelarNfse");
                    // No configured URL means a dry run. Unlike the query methods, the returned
                    // XML here is already signed.
                    if (ws == null)
                    {
                        ProjetoBase.Log.Debug("URL do Web Service não informada. Retornando XML assinado do ws.CancelarNfse()");
                        return cancXmlAssinado;
                    }

                    ws.ClientCertificates.Add(certificado);
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TinusV10) ws.CancelarNfse().");

                    const string signatureFinder = "<Signature";
                    // Takes the first Signature element, from the first "<Signature" to the end of
                    // the first "</Signature>"; +12 is the length of that closing tag. If the
                    // signed text held no signature, IndexOf returns -1, Substring throws, and the
                    // call ends with code -1036.
                    var xmlAssinaturaCancelamento = cancXmlAssinado.Substring(cancXmlAssinado.IndexOf(signatureFinder, StringComparison.Ordinal));
                    xmlAssinaturaCancelamento = xmlAssinaturaCancelamento.Substring(0, xmlAssinaturaCancelamento.IndexOf("</Signature>", StringComparison.Ordinal) + 12);
                    // Same host rule as in ConsultarLoteRps: a www2 URL selects the www2 body
                    // namespace, anything else the www one.
                    var namespaceTinus = ws.Url.Contains("http://www2") ? "http://www2.tinus.com.br" : "http://www.tinus.com.br";
                    // The body rebuilds InfPedidoCancelamento field by field: {0} id, {1} number,
                    // {2} cnpj, {3} registration, {7} municipality, {4} cancellation code. The
                    // extracted signature {5} then goes inside Pedido, and {6} is the chosen
                    // namespace. The order of these elements in the format string decides the
                    // order in the body.
                    var soapResult = HelperWs.CallWebService(
                       ws.Url,
                       "http://www.tinus.com.br/WSNFSE.CancelarNfse.CancelarNfse",
                       _soapHeader,
                       string.Format("<CancelarNfse xmlns=\"{6}\"><Arg><Pedido><InfPedidoCancelamento id=\"{0}\"><IdentificacaoNfse><Numero>{1}</Numero><Cnpj>{2}</Cnpj><InscricaoMunicipal>{3}</InscricaoMunicipal><CodigoMunicipio>{7}</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>{4}</CodigoCancelamento></InfPedidoCancelamento>{5}</Pedido></Arg></CancelarNfse>", id, numNFSe, cnpj, inscricaoEmissor, codCancelamento, xmlAssinaturaCancelamento, namespaceTinus, codIbgeMunicipio),
                       _soapHeaderTail);
                    
                    // Only the inner content of CancelarNfseResult is kept, with signatures
                    // removed, and it is wrapped in a CancelarNfseResposta root with the standard
                    // xsi and xsd prefixes.
                    var xmlRetorno = "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + GetXmlRetornoSoapCancelarNfse(soapResult) + "</CancelarNfseResposta>";

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.CancelarNfse(): {0}{1}", Environment.NewLine, XmlUtils.Serialize(xmlRetorno)));
                    return xmlRetorno;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (TinusV10) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (TinusV10) ws.CancelarNfse().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (TinusV10) ws.CancelarNfse().", ex);
                    // -1036 marks a general cancel failure. This covers a non-numeric municipality
                    // code and a missing signature or result tag.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        #endregion

        #region"Funcoes Internas"
        /// <summary>
        /// Recepcionar o lote de RPS
        /// </summary>
        /// <param name="codIbgeMunicipio">Código IBGE do município</param>
        /// <param name="lote">Objeto do tipo EnviarLoteRpsEnvio com todos os dados a serem serializados</param>
        /// <param name="certFileNameOrThumbPrint">Certificado ou caso seja A3, o ThumbPrint</param>
        /// <param name="senha">Senha do certificado</param>
        /// <returns>Alguns dados sobre o envio do lote</returns>
        static string InternalRecepcionarLoteRps(string codIbgeMunicipio, EnviarLoteRpsEnvio lote, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TinusV10.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                try
                {
                    // Shared by both send entry points. The override is undone in the finally
                    // block on every exit, including the early certificate returns and the dry-run
                    // return.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    const string tipoRecursoWs = "RecepcionarLoteRps";
                    const string tipoElemento = "EnviarLoteRpsEnvio";
                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CadeiaIncompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }
                    ProjetoBase.Log.Debug("Certificado carregado.");
                    // The proxy is fetched before signing because its URL picks the namespace that
                    // must be inside the signed content. A null proxy keeps the www namespace and
                    // leads to the dry-run return after signing.
                    var ws = WsHelper.GetWebService<RecepcionarLoteRps>(codIbgeMunicipio, tipoRecursoWs);
                    
                    var xmlLote = XmlUtils.Serialize(lote);
                    var namespaceTinus = ws != null && ws.Url.Contains("http://www2") ? "http://www2.tinus.com.br" : "http://www.tinus.com.br";
                    // Every occurrence of the www namespace in the serialized batch is replaced
                    // with the chosen one before signing, so the signatures cover the namespace
                    // actually sent. When the www namespace is chosen, the replace changes
                    // nothing.
                    xmlLote = xmlLote.Replace("http://www.tinus.com.br", namespaceTinus);
                    var mem = new System.IO.MemoryStream(ConvertUtils.StringToUTF8ByteArray(xmlLote));
                    const string tagListaRps = "ListaRps";
                    const string tagRps = "Rps";
                    // Each Rps inside ListaRps is signed first, then the whole EnviarLoteRpsEnvio.
                    // The batch signature therefore covers the RPS signatures. Signing in the
                    // other order would change the document after the outer signature was made.
                    mem = AssinaDocs.AssinaListaRps(mem, tagListaRps, tagRps, certificado);
                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");
                    mem = AssinaDocs.AssinaLote(mem, tipoElemento, certificado);
                    ProjetoBase.Log.Debug("Assinatura do lote terminada.");
                    var xmlLoteAssinado = XmlUtils.MsToString(mem);
                    ProjetoBase.Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlLoteAssinado)));
                    ProjetoBase.Log.Debug("Desserializando objeto EnviarLoteRpsEnvio");
                    var lote2 = (EnviarLoteRpsEnvio)ProtocoloTinusV10.LoadObject(xmlLoteAssinado, typeof(EnviarLoteRpsEnvio));
                    // No configured URL means the signed batch is returned as it is, still with
                    // its XML declaration and root element. The next step removes those only for
                    // the network call.
                    if (ws == null)
                    {
                        ProjetoBase.Log.Debug("URL do Web Service não informada. Retornando XML assinado do ws.RecepcionarLoteRps()");
                        return xmlLoteAssinado;
                    }

                    // The certificate is used twice: it has already signed the XML, and here it is
                    // attached for client authentication on the connection.
                    ws.ClientCertificates.Add(certificado);
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TinusV10) ws.RecepcionarLoteRps().");
                    
                    // Removes the XML declaration and the EnviarLoteRpsEnvio wrapper, so only its
                    // inner content goes inside <Arg>. Both orders of the xsi and xsd attributes
                    // are matched. A root tag written in any other form stays in the body
                    // unchanged.
                    xmlLoteAssinado = xmlLoteAssinado
                        .Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>", string.Empty)
                        .Replace("<EnviarLoteRpsEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">", string.Empty)
                        .Replace("<EnviarLoteRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">", string.Empty)
                        .Replace("</EnviarLoteRpsEnvio>", string.Empty);

                    // Logs the exact envelope that is sent, built as header + body + tail. This
                    // makes it possible to compare a failing request with the signed document
                    // logged above.
                    ProjetoBase.Log.Debug(string.Format("Pamratros chamada WS município:\r\n - WS: {0}\r\n - SOAP Envio: {1}", ws.Url, _soapHeader +
                        string.Format("<RecepcionarLoteRps xmlns=\"{1}\"><Arg>{0}</Arg></RecepcionarLoteRps>", xmlLoteAssinado, namespaceTinus)
                        + _soapHeaderTail));

                    // The SOAPAction value keeps the www form while the body namespace follows the
                    // host, as in the other hand-written calls.
                    var soapResult = HelperWs.CallWebService(
                        ws.Url,
                        "http://www.tinus.com.br/WSNFSE.RecepcionarLoteRps.RecepcionarLoteRps",
                        _soapHeader,
                        string.Format("<RecepcionarLoteRps xmlns=\"{1}\"><Arg>{0}</Arg></RecepcionarLoteRps>", xmlLoteAssinado, namespaceTinus),
                        _soapHeaderTail);

                    ProjetoBase.Log.Debug(string.Format("SOAP Retorno: {0}", soapResult));

                    // Only the inner content of RecepcionarLoteRpsResult is kept, with signatures
                    // removed, and it is wrapped in an EnviarLoteRpsResposta root with the
                    // standard xsi and xsd prefixes.
                    var xmlRetorno = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" + GetXmlRetornoSoapEnviarLoteRps(soapResult) + "</EnviarLoteRpsResposta>";
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.InternalRecepcionarLoteRps(): {0}{1}", Environment.NewLine, XmlUtils.Serialize(xmlRetorno)));                    
                    return xmlRetorno;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    // Signing errors usually surface here as CryptographicException, for example
                    // when the certificate's private key cannot be used, and are reported as
                    // -1028.
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (TinusV10) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (TinusV10) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msgExtraidas = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (TinusV10) ws.InternalRecepcionarLoteRps().", ex);
                    // -1037 is also the code RecepcionarLoteRpsTxt uses for its own failures. Only
                    // the detail text, which there includes posicionalCodigo, tells the two apart.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msgExtraidas);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs on every exit from the send, restoring the validation that was
                    // overridden at the start of the try block.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Inicializar o lote a partir do layout Abrasf
        /// </summary>
        /// <param name="loteRpsAbrasf">Objeto com as informações do lote no padrão Abrasf</param>
        /// <param name="posicaoCodigo">Variavel de controle de posição para tratar erros de posição nos campos obrigatórios</param>
        /// <returns>Lote</returns>
        private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            // Each step writes its label to posicaoCodigo before the conversion that may fail. A
            // thrown parse error therefore reaches the caller together with the name of the field
            // being converted.
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            // The output array is sized to the input list and filled in order through index, so
            // RPS order follows the text. QuantidadeRps at the end equals the array length.
            var listaRps = new tcRps[loteRpsAbrasf.ListaRps.Count];
            var index = 0;
            foreach (var r in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (index + 1) + ".");
                var rps = new tcRps();
                var infRps = new tcInfRps();

                rps.InfRps = infRps;
                // GetSbyte converts the RPS type text. The raw r.Tipo text, not the converted
                // value, is what goes into the default id below.
                infRps.IdentificacaoRps = new tcIdentificacaoRps { Numero = r.Num, Serie = r.Serie, Tipo = ConvertUtils.GetSbyte(r.Tipo) };
                // An explicit IdRps wins. Otherwise the id is "Rps" + number + series + type; for
                // example, number "15", series "A" and type "1" give "Rps15A1".
                if (!string.IsNullOrEmpty(r.IdRps)) infRps.id = r.IdRps;
                else infRps.id = "Rps" + r.Num + r.Serie + r.Tipo;

                // The emission date is required. DateTime.Parse uses the thread culture, and an
                // empty or malformed value throws and is reported under the label "Inicia loop" or
                // that of the previous RPS's last step.
                infRps.DataEmissao = DateTime.Parse(r.DataEmissao);
                // The nature text goes through Int32 first. "1" becomes 1, and a null text becomes
                // 0. A value outside -128..127 throws OverflowException in ToSByte.
                infRps.NaturezaOperacao = System.Convert.ToSByte(System.Convert.ToInt32(r.NaturezaOperacao));
                posicaoCodigo = "RegimeEspecialTributacao";
                // The regime is set only when present, and its Specified flag is set with it.
                // Under the XmlSerializer convention, that flag is what makes the optional
                // value-type element appear in the output.
                if (!string.IsNullOrEmpty(r.RegimeEspecialTributacao))
                {
                    infRps.RegimeEspecialTributacao = System.Convert.ToSByte(r.RegimeEspecialTributacao);
                    infRps.RegimeEspecialTributacaoSpecified = true;
                }

                //NOTA: 1 = Sim ou 2 = Não //INCLUIDO CONVERSÃO DO VALOR S = SIM que no GRUPO não há tal opção.
                var optanteSn = r.OptanteSimplesNacional;
                // "S" or "1" map to 1 (yes). Anything else, including "N", "2", an empty string or
                // null, maps to 2 (no).
                infRps.OptanteSimplesNacional = (sbyte)(optanteSn is "S" or "1" ? 1 : 2);
                var incentivadorCultural = r.IncentivadorCultural;
                // Same mapping as above: only "S" or "1" give 1, and every other value gives 2.
                infRps.IncentivadorCultural = (sbyte)(incentivadorCultural is "S" or "1" ? 1 : 2);
                infRps.Status = ConvertUtils.GetSbyte(r.Status);
                posicaoCodigo = "RpsSubstituida";
                // A substituted RPS is added only when its number is given. Its series and type
                // are then copied, and the type is converted with GetSbyte.
                if (!string.IsNullOrEmpty(r.NumSubst))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = r.NumSubst,
                        Serie = r.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(r.TipoSubst)
                    };
                }

                // The service block and its values object are always created, so every RPS carries
                // them even when no amounts are filled in.
                infRps.Servico = new tcDadosServico
                {
                    Valores = new tcValores()
                };

                posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified flag here. When its text is empty, the property
                // keeps its default value.
                if (!string.IsNullOrEmpty(r.ValorServicos)) infRps.Servico.Valores.ValorServicos = decimal.Parse(r.ValorServicos);
                // Every optional amount below follows the same pattern: set the label, parse with
                // the thread culture, then set the Specified flag. A field with empty text is left
                // unspecified and is not sent.
                if (!string.IsNullOrEmpty(r.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infRps.Servico.Valores.ValorDeducoes = decimal.Parse(r.ValorDeducoes);
                    infRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infRps.Servico.Valores.ValorPis = decimal.Parse(r.ValorPis);
                    infRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infRps.Servico.Valores.ValorCofins = decimal.Parse(r.ValorCofins);
                    infRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infRps.Servico.Valores.ValorInss = decimal.Parse(r.ValorInss);
                    infRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infRps.Servico.Valores.ValorIr = decimal.Parse(r.ValorIr);
                    infRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infRps.Servico.Valores.ValorCsll = decimal.Parse(r.ValorCsll);
                    infRps.Servico.Valores.ValorCsllSpecified = true;
                }
                // IssRetido is parsed as a signed byte without updating posicaoCodigo. A bad value
                // is therefore reported under the label of the last field that set one, for
                // example "Valor CSLL".
                if (!string.IsNullOrEmpty(r.IssRetido))
                {
                    var issRetido = r.IssRetido;
                    infRps.Servico.Valores.IssRetido = SByte.Parse(issRetido);
                }
                if (!string.IsNullOrEmpty(r.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infRps.Servico.Valores.OutrasRetencoes = decimal.Parse(r.OutrasRetencoes);
                    infRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infRps.Servico.Valores.BaseCalculo = decimal.Parse(r.BaseCalculo);
                    infRps.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The text carries the rate as a percentage and the request stores it as a
                    // fraction: "5" becomes 0.05, and "2.5" becomes 0.025.
                    infRps.Servico.Valores.Aliquota = decimal.Parse(r.Aliquota) * 0.01M;
                    infRps.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(r.ValorLiquidoNfse);
                    infRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infRps.Servico.Valores.ValorIssRetido = decimal.Parse(r.ValorIssRetido);
                    infRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infRps.Servico.Valores.ValorIss = decimal.Parse(r.ValorIss);
                    infRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infRps.Servico.Valores.DescontoCondicionado = decimal.Parse(r.DescontoCondicionado);
                    infRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(r.DescontoIncondicionado);
                    infRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // ItemListaServico is copied even when empty. The CNAE and municipal tax code
                // below are set only when present.
                infRps.Servico.ItemListaServico = r.ItemListaServico;
                if (!string.IsNullOrEmpty(r.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // The CNAE text must be an integer; Convert.ToInt32 throws on anything else,
                    // and the error is reported under "Código CNAE".
                    infRps.Servico.CodigoCnae = System.Convert.ToInt32(r.CodigoCnae);
                    infRps.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.CodigoTributacaoMunicipio)) infRps.Servico.CodigoTributacaoMunicipio = r.CodigoTributacaoMunicipio;

                // The service description is copied as given, including when empty.
                infRps.Servico.Discriminacao = r.Discriminacao;
                if (!string.IsNullOrEmpty(r.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // The service municipality code has no Specified flag. When the text is empty,
                    // it keeps its default value.
                    infRps.Servico.CodigoMunicipio = int.Parse(r.CodigoMunicipio);
                }
                // The provider of each RPS comes from that RPS's own fields, separately from the
                // batch-level provider set after the loop.
                infRps.Prestador = new tcIdentificacaoPrestador
                {
                    Cnpj = r.CpfCnpjPrestador,
                    InscricaoMunicipal = r.InscricaoPrestador
                };

                // A taker object is always created, so every RPS has one. Its parts are added only
                // when their inputs are non-empty.
                infRps.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(r.RazaoSocialTomador)) infRps.Tomador.RazaoSocial = r.RazaoSocialTomador;

                // The identification block is built if either the document or the registration is
                // present, so a taker with only a registration still gets one.
                if (!string.IsNullOrEmpty(r.CpfCnpjTomador) || !string.IsNullOrEmpty(r.InscricaoTomador))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";
                    infRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(r.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CNPJ/CPF tomador";
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        // The raw text is compared without removing punctuation, so the input must
                        // be digits only. More than 11 characters goes to Cnpj and up to 11 to
                        // Cpf: 11 digits go to Cpf, and 14 go to Cnpj.
                        if (r.CpfCnpjTomador.Length > 11) infRps.Tomador.IdentificacaoTomador.CpfCnpj.Cnpj = r.CpfCnpjTomador;
                        else infRps.Tomador.IdentificacaoTomador.CpfCnpj.Cpf = r.CpfCnpjTomador;
                    }
                    if (!string.IsNullOrEmpty(r.InscricaoTomador)) infRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = r.InscricaoTomador;
                }

                // The address is built only when the street is given. Number and UF are copied as
                // given, and the other parts only when present. The CEP is stored as an int, so a
                // CEP that starts with 0 loses that digit in the value.
                if (!string.IsNullOrEmpty(r.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infRps.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = r.EnderecoTomador,
                        Numero = r.NumeroEnderecoTomador
                    };
                    if (!string.IsNullOrEmpty(r.ComplementoTomador)) infRps.Tomador.Endereco.Complemento = r.ComplementoTomador;
                    if (!string.IsNullOrEmpty(r.BairroTomador)) infRps.Tomador.Endereco.Bairro = r.BairroTomador;
                    if (!string.IsNullOrEmpty(r.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infRps.Tomador.Endereco.CodigoMunicipio = int.Parse(r.CodigoMunicipioTomador);
                        infRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    infRps.Tomador.Endereco.Uf = r.UfTomador;
                    if (!string.IsNullOrEmpty(r.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infRps.Tomador.Endereco.Cep = int.Parse(r.CepTomador);
                        infRps.Tomador.Endereco.CepSpecified = true;
                    }
                }
                // The contact block exists if either the e-mail or the phone is present, and each
                // one is set only when it has a value.
                if (!string.IsNullOrEmpty(r.EmailTomador) || !string.IsNullOrEmpty(r.TelefoneTomador))
                {
                    infRps.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(r.EmailTomador)) infRps.Tomador.Contato.Email = r.EmailTomador;
                    if (!string.IsNullOrEmpty(r.TelefoneTomador)) infRps.Tomador.Contato.Telefone = r.TelefoneTomador;
                }
                // The intermediary is added if any of name, registration or document is present.
                // Its CPF/CNPJ uses the same rule as the taker: more than 11 characters is treated
                // as a CNPJ.
                if (!string.IsNullOrEmpty(r.RazaoSocialIntermediario) || !string.IsNullOrEmpty(r.InscricaoIntermediario) || !string.IsNullOrEmpty(r.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "Razão Social / Inscrição Intermediário";
                    infRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                    if (!string.IsNullOrEmpty(r.RazaoSocialIntermediario)) infRps.IntermediarioServico.RazaoSocial = r.RazaoSocialIntermediario;
                    if (!string.IsNullOrEmpty(r.InscricaoIntermediario)) infRps.IntermediarioServico.InscricaoMunicipal = r.InscricaoIntermediario;
                    if (!string.IsNullOrEmpty(r.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF / CNPJ Intermediário";
                        infRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        if (r.CpfCnpjIntermediario.Length > 11) infRps.IntermediarioServico.CpfCnpj.Cnpj = r.CpfCnpjIntermediario;
                        else infRps.IntermediarioServico.CpfCnpj.Cpf = r.CpfCnpjIntermediario;
                    }
                }

                // Construction data is added only when a work code is given. The ART is then
                // copied as given, even when empty.
                if (!string.IsNullOrEmpty(r.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infRps.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = r.CCArt,
                        CodigoObra = r.CCCodigoObra
                    };
                }
                // Stores the finished RPS at the next slot, so the array keeps the order of the
                // input list.
                listaRps[index] = rps;
                index++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            var lote = new EnviarLoteRpsEnvio();
            var lote2 = new tcLoteRps();
            lote.LoteRps = lote2;
            // The batch-level CNPJ and registration come from the batch header, not from any RPS
            // line.
            lote2.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            lote2.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            posicaoCodigo = "Número Lote";
            // The batch number is copied only when present.
            if (!string.IsNullOrEmpty(loteRpsAbrasf.NumLote)) lote2.NumeroLote = loteRpsAbrasf.NumLote;
            // An explicit batch id wins. Otherwise the id is "Lote" + CNPJ + registration +
            // number; for example, "11222333000181", "123" and "7" give "Lote111222333000181237".
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote)) lote2.id = loteRpsAbrasf.IdLote;
            else lote2.id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;

            // The count is taken from the input list and matches the array filled in the loop.
            lote2.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            lote2.ListaRps = listaRps;
            return lote;
        }

        /// <summary>
        /// Inicializar o lote a partir do layout Generico
        /// </summary>
        /// <param name="loteRps">Objeto com as informações do lote já no padrão Generico</param>
        /// <param name="posicaoCodigo">Variavel de controle de posição para tratar erros de posição nos campos obrigatórios</param>
        /// <returns>Lote</returns>
        private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            // Mirrors InicializarAbrasf field for field. Here the input is nested: Valores,
            // Prestador, Tomador and Intermediario are sub-objects that must be non-null, because
            // they are read without null checks.
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            // The array is sized and filled in list order, exactly as in the Abrasf path.
            var listaRps = new tcRps[loteRps.ListaRps.Count];
            var index = 0;
            foreach (var r in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (index + 1) + ".");
                var rps = new tcRps();
                var infRps = new tcInfRps();

                rps.InfRps = infRps;
                infRps.IdentificacaoRps = new tcIdentificacaoRps { Numero = r.Numero, Serie = r.Serie, Tipo = ConvertUtils.GetSbyte(r.Tipo) };
                // An explicit Id wins. Otherwise the id is "Rps" + number + series + raw type
                // text, the same rule as in the Abrasf path.
                if (!string.IsNullOrEmpty(r.Id)) infRps.id = r.Id;
                else infRps.id = "Rps" + r.Numero + r.Serie + r.Tipo;

                infRps.DataEmissao = DateTime.Parse(r.DataEmissao);
                // The nature value comes from the NaturezaOperacaoExigibilidadeIss field. It goes
                // through Int32 to sbyte, so a null text becomes 0 and a value outside -128..127
                // throws.
                infRps.NaturezaOperacao = System.Convert.ToSByte(System.Convert.ToInt32(r.NaturezaOperacaoExigibilidadeIss));
                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(r.RegimeEspecialTributacao))
                {
                    infRps.RegimeEspecialTributacao = System.Convert.ToSByte(r.RegimeEspecialTributacao);
                    infRps.RegimeEspecialTributacaoSpecified = true;
                }

                //NOTA: 1 = Sim ou 2 = Não //INCLUIDO CONVERSÃO DO VALOR S = SIM que no GRUPO não há tal opção.
                var optanteSn = r.OptanteSimplesNacional;
                // Only "S" or "1" mean yes (1), and everything else, including null, means no (2).
                // The cultural-incentive flag below is read from IncentivadorCulturalFiscal with
                // the same rule.
                infRps.OptanteSimplesNacional = (sbyte)(optanteSn is "S" or "1" ? 1 : 2);
                var incentivadorCultural = r.IncentivadorCulturalFiscal;
                infRps.IncentivadorCultural = (sbyte)(incentivadorCultural is "S" or "1" ? 1 : 2);
                infRps.Status = ConvertUtils.GetSbyte(r.Status);
                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(r.NumSubstituido))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = r.NumSubstituido,
                        Serie = r.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(r.TipoSubstituido)
                    };
                }

                infRps.Servico = new tcDadosServico
                {
                    Valores = new tcValores()
                };

                posicaoCodigo = "Valor Serviços";
                // The amounts are read from the nested Valores object. Each optional one is parsed
                // with the thread culture and marked Specified only when its text is present.
                if (!string.IsNullOrEmpty(r.Valores.ValorServicos)) infRps.Servico.Valores.ValorServicos = decimal.Parse(r.Valores.ValorServicos);
                if (!string.IsNullOrEmpty(r.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infRps.Servico.Valores.ValorDeducoes = decimal.Parse(r.Valores.ValorDeducoes);
                    infRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infRps.Servico.Valores.ValorPis = decimal.Parse(r.Valores.ValorPis);
                    infRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infRps.Servico.Valores.ValorCofins = decimal.Parse(r.Valores.ValorCofins);
                    infRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infRps.Servico.Valores.ValorInss = decimal.Parse(r.Valores.ValorInss);
                    infRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infRps.Servico.Valores.ValorIr = decimal.Parse(r.Valores.ValorIr);
                    infRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infRps.Servico.Valores.ValorCsll = decimal.Parse(r.Valores.ValorCsll);
                    infRps.Servico.Valores.ValorCsllSpecified = true;
                }
                // IssRetido is read from the RPS itself rather than from Valores. It is parsed as
                // a signed byte without updating posicaoCodigo.
                if (!string.IsNullOrEmpty(r.IssRetido))
                {
                    var issRetido = r.IssRetido;
                    infRps.Servico.Valores.IssRetido = SByte.Parse(issRetido);
                }
                if (!string.IsNullOrEmpty(r.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infRps.Servico.Valores.OutrasRetencoes = decimal.Parse(r.Valores.OutrasRetencoes);
                    infRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infRps.Servico.Valores.BaseCalculo = decimal.Parse(r.Valores.BaseCalculo);
                    infRps.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // Percentage to fraction, as in the Abrasf path: "5" becomes 0.05.
                    infRps.Servico.Valores.Aliquota = decimal.Parse(r.Valores.Aliquota) * 0.01M;
                    infRps.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(r.Valores.ValorLiquidoNfse);
                    infRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infRps.Servico.Valores.ValorIssRetido = decimal.Parse(r.Valores.ValorIssRetido);
                    infRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infRps.Servico.Valores.ValorIss = decimal.Parse(r.Valores.ValorIss);
                    infRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infRps.Servico.Valores.DescontoCondicionado = decimal.Parse(r.Valores.DescontoCondicionado);
                    infRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(r.Valores.DescontoIncondicionado);
                    infRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                infRps.Servico.ItemListaServico = r.ItemListaServico;
                if (!string.IsNullOrEmpty(r.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infRps.Servico.CodigoCnae = System.Convert.ToInt32(r.CodigoCnae);
                    infRps.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(r.CodigoTributacaoMunicipio)) infRps.Servico.CodigoTributacaoMunicipio = r.CodigoTributacaoMunicipio;

                infRps.Servico.Discriminacao = r.Discriminacao;
                if (!string.IsNullOrEmpty(r.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infRps.Servico.CodigoMunicipio = int.Parse(r.CodigoMunicipio);
                }
                // The provider of each RPS comes from the RPS's nested Prestador object.
                infRps.Prestador = new tcIdentificacaoPrestador
                {
                    Cnpj = r.Prestador.CpfCnpjPrestador,
                    InscricaoMunicipal = r.Prestador.InscricaoMunicipalPrestador
                };

                infRps.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(r.Tomador.RazaoSocialTomador)) infRps.Tomador.RazaoSocial = r.Tomador.RazaoSocialTomador;

                if (!string.IsNullOrEmpty(r.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(r.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";
                    infRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(r.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CNPJ/CPF tomador";
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        // Same CPF/CNPJ rule on the raw text: more than 11 characters goes to
                        // Cnpj, so the input must be digits only.
                        if (r.Tomador.CpfCnpjTomador.Length > 11) infRps.Tomador.IdentificacaoTomador.CpfCnpj.Cnpj = r.Tomador.CpfCnpjTomador;
                        else infRps.Tomador.IdentificacaoTomador.CpfCnpj.Cpf = r.Tomador.CpfCnpjTomador;
                    }
                    if (!string.IsNullOrEmpty(r.Tomador.InscricaoMunicipalTomador)) infRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = r.Tomador.InscricaoMunicipalTomador;
                }

                if (!string.IsNullOrEmpty(r.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infRps.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = r.Tomador.EnderecoTomador,
                        Numero = r.Tomador.NumeroEnderecoTomador
                    };
                    if (!string.IsNullOrEmpty(r.Tomador.ComplementoTomador)) infRps.Tomador.Endereco.Complemento = r.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(r.Tomador.BairroTomador)) infRps.Tomador.Endereco.Bairro = r.Tomador.BairroTomador;
                    if (!string.IsNullOrEmpty(r.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infRps.Tomador.Endereco.CodigoMunicipio = int.Parse(r.Tomador.CodigoMunicipioTomador);
                        infRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    infRps.Tomador.Endereco.Uf = r.Tomador.UfTomador;
                    if (!string.IsNullOrEmpty(r.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infRps.Tomador.Endereco.Cep = int.Parse(r.Tomador.CepTomador);
                        infRps.Tomador.Endereco.CepSpecified = true;
                    }
                }
                if (!string.IsNullOrEmpty(r.Tomador.EmailTomador) || !string.IsNullOrEmpty(r.Tomador.TelefoneCompletoTomador))
                {
                    infRps.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(r.Tomador.EmailTomador)) infRps.Tomador.Contato.Email = r.Tomador.EmailTomador;
                    // The phone comes from TelefoneCompletoTomador and is copied as given.
                    if (!string.IsNullOrEmpty(r.Tomador.TelefoneCompletoTomador)) infRps.Tomador.Contato.Telefone = r.Tomador.TelefoneCompletoTomador;
                }
                // The intermediary is added if any of name, registration or document in the nested
                // Intermediario object is present.
                if (!string.IsNullOrEmpty(r.Intermediario.RazaoSocial) || !string.IsNullOrEmpty(r.Intermediario.Inscricao) || !string.IsNullOrEmpty(r.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "Razão Social / Inscrição Intermediário";
                    infRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                    if (!string.IsNullOrEmpty(r.Intermediario.RazaoSocial)) infRps.IntermediarioServico.RazaoSocial = r.Intermediario.RazaoSocial;
                    if (!string.IsNullOrEmpty(r.Intermediario.Inscricao)) infRps.IntermediarioServico.InscricaoMunicipal = r.Intermediario.Inscricao;
                    if (!string.IsNullOrEmpty(r.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF / CNPJ Intermediário";
                        infRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        if (r.Intermediario.CpfCnpj.Length > 11) infRps.IntermediarioServico.CpfCnpj.Cnpj = r.Intermediario.CpfCnpj;
                        else infRps.IntermediarioServico.CpfCnpj.Cpf = r.Intermediario.CpfCnpj;
                    }
                }

                if (!string.IsNullOrEmpty(r.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infRps.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = r.CcArt,
                        CodigoObra = r.CcCodigoObra
                    };
                }
                listaRps[index] = rps;
                index++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            var lote = new EnviarLoteRpsEnvio();
            var lote2 = new tcLoteRps();
            lote.LoteRps = lote2;
            // The batch-level CNPJ and registration come from the sender fields of the generic
            // batch.
            lote2.Cnpj = loteRps.CpfCnpjRemetente;
            lote2.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            posicaoCodigo = "Número Lote";
            if (!string.IsNullOrEmpty(loteRps.Numero)) lote2.NumeroLote = loteRps.Numero;
            // An explicit Id wins. Otherwise the id is "Lote" + sender CNPJ + registration + batch
            // number, the same pattern as in the Abrasf path.
            if (!string.IsNullOrEmpty(loteRps.Id)) lote2.id = loteRps.Id;
            else lote2.id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;

            lote2.QuantidadeRps = loteRps.ListaRps.Count;
            lote2.ListaRps = listaRps;
            return lote;
        }

        /// <summary>
        /// Obtém o conteúdo da resposta de enviar o lote de Rps
        /// </summary>
        /// <param name="xml">Xml recebido em resposta as solicitações</param>
        /// <returns>Retorna numero do lote, data de recebimento e protocolo</returns>
        private static string GetXmlRetornoSoapEnviarLoteRps(string xml)
        {
            // +26 is the length of "<RecepcionarLoteRpsResult>", so the substring starts right
            // after the opening tag. The next line cuts at the closing tag, leaving only the
            // result's inner XML. Without the closing tag, Substring throws, and the caller's
            // general handler reports it.
            xml = xml.Substring(xml.IndexOf("<RecepcionarLoteRpsResult>", StringComparison.Ordinal) + 26);
            xml = xml.Substring(0, xml.IndexOf("</RecepcionarLoteRpsResult>", StringComparison.Ordinal));
            // The reply's child elements arrive without a namespace. Adding it to the NumeroLote,
            // DataRecebimento and Protocolo start tags puts them in that namespace once they sit
            // under the new EnviarLoteRpsResposta root.
            xml = xml.Replace("<NumeroLote>", "<NumeroLote xmlns=\"http://www.tinus.com.br\">");
            xml = xml.Replace("<DataRecebimento>", "<DataRecebimento xmlns=\"http://www.tinus.com.br\">");
            xml = xml.Replace("<Protocolo>", "<Protocolo xmlns=\"http://www.tinus.com.br\">");
            return GetXmlRetorno(xml);
        }


        /// <summary>
        /// Obtém o conteúdo da resposta de consulta do lote de Rps
        /// </summary>
        /// <param name="xml">Xml recebido em resposta as solicitações</param>
        /// <returns>Xml da resposta</returns>
        private static string GetXmlRetornoSoapConsultarLoteRps(string xml)
        {
            // +24 is the length of "<ConsultarLoteRpsResult>". Together with the cut at the
            // closing tag, this keeps only the inner content.
            xml = xml.Substring(xml.IndexOf("<ConsultarLoteRpsResult>", StringComparison.Ordinal) + 24);
            xml = xml.Substring(0, xml.IndexOf("</ConsultarLoteRpsResult>", StringComparison.Ordinal));
            // Only the ListaNfse and ListaMensagemRetorno start tags get the namespace; their
            // descendants inherit it as the default namespace.
            xml = xml.Replace("<ListaNfse>", "<ListaNfse xmlns=\"http://www.tinus.com.br\">");
            xml = xml.Replace("<ListaMensagemRetorno>", "<ListaMensagemRetorno xmlns=\"http://www.tinus.com.br\">");
            return GetXmlRetorno(xml);
        }

        /// <summary>
        /// Obtém o conteúdo da resposta do cancelamento da NFS-e
        /// </summary>
        /// <param name="xml">Xml recebido em resposta as solicitações</param>
        /// <returns>Xml da resposta</returns>
        private static string GetXmlRetornoSoapCancelarNfse(string xml)
        {
            // +20 is the length of "<CancelarNfseResult>". The next line cuts at the closing tag,
            // leaving the inner content.
            xml = xml.Substring(xml.IndexOf("<CancelarNfseResult>", StringComparison.Ordinal) + 20);
            xml = xml.Substring(0, xml.IndexOf("</CancelarNfseResult>", StringComparison.Ordinal));
            // The Cancelamento and ListaMensagemRetorno start tags get the namespace, so their
            // content sits in it under the new CancelarNfseResposta root.
            xml = xml.Replace("<Cancelamento>", "<Cancelamento xmlns=\"http://www.tinus.com.br\">");
            xml = xml.Replace("<ListaMensagemRetorno>", "<ListaMensagemRetorno xmlns=\"http://www.tinus.com.br\">");
            return GetXmlRetorno(xml);
        }

        /// <summary>
        /// Recupera o XML da resposta e remove a assinatura do xml
        /// </summary>
        /// <param name="xml">Xml recebido da resposta de um método para remoção da assinatura</param>
        /// <returns>Xml da resposta</returns>
        private static string GetXmlRetorno(string xml)
        {
            const string signatureFinder = "<Signature";
            // Text without any "<Signature" is returned untouched.
            if (xml.IndexOf(signatureFinder, StringComparison.Ordinal) <= -1) return xml;
            // Each pass cuts one block from "<Signature xmlns" to the end of the first
            // "</Signature>" (+12 is that tag's length). Replace removes every identical copy of
            // the block at once. The loop ends when no "<Signature" remains, so each Signature
            // element must open with an xmlns attribute for the start search to find it.
            while (xml.IndexOf(signatureFinder, StringComparison.Ordinal) > -1)
            {
                var start = xml.IndexOf("<Signature xmlns", StringComparison.Ordinal);
                var end = xml.IndexOf("</Signature>", StringComparison.Ordinal) + 12;
                xml = xml.Replace(xml.Substring(start, end - start), string.Empty);
            }
            return xml;
        }

        #endregion

        #region Variaveis

        /// <summary>
        /// Envelope opening with the XML declaration, up to and including &lt;soap:Body&gt;. Each
        /// hand-written call places its body between this string and _soapHeaderTail, as the send
        /// log shows with header + body + tail.
        /// </summary>
        private static string _soapHeader = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body>";
        /// <summary>
        /// Closes the body and the envelope opened by _soapHeader.
        /// </summary>
        private static string _soapHeaderTail = "</soap:Body></soap:Envelope>";
        #endregion
    }
}
