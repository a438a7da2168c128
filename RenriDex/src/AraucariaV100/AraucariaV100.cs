/*
 * Turns service batches, supplied as either a line-based text file or ready XML, into signed XML
 * requests for a municipal NFS-e SOAP service. It also queries batch status, batches, invoices by
 * RPS or by filters, and cancels invoices. Text input is parsed by FrameWork.TabelaDados and
 * mapped by InicializarAbrasf or InicializarGenerico into an EnviarLoteRpsEnvio object. That
 * object is serialized, then signed per Rps and per batch in InternalRecepcionarLoteRps, and sent
 * through NFSEWS. Every web call follows the same order: override SSL validation, load and check
 * the certificate, build and serialize the request, load it into an XmlDocument, call the service,
 * return OuterXml, and restore validation in finally. Failures are not thrown to the caller: they
 * are stored in the per-thread retNfseEasy and returned as serialized error messages with numeric
 * codes.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using log4net;
using log4net.Config;
using log4net.Core;
using Microsoft.Win32;
using RenriDex.Entidades.Generico;
using RenriDex.wsAraucariaV100;
using SharedUtils;
using static RenriDex.Main;
using Environment = System.Environment;
using System.Threading;
using System.Globalization;

namespace RenriDex.AraucariaV100
{
    /// <summary>
    /// Municipal adapter behind the FrameWork.Implementacao overrides; the generic entry points
    /// delegate to the specific ones, and all of them return XML or text strings, including on
    /// failure.
    /// </summary>
    class AraucariaV100 : FrameWork.Implementacao
    {
        #region Propriedades

        /// <summary>
        /// Shared by every instance, with one value per thread. Each failing call overwrites it with
        /// its own error before serializing it.
        /// </summary>
        [ThreadStatic]
        internal static FrameWork.RetNfseEasy retNfseEasy = null;

        /// <summary>
        /// Static, so it is shared by every instance: each constructor call overwrites it, and
        /// every later request in the process uses the value stored by the most recent
        /// construction. It is passed to OverrideValidation before each web call.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        #endregion

        #region Construtores

        /// <summary>
        /// Reads the per-municipality Expect100Continue attribute from the municipality
        /// configuration and stores it in the static flag; it also sets the constructing thread's
        /// culture, which later parsing depends on.
        /// </summary>
        public AraucariaV100(string codIbgeMunicipio)
        {
            // The pushed NDC entry is popped when the using block ends, so log lines written
            // inside carry the method name only for the duration of the call.
            using (log4net.ThreadContext.Stacks["NDC"].Push("AraucariaV100"))
            {
                // Fixes the current thread's culture so DateTime.Parse and Decimal.Parse in the
                // Inicializar methods read dates and decimals with en-US rules (dot as decimal
                // separator), but only for calls made on this same thread.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                ProjetoBase.Log.Debug($"Entrando no contrutor da classe, codIbgeMunicípio:[{codIbgeMunicipio}].");
                var atributoExpect100 = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100Continue);
                // bool.TryParse accepts "true" or "false" in any letter case; any other text, such
                // as "1" or an empty value, fails here.
                var ok = bool.TryParse(atributoExpect100, out SetExpect100Continue);
                // On a failed parse the flag is reset and the problem logged instead of thrown, so
                // a bad config value never prevents construction.
                if (!ok)
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error($" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }
        #endregion

        #region Internal Methods

        /// <summary>
        /// Text-batch entry point; it does no work of its own and hands the raw text to
        /// RecepcionarLoteRpsTxt.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método AraucariaV100.EnviarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Two-step query: first asks for the batch situation, then decides from the parsed
        /// situation code whether that answer is enough or the full batch must be fetched.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método AraucariaV100.ConsultarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                var consulta = ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
                var situacao = ProcessarConsultaSituacao(consulta);
                // Situation codes up to 2 return the situation response itself; 3 and above fetch
                // the full batch. For example, a parsed 4 triggers ConsultarLoteRps, while -1 (no
                // Situacao line) returns the raw situation response unchanged. An unparsable code
                // becomes 3, so it also fetches the full batch.
                return situacao <= 2 ? consulta : ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Extracts the numeric situation from a situation-query response by converting the XML to
        /// pipe-separated text lines and reading the third field of the first line that starts with
        /// "Situacao".
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                // An empty municipality code is passed because ConverterXml2Txt only uses it for
                // logging here.
                var txt = ConverterXml2Txt("", consulta);
                // Splitting on both '\r' and '\n' with RemoveEmptyEntries yields one entry per
                // text line regardless of line-ending style, with no blank entries between them.
                var lstTxt = txt.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // FirstOrDefault returns null when no line starts with "Situacao", which drives
                // the -1 result below.
                var sit = lstTxt.FirstOrDefault(x => x.StartsWith("Situacao"));
                if (sit == null)
                {
                    ProjetoBase.Log.Debug($"Erro no ConsultarSituacaoLoteRps {consulta}");
                    return -1;
                }    
                var sitCol = sit.Split("|".ToCharArray());
                // For a line "Situacao|X|4|", splitting on '|' gives ["Situacao","X","4",""], and
                // index 2 parses to 4. A non-numeric third field such as "Situacao|X|abc" yields
                // 3. The line is expected to hold at least three fields.
                return int.TryParse(sitCol[2], out var result) ? result : 3;
            }
        }

        /// <summary>
        /// Generic cancel entry point; it passes every argument straight to CancelarNfse.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método AraucariaV100.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Makes no network call; it only returns a formatted string that echoes the municipality
        /// code and text, which is useful for checking that dispatch reaches this class.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, String texto)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug($"Entrando no método AraucariaV100.Echo(). codIbgeMunicípio:[{codIbgeMunicipio}].");
                return $"Método chamado AraucariaV100.Echo(). Código IBGE:[{codIbgeMunicipio}]. Texto ECHO[{texto}].";
            }
        }

        /// <summary>
        /// Converts a service XML response to the text form produced by
        /// ProtocoloAraucariaV100.GetProtocolo. Any exception is logged and returned as an error
        /// text with code -1031 instead of being rethrown.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug($"Entrando no método AraucariaV100.ConverterXml2Txt(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                try
                {
                    return ProtocoloAraucariaV100.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error($"[AraucariaV100] Erro em ws.InternalRecepcionarLoteRps().{Environment.NewLine}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {Environment.NewLine}Codigo Municipio: [{codIbgeMunicipio}], {Environment.NewLine}XML Recebido: {xml}", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    // Stores the error in the thread's retNfseEasy before turning it into text, so
                    // the error object remains available on this thread after the return.
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", msg);
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// XML entry point: the caller supplies an already built EnviarLoteRpsEnvio document, so
        /// text parsing and object mapping are skipped and only signing and sending remain.
        /// </summary>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug($"Entrando no método AraucariaV100.RecepcionarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Parses a text batch, maps it to an EnviarLoteRpsEnvio object, serializes it to XML and
        /// sends it through InternalRecepcionarLoteRps. Validation failures return retNfseEasy
        /// serialized as XML, and unexpected exceptions return code -1037 with the last recorded
        /// step appended.
        /// </summary>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                ProjetoBase.Log.Debug($"Entrando no método AraucariaV100.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                ProjetoBase.Log.Debug("Entrando no método Webiss.Echo. Município: " + codIbgeMunicipio);

                ProjetoBase.Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");

                // Tracks the last step reached; the catch block appends it to the error message,
                // so it must be updated before any step that can throw.
                var posicaoCodigo = "";

                try
                {

                    var loteRpsAbrasf = new Entidades.LoteRpsAbrasf();
                    var lote = new Lote();
                    // The text's first two characters select the layout: text starting with "GN"
                    // goes through the generic parser and InicializarGenerico, and anything else
                    // through the ABRASF parser and InicializarAbrasf.
                    var isGENfse = conteudoLoteTxt.StartsWith("GN");

                    posicaoCodigo = "Iniciando validação de dados.";
                    if (isGENfse)
                    {
                        // Each parser returns false and fills retNfseEasy (via out) when the text
                        // fails validation; that error is returned at once and no request is
                        // built.
                        if (!FrameWork.TabelaDados.GerarGenerico(conteudoLoteTxt, out lote, out retNfseEasy)) return retNfseEasy.SerializeToXml();
                    }
                    else if (!FrameWork.TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy)) { return retNfseEasy.SerializeToXml(); }

                    // posicaoCodigo is passed as out, so the callee writes straight into this
                    // local. If mapping throws partway through, the catch block still sees the
                    // last step the callee recorded, such as "Valor PIS".
                    var loteRps = isGENfse
                        ? InicializarGenerico(out posicaoCodigo, lote)
                        : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    // The serializer leaves the stream positioned after the written data; flushing
                    // and rewinding to 0 lets the StreamReader read the full XML from the first
                    // byte.
                    var ms = XmlUtils.SerializeToXmlStream(loteRps);
                    ms.Flush();
                    ms.Position = 0;
                    var sr = new StreamReader(ms);
                    var loteEnvio = sr.ReadToEnd();
                    sr.Close();
                    ms.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";

                    // From here the text path and the XML path share the same signing and sending
                    // code.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, loteEnvio, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    // Appends the last step reached, for example "...Erro em
                    // RecepcionarLoteRpsTxt: Data de Emissão", so the message points to the field
                    // that failed to convert.
                    msg = msg + "Erro em RecepcionarLoteRpsTxt: " + posicaoCodigo;
                    ProjetoBase.Log.Error("Erro em (wsAraucariaV100) ws.RecepcionarLoteRpsTxtV2().", ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Queries a batch's processing situation by protocol number for the given CNPJ and
        /// municipal registration; the request is sent unsigned and the raw response XML is
        /// returned.
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                ProjetoBase.Log.Debug($"Entrando no método AraucariaV100.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    // Changes the process-wide SSL and Expect100 handling for the duration of the
                    // call; the matching RestoreValidation in finally runs on every exit,
                    // including the early certificate returns below.
                    FrameWork.EasySslValidator.OverrideValidation(SetExpect100Continue);
                    var situacaoCertificado = new CertificadoUtils.SituacaoCertificado();
                    // The third argument is true whenever the X509KeyStorageFlags app setting is
                    // non-blank; the certificate's state comes back through situacaoCertificado.
                    var cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    // Each known bad state (incomplete chain -1058, expired -1059, null or missing
                    // -1060) returns its own message without contacting the service. Any other
                    // non-Ok value falls out of the switch and processing continues with the
                    // returned certificate.
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.Incompleto:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }
                    // Minimal request: provider identification plus the protocol number returned
                    // when the batch was sent.
                    var consultarSituacaoLoteRpsEnvio = new ConsultarSituacaoLoteRpsEnvio();
                    consultarSituacaoLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarSituacaoLoteRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarSituacaoLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarSituacaoLoteRpsEnvio.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xmlEnvio = XmlUtils.Serialize(consultarSituacaoLoteRpsEnvio);

                    XmlNode xmlRetNode;

                    // WsHelper builds the NFSEWS proxy for the municipality code; the using block
                    // disposes it once the call returns or throws.
                    using (var ws = FrameWork.WsHelper.GetWebService<NFSEWS>(codIbgeMunicipio))
                    {
                        // Attaches the certificate for TLS client authentication on this proxy
                        // instance.
                        ws.ClientCertificates.Add(cert);
                        FrameWork.EasySslValidator.ShowPropertiesServicePoint(ws.Url);

                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (AraucariaV100) ws.ConsultarSituacaoLoteRps().");
                        // The service methods take an XmlNode, so the serialized string is parsed
                        // back into a document and its root element is sent.
                        var xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(xmlEnvio);
                        var xmlNode = xmlDoc.DocumentElement;

                        xmlRetNode = ws.ConsultarSituacaoLoteRPS(xmlNode);
                        ws.Dispose();
                    }

                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarSituacaoLoteRps(): {Environment.NewLine}{xmlRetNode.OuterXml}");
                    // Returns the service's XML unchanged; callers such as
                    // ProcessarConsultaSituacao interpret it.
                    return xmlRetNode.OuterXml;
                }
                catch (CryptographicException ex)
                {
                    // Exception types are tried from most to least specific: cryptographic errors
                    // map to -1028, network errors to -1026, and anything else to a
                    // method-specific code (-1032 here).
                    ProjetoBase.Log.Error("Erro em (wsAraucariaV100) ws.ConsultarSituacaoLoteRps().", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (wsAraucariaV100) ws.ConsultarSituacaoLoteRps().", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (wsAraucariaV100) ws.ConsultarSituacaoLoteRps().", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Undoes OverrideValidation whether the method returned normally, returned
                    // early on a certificate problem, or caught an exception.
                    FrameWork.EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Looks up the NFS-e issued for one RPS, identified by number, series and type, and
        /// returns the service XML unchanged.
        /// </summary>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                ProjetoBase.Log.Debug($"Entrando no método AraucariaV100.ConsultarNfsePorRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    FrameWork.EasySslValidator.OverrideValidation(SetExpect100Continue);
                    var situacaoCertificado = new CertificadoUtils.SituacaoCertificado();
                    var cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.Incompleto:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }
                    var consultarNfsePorRpsEnvio = new ConsultarNfseRpsEnvio();
                    consultarNfsePorRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarNfsePorRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarNfsePorRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarNfsePorRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();
                    // Trim removes surrounding spaces; a null numRps or serieRps throws here and
                    // is reported through the general catch with code -1033.
                    consultarNfsePorRpsEnvio.IdentificacaoRps.Numero = numRps.Trim();
                    consultarNfsePorRpsEnvio.IdentificacaoRps.Serie = serieRps.Trim();
                    try
                    {
                        // Convert.ToSByte accepts only whole numbers from -128 to 127; for example
                        // "1" gives 1, while "A" or "200" throws.
                        consultarNfsePorRpsEnvio.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This path returns a plain sentence rather than a serialized RetNfseEasy,
                        // and it leaves retNfseEasy untouched.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xmlEnvio = XmlUtils.Serialize(consultarNfsePorRpsEnvio);

                    ProjetoBase.Log.Debug($"XML ConsultarNfsePorRps: {Environment.NewLine}{xmlEnvio}");

                    XmlNode xmlRetNode;

                    using (var ws = FrameWork.WsHelper.GetWebService<NFSEWS>(codIbgeMunicipio))
                    {
                        ws.ClientCertificates.Add(cert);
                        ProjetoBase.Log.Debug("Credentials: " + ws.UseDefaultCredentials.ToString());
                        FrameWork.EasySslValidator.ShowPropertiesServicePoint(ws.Url);

                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (AraucariaV100) ws.ConsultarNfsePorRps().");
                        var xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(xmlEnvio);
                        var xmlNode = xmlDoc.DocumentElement;

                        xmlRetNode = ws.ConsultarNFSEPorRPS(xmlNode);
                        ws.Dispose();
                    }

                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarNfsePorRps(): {Environment.NewLine}{xmlRetNode.OuterXml}");
                    return xmlRetNode.OuterXml;
                }
                catch (CryptographicException ex)
                {
                    ProjetoBase.Log.Error("Erro em (AraucariaV100) ws.ConsultarNfsePorRps().", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (AraucariaV100) ws.ConsultarNfsePorRps().", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (AraucariaV100) ws.ConsultarNfsePorRps().", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    FrameWork.EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Fetches a processed batch by protocol number; apart from the request type, the service
        /// operation and error code -1034, the steps match ConsultarSituacaoLoteRps.
        /// </summary>
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                ProjetoBase.Log.Debug($"Entrando no método AraucariaV100.ConsultarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    FrameWork.EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var situacaoCertificado = new CertificadoUtils.SituacaoCertificado();
                    var cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.Incompleto:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }
                    var consultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
                    consultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarLoteRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarLoteRpsEnvio.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xmlEnvio = XmlUtils.Serialize(consultarLoteRpsEnvio);

                    XmlNode xmlRetNode;

                    using (var ws = FrameWork.WsHelper.GetWebService<NFSEWS>(codIbgeMunicipio))
                    {
                        ws.ClientCertificates.Add(cert);
                        FrameWork.EasySslValidator.ShowPropertiesServicePoint(ws.Url);

                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (AraucariaV100) ws.ConsultarLoteRps().");
                        var xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(xmlEnvio);
                        var xmlNode = xmlDoc.DocumentElement;

                        xmlRetNode = ws.ConsultarLoteRPS(xmlNode);
                        ws.Dispose();
                    }

                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarNfsePorRps(): {Environment.NewLine}{xmlRetNode.OuterXml}");
                    return xmlRetNode.OuterXml;
                }
                catch (CryptographicException ex)
                {
                    ProjetoBase.Log.Error("Erro em (AraucariaV100) ws.ConsultarLoteRps().", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (AraucariaV100) ws.ConsultarLoteRps().", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {

                    ProjetoBase.Log.Error("Erro em (AraucariaV100) ws.ConsultarLoteRps().", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    FrameWork.EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Generic query entry point; it forwards every filter unchanged to ConsultarNfse.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug($"Entrando no método AraucariaV100.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");
                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Queries issued NFS-e with optional filters: invoice number, issue period, buyer and
        /// intermediary. Each filter is added to the request only when its input is present. The
        /// request is sent unsigned.
        /// </summary>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfSe, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                ProjetoBase.Log.Debug($"Entrando no método AraucariaV100.ConsultarNfse(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    FrameWork.EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var situacaoCertificado = new CertificadoUtils.SituacaoCertificado();
                    var cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.Incompleto:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    var consultaNfse = new ConsultarNfseEnvio();
                    #region Monta XML Consulta
                    consultaNfse.Prestador = new tcIdentificacaoPrestador();
                    consultaNfse.Prestador.Cnpj = cnpjEmissor;
                    consultaNfse.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    // Empty or null filters are left unset, so the serializer omits those elements
                    // from the request.
                    if (!string.IsNullOrEmpty(numNfSe))
                        consultaNfse.NumeroNfse = numNfSe;
                    // The period is sent only when both dates are given; a single date is ignored.
                    // ConvertUtils.StringToDate converts each date string.
                    if (!string.IsNullOrEmpty(dataInicial) && !string.IsNullOrEmpty(dataFinal))
                    {
                        consultaNfse.PeriodoEmissao = new ConsultarNfseEnvioPeriodoEmissao();
                        consultaNfse.PeriodoEmissao.DataInicial = ConvertUtils.StringToDate(dataInicial);
                        consultaNfse.PeriodoEmissao.DataFinal = ConvertUtils.StringToDate(dataFinal);
                    }
                    if (!string.IsNullOrEmpty(cnpjTomador))
                    {
                        consultaNfse.Tomador = new tcIdentificacaoTomador();
                        consultaNfse.Tomador.CpfCnpj = new tcCpfCnpj();
                        consultaNfse.Tomador.CpfCnpj.Item = cnpjTomador;
                        // Formatting characters are stripped before counting digits:
                        // "12.345.678/0001-99" leaves 14 digits, so the value is sent as Cnpj;
                        // "123.456.789-09" leaves 11, so it is sent as Cpf. The Item itself keeps
                        // the original formatted text.
                        if (FormatarUtils.RemoveFormat(cnpjTomador, ".-/").Length > 12)
                            consultaNfse.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            consultaNfse.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                        // The buyer's municipal registration is set only inside this block, so it
                        // is dropped when no buyer CPF or CNPJ is supplied.
                        consultaNfse.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }
                    // Same CPF/CNPJ rule as the buyer, applied to the intermediary; the
                    // intermediary's company name parameter is not used by this request.
                    if (!string.IsNullOrEmpty(cnpjIntermediario))
                    {
                        consultaNfse.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                        consultaNfse.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        consultaNfse.IntermediarioServico.CpfCnpj.Item = cnpjIntermediario;
                        if (FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/").Length > 12)
                            consultaNfse.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            consultaNfse.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                        consultaNfse.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                    }
                    #endregion
                    ProjetoBase.Log.Debug("Serializando o objeto para consulta. XML sem assinatura.");
                    var xmlEnvio = XmlUtils.Serialize(consultaNfse);
                    ProjetoBase.Log.Debug($"Documento XML do pedido de Consulta NFS-e sem Assinatura:{Environment.NewLine}{FormatarUtils.GetFormatXml(xmlEnvio)}");

                    XmlNode xmlRetNode;

                    using (var ws = FrameWork.WsHelper.GetWebService<NFSEWS>(codIbgeMunicipio))
                    {
                        ws.ClientCertificates.Add(cert);
                        FrameWork.EasySslValidator.ShowPropertiesServicePoint(ws.Url);

                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (AraucariaV100) ws.ConsultarNfse().");
                        var xmldoc = new XmlDocument();
                        xmldoc.LoadXml(xmlEnvio);
                        var xmlNode = xmldoc.DocumentElement;

                        // The result is read after the using block disposes the proxy; only the
                        // returned node is used from then on.
                        xmlRetNode = ws.ConsultaNFSE(xmlNode);
                    }

                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarNfse(): {Environment.NewLine}{xmlRetNode.OuterXml}");
                    return xmlRetNode.OuterXml;
                }
                catch (CryptographicException ex)
                {
                    ProjetoBase.Log.Error("Erro em (AraucariaV100) ws.ConsultarNfse().", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (AraucariaV100) ws.ConsultarNfse().", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (AraucariaV100) ws.ConsultarNfse().", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    FrameWork.EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Builds a cancellation request for one NFS-e, signs the Pedido element with the
        /// certificate, and sends it. The service's XML response is returned, and failures map to
        /// codes -1028, -1026 or -1036.
        /// </summary>
        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                ProjetoBase.Log.Debug($"Entrando no método AraucariaV100.CancelarNfse(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");
                try
                {
                    FrameWork.EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var situacaoCertificado = new CertificadoUtils.SituacaoCertificado();
                    var cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.Incompleto:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    #region Monta XML de Envio
                    var cancelarNfseEnvio = new CancelarNfseEnvio();
                    cancelarNfseEnvio.Pedido = new tcPedidoCancelamento();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = cnpj;
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The municipality code must be numeric after trimming; a value such as "41A"
                    // throws FormatException, which ends up as error -1036.
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;
                    // The Id attribute is "Canc" followed by the CNPJ and the invoice number; for
                    // example, CNPJ "12345678000199" and number "15" give "Canc1234567800019915".
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.id = $"Canc{cnpj}{numNFSe}";
                    #endregion
                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var xmlEnvio = XmlUtils.Serialize(cancelarNfseEnvio);
                    // The W3C namespace cleanup runs before signing: after the signature is
                    // computed, any change to the signed content would no longer match it.
                    xmlEnvio = XmlUtils.RemoverNamespaceW3C(xmlEnvio, "CancelarNfseEnvio");

                    #region Assinatura da NFS-e Cancelada
                    ProjetoBase.Log.Debug("Convertendo string para array de bytes");
                    var ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(xmlEnvio));
                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                    // Signs at the CancelarNfseEnvio/Pedido path and returns a new stream; the
                    // signed string is then re-parsed to obtain the XmlNode the service method
                    // needs.
                    ms = AssinaDocs.AssinaLote(ms, "CancelarNfseEnvio/Pedido", cert);
                    var xmlEnvioAssinado = XmlUtils.MsToString(ms);
                    ProjetoBase.Log.Debug($"Documento XML do pedido de Cancelamento Assinado:{Environment.NewLine}{FormatarUtils.GetFormatXml(xmlEnvioAssinado)}");
                    #endregion

                    XmlNode xmlRetNode;
                    using (var ws = FrameWork.WsHelper.GetWebService<NFSEWS>(codIbgeMunicipio))
                    {
                        ws.ClientCertificates.Add(cert);
                        FrameWork.EasySslValidator.ShowPropertiesServicePoint(ws.Url);

                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (AraucariaV100) ws.CancelarNfse().");
                        var xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(xmlEnvioAssinado);
                        var xmlNode = xmlDoc.DocumentElement;
                        xmlRetNode = ws.CancelamentoNFSE(xmlNode);

                        ws.Dispose();
                    }
                    ProjetoBase.Log.Debug($"Retorno do ws.CancelarNfse(): {Environment.NewLine}{xmlRetNode.OuterXml}");
                    return xmlRetNode.OuterXml;
                }
                catch (CryptographicException ex)
                {
                    ProjetoBase.Log.Error("Erro em (AraucariaV100) ws.CancelarNfse().", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (AraucariaV100) ws.CancelarNfse().", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (AraucariaV100) ws.CancelarNfse().", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    FrameWork.EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Shared send step for both batch entry points. It removes the W3C namespaces, signs each
        /// Rps under ListaRps, signs the whole EnviarLoteRpsEnvio, and posts it. Being static, it
        /// reads the static Expect100 flag and writes the per-thread retNfseEasy.
        /// </summary>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug($"Entrando no método AraucariaV100.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                // The root element name, used both for the namespace cleanup and as the target of
                // the final batch signature.
                const string enviarLoteRpsEnvio = "EnviarLoteRpsEnvio";

                ProjetoBase.Log.Debug("XML recebido foi validado corretamente, iniciando o envio do documento XML.");
                try
                {
                    FrameWork.EasySslValidator.OverrideValidation(SetExpect100Continue);
                    var situacaoCertificado = new CertificadoUtils.SituacaoCertificado();
                    var cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.Incompleto:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }
                    ProjetoBase.Log.Debug("Certificado carregado.");

                    #region Assinatura dos Rps's
                    ProjetoBase.Log.Debug("Removendo namespaces da W3C");
                    // Namespace cleanup runs before any signing, since the signatures must be
                    // computed over the exact text that will be sent.
                    conteudoLoteXml = XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, enviarLoteRpsEnvio);
                    var ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    const string docToSign2 = "ListaRps";
                    const string levelId2 = "Rps";

                    // First pass: one signature per Rps element inside ListaRps. This must precede
                    // the batch signature, because the batch signature covers the Rps signatures;
                    // signing an Rps afterwards would change content the batch signature already
                    // covers.
                    ms = AssinaDocs.AssinaListaRps(ms, docToSign2, levelId2, cert);
                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    // Second pass signs the whole EnviarLoteRpsEnvio on the stream returned by the
                    // first pass, so both signature layers end up in one document.
                    var conteudoLoteXmlAssinadoRps = XmlUtils.MsToString(AssinaDocs.AssinaLote(ms, enviarLoteRpsEnvio, cert));
                    ProjetoBase.Log.Debug("Assinatura do lote terminada.");

                    ProjetoBase.Log.Debug($"Assinatura do lote terminada. NFS-e assinada:{Environment.NewLine}{FormatarUtils.GetFormatXml(conteudoLoteXmlAssinadoRps)}");
                    #endregion

                    #region Envio do Lote
                    XmlNode xmlRetNode;

                    using (var ws = FrameWork.WsHelper.GetWebService<NFSEWS>(codIbgeMunicipio))
                    {
                        ws.ClientCertificates.Add(cert);
                        FrameWork.EasySslValidator.ShowPropertiesServicePoint(ws.Url);
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (AraucariaV100) ws.RecepcionarLoteRps().");
                        var xmlDoc = new XmlDocument();
                        // With no resolver, loading the signed document does not fetch external
                        // DTDs or entities.
                        xmlDoc.XmlResolver = null;
                        xmlDoc.LoadXml(conteudoLoteXmlAssinadoRps);
                        var xmlNode = xmlDoc.DocumentElement;

                        // The signed root element is sent as is; the service's reply node is
                        // returned as XML text.
                        xmlRetNode = ws.RecebeLoteRPS(xmlNode);
                    }
                    #endregion

                    ProjetoBase.Log.Debug($"Retorno do ws.RecepcionarLoteRps(): {Environment.NewLine}{xmlRetNode.OuterXml}");
                    return xmlRetNode.OuterXml;
                }
                catch (CryptographicException ex)
                {
                    ProjetoBase.Log.Error("Erro em (AraucariaV100) ws.InternalRecepcionarLoteRps().", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (AraucariaV100) ws.InternalRecepcionarLoteRps().", ex);

                    // When the server answered, its response body is read and logged before the
                    // error is converted, so the server's own error text is kept in the log.
                    if (ex.Response != null)
                    {
                        using (var response = new StreamReader(ex.Response.GetResponseStream()))
                        {
                            ProjetoBase.Log.Error(response.ReadToEnd());
                        }
                        // Only for ProtocolError is the response cast to HttpWebResponse, so its
                        // status code and description are logged.
                        if (ex.Status == WebExceptionStatus.ProtocolError)
                        {
                            ProjetoBase.Log.Error($"Status Code : {((HttpWebResponse)ex.Response).StatusCode}");
                            ProjetoBase.Log.Error($"Status Description : {((HttpWebResponse)ex.Response).StatusDescription}");
                        }
                    }


                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (AraucariaV100) ws.InternalRecepcionarLoteRps().", ex);
                    var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    FrameWork.EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Maps a parsed ABRASF text batch into the service's EnviarLoteRpsEnvio object: one tcRps
        /// per input RPS in input order, then the batch header. posicaoCodigo is updated before
        /// each conversion that can throw, so the caller can report which field failed.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, Entidades.LoteRpsAbrasf loteRpsAbrasf)
        {
            #region Recebe dados do arquivo abrasf.

            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Hashtable.");

            #endregion

            #region Monta XML de envio

            posicaoCodigo = "Inicia loop";
            // The array is sized once from the input count and filled by index i, so its order
            // matches ListaRps.
            var enviarListaRps = new tcRps[loteRpsAbrasf.ListaRps.Count];
            var i = 0;

            foreach (var basicaRps in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug($"Criando registro do RPS n. {i + 1}.");
                var rpsEnviar = new tcRps();
                var infRpsEnviar = new tcInfRps();
                rpsEnviar.InfRps = infRpsEnviar;

                infRpsEnviar.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = basicaRps.Num,
                    Serie = basicaRps.Serie,
                    Tipo = ConvertUtils.GetSbyte(basicaRps.Tipo),
                };
                // An explicit IdRps wins; otherwise the Id is number + series + type concatenated,
                // for example "10" + "A" + "1" gives "10A1".
                if (!string.IsNullOrEmpty(basicaRps.IdRps))
                    infRpsEnviar.id = basicaRps.IdRps;
                else
                    infRpsEnviar.id = basicaRps.Num + basicaRps.Serie + basicaRps.Tipo;

                posicaoCodigo = "Data de Emissão";
                // Parsed with the current thread culture (en-US when the constructor ran on this
                // thread); an unparsable date throws, and the caller reports step "Data de
                // Emissão".
                infRpsEnviar.DataEmissao = DateTime.Parse(basicaRps.DataEmissao);
                posicaoCodigo = "Natureza Operação";
                // Converted to int and then to sbyte, so text such as "1" gives 1, while values
                // outside -128 to 127 throw OverflowException.
                infRpsEnviar.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(basicaRps.NaturezaOperacao));
                posicaoCodigo = "RegimeEspecialTributacao";
                // Optional value-type fields use the XmlSerializer *Specified pattern: the element
                // is written only when its companion flag is true, so every optional value below
                // sets its flag together with the value.
                if (!string.IsNullOrEmpty(basicaRps.RegimeEspecialTributacao))
                {
                    infRpsEnviar.RegimeEspecialTributacao = Convert.ToSByte(basicaRps.RegimeEspecialTributacao);
                    infRpsEnviar.RegimeEspecialTributacaoSpecified = true;
                }

                // "S" or "1" maps to Sim; anything else, including null or "N", maps to Nao. The
                // same rule applies to IncentivadorCultural and IssRetido.
                var simNao = basicaRps.OptanteSimplesNacional;
                infRpsEnviar.OptanteSimplesNacional =
                    (sbyte)((simNao == "S" || simNao == "1") ? tcSimNao.Sim : tcSimNao.Nao);

                var simNao2 = basicaRps.IncentivadorCultural;
                infRpsEnviar.IncentivadorCultural =
                    (sbyte)((simNao2 == "S" || simNao2 == "1") ? tcSimNao.Sim : tcSimNao.Nao);

                posicaoCodigo = "Status";
                infRpsEnviar.Status = ConvertUtils.GetSbyte(basicaRps.Status);

                posicaoCodigo = "RpsSubstituida";
                // The replaced-RPS block is created only when a replaced number is present; series
                // and type are copied without their own checks.
                if (!string.IsNullOrEmpty(basicaRps.NumSubst))
                {
                    infRpsEnviar.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = basicaRps.NumSubst,
                        Serie = basicaRps.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(basicaRps.TipoSubst),
                    };
                }
                // Creates the service and its values container up front, so the optional value
                // assignments below never meet a null container.
                infRpsEnviar.Servico = new tcDadosServico { Valores = new tcValores() };
                posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified flag and is set only when present, so an empty
                // value keeps the type's default.
                if (!string.IsNullOrEmpty(basicaRps.ValorServicos))
                    infRpsEnviar.Servico.Valores.ValorServicos = Decimal.Parse(basicaRps.ValorServicos);
                if (!string.IsNullOrEmpty(basicaRps.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infRpsEnviar.Servico.Valores.ValorDeducoes = Decimal.Parse(basicaRps.ValorDeducoes);
                    infRpsEnviar.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(basicaRps.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infRpsEnviar.Servico.Valores.ValorPis = Decimal.Parse(basicaRps.ValorPis);
                    infRpsEnviar.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(basicaRps.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infRpsEnviar.Servico.Valores.ValorCofins = Decimal.Parse(basicaRps.ValorCofins);
                    infRpsEnviar.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(basicaRps.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infRpsEnviar.Servico.Valores.ValorInss = Decimal.Parse(basicaRps.ValorInss);
                    infRpsEnviar.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(basicaRps.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infRpsEnviar.Servico.Valores.ValorIr = Decimal.Parse(basicaRps.ValorIr);
                    infRpsEnviar.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(basicaRps.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infRpsEnviar.Servico.Valores.ValorCsll = Decimal.Parse(basicaRps.ValorCsll);
                    infRpsEnviar.Servico.Valores.ValorCsllSpecified = true;
                }

                var simNao3 = basicaRps.IssRetido;
                infRpsEnviar.Servico.Valores.IssRetido = (sbyte)((simNao3 == "S" || simNao3 == "1") ? tcSimNao.Sim : tcSimNao.Nao);

                if (!string.IsNullOrEmpty(basicaRps.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infRpsEnviar.Servico.Valores.OutrasRetencoes = Decimal.Parse(basicaRps.OutrasRetencoes);
                    infRpsEnviar.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(basicaRps.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infRpsEnviar.Servico.Valores.BaseCalculo = Decimal.Parse(basicaRps.BaseCalculo);
                    infRpsEnviar.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!string.IsNullOrEmpty(basicaRps.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The input is a percentage and the service expects a fraction: "5" becomes
                    // 0.05 and "2.5" becomes 0.025.
                    infRpsEnviar.Servico.Valores.Aliquota = (Decimal.Parse(basicaRps.Aliquota) / 100);
                    infRpsEnviar.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(basicaRps.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infRpsEnviar.Servico.Valores.ValorLiquidoNfse = Decimal.Parse(basicaRps.ValorLiquidoNfse);
                    infRpsEnviar.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!string.IsNullOrEmpty(basicaRps.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infRpsEnviar.Servico.Valores.ValorIssRetido = Decimal.Parse(basicaRps.ValorIssRetido);
                    infRpsEnviar.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!string.IsNullOrEmpty(basicaRps.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infRpsEnviar.Servico.Valores.ValorIss = Decimal.Parse(basicaRps.ValorIss);
                    infRpsEnviar.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(basicaRps.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infRpsEnviar.Servico.Valores.DescontoCondicionado = Decimal.Parse(basicaRps.DescontoCondicionado);
                    infRpsEnviar.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(basicaRps.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infRpsEnviar.Servico.Valores.DescontoIncondicionado = Decimal.Parse(basicaRps.DescontoIncondicionado);
                    infRpsEnviar.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // Service item code and description are copied even when empty.
                infRpsEnviar.Servico.ItemListaServico = basicaRps.ItemListaServico;

                if (!string.IsNullOrEmpty(basicaRps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infRpsEnviar.Servico.CodigoCnae = basicaRps.CodigoCnae;
                }

                if (!string.IsNullOrEmpty(basicaRps.CodigoTributacaoMunicipio))
                    infRpsEnviar.Servico.CodigoTributacaoMunicipio = basicaRps.CodigoTributacaoMunicipio;
                infRpsEnviar.Servico.Discriminacao = basicaRps.Discriminacao;

                if (!string.IsNullOrEmpty(basicaRps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infRpsEnviar.Servico.CodigoMunicipio = Convert.ToInt32(basicaRps.CodigoMunicipio);
                }
                infRpsEnviar.Prestador = new tcIdentificacaoPrestador
                {
                    Cnpj = basicaRps.CpfCnpjPrestador,
                    InscricaoMunicipal = basicaRps.InscricaoPrestador
                };
                infRpsEnviar.Tomador = new tcDadosTomador();

                // The buyer identification node is created when either the CPF/CNPJ or the
                // municipal registration is present, and each part is filled only if it has a
                // value.
                if (!string.IsNullOrEmpty(basicaRps.CpfCnpjTomador) || !string.IsNullOrEmpty(basicaRps.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infRpsEnviar.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(basicaRps.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infRpsEnviar.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        infRpsEnviar.Tomador.IdentificacaoTomador.CpfCnpj.Item = basicaRps.CpfCnpjTomador;
                        // Uses the raw length: 11 characters or fewer give Cpf, more give Cnpj.
                        // The value is therefore expected without punctuation, for example
                        // "12345678901" for a Cpf and "12345678000199" for a Cnpj.
                        infRpsEnviar.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = basicaRps.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                    if (!string.IsNullOrEmpty(basicaRps.InscricaoTomador))
                        infRpsEnviar.Tomador.IdentificacaoTomador.InscricaoMunicipal = basicaRps.InscricaoTomador;
                }

                if (!string.IsNullOrEmpty(basicaRps.RazaoSocialTomador))
                    infRpsEnviar.Tomador.RazaoSocial = basicaRps.RazaoSocialTomador;

                // The address block is built only when a street is given; number, complement,
                // district, city, state and postal code are ignored without one.
                if (!string.IsNullOrEmpty(basicaRps.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infRpsEnviar.Tomador.Endereco = new tcEndereco { Endereco = basicaRps.EnderecoTomador };
                    if (!String.IsNullOrWhiteSpace(basicaRps.NumeroEnderecoTomador))
                        infRpsEnviar.Tomador.Endereco.Numero = basicaRps.NumeroEnderecoTomador;
                    if (!string.IsNullOrEmpty(basicaRps.ComplementoTomador))
                        infRpsEnviar.Tomador.Endereco.Complemento = basicaRps.ComplementoTomador;
                    if (!string.IsNullOrEmpty(basicaRps.BairroTomador))
                        infRpsEnviar.Tomador.Endereco.Bairro = basicaRps.BairroTomador;
                    if (!string.IsNullOrEmpty(basicaRps.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        // The buyer's municipality code must be numeric; CodigoMunicipioSpecified
                        // makes the serializer emit it.
                        infRpsEnviar.Tomador.Endereco.CodigoMunicipio = Convert.ToInt32(basicaRps.CodigoMunicipioTomador);
                        infRpsEnviar.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    if (!String.IsNullOrWhiteSpace(basicaRps.UfTomador))
                        infRpsEnviar.Tomador.Endereco.Uf = basicaRps.UfTomador;
                    if (!string.IsNullOrEmpty(basicaRps.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        // The postal code is stored as an int, so it must contain digits only:
                        // "80000000" gives 80000000, while a leading zero such as in "01310100" is
                        // lost (1310100), and a hyphen throws.
                        infRpsEnviar.Tomador.Endereco.Cep = Convert.ToInt32(basicaRps.CepTomador);
                        infRpsEnviar.Tomador.Endereco.CepSpecified = true;
                    }
                }
                // The contact block is created when either the email or the phone is present.
                if (!string.IsNullOrEmpty(basicaRps.EmailTomador) || !string.IsNullOrEmpty(basicaRps.TelefoneTomador))
                {
                    infRpsEnviar.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(basicaRps.EmailTomador))
                        infRpsEnviar.Tomador.Contato.Email = basicaRps.EmailTomador;
                    if (!string.IsNullOrEmpty(basicaRps.TelefoneTomador))
                        infRpsEnviar.Tomador.Contato.Telefone = basicaRps.TelefoneTomador;
                }

                if (!string.IsNullOrEmpty(basicaRps.RazaoSocialIntermediario) ||
                    !string.IsNullOrEmpty(basicaRps.InscricaoIntermediario) ||
                    !string.IsNullOrEmpty(basicaRps.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    // The nested initializer sets Item on the CpfCnpj object the new instance
                    // already holds; it does not create one. When CpfCnpjIntermediario is present,
                    // that object is replaced below with one that also carries the Cpf/Cnpj
                    // choice.
                    infRpsEnviar.IntermediarioServico = new tcIdentificacaoIntermediarioServico { CpfCnpj = { Item = basicaRps.CpfCnpjIntermediario } };
                    if (!string.IsNullOrEmpty(basicaRps.RazaoSocialIntermediario))
                        infRpsEnviar.IntermediarioServico.RazaoSocial = basicaRps.RazaoSocialIntermediario;
                    if (!string.IsNullOrEmpty(basicaRps.InscricaoIntermediario))
                        infRpsEnviar.IntermediarioServico.InscricaoMunicipal = basicaRps.InscricaoIntermediario;
                    if (!string.IsNullOrEmpty(basicaRps.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infRpsEnviar.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        infRpsEnviar.IntermediarioServico.CpfCnpj.Item = basicaRps.CpfCnpjIntermediario;
                        infRpsEnviar.IntermediarioServico.CpfCnpj.ItemElementName =
                            (basicaRps.CpfCnpjIntermediario.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                }
                // The construction block is added only when a project code exists; ART is copied
                // alongside it even if empty.
                if (!string.IsNullOrEmpty(basicaRps.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infRpsEnviar.ConstrucaoCivil = new tcDadosConstrucaoCivil { Art = basicaRps.CCArt, CodigoObra = basicaRps.CCCodigoObra };
                }

                // Stores the finished RPS at the current position and advances the index for the
                // next iteration.
                enviarListaRps[i] = rpsEnviar;
                i++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            var enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();
            var enviarLote = new tcLoteRps();
            enviarLoteRpsEnvio.LoteRps = enviarLote;
            // Header fields are taken from the batch record itself, not from the individual RPS.
            enviarLote.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            enviarLote.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            enviarLote.NumeroLote = loteRpsAbrasf.NumLote;
            // An explicit batch Id wins; otherwise the Id is CNPJ + municipal registration + batch
            // number concatenated, for example "12345678000199" + "123" + "7" gives
            // "123456780001991237".
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                enviarLote.id = loteRpsAbrasf.IdLote;
            else
                enviarLote.id = loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;
            // The count comes from the input list and so equals the length of the ListaRps array
            // assigned on the next line.
            enviarLote.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            enviarLote.ListaRps = enviarListaRps;

            #endregion

            return enviarLoteRpsEnvio;
        }

        /// <summary>
        /// Same mapping as InicializarAbrasf, but reads the generic Lote model. Values are found
        /// under Valores; buyer, provider and intermediary come from nested objects; nature of
        /// operation and cultural incentive come from renamed fields. The Id, percentage, Specified
        /// and CPF/CNPJ rules are identical.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            #region Recebe dados do arquivo abrasf.

            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Hashtable.");

            #endregion

            #region Monta XML de envio

            posicaoCodigo = "Inicia loop";
            // The RPS array is sized from the generic list, so its order and count match
            // loteRps.ListaRps.
            var enviarListaRps = new tcRps[loteRps.ListaRps.Count];
            var i = 0;

            foreach (var rps in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug($"Criando registro do RPS n. {i + 1}.");
                var rpsEnviar = new tcRps();
                var infRpsEnviar = new tcInfRps();
                rpsEnviar.InfRps = infRpsEnviar;

                infRpsEnviar.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = rps.Numero,
                    Serie = rps.Serie,
                    Tipo = ConvertUtils.GetSbyte(rps.Tipo),
                };

                // An explicit Id wins; otherwise Numero + Serie + Tipo are concatenated, as in the
                // ABRASF mapping.
                if (!string.IsNullOrEmpty(rps.Id))
                    infRpsEnviar.id = rps.Id;
                else
                    infRpsEnviar.id = rps.Numero + rps.Serie + rps.Tipo;

                posicaoCodigo = "Data de Emissão";
                infRpsEnviar.DataEmissao = DateTime.Parse(rps.DataEmissao);
                posicaoCodigo = "Natureza Operação";
                // NaturezaOperacaoExigibilidadeIss feeds NaturezaOperacao through int to sbyte;
                // the text must be numeric and fit in -128 to 127.
                infRpsEnviar.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacaoExigibilidadeIss));
                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    infRpsEnviar.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    infRpsEnviar.RegimeEspecialTributacaoSpecified = true;
                }

                var simNao = rps.OptanteSimplesNacional;
                infRpsEnviar.OptanteSimplesNacional =
                    (sbyte)((simNao == "S" || simNao == "1") ? tcSimNao.Sim : tcSimNao.Nao);

                // IncentivadorCulturalFiscal uses the same "S"/"1" rule as the other yes/no
                // fields.
                var simNao2 = rps.IncentivadorCulturalFiscal;
                infRpsEnviar.IncentivadorCultural =
                    (sbyte)((simNao2 == "S" || simNao2 == "1") ? tcSimNao.Sim : tcSimNao.Nao);

                posicaoCodigo = "Status";
                infRpsEnviar.Status = ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    infRpsEnviar.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rps.NumSubstituido,
                        Serie = rps.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubstituido),
                    };
                }
                infRpsEnviar.Servico = new tcDadosServico { Valores = new tcValores() };
                posicaoCodigo = "Valor Serviços";
                // All monetary values come from the nested rps.Valores object, so that object must
                // be present for every RPS.
                if (!string.IsNullOrEmpty(rps.Valores.ValorServicos))
                    infRpsEnviar.Servico.Valores.ValorServicos = Decimal.Parse(rps.Valores.ValorServicos);
                if (!string.IsNullOrEmpty(rps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infRpsEnviar.Servico.Valores.ValorDeducoes = Decimal.Parse(rps.Valores.ValorDeducoes);
                    infRpsEnviar.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infRpsEnviar.Servico.Valores.ValorPis = Decimal.Parse(rps.Valores.ValorPis);
                    infRpsEnviar.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infRpsEnviar.Servico.Valores.ValorCofins = Decimal.Parse(rps.Valores.ValorCofins);
                    infRpsEnviar.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infRpsEnviar.Servico.Valores.ValorInss = Decimal.Parse(rps.Valores.ValorInss);
                    infRpsEnviar.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infRpsEnviar.Servico.Valores.ValorIr = Decimal.Parse(rps.Valores.ValorIr);
                    infRpsEnviar.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infRpsEnviar.Servico.Valores.ValorCsll = Decimal.Parse(rps.Valores.ValorCsll);
                    infRpsEnviar.Servico.Valores.ValorCsllSpecified = true;
                }

                var simNao3 = rps.IssRetido;
                infRpsEnviar.Servico.Valores.IssRetido = (sbyte)((simNao3 == "S" || simNao3 == "1") ? tcSimNao.Sim : tcSimNao.Nao);

                if (!string.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infRpsEnviar.Servico.Valores.OutrasRetencoes = Decimal.Parse(rps.Valores.OutrasRetencoes);
                    infRpsEnviar.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infRpsEnviar.Servico.Valores.BaseCalculo = Decimal.Parse(rps.Valores.BaseCalculo);
                    infRpsEnviar.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // Percentage to fraction, as in the ABRASF mapping: "3" becomes 0.03.
                    infRpsEnviar.Servico.Valores.Aliquota = (Decimal.Parse(rps.Valores.Aliquota) / 100);
                    infRpsEnviar.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infRpsEnviar.Servico.Valores.ValorLiquidoNfse = Decimal.Parse(rps.Valores.ValorLiquidoNfse);
                    infRpsEnviar.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infRpsEnviar.Servico.Valores.ValorIssRetido = Decimal.Parse(rps.Valores.ValorIssRetido);
                    infRpsEnviar.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infRpsEnviar.Servico.Valores.ValorIss = Decimal.Parse(rps.Valores.ValorIss);
                    infRpsEnviar.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infRpsEnviar.Servico.Valores.DescontoCondicionado = Decimal.Parse(rps.Valores.DescontoCondicionado);
                    infRpsEnviar.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infRpsEnviar.Servico.Valores.DescontoIncondicionado = Decimal.Parse(rps.Valores.DescontoIncondicionado);
                    infRpsEnviar.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                infRpsEnviar.Servico.ItemListaServico = rps.ItemListaServico;

                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infRpsEnviar.Servico.CodigoCnae = rps.CodigoCnae;
                }

                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    infRpsEnviar.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                infRpsEnviar.Servico.Discriminacao = rps.Discriminacao;

                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infRpsEnviar.Servico.CodigoMunicipio = Convert.ToInt32(rps.CodigoMunicipio);
                }
                // rps.Prestador, rps.Tomador and rps.Intermediario are read without null checks,
                // so the parser must supply each nested object.
                infRpsEnviar.Prestador = new tcIdentificacaoPrestador
                {
                    Cnpj = rps.Prestador.CpfCnpjPrestador,
                    InscricaoMunicipal = rps.Prestador.InscricaoMunicipalPrestador
                };

                infRpsEnviar.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
                    infRpsEnviar.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;

                // The buyer's company name is set first, then the identification node, which is
                // created only when a CPF/CNPJ or municipal registration exists.
                if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infRpsEnviar.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infRpsEnviar.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        infRpsEnviar.Tomador.IdentificacaoTomador.CpfCnpj.Item = rps.Tomador.CpfCnpjTomador;
                        // Raw length above 11 gives Cnpj, otherwise Cpf, so punctuation in the
                        // value would be counted.
                        infRpsEnviar.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = rps.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                    if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                        infRpsEnviar.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
                }

                // The address is built only when a street is present; the postal code and city
                // code must be numeric, as in the ABRASF mapping.
                if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infRpsEnviar.Tomador.Endereco = new tcEndereco { Endereco = rps.Tomador.EnderecoTomador };
                    if (!String.IsNullOrWhiteSpace(rps.Tomador.NumeroEnderecoTomador))
                        infRpsEnviar.Tomador.Endereco.Numero = rps.Tomador.NumeroEnderecoTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
                        infRpsEnviar.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador))
                        infRpsEnviar.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infRpsEnviar.Tomador.Endereco.CodigoMunicipio = Convert.ToInt32(rps.Tomador.CodigoMunicipioTomador);
                        infRpsEnviar.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    if (!String.IsNullOrWhiteSpace(rps.Tomador.UfTomador))
                        infRpsEnviar.Tomador.Endereco.Uf = rps.Tomador.UfTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infRpsEnviar.Tomador.Endereco.Cep = Convert.ToInt32(rps.Tomador.CepTomador);
                        infRpsEnviar.Tomador.Endereco.CepSpecified = true;
                    }
                }
                if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) || !string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                {
                    infRpsEnviar.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador))
                        infRpsEnviar.Tomador.Contato.Email = rps.Tomador.EmailTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                        infRpsEnviar.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                }

                // The intermediary block is created when any of the company name, registration or
                // CPF/CNPJ is present.
                if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial) ||
                    !string.IsNullOrEmpty(rps.Intermediario.Inscricao) ||
                    !string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    // The nested initializer sets Item on the instance's existing CpfCnpj; a
                    // CPF/CNPJ value replaces that object below with one that also has
                    // ItemElementName set.
                    infRpsEnviar.IntermediarioServico = new tcIdentificacaoIntermediarioServico { CpfCnpj = { Item = rps.Intermediario.CpfCnpj } };
                    if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
                        infRpsEnviar.IntermediarioServico.RazaoSocial = rps.Intermediario.RazaoSocial;
                    if (!string.IsNullOrEmpty(rps.Intermediario.Inscricao))
                        infRpsEnviar.IntermediarioServico.InscricaoMunicipal = rps.Intermediario.Inscricao;
                    if (!string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infRpsEnviar.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        infRpsEnviar.IntermediarioServico.CpfCnpj.Item = rps.Intermediario.CpfCnpj;
                        infRpsEnviar.IntermediarioServico.CpfCnpj.ItemElementName =
                            (rps.Intermediario.CpfCnpj.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                }
                if (!string.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infRpsEnviar.ConstrucaoCivil = new tcDadosConstrucaoCivil { Art = rps.CcArt, CodigoObra = rps.CcCodigoObra };
                }

                enviarListaRps[i] = rpsEnviar;
                i++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            var enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();
            var enviarLote = new tcLoteRps();
            enviarLoteRpsEnvio.LoteRps = enviarLote;
            enviarLote.Cnpj = loteRps.CpfCnpjRemetente;
            enviarLote.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            enviarLote.NumeroLote = loteRps.Numero;
            // An explicit batch Id wins; otherwise the remitter CNPJ, municipal registration and
            // batch number are concatenated.
            if (!string.IsNullOrEmpty(loteRps.Id))
                enviarLote.id = loteRps.Id;
            else
                enviarLote.id = loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;
            // QuantidadeRps is taken from the same list used to size the array, so both describe
            // the same RPS set.
            enviarLote.QuantidadeRps = loteRps.ListaRps.Count;
            enviarLote.ListaRps = enviarListaRps;

            #endregion

            // The returned object is serialized by RecepcionarLoteRpsTxt and then signed and sent
            // by InternalRecepcionarLoteRps.
            return enviarLoteRpsEnvio;
        }

        #endregion
    }
}
