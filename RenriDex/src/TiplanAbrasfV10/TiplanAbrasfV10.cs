/*
 * Builds, signs and sends NFS-e requests to a web service proxy chosen per IBGE municipality code.
 * Each operation returns the service's reply string, or a serialized RetNfseEasy error. A text
 * batch enters through RecepcionarLoteRpsTxt and is parsed into a generic or an ABRASF-style
 * record set. That record set is mapped into an EnviarLoteRpsEnvio object and serialized to XML.
 * InternalRecepcionarLoteRps then signs the Rps entries, signs the whole lot and posts it. The
 * query and cancel methods load the certificate, build a request object, strip W3C namespaces and
 * call the matching service operation, and every failure they catch is also stored in the
 * thread-static retNfseEasy.
 */
using System;
using System.IO;
using log4net;
using RenriDex.FrameWork;
using SharedUtils;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Security.Cryptography;
using RenriDex.Entidades;
using System.Linq;
using RenriDex.Entidades.Generico;

namespace RenriDex.TiplanAbrasfV10
{
    using nsTiplanAbrasfV10;

    /// <summary>
    /// Provider implementation of the Implementacao operations. Each entry point pushes its own
    /// name onto the log4net "NDC" stack, so every log line written during the call is tagged with
    /// the chain of methods that led to it. The methods share no per-instance state. The only
    /// shared state is the static SetExpect100Continue flag and the per-thread retNfseEasy.
    /// </summary>
    internal class TiplanAbrasfV10 : Implementacao
    {
        /// <summary>
        /// Shared by every instance, with one copy per thread. Each failing call overwrites it
        /// with its own error before returning, so read it only right after the call that set it.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// Static but not thread-static, so all instances share one value. Every constructor call
        /// overwrites it from the expect100 attribute of its own municipality, so the last instance
        /// built decides the value that all of them see.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <summary>
        /// Takes the IBGE municipality code whose settings are read. Two side effects outlive the
        /// constructor: the flag below is set for every instance, and the culture of the calling
        /// thread stays en-US after construction returns.
        /// </summary>
        public TiplanAbrasfV10(string codIbgeMunicipio)
        {

            // Push returns a disposable, and the using block pops the entry when the block exits
            // by any path, including return or exception. This keeps the NDC stack balanced. The
            // same pattern wraps every method in this class.
            using (ThreadContext.Stacks["NDC"].Push("TiplanAbrasfV10"))
            {
                // The DateTime.Parse, decimal.Parse and int.Parse calls in the mapping methods use
                // the thread's current culture. Under en-US, "12.50" reads as twelve and a half
                // and dates parse in month-first order. This only affects the thread that
                // constructs the object, so calls made later on a different thread parse with that
                // thread's own culture.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                ProjetoBase.Log.Debug(String.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // bool.TryParse accepts "true" or "false" in any letter case. Any other text,
                // including an empty or null attribute value, makes it return false and writes
                // false into the out field.
                bool bResultado = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.expect100), out SetExpect100Continue);

                // The failed parse is logged as an error so that a misconfigured Municipio.config
                // entry shows up in the log. The flag is then forced to false.
                if (!bResultado)
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }


        /// <summary>
        /// Generic send path: the caller supplies batch text, not XML. RecepcionarLoteRpsTxt
        /// detects the layout from the first two characters, builds the XML and signs and posts it,
        /// so this wrapper only adds logging context.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanAbrasfV10.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }


        /// <summary>
        /// Two-step lot query. It first asks for the batch status and fetches the full lot only
        /// when the status shows that processing has finished. This avoids a lot query while the
        /// batch is still queued.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanAbrasfV10.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                // The raw status reply is kept as a string, because in the early-stage case it is
                // returned to the caller exactly as the service sent it.
                var consultaSituacao = ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo,
                    certFileNameOrThumbPrint, senha);

                // Returns the numeric status from the "Situacao" line, or -1 when no such line
                // exists.
                var situacao = ProcessarConsultaSituacao(consultaSituacao);

                // Worked cases: a reply whose status line ends in "|2" gives 2, and the status
                // reply itself is returned. A status of 3 or 4 triggers ConsultarLoteRps, and that
                // reply replaces the status reply. A -1 also satisfies <= 2, so a status reply
                // without a Situacao line, such as an error message, goes back to the caller
                // unchanged.
                return situacao <= 2 ? consultaSituacao :
                    //Consulta Lote
                    ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Turns a status reply into a number. The reply is converted to pipe-delimited text lines
        /// by ConverterXml2Txt, the first line that begins with "Situacao" is found, and its third
        /// field is parsed as an int. It is used by ConsultarLoteGenerico to choose between
        /// returning the status and fetching the lot.
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            using (ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                // An empty municipality code is passed because ConverterXml2Txt only uses it in
                // its log and error text. The conversion itself depends only on the XML.
                var txtRetorno = ConverterXml2Txt("", consulta);

                // ToCharArray splits on '\r' and '\n' separately. With "\r\n" line endings, this
                // leaves an empty entry between the two characters, which RemoveEmptyEntries
                // discards so that only real lines remain.
                string[] linhas = txtRetorno.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                // "Situacao|1|3" 
                //1-Não Recebido 
                //2-Não Processado 
                //3-Processado com erros 
                //4-Processado sem erros 
                string strSituacao = linhas.FirstOrDefault(x => x.StartsWith("Situacao"));

                // Reached when no line starts with "Situacao", for example when the reply is an
                // error message or when ConverterXml2Txt returned its own error text. The reply is
                // logged at debug level and -1 is returned, which the caller treats like an
                // unfinished batch.
                if (strSituacao == null)
                {
                    ProjetoBase.Log.Debug(string.Format("Erro no ConsultarSituacaoLoteRps {0}", consulta));
                    return -1;
                }

                var campoSituacao = strSituacao.Split("|".ToCharArray());

                // Index 2 is the third pipe-separated field: "Situacao|1|3" splits into
                // "Situacao", "1", "3" and returns 3. A line with fewer than three fields throws
                // IndexOutOfRangeException, and a non-numeric third field throws FormatException.
                // Neither exception is caught here, so it reaches the caller.
                return int.Parse(campoSituacao[2]);
            }
        }
        /// <summary>
        /// Generic cancel entry point. It forwards every argument unchanged to CancelarNfse, which
        /// builds, signs and sends the cancellation.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanAbrasfV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Makes no web service call and loads no certificate. It only returns a formatted string
        /// that echoes the municipality code and the given text.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanAbrasfV10.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                return string.Format("Método chamado TiplanAbrasfV10.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }


        /// <summary>
        /// Converts a service reply to the pipe-delimited text format. On success the text comes
        /// from ProtocoloTiplanAbrasfV10.GetProtocolo. On any exception the method logs the
        /// received XML and returns the error in the same text form, through MsgErrToStringTxt
        /// rather than as XML, so callers always receive text.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método TiplanAbrasfV10.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try
                {
                    return ProtocoloTiplanAbrasfV10.GetProtocolo(xml);
                }
                catch (Exception e)
                {
                    // The log entry includes the full received XML, so a malformed reply can be
                    // inspected from the log alone.
                    ProjetoBase.Log.Error(
                        string.Format(
                            "[TiplanV10] Erro em ws.InternalRecepcionarLoteRps()." + Environment.NewLine +
                            "--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. " + Environment.NewLine +
                            "Codigo Municipio: [{1}], " + Environment.NewLine +
                            "XML Recebido: {2}",
                            Environment.NewLine,
                            codIbgeMunicipio,
                            xml),
                        e);
                    // Stored in the thread-static field as well as returned, so code on this
                    // thread can read the last error after the call.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", e.Message);
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }


        /// <summary>
        /// XML entry point. It skips text parsing and mapping and goes straight to signing and
        /// sending, so conteudoLoteXml must already be an EnviarLoteRpsEnvio document.
        /// </summary>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método TiplanAbrasfV10.RecepcionarLoteRps(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Text entry point. It parses the batch text into a record set, maps it to an
        /// EnviarLoteRpsEnvio object and serializes that to XML, then hands the XML to
        /// InternalRecepcionarLoteRps for signing and sending. Parse failures return the parser's
        /// own error. Mapping and serialization failures return code -1037 with the last step label
        /// reached.
        /// </summary>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método TiplanAbrasfV10.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                ProjetoBase.Log.Debug("Entrando no método Webiss.Echo. Município: " + codIbgeMunicipio);

                ProjetoBase.Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");

                // Declared outside the try block so the catch can read it. Because it is passed as
                // an out argument to the Inicializar methods, each of their assignments goes
                // straight into this variable. If mapping throws midway, the catch therefore
                // reports the last step label the mapping reached.
                string posicaoCodigo = String.Empty;

                try
                {
                    var abrasf = new LoteRpsAbrasf();
                    var generico = new Lote();
                    // A batch whose text begins with "GN" (case-sensitive) is read with the
                    // generic layout, and any other text with the ABRASF layout. A null batch
                    // throws NullReferenceException here, which the catch below turns into a -1037
                    // error.
                    var envioGenerico = conteudoLoteTxt.StartsWith("GN"); // identifica layout Generico
                    posicaoCodigo = "Iniciando validação de dados.";

                    //Carrega TXT na Classe Base
                    if (envioGenerico)
                    {
                        // GerarGenerico writes its error directly into the thread-static
                        // retNfseEasy through the out argument. On failure that object is
                        // serialized and returned, and no web service call is made.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out generico, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out abrasf, out retNfseEasy))
                    {
                        return retNfseEasy.SerializeToXml();
                    }

                    //Cria Lote de Rps para envio
                    var lote = envioGenerico ? InicializarGenerico(out posicaoCodigo, generico) : InicializarAbrasf(out posicaoCodigo, abrasf);

                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    //Objeto Lote convertido para XML
                    var ms = XmlUtils.SerializeToXmlStream(lote);
                    ms.Flush();
                    // Rewinds to the start before reading. If the stream were left positioned
                    // after the written data, ReadToEnd would return an empty string and an empty
                    // lot would be signed.
                    ms.Position = 0;
                    var textReader = new StreamReader(ms);
                    var conteudoLoteXml = textReader.ReadToEnd();
                    // Closing the StreamReader also closes the stream beneath it, so the following
                    // ms.Close has nothing left to release.
                    textReader.Close();
                    ms.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";
                    // InternalRecepcionarLoteRps catches its own exceptions and returns them as
                    // serialized errors, so signing and network failures come back as a normal
                    // return value and never reach the catch below.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception e)
                {
                    // The message combines the step label with the exception text, for example
                    // "...: Valor PIS. Erro: ..." when a PIS value fails decimal.Parse.
                    string strRetorno = "(wsTiplanAbrasfV10) Erro em RecepcionarLoteRpsTxt: " + posicaoCodigo + ". Erro: " + e.Message;
                    ProjetoBase.Log.Error(strRetorno, e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", strRetorno);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Asks the service for the processing status of a batch, identified by its protocolo
        /// together with the provider's CNPJ and municipal registration. The raw service reply is
        /// returned unchanged. ConsultarLoteGenerico parses it afterwards to decide whether to
        /// fetch the lot.
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método TiplanAbrasfV10.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The third argument is true whenever the X509KeyStorageFlags app setting is
                    // non-blank. The certificate's status comes back through the out argument
                    // rather than through an exception.
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                        !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                        out situacaoCertificado);
                    // Only the SemCadeia, Vencido and Nulo statuses return an error here, as codes
                    // -1058, -1059 and -1060. Any other status that is not Ok leaves the switch,
                    // and processing continues with whatever certificate GetCertificate returned.
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.SemCadeia:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Nulo:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    // The request is built as an object and serialized, not assembled as a string,
                    // so the element names come from the request classes.
                    var consultarSituacaoLoteRpsEnvio = new ConsultarSituacaoLoteRpsEnvio();

                    consultarSituacaoLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarSituacaoLoteRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarSituacaoLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarSituacaoLoteRpsEnvio.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var consulta = XmlUtils.Serialize(consultarSituacaoLoteRpsEnvio);

                    // W3C namespace declarations that the serializer adds to the root element are
                    // removed before sending. The same step is repeated in every operation, each
                    // time with its own root element name.
                    consulta = XmlUtils.RemoverNamespaceW3C(consulta, "ConsultarSituacaoLoteRpsEnvio");

                    // The service address depends on the municipality code, so the same class
                    // serves every municipality configured for this provider.
                    var ws = WsHelper.GetWebService<wsTiplanAbrasfV10.Nfse>(codIbgeMunicipio);

                    // Attaching the certificate to the proxy makes the request present it as a TLS
                    // client certificate. This request itself is not signed.
                    ws.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TiplanAbrasfV10) ws.ConsultarSituacaoLoteRps().");
                    string resultado = ws.ConsultarSituacaoLoteRps(consulta);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarSituacaoLoteRps(): {0}{1}", Environment.NewLine, resultado));

                    return resultado;
                }
                catch (CryptographicException e)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ws.RecepcionarLoteRps().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", e.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException webException)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ws.RecepcionarLoteRps().", webException);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", webException.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ConsultarSituaçãoLoteRps", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", e.Message);
                    return retNfseEasy.SerializeToXml();

                }
            }
        }

        /// <summary>
        /// Looks up an NFS-e by the RPS it came from, using the RPS number, series and type
        /// together with the provider's identification. The certificate handling, serialization,
        /// namespace removal and service call follow the same steps as the other queries.
        /// </summary>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método TiplanAbrasfV10.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                        !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                        out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.SemCadeia:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Nulo:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }
                    var consultarNfseRpsEnvio = new ConsultarNfseRpsEnvio();

                    consultarNfseRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarNfseRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarNfseRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    consultarNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();
                    consultarNfseRpsEnvio.IdentificacaoRps.Numero = numRps;
                    consultarNfseRpsEnvio.IdentificacaoRps.Serie = serieRps;

                    try
                    {
                        // Convert.ToSByte accepts "1" as 1 and turns a null string into 0. Text
                        // such as "x" throws FormatException, and a value above 127 such as "200"
                        // throws OverflowException.
                        consultarNfseRpsEnvio.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // On that failure this method returns the plain message text, not a
                        // serialized RetNfseEasy, and it does not set the thread-static field.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var consulta = XmlUtils.Serialize(consultarNfseRpsEnvio);

                    consulta = XmlUtils.RemoverNamespaceW3C(consulta, "ConsultarNfsePorRps");

                    var ws = WsHelper.GetWebService<wsTiplanAbrasfV10.Nfse>(codIbgeMunicipio);

                    ws.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TiplanAbrasfV10) ws.ConsultarNfsePorRps().");
                    string resultado = ws.ConsultarNfsePorRps(consulta);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, resultado));

                    return resultado;
                }
                catch (CryptographicException e)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ws.ConsultarNfsePorRps().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", e.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException webException)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ws.ConsultarNfsePorRps().", webException);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", webException.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ws.ConsultarNfsePorRps().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", e.Message);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }
        /// <summary>
        /// Fetches the full result of a batch by its protocolo. The request carries the same fields
        /// as the status query but uses ConsultarLoteRpsEnvio and the ConsultarLoteRps operation.
        /// ConsultarLoteGenerico calls it only once the status is above 2.
        /// </summary>
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método TiplanAbrasfV10.ConsultarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                        !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                        out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.SemCadeia:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Nulo:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }
                    var consultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();

                    consultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarLoteRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarLoteRpsEnvio.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var consulta = XmlUtils.Serialize(consultarLoteRpsEnvio);

                    consulta = XmlUtils.RemoverNamespaceW3C(consulta, "ConsultarLoteRpsEnvio");

                    var ws = WsHelper.GetWebService<wsTiplanAbrasfV10.Nfse>(codIbgeMunicipio);

                    ws.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TiplanAbrasfV10) ws.ConsultarLoteRps().");
                    string resultado = ws.ConsultarLoteRps(consulta);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, resultado));

                    return resultado;
                }
                catch (CryptographicException e)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ws.ConsultarLoteRps().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", e.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException webException)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ws.ConsultarLoteRps().", webException);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", webException.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ws.ConsultarLoteRps().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", e.Message);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Generic NFS-e query. It forwards all thirteen arguments in the same order to
        /// ConsultarNfse.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial,
            string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario,
            string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanAbrasfV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador,
                inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Queries issued NFS-e using optional filters. Only the provider's CNPJ and municipal
        /// registration are always sent. Each other filter is added only when its key input is
        /// non-empty, so empty arguments leave the matching element out of the request.
        /// </summary>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfSe, string dataInicial,
            string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario,
            string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método TiplanAbrasfV10.ConsultarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                        !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                        out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.SemCadeia:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Nulo:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }
                    var consultarNfseEnvio = new ConsultarNfseEnvio();

                    consultarNfseEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarNfseEnvio.Prestador.Cnpj = cnpjEmissor;
                    consultarNfseEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    // Leaving the property unassigned when numNfSe is empty keeps the NFS-e number
                    // filter out of the request.
                    if (!String.IsNullOrEmpty(numNfSe)) consultarNfseEnvio.NumeroNfse = numNfSe;

                    // The emission period is sent only when both dates are given; one date on its
                    // own is ignored. ConvertUtils.StringToDate converts each date string.
                    if (!String.IsNullOrEmpty(dataInicial) && !String.IsNullOrEmpty(dataFinal))
                    {
                        consultarNfseEnvio.PeriodoEmissao = new ConsultarNfseEnvioPeriodoEmissao();
                        consultarNfseEnvio.PeriodoEmissao.DataInicial = ConvertUtils.StringToDate(dataInicial);
                        consultarNfseEnvio.PeriodoEmissao.DataFinal = ConvertUtils.StringToDate(dataFinal);
                    }

                    // The taker block depends only on cnpjTomador. If cnpjTomador is empty,
                    // inscricaoTomador is ignored even when it is filled.
                    if (!String.IsNullOrEmpty(cnpjTomador))
                    {
                        consultarNfseEnvio.Tomador = new tcIdentificacaoTomador();
                        consultarNfseEnvio.Tomador.CpfCnpj = new tcCpfCnpj();

                        consultarNfseEnvio.Tomador.CpfCnpj.Item = cnpjTomador;

                        // The dots, hyphen and slash are removed before the length is counted.
                        // "12.345.678/0001-90" becomes 14 digits, so it is tagged Cnpj, while an
                        // 11-digit CPF is tagged Cpf. The unformatted value is still the one sent
                        // in Item.
                        if (FormatarUtils.RemoveFormat(cnpjTomador, ".-/").Length > 12)
                            consultarNfseEnvio.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            consultarNfseEnvio.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                        consultarNfseEnvio.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }

                    // The intermediary block depends only on cnpjIntermediario. The registration
                    // and company name arguments are dropped when cnpjIntermediario is empty.
                    if (!String.IsNullOrEmpty(cnpjIntermediario))
                    {
                        consultarNfseEnvio.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                        consultarNfseEnvio.IntermediarioServico.CpfCnpj = new tcCpfCnpj();

                        consultarNfseEnvio.IntermediarioServico.CpfCnpj.Item = cnpjIntermediario;

                        if (FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/").Length > 12)
                            consultarNfseEnvio.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            consultarNfseEnvio.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                        consultarNfseEnvio.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                        consultarNfseEnvio.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var consulta = XmlUtils.Serialize(consultarNfseEnvio);

                    consulta = XmlUtils.RemoverNamespaceW3C(consulta, "ConsultarNfseEnvio");

                    // The query is sent unsigned. Only the certificate attached to the proxy
                    // authenticates it, unlike a cancellation, which is signed before sending.
                    ProjetoBase.Log.Debug(String.Format("Documento XML do pedido de Consulta NFS-e sem Assinatura:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(consulta)));

                    var ws = WsHelper.GetWebService<wsTiplanAbrasfV10.Nfse>(codIbgeMunicipio);

                    ws.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TiplanAbrasfV10) ws.ConsultarNfse().");
                    string resultado = ws.ConsultarNfse(consulta);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfse(): {0}{1}", Environment.NewLine, resultado));

                    return resultado;
                }
                catch (CryptographicException e)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ws.ConsultarNfse().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", e.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException webException)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ws.ConsultarNfse().", webException);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", webException.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ws.ConsultarNfse().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", e.Message);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }
        /// <summary>
        /// Builds a cancellation request for one NFS-e, signs the Pedido element with the
        /// certificate and sends the signed XML. The raw service reply is returned, or a serialized
        /// error with codes -1028, -1026 or -1036, or a certificate code.
        /// </summary>
        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método TiplanAbrasfV10.CancelarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                        !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                        out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.SemCadeia:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Nulo:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }
                    var cancelamentoNotaEnvio = new CancelarNfseEnvio();
                    cancelamentoNotaEnvio.Pedido = new tcPedidoCancelamento();
                    cancelamentoNotaEnvio.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    cancelamentoNotaEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                    cancelamentoNotaEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = cnpj;
                    cancelamentoNotaEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    cancelamentoNotaEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The municipality code must be numeric after trimming: " 1234567 " becomes
                    // 1234567. Null or non-numeric text throws, and the general catch reports it
                    // as -1036.
                    cancelamentoNotaEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());
                    cancelamentoNotaEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;

                    // Built by concatenation: CNPJ "111" and NFS-e number "42" give "Canc11142".
                    // Any formatting characters in the CNPJ are carried into the Id.
                    string idPedidoDeCancelamento = string.Format("Canc{0}{1}", cnpj, numNFSe);
                    cancelamentoNotaEnvio.Pedido.InfPedidoCancelamento.Id = idPedidoDeCancelamento;


                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var consulta = XmlUtils.Serialize(cancelamentoNotaEnvio);

                    // Namespaces are removed before signing. If they were removed after, the text
                    // sent would no longer match the signed content and the signature would not
                    // verify.
                    consulta = XmlUtils.RemoverNamespaceW3C(consulta, "CancelarNfseEnvio");

                    ProjetoBase.Log.Debug("Convertendo string para array de bytes");
                    // The signer works on a stream, so the XML string is encoded to UTF-8 bytes
                    // first.
                    MemoryStream ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(consulta));

                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                    // The path "CancelarNfseEnvio/Pedido" selects the element to sign. AssinaLote
                    // returns a new stream holding the signed document, and it is read back into a
                    // string for the service call.
                    ms = AssinaDocs.AssinaLote(ms, "CancelarNfseEnvio/Pedido", certificado);
                    var nfseCanceladaAssinada = XmlUtils.MsToString(ms);

                    ProjetoBase.Log.Debug(String.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(nfseCanceladaAssinada)));

                    var ws = WsHelper.GetWebService<wsTiplanAbrasfV10.Nfse>(codIbgeMunicipio);

                    ws.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TiplanAbrasfV10) ws.CancelarNfse().");

                    string retWs = ws.CancelarNfse(nfseCanceladaAssinada);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.CancelarNfse(): {0}{1}", Environment.NewLine, retWs));

                    return retWs;
                }
                catch (CryptographicException e)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ws.CancelarNfse().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", e.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException webException)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ws.CancelarNfse().", webException);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", webException.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ws.CancelarNfse().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", e.Message);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }
        
        /// <summary>
        /// Shared final step of both receive paths, RecepcionarLoteRps and RecepcionarLoteRpsTxt.
        /// It loads the certificate, signs the Rps entries, then signs the whole lot and posts it.
        /// It is static and uses no instance state; only the thread-static retNfseEasy is written,
        /// on failure.
        /// </summary>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método TiplanAbrasfV10.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    // Root element name of the lot. It is used by the namespace removal and as the
                    // element signed last.
                    const string tagLote = "EnviarLoteRpsEnvio";

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint,
                        senha, !String.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                        out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Ok)
                    {
                        switch (situacaoCertificado)
                        {
                            case CertificadoUtils.SituacaoCertificado.SemCadeia:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Nulo:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    ProjetoBase.Log.Debug("Certificado carregado.");

                    //Remove NamespaceW3C do lote de Rps
                    conteudoLoteXml = XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, "EnviarLoteRpsEnvio");

                    //Atualizar o XML
                    var msXmlOriginal = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    //Assinatura das RPS
                    const string tagAssinatura = "ListaRps";
                    // Each "Rps" element under "ListaRps" is signed by AssinaListaRps.
                    const string tagAssinaturaRps = "Rps";

                    // Signs the individual RPS first. The resulting stream is the input of the lot
                    // signing below.
                    var msLoteXmlRpsAssinadas = AssinaDocs.AssinaListaRps(msXmlOriginal,
                        tagAssinatura,
                        tagAssinaturaRps,
                        certificado);

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    //Assinatura do lote
                    var msLoteXmlAssinado = AssinaDocs.AssinaLote(msLoteXmlRpsAssinadas, tagLote, certificado);
                    var xmlLoteAssinado = XmlUtils.MsToString(msLoteXmlAssinado);

                    ProjetoBase.Log.Debug(String.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlLoteAssinado)));

                    var ws = WsHelper.GetWebService<wsTiplanAbrasfV10.Nfse>(codIbgeMunicipio);

                    // Besides the XML signatures, the same certificate is presented as the TLS
                    // client certificate for the call.
                    ws.ClientCertificates.Add(certificado);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (TiplanAbrasfV10) ws.RecepcionarLoteRps().");

                    string retWs = ws.RecepcionarLoteRps(xmlLoteAssinado);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.RecepcionarLoteRps(): {0}{1}", Environment.NewLine, retWs));

                    return retWs;
                }
                catch (CryptographicException e)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ws.InternalRecepcionarLoteRps().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", e.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException webException)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ws.InternalRecepcionarLoteRps().", webException);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", webException.Message);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception e)
                {
                    ProjetoBase.Log.Error("Erro em (TiplanAbrasfV10) ws.InternalRecepcionarLoteRps().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", e.Message);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Maps an ABRASF text record set onto the request object model, one tcRps per record, and
        /// then fills the lot header. Parse and convert failures are not caught here. They reach
        /// RecepcionarLoteRpsTxt, where the step label last written to posicaoCodigo identifies the
        /// field that failed.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            //Cria Lote
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            // The array is sized from the record count and filled in order by iContaRps, so
            // ListaRps ends up with one entry per record and no gaps.
            var listaRps = new tcRps[loteRpsAbrasf.ListaRps.Count];
            int iContaRps = 0;

            foreach (var dados in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (iContaRps + 1) + ".");
                //Cria RPS
                tcRps rpsReg = new tcRps();
                tcInfRps infRps = new tcInfRps();
                rpsReg.InfRps = infRps;

                //identificação do RPS - Número, Série e Tipo
                infRps.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = dados.Num,
                    Serie = dados.Serie,
                    Tipo = ConvertUtils.GetSbyte(dados.Tipo)
                };

                // A supplied Id is used as is. Otherwise the Id is built from number, series and
                // type: number "15", series "A" and type "1" give "Rps15A1".
                if (!string.IsNullOrEmpty(dados.IdRps))
                    infRps.Id = dados.IdRps;
                else
                    infRps.Id = "Rps" + dados.Num + dados.Serie + dados.Tipo;

                // Parsed with the current thread culture, which is en-US only on a thread where
                // the constructor ran. An empty or invalid date throws, and the error reports the
                // step label last set, which is "Inicia loop" on the first record.
                infRps.DataEmissao = DateTime.Parse(dados.DataEmissao);
                // The value is converted to int first and then to sbyte. A null value becomes 0,
                // and a value above 127 throws OverflowException.
                infRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(dados.NaturezaOperacao));

                posicaoCodigo = "RegimeEspecialTributacao";
                // The Specified flag follows the XmlSerializer convention: a bool property named
                // XSpecified controls whether X is written. Leaving it false keeps the element out
                // of the XML instead of sending 0.
                if (!string.IsNullOrEmpty(dados.RegimeEspecialTributacao))
                {
                    infRps.RegimeEspecialTributacao = Convert.ToSByte(dados.RegimeEspecialTributacao);
                    infRps.RegimeEspecialTributacaoSpecified = true;
                }
                string optanteSimples = dados.OptanteSimplesNacional;
                // Only an exact "S" or "1" maps to 1. Anything else, including "s", "N", empty or
                // null, maps to 2, so the element is always sent.
                infRps.OptanteSimplesNacional = (sbyte)((optanteSimples == "S" || optanteSimples == "1") ? 1 : 2); //Sim  //Não

                string incentivador = dados.IncentivadorCultural;
                infRps.IncentivadorCultural = (sbyte)((incentivador == "S" || incentivador == "1") ? 1 : 2);
                // Status is always set through GetSbyte, whether or not the source field is
                // filled.
                infRps.Status = ConvertUtils.GetSbyte(dados.Status);

                posicaoCodigo = "RpsSubstituida";
                //preenche campos relacionados a RPS Substituto   
                if (!string.IsNullOrEmpty(dados.NumSubst))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = dados.NumSubst,
                        Serie = dados.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(dados.TipoSubst)
                    };
                }

                //inicializa campos relacionados ao serviço
                infRps.Servico = new tcDadosServico
                {
                    Valores = new tcValores()
                };

                posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified flag here. When the text is empty the property is
                // simply left unassigned.
                if (!string.IsNullOrEmpty(dados.ValorServicos))
                    infRps.Servico.Valores.ValorServicos = decimal.Parse(dados.ValorServicos);

                // Each optional amount follows the same pattern: parse only when non-empty, update
                // the step label, then set the Specified flag so the element is serialized. A
                // malformed amount such as "abc" throws FormatException, and that field's label is
                // the one reported.
                if (!string.IsNullOrEmpty(dados.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infRps.Servico.Valores.ValorDeducoes = decimal.Parse(dados.ValorDeducoes);
                    infRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(dados.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infRps.Servico.Valores.ValorPis = decimal.Parse(dados.ValorPis);
                    infRps.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(dados.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infRps.Servico.Valores.ValorCofins = decimal.Parse(dados.ValorCofins);
                    infRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(dados.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infRps.Servico.Valores.ValorInss = decimal.Parse(dados.ValorInss);
                    infRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(dados.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infRps.Servico.Valores.ValorIr = decimal.Parse(dados.ValorIr);
                    infRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(dados.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infRps.Servico.Valores.ValorCsll = decimal.Parse(dados.ValorCsll);
                    infRps.Servico.Valores.ValorCsllSpecified = true;
                }

                string issRetido = dados.IssRetido;
                // Same mapping rule as the Simples Nacional flag: only "S" or "1" gives 1, and
                // every other value gives 2.
                infRps.Servico.Valores.IssRetido = (sbyte)((issRetido == "S" || issRetido == "1") ? 1 : 2); //Sim  //Não

                if (!string.IsNullOrEmpty(dados.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infRps.Servico.Valores.OutrasRetencoes = decimal.Parse(dados.OutrasRetencoes);
                    infRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(dados.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infRps.Servico.Valores.BaseCalculo = decimal.Parse(dados.BaseCalculo);
                    infRps.Servico.Valores.BaseCalculoSpecified = true;
                }

                if (!string.IsNullOrEmpty(dados.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The input is a percentage and is scaled to a fraction: "5" becomes 0.05 and
                    // "2.5" becomes 0.025.
                    infRps.Servico.Valores.Aliquota = (decimal.Parse(dados.Aliquota) * 0.01m);

                    infRps.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(dados.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(dados.ValorLiquidoNfse);
                    infRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }

                if (!string.IsNullOrEmpty(dados.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infRps.Servico.Valores.ValorIssRetido = decimal.Parse(dados.ValorIssRetido);
                    infRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!string.IsNullOrEmpty(dados.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infRps.Servico.Valores.ValorIss = decimal.Parse(dados.ValorIss);
                    infRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(dados.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infRps.Servico.Valores.DescontoCondicionado = decimal.Parse(dados.DescontoCondicionado);
                    infRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(dados.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(dados.DescontoIncondicionado);
                    infRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                // Copied even when empty, unlike CodigoTributacaoMunicipio below, which is
                // assigned only when present.
                infRps.Servico.ItemListaServico = dados.ItemListaServico;

                if (!string.IsNullOrEmpty(dados.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // Convert.ToInt32 throws FormatException for non-numeric text. The empty case
                    // is already excluded by the check above.
                    infRps.Servico.CodigoCnae = Convert.ToInt32(dados.CodigoCnae);
                    infRps.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(dados.CodigoTributacaoMunicipio))
                    infRps.Servico.CodigoTributacaoMunicipio = dados.CodigoTributacaoMunicipio;

                infRps.Servico.Discriminacao = dados.Discriminacao;

                // int.Parse is only reached for non-empty text, so an absent municipality code
                // leaves the property unassigned instead of failing.
                if (!string.IsNullOrEmpty(dados.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infRps.Servico.CodigoMunicipio = int.Parse(dados.CodigoMunicipio);
                }

                // The provider is copied into every RPS directly from the record. The lot header
                // later takes its own provider values from the record-set level.
                infRps.Prestador = new tcIdentificacaoPrestador
                {
                    Cnpj = dados.CpfCnpjPrestador,
                    InscricaoMunicipal = dados.InscricaoPrestador
                };

                // Created for every RPS, even when all taker fields are empty, so each RPS carries
                // a taker element.
                infRps.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(dados.RazaoSocialTomador))
                    infRps.Tomador.RazaoSocial = dados.RazaoSocialTomador;

                // The identification block is created when either the document number or the
                // municipal registration is present, and each of the two is then filled only if it
                // is present.
                if ((!string.IsNullOrEmpty(dados.CpfCnpjTomador)) || (!string.IsNullOrEmpty(dados.InscricaoTomador)))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();


                    if (!string.IsNullOrEmpty(dados.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = dados.CpfCnpjTomador,
                            ItemElementName = ItemChoiceType.Cpf
                        };

                        // The raw string length is compared, with no punctuation removed.
                        // "12345678901" (11 characters) stays Cpf, while "12345678000190" (14
                        // characters) becomes Cnpj.
                        if (dados.CpfCnpjTomador.Length > 11)
                            infRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    }

                    if (!string.IsNullOrEmpty(dados.InscricaoTomador))
                        infRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = dados.InscricaoTomador;
                }

                // The address block depends on the street being present. Number, complement,
                // district, city, state and postal code are all dropped when the street is empty.
                if (!string.IsNullOrEmpty(dados.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infRps.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = dados.EnderecoTomador,
                        Numero = dados.NumeroEnderecoTomador
                    };

                    if (!string.IsNullOrEmpty(dados.ComplementoTomador))
                        infRps.Tomador.Endereco.Complemento = dados.ComplementoTomador;

                    if (!string.IsNullOrEmpty(dados.BairroTomador))
                        infRps.Tomador.Endereco.Bairro = dados.BairroTomador;

                    if (!string.IsNullOrEmpty(dados.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infRps.Tomador.Endereco.CodigoMunicipio = Int32.Parse(dados.CodigoMunicipioTomador);
                        infRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    // The state is copied even when empty, unlike the neighbouring address fields.
                    infRps.Tomador.Endereco.Uf = dados.UfTomador;

                    if (!string.IsNullOrEmpty(dados.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        // Int32.Parse needs digits only. A postal code written with a hyphen
                        // throws, and the step label "Cep do Tomador" is reported.
                        infRps.Tomador.Endereco.Cep = Int32.Parse(dados.CepTomador);
                        infRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                // Contact is created when either the email or the phone is present, and each is
                // assigned only when filled.
                if ((!string.IsNullOrEmpty(dados.EmailTomador)) || (!string.IsNullOrEmpty(dados.TelefoneTomador)))
                {
                    infRps.Tomador.Contato = new tcContato();

                    if (!string.IsNullOrEmpty(dados.EmailTomador))
                        infRps.Tomador.Contato.Email = dados.EmailTomador;

                    if (!string.IsNullOrEmpty(dados.TelefoneTomador))
                        infRps.Tomador.Contato.Telefone = dados.TelefoneTomador;
                }

                // Any one of the three intermediary fields creates the block. CPF and CNPJ are
                // told apart with the same raw-length rule as for the taker.
                if (!string.IsNullOrEmpty(dados.RazaoSocialIntermediario) ||
                    (!string.IsNullOrEmpty(dados.InscricaoIntermediario)) ||
                    (!string.IsNullOrEmpty(dados.CpfCnpjIntermediario)))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();

                    if (!string.IsNullOrEmpty(dados.RazaoSocialIntermediario))
                        infRps.IntermediarioServico.RazaoSocial = dados.RazaoSocialIntermediario;

                    if (!string.IsNullOrEmpty(dados.InscricaoIntermediario))
                        infRps.IntermediarioServico.InscricaoMunicipal = dados.InscricaoIntermediario;

                    if (!string.IsNullOrEmpty(dados.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj
                        {
                            Item = dados.CpfCnpjIntermediario,
                            ItemElementName = ItemChoiceType.Cpf
                        };

                        if (dados.CpfCnpjIntermediario.Length > 11)
                            infRps.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    }
                }
                // The construction block depends on the site code. An ART number given without a
                // site code is dropped.
                if (!string.IsNullOrEmpty(dados.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infRps.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = dados.CCArt,
                        CodigoObra = dados.CCCodigoObra
                    };
                }

                // The counter advances only after a record is fully mapped, so an exception leaves
                // the remaining array slots null. The whole lot is then discarded by the caller's
                // catch.
                listaRps[iContaRps] = rpsReg;
                iContaRps += 1;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            var retEnvio = new EnviarLoteRpsEnvio();
            // Lote
            var loteRps = new tcLoteRps();

            retEnvio.LoteRps = loteRps;

            // Lot-level provider data comes from the record set, not from the individual RPS.
            loteRps.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            loteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            loteRps.NumeroLote = loteRpsAbrasf.NumLote;
            // Fallback Id: CNPJ "123", registration "456" and lot "7" give "Lote1234567". Any
            // formatting characters in the inputs are kept.
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                loteRps.Id = loteRpsAbrasf.IdLote;
            else
                loteRps.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;
            // The count matches the array length built above, since both come from ListaRps.Count.
            loteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            loteRps.ListaRps = listaRps;
            return retEnvio;
        }
        /// <summary>
        /// Same mapping as InicializarAbrasf, but reading the generic layout. Amounts come from
        /// dados.Valores, party data from the nested Prestador, Tomador and Intermediario objects,
        /// and the lot header from the Remetente fields. Each nested object is dereferenced without
        /// a null check, so a missing one throws NullReferenceException, which is reported with the
        /// step label last set.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            //Cria Lote
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            var listaRps = new tcRps[loteRps.ListaRps.Count];
            int iContaRps = 0;

            foreach (var dados in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (iContaRps + 1) + ".");
                //Cria RPS
                var rpsReg = new tcRps();
                var infRps = new tcInfRps();
                rpsReg.InfRps = infRps;
                //identificação do RPS - Número, Série e Tipo
                infRps.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = dados.Numero,
                    Serie = dados.Serie,
                    Tipo = ConvertUtils.GetSbyte(dados.Tipo)
                };

                // An empty Id falls back to "Rps" plus number, series and type, exactly as in the
                // ABRASF mapper.
                if (!string.IsNullOrEmpty(dados.Id))
                    infRps.Id = dados.Id;
                else
                    infRps.Id = "Rps" + dados.Numero + dados.Serie + dados.Tipo;

                infRps.DataEmissao = DateTime.Parse(dados.DataEmissao);
                // The operation nature comes from NaturezaOperacaoExigibilidadeIss. Null becomes
                // 0, and a value above 127 throws OverflowException.
                infRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(dados.NaturezaOperacaoExigibilidadeIss));

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(dados.RegimeEspecialTributacao))
                {
                    infRps.RegimeEspecialTributacao = Convert.ToSByte(dados.RegimeEspecialTributacao);
                    infRps.RegimeEspecialTributacaoSpecified = true;
                }
                string optanteSimples = dados.OptanteSimplesNacional;
                // Only an exact "S" or "1" gives 1, and every other value gives 2, the same rule
                // as the ABRASF mapper.
                infRps.OptanteSimplesNacional = (sbyte)(optanteSimples == "S" || optanteSimples == "1" ? 1 : 2); //Sim  //Não

                string incentivador = dados.IncentivadorCulturalFiscal;
                infRps.IncentivadorCultural = (sbyte)(incentivador == "S" || incentivador == "1" ? 1 : 2);
                infRps.Status = ConvertUtils.GetSbyte(dados.Status);

                posicaoCodigo = "RpsSubstituida";
                //preenche campos relacionados a RPS Substituto   
                if (!string.IsNullOrEmpty(dados.NumSubstituido))
                    infRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = dados.NumSubstituido,
                        Serie = dados.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(dados.TipoSubstituido)
                    };

                //inicializa campos relacionados ao serviço
                infRps.Servico = new tcDadosServico
                {
                    Valores = new tcValores()
                };

                posicaoCodigo = "Valor Serviços";
                // dados.Valores is read for every amount without a null check. A record without a
                // Valores object fails here with the label "Valor Serviços".
                if (!string.IsNullOrEmpty(dados.Valores.ValorServicos))
                    infRps.Servico.Valores.ValorServicos = decimal.Parse(dados.Valores.ValorServicos);

                if (!string.IsNullOrEmpty(dados.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infRps.Servico.Valores.ValorDeducoes = decimal.Parse(dados.Valores.ValorDeducoes);
                    infRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(dados.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infRps.Servico.Valores.ValorPis = decimal.Parse(dados.Valores.ValorPis);
                    infRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(dados.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infRps.Servico.Valores.ValorCofins = decimal.Parse(dados.Valores.ValorCofins);
                    infRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(dados.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infRps.Servico.Valores.ValorInss = decimal.Parse(dados.Valores.ValorInss);
                    infRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(dados.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infRps.Servico.Valores.ValorIr = decimal.Parse(dados.Valores.ValorIr);
                    infRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(dados.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infRps.Servico.Valores.ValorCsll = decimal.Parse(dados.Valores.ValorCsll);
                    infRps.Servico.Valores.ValorCsllSpecified = true;
                }

                string issRetido = dados.IssRetido;
                // IssRetido is read from the record itself, not from dados.Valores, unlike the
                // amounts around it.
                infRps.Servico.Valores.IssRetido = (sbyte)(issRetido == "S" || issRetido == "1" ? 1 : 2); //Sim  //Não

                if (!string.IsNullOrEmpty(dados.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infRps.Servico.Valores.OutrasRetencoes = decimal.Parse(dados.Valores.OutrasRetencoes);
                    infRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(dados.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infRps.Servico.Valores.BaseCalculo = decimal.Parse(dados.Valores.BaseCalculo);
                    infRps.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!string.IsNullOrEmpty(dados.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The same percentage scaling applies: "5" gives 0.05.
                    infRps.Servico.Valores.Aliquota = (decimal.Parse(dados.Valores.Aliquota) * 0.01m);

                    infRps.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(dados.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(dados.Valores.ValorLiquidoNfse);
                    infRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!string.IsNullOrEmpty(dados.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infRps.Servico.Valores.ValorIssRetido = decimal.Parse(dados.Valores.ValorIssRetido);
                    infRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!string.IsNullOrEmpty(dados.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infRps.Servico.Valores.ValorIss = decimal.Parse(dados.Valores.ValorIss);
                    infRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(dados.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infRps.Servico.Valores.DescontoCondicionado = decimal.Parse(dados.Valores.DescontoCondicionado);
                    infRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(dados.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(dados.Valores.DescontoIncondicionado);
                    infRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                infRps.Servico.ItemListaServico = dados.ItemListaServico;

                if (!string.IsNullOrEmpty(dados.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infRps.Servico.CodigoCnae = Convert.ToInt32(dados.CodigoCnae);
                    infRps.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(dados.CodigoTributacaoMunicipio))
                    infRps.Servico.CodigoTributacaoMunicipio = dados.CodigoTributacaoMunicipio;

                infRps.Servico.Discriminacao = dados.Discriminacao;

                if (!string.IsNullOrEmpty(dados.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infRps.Servico.CodigoMunicipio = int.Parse(dados.CodigoMunicipio);
                }

                // The provider's CPF/CNPJ goes into Cnpj unchanged. No CPF/CNPJ distinction is
                // made for the provider, in this mapper or in the ABRASF one.
                infRps.Prestador = new tcIdentificacaoPrestador
                {
                    Cnpj = dados.Prestador.CpfCnpjPrestador,
                    InscricaoMunicipal = dados.Prestador.InscricaoMunicipalPrestador
                };

                infRps.Tomador = new tcDadosTomador();
                if (!string.IsNullOrEmpty(dados.Tomador.RazaoSocialTomador))
                    infRps.Tomador.RazaoSocial = dados.Tomador.RazaoSocialTomador;

                if ((!string.IsNullOrEmpty(dados.Tomador.CpfCnpjTomador)) || (!string.IsNullOrEmpty(dados.Tomador.InscricaoMunicipalTomador)))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(dados.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = dados.Tomador.CpfCnpjTomador,
                            ItemElementName = ItemChoiceType.Cpf
                        };

                        // The raw length rule is the same: more than 11 characters is tagged Cnpj.
                        if (dados.Tomador.CpfCnpjTomador.Length > 11)
                            infRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    }
                    if (!string.IsNullOrEmpty(dados.Tomador.InscricaoMunicipalTomador))
                        infRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = dados.Tomador.InscricaoMunicipalTomador;
                }
                if (!string.IsNullOrEmpty(dados.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infRps.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = dados.Tomador.EnderecoTomador,
                        Numero = dados.Tomador.NumeroEnderecoTomador
                    };

                    if (!string.IsNullOrEmpty(dados.Tomador.ComplementoTomador))
                        infRps.Tomador.Endereco.Complemento = dados.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(dados.Tomador.BairroTomador))
                        infRps.Tomador.Endereco.Bairro = dados.Tomador.BairroTomador;

                    if (!string.IsNullOrEmpty(dados.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infRps.Tomador.Endereco.CodigoMunicipio = Int32.Parse(dados.Tomador.CodigoMunicipioTomador);
                        infRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infRps.Tomador.Endereco.Uf = dados.Tomador.UfTomador;

                    if (!string.IsNullOrEmpty(dados.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infRps.Tomador.Endereco.Cep = Int32.Parse(dados.Tomador.CepTomador);
                        infRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                // The phone comes from TelefoneCompletoTomador, and either it or the email is
                // enough to create the contact block.
                if ((!string.IsNullOrEmpty(dados.Tomador.EmailTomador)) ||
                    (!string.IsNullOrEmpty(dados.Tomador.TelefoneCompletoTomador)))
                {
                    infRps.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(dados.Tomador.EmailTomador))
                        infRps.Tomador.Contato.Email = dados.Tomador.EmailTomador;
                    if (!string.IsNullOrEmpty(dados.Tomador.TelefoneCompletoTomador))
                        infRps.Tomador.Contato.Telefone = dados.Tomador.TelefoneCompletoTomador;
                }

                // dados.Intermediario must exist even when no intermediary is meant, because its
                // properties are read to decide whether the block is needed.
                if ((!string.IsNullOrEmpty(dados.Intermediario.RazaoSocial)) ||
                   (!string.IsNullOrEmpty(dados.Intermediario.Inscricao)) ||
                   (!string.IsNullOrEmpty(dados.Intermediario.CpfCnpj)))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();

                    if (!string.IsNullOrEmpty(dados.Intermediario.RazaoSocial))
                        infRps.IntermediarioServico.RazaoSocial = dados.Intermediario.RazaoSocial;
                    if (!string.IsNullOrEmpty(dados.Intermediario.Inscricao))
                        infRps.IntermediarioServico.InscricaoMunicipal = dados.Intermediario.Inscricao;

                    if (!string.IsNullOrEmpty(dados.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj
                        {
                            Item = dados.Intermediario.CpfCnpj,
                            ItemElementName = ItemChoiceType.Cpf
                        };

                        if (dados.Intermediario.CpfCnpj.Length > 11)
                            infRps.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    }
                }
                // An ART number without a site code is dropped here too.
                if (!string.IsNullOrEmpty(dados.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infRps.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = dados.CcArt,
                        CodigoObra = dados.CcCodigoObra
                    };
                }
                listaRps[iContaRps] = rpsReg;
                iContaRps += 1;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            var retEnvio = new EnviarLoteRpsEnvio();
            // Lote
            var lote = new tcLoteRps();

            retEnvio.LoteRps = lote;
            // The lot header uses the sender's (Remetente) CNPJ and registration, which can differ
            // from the provider stored in each RPS.
            lote.Cnpj = loteRps.CpfCnpjRemetente;
            lote.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            lote.NumeroLote = loteRps.Numero;
            // Fallback Id: sender "123", registration "456" and lot "7" give "Lote1234567".
            if (!string.IsNullOrEmpty(loteRps.Id))
                lote.Id = loteRps.Id;
            else
                lote.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;
            lote.QuantidadeRps = loteRps.ListaRps.Count;
            lote.ListaRps = listaRps;
            return retEnvio;
        }
    }
}
