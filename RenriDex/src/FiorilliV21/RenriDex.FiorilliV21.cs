/*
 * Turns NFS-e requests into calls on a municipal web service client. Text lots are parsed by
 * TabelaDados, mapped by InicializarAbrasf or InicializarGenerico into an
 * EnviarLoteRpsSincronoEnvio object graph, serialized to XML and passed to the Internal methods.
 * Those methods load a certificate, sign the XML, rebuild the request object from the signed text
 * and post it. Query and cancel methods build their request objects directly but use the same
 * pattern: override validation, load the certificate, post, then restore. The constructor stores a
 * shared Expect100Continue flag that every call reads, and failures come back as serialized
 * RetNfseEasy text rather than exceptions.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using log4net;
using RenriDex.Entidades;
using RenriDex.FrameWork;
using RenriDex.wsFiorilliV21;
using SharedUtils;
using nsFiorilliV21;

namespace RenriDex.FiorilliV21 {
    /// <summary>
    /// Implementacao override for one provider. The constructor takes the municipality code, and
    /// every request method takes the code again so WsHelper can resolve the endpoint. Signing and
    /// posting live only in the two private static Internal methods, which both the XML and the
    /// text entry points call. A change to signing therefore affects both input styles at once.
    /// </summary>
    internal class FiorilliV21 : Implementacao {
        #region Propriedades internas

        /// <summary>
        /// Fixed schema version that InicializarAbrasf and InicializarGenerico copy into
        /// tcLoteRps.versao, so every lot built from text declares 2.01 whatever the municipality.
        /// </summary>
        internal static string VersaoSchema {
            get { return "2.01"; }
        }
        /// <summary>
        /// Holds the RetNfseEasy last built on the current thread. ThreadStatic gives each thread
        /// its own copy, so concurrent requests on different threads do not overwrite each other's
        /// error object. Each method here assigns it before reading it, either directly or through
        /// the out arguments of TabelaDados.GerarGenerico and GerarAbrasf.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;

        /// <summary>
        /// Plain static, not per-thread. Every constructor call writes it, so all threads pass the
        /// value from the most recently constructed instance to
        /// EasySslValidator.OverrideValidation. It stays false until a constructor runs.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        #endregion

        #region Construtor

        /// <summary>
        /// Reads the municipality's Expect100Continue attribute from its configuration and parses
        /// it into the shared static flag. It also switches the constructing thread to en-US, and
        /// the later DateTime.Parse and decimal.Parse calls depend on that culture when they run on
        /// this thread. Under en-US, 1234.56 reads the dot as the decimal separator.
        /// </summary>
        public FiorilliV21(string codIbgeMunicipio) {
            // Pushes a log4net nested diagnostic context label for the length of the block, so log
            // lines written inside carry it. Disposing the returned scope pops the label, so it is
            // removed even when an exception escapes. The request methods below follow the same
            // pattern with their own names.
            using (ThreadContext.Stacks["NDC"].Push("FiorilliV21")) {
                //Formatando a thread Atual na cultura correta para evitar problemas ao converter datas.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                //Checando se deverá chamar o SetExpect100Continue(true) antes das chamadas nas quais devem ser assinadas
                //essa verificação é necessária para os provedores que usam Apache, pois o mesmo por default responde 403 caso essa chamada seja feita.
                var valor = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100Continue);
                // bool.TryParse writes straight into the static field through the out argument. It
                // accepts only true or false, in any letter case and ignoring surrounding spaces.
                // Values such as 1, yes, an empty string or null leave the flag false and take the
                // error branch.
                var parsed = bool.TryParse(valor, out SetExpect100Continue);
                if (!parsed) {
                    SetExpect100Continue = false;
                    Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        #endregion

        #region ECHO

        /// <summary>
        /// Diagnostic round trip: returns the municipality code and the given text in a formatted
        /// message. It loads no certificate and contacts no web service, so it shows only that the
        /// provider can be constructed and called.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto) {
            using (ThreadContext.Stacks["NDC"].Push("Echo")) {
                Log.Debug(string.Format("Entrando no método FiorilliV21.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                return string.Format("Método chamado FiorilliV21.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        #endregion

        #region Protocolos

        /// <summary>
        /// Função usada em conjunto com o método RecepcionarLoteRps que por sua vez envia um protocolo.
        /// Método está descontinuado, mas é usado ainda pelo EmiteNota 4.8, pois ele envia um XML.
        /// Enquanto houverem clientes em que o EN_48 não tenha sido atualizado para a versão 4.9 o mesmo não poderá ser removido.
        /// Função converte o XML para o txt para retornar ao EN_48 o mesmo endereço COM+ para conversão.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml) {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt")) {
                Log.Debug(string.Format("Entrando no método FiorilliV21.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try {
                    // Parsing is delegated to GetProtocolo. Any exception it throws, such as one
                    // from malformed XML, is logged together with the full received XML and the
                    // municipality code, then turned into error -1031.
                    return ProtocoloFiorilliV21.GetProtocolo(xml);
                } catch (Exception ex) {
                    Log.Error(string.Format("[FiorilliV21] Erro em ws.ConverterXml2Txt().{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}Codigo Municipio: [{1}], {0}XML Recebido: {2}", Environment.NewLine, codIbgeMunicipio, xml), ex);
                    var stackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", stackTrace);
                    // Unlike the other methods, this one returns the failure through
                    // MsgErrToStringTxt instead of SerializeToXml, so the caller of this
                    // conversion receives the error as text rather than XML.
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        #endregion

        #region RecepcionarLoteRps

        /// <summary>
        /// Primeiro método que deve ser chamado para o envio do lote de Rps. O lote será assinado e será retornado um recibo para consultar posteriormente.
        /// </summary>
        /// <param name="conteudoLoteXml">Segue o formato de acordo com o schema disponibilizado pela prefeitura.</param>
        /// <param name="certFileNameOrThumbPrint">Conteúdo Base64 do arquivo pfx, caminho+nome do arquivo pfx ou ThumbPrint  do certificado (todas as letras ou chars tem que estar em lowercase).</param>
        /// <param name="senhaCert">Senha do arquivo pfx, caso seja acesso pelo repositório, manter a senha vazia.</param>
        /// <param name="usuario">Usuário para acessar o WS da prefeitura.</param>
        /// <param name="senha">Senha para acessar o WS da prefeitura.</param>
        /// <returns>Resultado da conexão.</returns>
        internal override string RecepcionarLoteRpsFiorilli(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha) {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsFiorilli")) {
                Log.Debug(string.Format("Entrando no método FiorilliV21.RecepcionarLoteRpsFiorilli(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // The XML entry point does no parsing or mapping of its own; the lot is signed and
                // posted as received. It must therefore already have the
                // EnviarLoteRpsSincronoEnvio root with a ListaRps node and Rps children that the
                // signing step in InternalRecepcionarLoteRpsFiorilli addresses by name.
                return InternalRecepcionarLoteRpsFiorilli(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senhaCert, usuario, senha);
            }
        }

        /// <summary>
        /// Método destinado para o recepcionamento do lote com uma string de parâmetros txt.
        /// </summary>
        /// <param name="conteudoLoteTxt">Segue o formato de acordo com o schema disponibilizado pela prefeitura.</param>
        /// <param name="certFileNameOrThumbPrint">Conteúdo Base64 do arquivo pfx, caminho+nome do arquivo pfx ou ThumbPrint  do certificado (todas as letras ou chars tem que estar em lowercase).</param>
        /// <param name="senhaCert">Senha do arquivo pfx, caso seja acesso pelo repositório, manter a senha vazia.</param>
        /// <param name="usuario">Usuário para acessar o WS da prefeitura.</param>
        /// <param name="senha">Senha para acessar o WS da prefeitura.</param>
        /// <returns>Resultado da conexão.</returns>
        internal override string RecepcionarLoteRpsTxtFiorilli(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha) {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtFiorilli")) {
                Log.Debug(string.Format("Entrando no método FiorilliV21.RecepcionarLoteRpsTxtFiorilli(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                // Records the current step for the catch block's log. InicializarAbrasf and
                // InicializarGenerico write to this variable through their out parameter, which is
                // passed by reference, so after a parse error it holds the last field label
                // reached. For example, it holds Valor ISS when that amount is not a number.
                var posicaoCodigo = string.Empty;
                try {
                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteRps = new RenriDex.Entidades.Generico.Lote();
                    // Text starting with GN is treated as the generic layout and parsed into
                    // Entidades.Generico.Lote; anything else goes to the Abrasf parser. This
                    // StartsWith is case-sensitive, so gn or a leading space selects the Abrasf
                    // path. A null text throws NullReferenceException, which the catch below
                    // reports as -1020.
                    var schemaGenerico = conteudoLoteTxt.StartsWith("GN");
                    posicaoCodigo = "Iniciando validação de dados.";
                    if (schemaGenerico) {
                        // Each parser returns false on invalid input and puts its error into
                        // retNfseEasy through the out argument. That error is serialized and
                        // returned at once, so no certificate is loaded and nothing is posted for
                        // text that fails validation.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out retNfseEasy)) {
                            return retNfseEasy.SerializeToXml();
                        }
                    } else {
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy)) {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    // Only the lot object matching the detected layout is used; the other, created
                    // above with its default constructor, is ignored. Both builders return an
                    // EnviarLoteRpsSincronoEnvio, so the serialization and posting below are the
                    // same for either layout.
                    var tcLoteXml = schemaGenerico ? InicializarGenerico(out posicaoCodigo, loteRps) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    //Gerando o string do lote a partir da classe mapeada.           
                    Log.Debug("Inicia serialização do lote.");
                    // The object graph is serialized to a stream and read back as a string because
                    // the Internal method signs text, not objects. Flush writes out any buffered
                    // bytes and Position = 0 rewinds the stream, so ReadToEnd returns the whole
                    // document wherever serialization left the position.
                    using (var xmlStream = XmlUtils.SerializeToXmlStream(tcLoteXml)) {
                        xmlStream.Flush();
                        xmlStream.Position = 0;
                        var streamReader = new StreamReader(xmlStream);
                        var xmlSerializado = streamReader.ReadToEnd();
                        streamReader.Close();
                        xmlStream.Close();
                        Log.Debug("Executando chamada do método para envio do lote.");
                        posicaoCodigo = "Executando chamada do método para envio do lote.";
                        // The Internal method catches its own exceptions and returns them
                        // serialized. From this call on, failures arrive as an ordinary return
                        // value and do not reach the catch below.
                        return InternalRecepcionarLoteRpsFiorilli(codIbgeMunicipio, xmlSerializado, certFileNameOrThumbPrint, senhaCert, usuario, senha);
                    }
                } catch (Exception ex) {
                    // Reached on parse or mapping failures, such as a bad date or amount. Only
                    // ex.Message goes into the -1020 response; the step held in posicaoCodigo and
                    // the full exception go only to the log.
                    Log.Error(string.Format("Erro em RecepcionarLoteRpsTxtFiorilli:[{0}]", posicaoCodigo), ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", ex.Message);
                    return retNfseEasy.SerializeToXml();
                } 
            }
        }

        #endregion

        #region GerarNfse

        /// <summary>
        /// XML entry point for single-RPS emission. The document is passed unchanged to
        /// InternalGerarNfseFiorilli, which signs the GerarNfseEnvio/Rps node, so the text must
        /// already have that root and child.
        /// </summary>
        internal override string GerarNfseFiorilli(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha) {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseFiorilli")) {
                Log.Debug(string.Format("Entrando no método FiorilliV21.GerarNfseV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                return InternalGerarNfseFiorilli(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senhaCert, usuario, senha);
            }
        }

        /// <summary>
        /// Text entry point for single-RPS emission. It parses and maps the text exactly as
        /// RecepcionarLoteRpsTxtFiorilli does and builds a whole lot, then keeps only the first RPS
        /// and wraps it in GerarNfseEnvio. Any further RPS in the text are mapped and validated but
        /// not sent. An empty list makes First throw InvalidOperationException, which is reported
        /// as -1020.
        /// </summary>
        internal override string GerarNfseTxtFiorilli(string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha) {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseTxtFiorilli")) {
                Log.Debug(string.Format("Entrando no método FiorilliV21.GerarNfseTxtFiorilli(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                var posicaoCodigo = string.Empty;
                try {
                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteRps = new RenriDex.Entidades.Generico.Lote();
                    var schemaGenerico = conteudoRpsTxt.StartsWith("GN");
                    posicaoCodigo = "Iniciando validação de dados.";
                    if (schemaGenerico) {
                        if (!TabelaDados.GerarGenerico(conteudoRpsTxt, out loteRps, out retNfseEasy)) {
                            return retNfseEasy.SerializeToXml();
                        }
                    } else {
                        if (!TabelaDados.GerarAbrasf(conteudoRpsTxt, out loteRpsAbrasf, out retNfseEasy)) {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    // The lot-level fields the builders set, such as Id, NumeroLote and
                    // QuantidadeRps, are dropped with the lot; only the first RPS object is reused
                    // in the envelope below.
                    var tcLoteXml = schemaGenerico ? InicializarGenerico(out posicaoCodigo, loteRps) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    //Filtrando o lote para gerar apenas um Rps. (A estrutura era preparada para lote, mas deve ser enviado um Rps por Ws, independente se for soneto ou outro provedor).
                    var gerarNfseEnvio = new GerarNfseEnvio() {
                        Rps = tcLoteXml.LoteRps.ListaRps.First()
                    };

                    //Gerando o string do lote a partir da classe mapeada.           
                    Log.Debug("Inicia serialização do Rps.");
                    // Uses the same serialize, rewind and read sequence as the lot path, applied
                    // to the single-RPS envelope so that InternalGerarNfseFiorilli receives text
                    // it can sign.
                    using (var xmlStream = XmlUtils.SerializeToXmlStream(gerarNfseEnvio)) {
                        xmlStream.Flush();
                        xmlStream.Position = 0;
                        var streamReader = new StreamReader(xmlStream);
                        var xmlSerializado = streamReader.ReadToEnd();
                        streamReader.Close();
                        xmlStream.Close();
                        Log.Debug("Executando chamada do método para envio do Rps.");
                        posicaoCodigo = "Executando chamada do método para envio do Rps.";
                        return InternalGerarNfseFiorilli(codIbgeMunicipio, xmlSerializado, certFileNameOrThumbPrint, senhaCert, usuario, senha);
                    }
                } catch (Exception ex) {
                    // Unlike the lot path, this handler returns the full message and stack trace
                    // with the failing step appended. The caller can then see which field label
                    // was reached, for example IssRetido when that flag is missing from the text.
                    var stackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    stackTrace += "Erro em GerarNfseTxtFiorilli: " + posicaoCodigo;
                    Log.Error("Erro em (FiorilliV21) ws.ConsultarLoteRpsV2().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", stackTrace);
                    return retNfseEasy.SerializeToXml();
                } 
            }
        }

        #endregion

        #region Consultar

        /// <summary>
        /// Queries the processing result of a lot by its protocol. The request object is built
        /// directly from the parameters and is not signed; the certificate is only attached to the
        /// client connection. Validation is overridden at the start and restored in finally, which
        /// also runs on the early certificate returns and on exceptions.
        /// </summary>
        internal override string ConsultarLoteRpsFiorilli(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha) {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsFiorilli")) {
                Log.Debug(string.Format("Entrando no método FiorilliV21.ConsultarLoteRpsFiorilli(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try {
                    // Validação de certificado.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The third argument is true whenever the X509KeyStorageFlags setting holds
                    // any non-blank text; the setting's value itself is not read here. The load
                    // status comes back separately through the out argument, and certVal is used
                    // only after the status check below.
                    X509Certificate2 certVal = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senhaCert, !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    // Maps the three known failure states to the fixed codes -1058, -1059 and
                    // -1060. Each is returned as serialized XML before any request object is built
                    // or posted.
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Sucesso) {
                        switch (situacaoCertificado) {
                            case CertificadoUtils.SituacaoCertificado.SemCadeiaCompleta:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Nulo:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    var consultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
                    consultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarLoteRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
                    consultarLoteRpsEnvio.Prestador.CpfCnpj.Item = cnpj;
                    // Chooses the Cpf or Cnpj element by digit count after stripping dots, dashes
                    // and slashes. 12.345.678/0001-90 becomes 14 digits and is sent as Cnpj;
                    // 123.456.789-09 becomes 11 and is sent as Cpf. The unstripped string is what
                    // goes into Item.
                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        consultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        consultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                    consultarLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarLoteRpsEnvio.Protocolo = protocolo;
                    //Serializar o documento a ser enviado.
                    Log.Debug("Serializando o objeto para consulta");
                    // This serialized copy is only written to the debug log; the web service call
                    // below receives the object itself.
                    var conteudoXml = XmlUtils.Serialize(consultarLoteRpsEnvio);
                    Log.Debug(string.Format("Objeto ConsultaLote serializado: {0}", conteudoXml));

                    // POST no endereço do WebService
                    Log.Debug("Iniciando chamada ao Web Service (FiorilliV21) ws.ConsultarLoteRpsV2().");
                    // The endpoint is resolved from the municipality code on every call. The
                    // loaded certificate is added to the client's ClientCertificates for the
                    // connection, while usuario and senha travel as separate call arguments.
                    var issWeb = WsHelper.GetWebService<IssWebWS>(codIbgeMunicipio);
                    issWeb.ClientCertificates.Add(certVal);
                    var respostaXml = issWeb.consultarLoteRps(consultarLoteRpsEnvio, usuario, senha);
                    // The typed response is serialized back to XML text, so success and the
                    // RetNfseEasy error path both hand the caller a string.
                    var retorno = XmlUtils.Serialize(respostaXml);
                    Log.Debug(string.Format("Retorno do ws.ConsultarLoteRpsV2(): {0}{1}", Environment.NewLine, retorno));

                    // Retorna Lista de NFSe
                    return retorno;
                } catch (Exception ex) {
                    // Any failure after the certificate step ends here, such as a network error or
                    // a fault returned by the service. It becomes -1015 with the message and stack
                    // trace attached.
                    string stackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (FiorilliV21) ws.ConsultarLoteRpsV2().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", stackTrace);
                    return retNfseEasy.SerializeToXml();
                } finally {
                    // Restores what OverrideValidation changed. Because this is a finally block,
                    // it runs on every exit path, including the certificate returns inside the
                    // try.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Looks up an issued NFS-e by the number, series and type of the RPS that produced it. It
        /// uses the same unsigned request, certificate attachment and override-then-restore pattern
        /// as ConsultarLoteRpsFiorilli.
        /// </summary>
        internal override string ConsultarNfsePorRpsFiorilli(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha) {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsFiorilli")) {
                Log.Debug(string.Format("Entrando no método FiorilliV21.ConsultarNfsePorRpsFiorilli(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try {
                    // Validação de certificado.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certVal = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senhaCert, !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Sucesso) {
                        switch (situacaoCertificado) {
                            case CertificadoUtils.SituacaoCertificado.SemCadeiaCompleta:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Nulo:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    var consultarNfseRpsEnvio = new ConsultarNfseRpsEnvio();
                    consultarNfseRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarNfseRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
                    consultarNfseRpsEnvio.Prestador.CpfCnpj.Item = cnpj;
                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        consultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        consultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                    consultarNfseRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();
                    consultarNfseRpsEnvio.IdentificacaoRps.Numero = numRps;
                    consultarNfseRpsEnvio.IdentificacaoRps.Serie = serieRps;
                    // tipoRps must be an integer string in the sbyte range -128 to 127, for
                    // example 1. A non-numeric value throws FormatException and a value such as
                    // 200 throws OverflowException; both are reported as -1015. A null string
                    // converts to 0.
                    consultarNfseRpsEnvio.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    //Serializar o documento a ser enviado.
                    Log.Debug("Serializando o objeto para consulta");
                    var conteudoXml = XmlUtils.Serialize(consultarNfseRpsEnvio);

                    // POST no endereço do WebService
                    Log.Debug("Iniciando chamada ao Web Service (FiorilliV21) ws.ConsultarNfsePorRpsFiorilli().");
                    var issWeb = WsHelper.GetWebService<IssWebWS>(codIbgeMunicipio);
                    issWeb.ClientCertificates.Add(certVal);
                    var respostaXml = issWeb.consultarNfsePorRps(consultarNfseRpsEnvio, usuario, senha);
                    var retorno = XmlUtils.Serialize(respostaXml);
                    Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRpsFiorilli(): {0}{1}", Environment.NewLine, retorno));

                    // Retorna Lista de NFSe
                    return retorno;
                } catch (Exception ex) {
                    string stackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (FiorilliV21) ConsultarNfsePorRpsFiorilli().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", stackTrace);
                    return retNfseEasy.SerializeToXml();
                } finally {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion
       
        #region Cancelar

        /// <summary>
        /// Cancels an issued NFS-e. Unlike the queries, this request is signed. The object is built
        /// and serialized, the certificate is loaded, the CancelarNfseEnvio/Pedido node is signed,
        /// and the signed text is parsed back into the object that is posted. Validation is
        /// overridden before the build and restored in finally.
        /// </summary>
        internal override string CancelarNfseFiorilli(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha) {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseFiorilli")) {
                Log.Debug(string.Format("Entrando no método FiorilliV21.CancelarNfseFiorilli(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try {
                    // Validação de certificado.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Criando a estrutura do Xml.
                    var cancelarNfseEnvio = new CancelarNfseEnvio();
                    cancelarNfseEnvio.Pedido = new tcPedidoCancelamento();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = cnpj;
                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The municipality code is trimmed and parsed as Int32, so a numeric code with
                    // surrounding spaces works. An empty or non-numeric code throws and is
                    // reported as -1015 before anything is signed.
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());
                    // CodigoCancelamento is optional. The value and its Specified flag are set
                    // only when a code is given, and XmlSerializer writes the element only when
                    // that flag is true.
                    if (!string.IsNullOrEmpty(codCancelamento)) {
                        cancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento = ConvertUtils.GetUltimoSbyte(codCancelamento);
                        cancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                    }

                    // Gerando uma assinatura à partir dos dados enviados no método, esta assinatura é usada para identificar o pedido de cancelamento.
                    var assinatura = string.Format("Canc_{0}{1}{2}", cnpj, numNFSe, DateTime.Now.ToString("-HH'h'mm'm's's'fff'ms'"));
                    // The Id joins the prefix Canc_, the taxpayer number, the NFS-e number and the
                    // local time of day. For example, cnpj 12345678000190 and number 15 at
                    // 14:05:09.123 give Canc_1234567800019015-14h05m09s123ms. No date part is
                    // included.
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id = assinatura;

                    //Serializar o documento a ser enviado.
                    Log.Debug("Serializando o objeto para consulta");
                    // Every field of the Pedido must be set before this line, because the
                    // signature is computed over this serialized text and not over the object.
                    var conteudoXml = XmlUtils.Serialize(cancelarNfseEnvio);

                    // Validação de certificado.
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certVal = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senhaCert, !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Sucesso) {
                        switch (situacaoCertificado) {
                            case CertificadoUtils.SituacaoCertificado.SemCadeiaCompleta:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Nulo:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    Log.Debug("Convertendo string para array de bytes");
                    // Converts the XML to UTF-8 bytes for the signer; AssinaLote returns a new
                    // stream that replaces this one.
                    var cancelXmlStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoXml));

                    Log.Debug("Assinando cancelamento de NFSe");
                    // Signs the Pedido element under the CancelarNfseEnvio root with the loaded
                    // certificate.
                    cancelXmlStream = AssinaDocs.AssinaLote(cancelXmlStream, "CancelarNfseEnvio/Pedido", certVal);

                    var documentoXmlAssinado = XmlUtils.MsToString(cancelXmlStream);
                    Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(documentoXmlAssinado)));

                    // Replaces the unsigned object with one parsed from the signed text, so the
                    // instance sent to the web service carries the signature. Posting the object
                    // built above would send the request without it.
                    cancelarNfseEnvio = (CancelarNfseEnvio)ProtocoloFiorilliV21.LoadObject(documentoXmlAssinado, typeof(CancelarNfseEnvio));

                    // POST no endereço do WebService
                    Log.Debug("Iniciando chamada ao Web Service (FiorilliV21) ws.CancelarNfseFiorilli().");
                    var issWeb = WsHelper.GetWebService<IssWebWS>(codIbgeMunicipio);
                    issWeb.ClientCertificates.Add(certVal);
                    var respostaXml = issWeb.cancelarNfse(cancelarNfseEnvio, usuario, senha);
                    var retorno = XmlUtils.Serialize(respostaXml);
                    Log.Debug(string.Format("Retorno do CancelarNfseFiorilli(): {0}{1}", Environment.NewLine, retorno));

                    return retorno;
                } catch (Exception ex) {
                    string stackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (FiorilliV21) CancelarNfseFiorilli().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", stackTrace);
                    return retNfseEasy.SerializeToXml();
                } finally {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #region Consulta Nfse por periodo

        /// <summary>
        /// Returns the fixed -1038 message for every call and ignores all parameters. No
        /// certificate is loaded and no web service is contacted.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha) {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico")) {
            retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", "Caso necessite, acione o suporte da Mivilia.");
            return retNfseEasy.SerializeToXml();
            }
        }

        #endregion

        #region Métodos Internos

        /// <summary>
        /// Shared signing and posting path for lot submissions, used by both the XML and the text
        /// entry points. The steps run in a fixed order: override validation, remove the W3C
        /// namespace from the root, load and check the certificate, sign each RPS, sign the whole
        /// lot, parse the signed text back into EnviarLoteRpsSincronoEnvio, then post it with the
        /// credentials.
        /// </summary>
        private static string InternalRecepcionarLoteRpsFiorilli(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha) {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsFiorilli")) {
                Log.Debug(string.Format("Entrando no método FiorilliV21.InternalRecepcionarLoteRpsFiorilli(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try {
                    //Usado para os provedores que usam Apache, pois o mesmo por default responde 403 caso essa chamada seja feita.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    Log.Debug("XML recebido foi validado corretamente.");
                    // RemoverNamespaceW3C is applied to the EnviarLoteRpsSincronoEnvio element
                    // before signing. The signed text and the object parsed from it below
                    // therefore start from the same namespace layout.
                    conteudoLoteXml = XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, "EnviarLoteRpsSincronoEnvio");

                    // Validação de certificado.
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The certificate is loaded and checked as in the other methods. Here it is
                    // needed twice: for both signatures below and for the client connection.
                    X509Certificate2 certVal = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senhaCert, !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Sucesso) {
                        switch (situacaoCertificado) {
                            case CertificadoUtils.SituacaoCertificado.SemCadeiaCompleta:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Nulo:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }
                    Log.Debug("Certificado carregado.");
                    
                    // Primeiro assina os Rps's e depois o lote por último.
                    var loteByte = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));
                    var node = "ListaRps";
                    var tagFilha = "Rps";
                    // AssinaListaRps signs each Rps child under the ListaRps node first. The lot
                    // is then signed over content that already contains those signatures. Signing
                    // in the reverse order would change the lot's content after its digest was
                    // taken, so the lot signature would no longer match.
                    loteByte = AssinaDocs.AssinaListaRps(loteByte, node, tagFilha, certVal);
                    Log.Debug("Assinatura dos Rps's terminados.");
                    
                    var childAssinar = "EnviarLoteRpsSincronoEnvio";
                    // Signs the root EnviarLoteRpsSincronoEnvio element and converts the resulting
                    // stream to text, which is also logged in full at debug level.
                    var documentoXmlAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(loteByte, childAssinar, certVal));
                    Log.Debug("Assinatura do lote terminada.");
                    Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine, documentoXmlAssinado));

                    // The signed text is parsed back into the typed request because the web
                    // service method takes objects. The signatures added above reach the service
                    // only through this reparsed instance.
                    var enviarLoteXml = (EnviarLoteRpsSincronoEnvio)ProtocoloFiorilliV21.LoadObject(documentoXmlAssinado, typeof(EnviarLoteRpsSincronoEnvio));

                    // POST no endereço do WebService
                    Log.Debug("Iniciando chamada ao Web Service (FiorilliV21) ws.RecepcionarLoteRpsTxtFiorilli().");
                    var issWeb = WsHelper.GetWebService<IssWebWS>(codIbgeMunicipio);
                    issWeb.ClientCertificates.Add(certVal);
                    // Posts the signed lot with usuario and senha as separate arguments; the
                    // response object is then serialized to XML text for the caller.
                    var respostaXml = issWeb.recepcionarLoteRpsSincrono(enviarLoteXml, usuario, senha);
                    var retorno = XmlUtils.Serialize(respostaXml);
                    Log.Debug(string.Format("Retorno do RecepcionarLoteRpsTxtFiorilli(): {0}{1}", Environment.NewLine, retorno));

                    return retorno;
                } catch (Exception ex) {
                    string stackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (FiorilliV21) RecepcionarLoteRpsTxtFiorilli().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", stackTrace);
                    return retNfseEasy.SerializeToXml();
                } finally {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Shared signing and posting path for single-RPS emission, used by GerarNfseFiorilli and
        /// GerarNfseTxtFiorilli. Unlike the lot path, only the GerarNfseEnvio/Rps node is signed,
        /// there is no outer signature, and no namespace removal is applied first.
        /// </summary>
        private static string InternalGerarNfseFiorilli(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha) {
            using (ThreadContext.Stacks["NDC"].Push("InternalGerarNfseFiorilli")) {
                Log.Debug(string.Format("Entrando no método FiorilliV21.InternalGerarNfseFiorilli(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try {
                    //Usado para os provedores que usam Apache, pois o mesmo por default responde 403 caso essa chamada seja feita.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    Log.Debug("XML recebido foi validado corretamente.");

                    // Validação de certificado.
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 certVal = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senhaCert, !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacaoCertificado);
                    if (situacaoCertificado != CertificadoUtils.SituacaoCertificado.Sucesso) {
                        switch (situacaoCertificado) {
                            case CertificadoUtils.SituacaoCertificado.SemCadeiaCompleta:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Nulo:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }
                    Log.Debug("Certificado carregado.");

                    // Assinando conforme schema preenchido.
                    var rpsStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoRpsXml));
                    var nodeChildAssinar = "GerarNfseEnvio/Rps";
                    // The node path is fixed, so the input must have an Rps element directly under
                    // a GerarNfseEnvio root for AssinaRps to find the element it signs.
                    rpsStream = AssinaDocs.AssinaRps(rpsStream, nodeChildAssinar, certVal);
                    Log.Debug("Assinatura dos Rps's terminados.");
                    var documentoXmlAssinado = XmlUtils.MsToString(rpsStream);
                    Log.Debug(string.Format("Assinatura do RPS terminada. XML assinado:{0}{1}", Environment.NewLine, documentoXmlAssinado));

                    Log.Debug("Iniciando chamada ao Web Service (FiorilliV21) GerarNfseV2.");
                    // As in the lot path, the signed text is parsed back into GerarNfseEnvio so
                    // that the posted object includes the signature.
                    var gerarNfseEnvio = (GerarNfseEnvio)ProtocoloFiorilliV21.LoadObject(documentoXmlAssinado, typeof(GerarNfseEnvio));

                    // POST no endereço do WebService
                    Log.Debug("Iniciando chamada ao Web Service (FiorilliV21) ws.GerarNfseFiorilli().");
                    var issWeb = WsHelper.GetWebService<IssWebWS>(codIbgeMunicipio);
                    issWeb.ClientCertificates.Add(certVal);
                    var respostaXml = issWeb.gerarNfse(gerarNfseEnvio, usuario, senha);
                    var retorno = XmlUtils.Serialize(respostaXml);
                    Log.Debug(string.Format("Retorno do ws.GerarNfseFiorilli(): {0}{1}", Environment.NewLine, retorno));

                    return retorno;
                } catch (Exception ex) {
                    string stackTrace = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (FiorilliV21) InternalGerarNfseFiorilli().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", stackTrace);
                    return retNfseEasy.SerializeToXml();
                } finally {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #region Inicializar XML

        /// <summary>
        /// Maps a parsed Abrasf-layout lot into the request object graph. For each RPS it builds a
        /// tcDeclaracaoPrestacaoServico with the Rps, service values, provider, taker, intermediary
        /// and construction blocks. The results go into an array that is wrapped in tcLoteRps
        /// inside EnviarLoteRpsSincronoEnvio. posicaoCodigo is updated before risky conversions,
        /// and parse errors are not caught here, so they reach the caller with the step recorded.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf) {
            Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            // The array is sized once from ListaRps.Count and filled by iPos in list order, so the
            // RPS order in the request matches the input order. An empty list yields an empty
            // array and a lot with QuantidadeRps 0.
            var listaRps = new tcDeclaracaoPrestacaoServico[loteRpsAbrasf.ListaRps.Count];
            var iPos = 0;
            foreach (var rps in loteRpsAbrasf.ListaRps) {
                Log.Debug("Criando registro do RPS n. " + (iPos + 1) + ".");
                var tcRpsXml = new tcDeclaracaoPrestacaoServico();
                var tcRpsInfRpsXml = new tcInfDeclaracaoPrestacaoServico();
                var tcInfRpsXml = new tcInfRps();
                tcRpsXml.InfDeclaracaoPrestacaoServico = tcRpsInfRpsXml;
                tcRpsInfRpsXml.Rps = tcInfRpsXml;

                // Informações do Rps.
                tcInfRpsXml.IdentificacaoRps = new tcIdentificacaoRps {
                                                                          Numero = rps.Num,
                                                                          Serie = rps.Serie,
                                                                          Tipo = ConvertUtils.GetSbyte(rps.Tipo)
                                                                      };
                // The RPS Id is taken from the input when given. Otherwise it is built by
                // concatenation without separators, so number 10, series A and type 1 give
                // Rps10A1.
                if (!string.IsNullOrEmpty(rps.IdRps)) {
                    tcRpsInfRpsXml.Id = rps.IdRps;
                } else {
                    tcRpsInfRpsXml.Id = "Rps" + rps.Num + rps.Serie + rps.Tipo;
                }
                posicaoCodigo = "DataEmissao";
                // DateTime.Parse uses the current thread culture. An ISO-style timestamp parses in
                // any culture, but a day-first text is read month-first under en-US, so it can
                // fail or swap day and month. A failure reaches the caller with posicaoCodigo set
                // to DataEmissao.
                tcInfRpsXml.DataEmissao = DateTime.Parse(rps.DataEmissao);
                posicaoCodigo = "Status";
                tcInfRpsXml.Status = ConvertUtils.GetSbyte(rps.Status);
                posicaoCodigo = "RegimeEspecialTributacao";
                // A regime of 0 is treated as absent. The value and its Specified flag are set
                // only for non-empty codes other than 0, so no element is written for 0 or empty
                // input. Convert.ToSByte throws on non-numeric codes.
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao) && rps.RegimeEspecialTributacao != "0") {
                    tcRpsInfRpsXml.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    tcRpsInfRpsXml.RegimeEspecialTributacaoSpecified = true;
                }
                var optanteSimplesNacional = rps.OptanteSimplesNacional;
                // Only S or 1 count as yes and map to 1. Anything else, including N, lowercase s,
                // 0, empty or null, maps to 2, so the field always carries one of those two
                // values. IncentivoFiscal below follows the same rule.
                tcRpsInfRpsXml.OptanteSimplesNacional = (sbyte)(optanteSimplesNacional == "S" || optanteSimplesNacional == "1" ? 1 : 2);
                var incentivadorFiscal = rps.IncentivadorCultural;
                posicaoCodigo = "IncentivoFiscal";
                tcRpsInfRpsXml.IncentivoFiscal = (sbyte)(incentivadorFiscal == "S" || incentivadorFiscal == "1" ? 1 : 2); //Usado 1 para sim e 2 para não. 
                posicaoCodigo = "CompetenciaV2";
                // Competencia is left unset for null, empty or whitespace input; otherwise it is
                // parsed under the same culture rules as DataEmissao.
                if (!string.IsNullOrWhiteSpace(rps.CompetenciaV2))
                    tcRpsInfRpsXml.Competencia = DateTime.Parse(rps.CompetenciaV2);
                posicaoCodigo = "Status";
                tcInfRpsXml.Status = ConvertUtils.GetSbyte(rps.Status);
                posicaoCodigo = "RpsSubstituida";
                // The substituted-RPS block is created only when its number is present. Its Tipo
                // is converted in a separate step, so a failure there is logged as TipoRpsSubst.
                if (!string.IsNullOrEmpty(rps.NumSubst)) {
                    tcInfRpsXml.RpsSubstituido = new tcIdentificacaoRps {
                                                                            Numero = rps.NumSubst,
                                                                            Serie = rps.SerieSubst
                                                                        };
                    posicaoCodigo = "TipoRpsSubst";
                    tcInfRpsXml.RpsSubstituido.Tipo = ConvertUtils.GetSbyte(rps.TipoSubst);
                }

                //Serviço
                tcRpsInfRpsXml.Servico = new tcDadosServico() {
                                                                  Valores = new tcValoresDeclaracaoServico()
                                                              };
                posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified flag and is assigned only when given. The amounts
                // below use decimal.Parse under the current culture. With en-US, 1500.75 reads as
                // expected, but in 1500,75 the comma is taken as a group separator, giving 150075.
                if (!string.IsNullOrEmpty(rps.ValorServicos))
                    tcRpsInfRpsXml.Servico.Valores.ValorServicos = decimal.Parse(rps.ValorServicos);
                // Each optional amount sets its Specified flag together with its value.
                // XmlSerializer writes the element only when that flag is true, so blank fields
                // are left out of the XML instead of being sent as 0.
                if (!string.IsNullOrEmpty(rps.ValorDeducoes)) {
                    posicaoCodigo = "Valor deduções";
                    tcRpsInfRpsXml.Servico.Valores.ValorDeducoes = decimal.Parse(rps.ValorDeducoes);
                    tcRpsInfRpsXml.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorPis)) {
                    posicaoCodigo = "Valor PIS";
                    tcRpsInfRpsXml.Servico.Valores.ValorPis = decimal.Parse(rps.ValorPis);
                    tcRpsInfRpsXml.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorCofins)) {
                    posicaoCodigo = "Valor Cofins";
                    tcRpsInfRpsXml.Servico.Valores.ValorCofins = decimal.Parse(rps.ValorCofins);
                    tcRpsInfRpsXml.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorInss)) {
                    posicaoCodigo = "Valor INSS";
                    tcRpsInfRpsXml.Servico.Valores.ValorInss = decimal.Parse(rps.ValorInss);
                    tcRpsInfRpsXml.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorIr)) {
                    posicaoCodigo = "Valor IR";
                    tcRpsInfRpsXml.Servico.Valores.ValorIr = decimal.Parse(rps.ValorIr);
                    tcRpsInfRpsXml.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorCsll)) {
                    posicaoCodigo = "Valor CSLL";
                    tcRpsInfRpsXml.Servico.Valores.ValorCsll = decimal.Parse(rps.ValorCsll);
                    tcRpsInfRpsXml.Servico.Valores.ValorCsllSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.OutrasRetencoes)) {
                    posicaoCodigo = "Outras Retenções";
                    tcRpsInfRpsXml.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.OutrasRetencoes);
                    tcRpsInfRpsXml.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Aliquota)) {
                    posicaoCodigo = "Aliquota";
                    tcRpsInfRpsXml.Servico.Valores.Aliquota = decimal.Parse(rps.Aliquota);
                    tcRpsInfRpsXml.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorIss)) {
                    posicaoCodigo = "Valor ISS";
                    tcRpsInfRpsXml.Servico.Valores.ValorIss = decimal.Parse(rps.ValorIss);
                    tcRpsInfRpsXml.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.DescontoCondicionado)) {
                    posicaoCodigo = "Desconto Condicionado";
                    tcRpsInfRpsXml.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.DescontoCondicionado);
                    tcRpsInfRpsXml.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.DescontoIncondicionado)) {
                    posicaoCodigo = "Desconto Incondicionado";
                    tcRpsInfRpsXml.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.DescontoIncondicionado);
                    tcRpsInfRpsXml.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                posicaoCodigo = "IssRetido";
                // IssRetido is mandatory. sbyte.Parse throws on null, empty or non-numeric text,
                // and the caller then reports IssRetido as the last step reached.
                tcRpsInfRpsXml.Servico.IssRetido = sbyte.Parse(rps.IssRetido);
                if (!string.IsNullOrEmpty(rps.ItemListaServico)) {
                    var itemListaServico = rps.ItemListaServico;
                    // Service list codes shorter than five characters are padded to four digits
                    // and split with a dot: 1401 becomes 14.01 and 701 becomes 07.01. Values of
                    // five or more characters, such as 14.01, leave ItemListaServico unassigned.
                    if (itemListaServico.Length < 5) {
                        itemListaServico = itemListaServico.PadLeft(4, '0');
                        tcRpsInfRpsXml.Servico.ItemListaServico = itemListaServico.Substring(0, 2) + "." + itemListaServico.Substring(2, 2);
                    }
                }
                if (!string.IsNullOrEmpty(rps.ResponsavelRetencaoV2)) {
                    posicaoCodigo = "Responsável retenção";
                    tcRpsInfRpsXml.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rps.ResponsavelRetencaoV2);
                    tcRpsInfRpsXml.Servico.ResponsavelRetencaoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoCnae)) {
                    posicaoCodigo = "Código CNAE";
                    tcRpsInfRpsXml.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    tcRpsInfRpsXml.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio)) {
                    tcRpsInfRpsXml.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                }
                if (!string.IsNullOrEmpty(rps.Discriminacao))
                    tcRpsInfRpsXml.Servico.Discriminacao = rps.Discriminacao;
                // int.Parse accepts any numeric text within Int32, including leading zeros;
                // non-numeric text throws with posicaoCodigo set to Código Município.
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio)) {
                    posicaoCodigo = "Código Município";
                    tcRpsInfRpsXml.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }
                if (!string.IsNullOrEmpty(rps.CodigoPaisV2))
                    tcRpsInfRpsXml.Servico.CodigoPais = rps.CodigoPaisV2;
                posicaoCodigo = "ExigibilidadeIss";
                if (!string.IsNullOrEmpty(rps.ExigibilidadeISSV2))
                    tcRpsInfRpsXml.Servico.ExigibilidadeISS = sbyte.Parse(rps.ExigibilidadeISSV2);
                if (!string.IsNullOrEmpty(rps.MunicipioIncidenciaV2)) {
                    posicaoCodigo = "Município Incidência";
                    tcRpsInfRpsXml.Servico.MunicipioIncidencia = Convert.ToInt32(rps.MunicipioIncidenciaV2);
                    tcRpsInfRpsXml.Servico.MunicipioIncidenciaSpecified = true;
                }
                if (!string.IsNullOrWhiteSpace(rps.NumeroProcessoV2))
                    tcRpsInfRpsXml.Servico.NumeroProcesso = rps.NumeroProcessoV2;

                // Identificação do prestador dos serviços.
                posicaoCodigo = "Dados do prestador";
                tcRpsInfRpsXml.Prestador = new tcIdentificacaoPrestador() {
                                                                              CpfCnpj = new tcCpfCnpj() {
                                                                                                            Item = loteRpsAbrasf.CpfCnpjPrestador
                                                                                                        }
                                                                          };
                // The provider identity comes from the lot header, not from the RPS, so every RPS
                // in a lot carries the same CpfCnpj and InscricaoMunicipal. Cpf or Cnpj is chosen
                // by raw string length with no stripping, so punctuation counts toward it.
                // 12345678000190 is sent as Cnpj and 12345678909 as Cpf.
                tcRpsInfRpsXml.Prestador.CpfCnpj.ItemElementName = (loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
                tcRpsInfRpsXml.Prestador.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;

                // Identificação do tomador dos serviços.
                tcRpsInfRpsXml.Tomador = new tcDadosTomador();
                if (!string.IsNullOrEmpty(rps.RazaoSocialTomador))
                    tcRpsInfRpsXml.Tomador.RazaoSocial = rps.RazaoSocialTomador;
                // IdentificacaoTomador is created when either the taker's CPF/CNPJ or municipal
                // registration is present, and each inner field is then set only if given. With
                // both empty, the taker carries only RazaoSocial, the address and the contact.
                if (!string.IsNullOrEmpty(rps.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.InscricaoTomador)) {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    tcRpsInfRpsXml.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rps.CpfCnpjTomador)) {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        tcRpsInfRpsXml.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj() {
                                                                                                  Item = rps.CpfCnpjTomador
                                                                                              };
                        tcRpsInfRpsXml.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (rps.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
                    }
                    if (!string.IsNullOrEmpty(rps.InscricaoTomador))
                        tcRpsInfRpsXml.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.InscricaoTomador;
                }
                // The address block exists only when the street is given. Numero and Uf are copied
                // as they are, even when empty, while complement, district, city, country and
                // postal code are each added only when present.
                if (!string.IsNullOrEmpty(rps.EnderecoTomador)) {
                    posicaoCodigo = "Endereço Tomador";
                    tcRpsInfRpsXml.Tomador.Endereco = new tcEndereco() {
                                                                           Endereco = rps.EnderecoTomador,
                                                                           Numero = rps.NumeroEnderecoTomador
                                                                       };
                    if (!string.IsNullOrEmpty(rps.ComplementoTomador))
                        tcRpsInfRpsXml.Tomador.Endereco.Complemento = rps.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rps.BairroTomador))
                        tcRpsInfRpsXml.Tomador.Endereco.Bairro = rps.BairroTomador;
                    if (!string.IsNullOrEmpty(rps.CodigoMunicipioTomador)) {
                        posicaoCodigo = "Código do município do Tomador";
                        tcRpsInfRpsXml.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.CodigoMunicipioTomador);
                        tcRpsInfRpsXml.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    tcRpsInfRpsXml.Tomador.Endereco.Uf = rps.UfTomador;
                    if (!string.IsNullOrEmpty(rps.CodigoPaisTomadorV2))
                        tcRpsInfRpsXml.Tomador.Endereco.CodigoPais = rps.CodigoPaisTomadorV2;
                    if (!string.IsNullOrEmpty(rps.CepTomador)) {
                        posicaoCodigo = "Cep do Tomador";
                        tcRpsInfRpsXml.Tomador.Endereco.Cep = rps.CepTomador;
                    }
                }
                // Contato is created when either the e-mail or the phone is present, and it holds
                // only the ones given.
                if (!string.IsNullOrEmpty(rps.EmailTomador) || !string.IsNullOrEmpty(rps.TelefoneTomador)) {
                    tcRpsInfRpsXml.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rps.EmailTomador))
                        tcRpsInfRpsXml.Tomador.Contato.Email = rps.EmailTomador;
                    if (!string.IsNullOrEmpty(rps.TelefoneTomador))
                        tcRpsInfRpsXml.Tomador.Contato.Telefone = rps.TelefoneTomador;
                }

                // Identificação do Intermediário dos serviços.
                if ((!string.IsNullOrEmpty(rps.RazaoSocialIntermediario) || !string.IsNullOrEmpty(rps.InscricaoIntermediario)) || !string.IsNullOrEmpty(rps.CpfCnpjIntermediario)) {
                    // The intermediary block is created when any of name, registration or CPF/CNPJ
                    // is present. IdentificacaoIntermediario is then always created, even when
                    // only the name is given.
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    tcRpsInfRpsXml.Intermediario = new tcDadosIntermediario();
                    if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario))
                        tcRpsInfRpsXml.Intermediario.RazaoSocial = rps.RazaoSocialIntermediario;
                    tcRpsInfRpsXml.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rps.InscricaoIntermediario))
                        tcRpsInfRpsXml.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rps.InscricaoIntermediario;

                    if (!string.IsNullOrEmpty(rps.CpfCnpjIntermediario)) {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        tcRpsInfRpsXml.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj();
                        tcRpsInfRpsXml.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = rps.CpfCnpjIntermediario;
                        tcRpsInfRpsXml.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = (rps.CpfCnpjIntermediario.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
                    }
                }
                // The construction block depends only on CCCodigoObra. CCArt is copied with it
                // even when empty, and it is not used when there is no work code.
                if (!string.IsNullOrEmpty(rps.CCCodigoObra)) {
                    posicaoCodigo = "Código de Obra";
                    tcRpsInfRpsXml.ConstrucaoCivil = new tcDadosConstrucaoCivil() {
                                                                                      Art = rps.CCArt,
                                                                                      CodigoObra = rps.CCCodigoObra
                                                                                  };
                }
                // iPos gives the slot for the next RPS and also numbers the debug line at the top
                // of the loop, counting from 1.
                listaRps[iPos] = tcRpsXml;
                iPos++;
            }

            //Contém a tag que envolve todo o lote, dentro dela está sendo incluido (1π) no campo ListaRps a lista que contém os Rps's (1..n)
            Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            // The lot header repeats the provider identity with the same length-based Cpf or Cnpj
            // choice used for each RPS, and NumeroLote is copied from the input.
            var tcLoteXml = new EnviarLoteRpsSincronoEnvio();
            var tcLoteSemSenhaLote = new tcLoteRps() {
                                                         CpfCnpj = new tcCpfCnpj {
                                                                                     Item = loteRpsAbrasf.CpfCnpjPrestador,
                                                                                     ItemElementName = (loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)
                                                                                 },
                                                         InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador,
                                                         NumeroLote = loteRpsAbrasf.NumLote
                                                     };
            tcLoteXml.LoteRps = tcLoteSemSenhaLote;
            // The lot Id is taken from the input when present; otherwise it is concatenated
            // without separators. Provider 12345678000190, registration 5555 and lot 7 give
            // Lote1234567800019055557.
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote)) {
                tcLoteSemSenhaLote.Id = loteRpsAbrasf.IdLote;
            } else {
                tcLoteSemSenhaLote.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador +
                                        loteRpsAbrasf.NumLote;
            }
            // QuantidadeRps is the parsed list count. It equals the array length because the loop
            // fills one slot per list item.
            tcLoteSemSenhaLote.versao = VersaoSchema;
            tcLoteSemSenhaLote.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            tcLoteSemSenhaLote.ListaRps = listaRps;
            return tcLoteXml;
        }

        /// <summary>
        /// Generic-layout counterpart of InicializarAbrasf, with largely the same field rules,
        /// defaults and posicaoCodigo steps; it differs in where values are read from. Amounts come
        /// from rps.Valores, taker data from rps.Tomador and intermediary data from
        /// rps.Intermediario. Each nested object must be non-null, or a NullReferenceException
        /// reaches the caller. Provider data comes from the lot's Remetente fields.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarGenerico(out string posicaoCodigo, RenriDex.Entidades.Generico.Lote loteRps) {
            Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            var listaRps = new tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];
            var iPos = 0;
            foreach (var rps in loteRps.ListaRps) {
                Log.Debug("Criando registro do RPS n. " + (iPos + 1) + ".");
                var tcRpsXml = new tcDeclaracaoPrestacaoServico();
                var tcRpsInfRpsXml = new tcInfDeclaracaoPrestacaoServico();
                var tcInfRpsXml = new tcInfRps();
                tcRpsXml.InfDeclaracaoPrestacaoServico = tcRpsInfRpsXml;
                tcRpsInfRpsXml.Rps = tcInfRpsXml;

                // Informações do Rps.
                tcInfRpsXml.IdentificacaoRps = new tcIdentificacaoRps {
                                                                          Numero = rps.Numero,
                                                                          Serie = rps.Serie,
                                                                          Tipo = ConvertUtils.GetSbyte(rps.Tipo)
                                                                      };
                // The Id fallback uses the same concatenation as the Abrasf path, here built from
                // Numero, Serie and Tipo.
                if (!string.IsNullOrEmpty(rps.Id)) {
                    tcRpsInfRpsXml.Id = rps.Id;
                } else {
                    tcRpsInfRpsXml.Id = "Rps" + rps.Numero + rps.Serie + rps.Tipo;
                }
                posicaoCodigo = "DataEmissao";
                tcInfRpsXml.DataEmissao = DateTime.Parse(rps.DataEmissao);
                posicaoCodigo = "Status";
                tcInfRpsXml.Status = ConvertUtils.GetSbyte(rps.Status);
                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao) && rps.RegimeEspecialTributacao != "0") {
                    tcRpsInfRpsXml.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    tcRpsInfRpsXml.RegimeEspecialTributacaoSpecified = true;
                }
                var optanteSimplesNacional = rps.OptanteSimplesNacional;
                tcRpsInfRpsXml.OptanteSimplesNacional = (sbyte)(optanteSimplesNacional == "S" || optanteSimplesNacional == "1" ? 1 : 2);
                // The incentive flag is read from IncentivadorCulturalFiscal and mapped like
                // OptanteSimplesNacional: S or 1 give 1, and any other value gives 2.
                var incentivadorFiscal = rps.IncentivadorCulturalFiscal;
                posicaoCodigo = "IncentivoFiscal";
                tcRpsInfRpsXml.IncentivoFiscal = (sbyte)(incentivadorFiscal == "S" || incentivadorFiscal == "1" ? 1 : 2); //Usado 1 para sim e 2 para não. 
                posicaoCodigo = "CompetenciaV2";
                if (!string.IsNullOrWhiteSpace(rps.DataCompetencia))
                    tcRpsInfRpsXml.Competencia = DateTime.Parse(rps.DataCompetencia);
                posicaoCodigo = "Status";
                tcInfRpsXml.Status = ConvertUtils.GetSbyte(rps.Status);
                posicaoCodigo = "RpsSubstituida";
                // Here the substituted-RPS type is converted inside the initializer, so a
                // conversion failure is logged under RpsSubstituida rather than under a separate
                // step.
                if (!string.IsNullOrEmpty(rps.NumSubstituido)) {
                    tcInfRpsXml.RpsSubstituido = new tcIdentificacaoRps {
                                                                            Numero = rps.NumSubstituido,
                                                                            Serie = rps.SerieSubstituido,
                                                                            Tipo = ConvertUtils.GetSbyte(rps.TipoSubstituido)
                                                                        };
                }

                //Serviço
                tcRpsInfRpsXml.Servico = new tcDadosServico() {
                                                                  Valores = new tcValoresDeclaracaoServico()
                                                              };
                posicaoCodigo = "Valor Serviços";
                // Values come from the nested Valores object, with the same Specified handling and
                // culture-dependent decimal.Parse as the Abrasf path.
                if (!string.IsNullOrEmpty(rps.Valores.ValorServicos))
                    tcRpsInfRpsXml.Servico.Valores.ValorServicos = decimal.Parse(rps.Valores.ValorServicos);
                if (!string.IsNullOrEmpty(rps.Valores.ValorDeducoes)) {
                    posicaoCodigo = "Valor deduções";
                    tcRpsInfRpsXml.Servico.Valores.ValorDeducoes = decimal.Parse(rps.Valores.ValorDeducoes);
                    tcRpsInfRpsXml.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorPis)) {
                    posicaoCodigo = "Valor PIS";
                    tcRpsInfRpsXml.Servico.Valores.ValorPis = decimal.Parse(rps.Valores.ValorPis);
                    tcRpsInfRpsXml.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorCofins)) {
                    posicaoCodigo = "Valor Cofins";
                    tcRpsInfRpsXml.Servico.Valores.ValorCofins = decimal.Parse(rps.Valores.ValorCofins);
                    tcRpsInfRpsXml.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorInss)) {
                    posicaoCodigo = "Valor INSS";
                    tcRpsInfRpsXml.Servico.Valores.ValorInss = decimal.Parse(rps.Valores.ValorInss);
                    tcRpsInfRpsXml.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIr)) {
                    posicaoCodigo = "Valor IR";
                    tcRpsInfRpsXml.Servico.Valores.ValorIr = decimal.Parse(rps.Valores.ValorIr);
                    tcRpsInfRpsXml.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorCsll)) {
                    posicaoCodigo = "Valor CSLL";
                    tcRpsInfRpsXml.Servico.Valores.ValorCsll = decimal.Parse(rps.Valores.ValorCsll);
                    tcRpsInfRpsXml.Servico.Valores.ValorCsllSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.OutrasRetencoes)) {
                    posicaoCodigo = "Outras Retenções";
                    tcRpsInfRpsXml.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.Valores.OutrasRetencoes);
                    tcRpsInfRpsXml.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.Aliquota)) {
                    posicaoCodigo = "Aliquota";
                    tcRpsInfRpsXml.Servico.Valores.Aliquota = decimal.Parse(rps.Valores.Aliquota);
                    tcRpsInfRpsXml.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIss)) {
                    posicaoCodigo = "Valor ISS";
                    tcRpsInfRpsXml.Servico.Valores.ValorIss = decimal.Parse(rps.Valores.ValorIss);
                    tcRpsInfRpsXml.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.DescontoCondicionado)) {
                    posicaoCodigo = "Desconto Condicionado";
                    tcRpsInfRpsXml.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.Valores.DescontoCondicionado);
                    tcRpsInfRpsXml.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.DescontoIncondicionado)) {
                    posicaoCodigo = "Desconto Incondicionado";
                    tcRpsInfRpsXml.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.Valores.DescontoIncondicionado);
                    tcRpsInfRpsXml.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                posicaoCodigo = "IssRetido";
                tcRpsInfRpsXml.Servico.IssRetido = sbyte.Parse(rps.IssRetido);
                if (!string.IsNullOrEmpty(rps.ItemListaServico)) {
                    var itemListaServico = rps.ItemListaServico;
                    if (itemListaServico.Length < 5) {
                        itemListaServico = itemListaServico.PadLeft(4, '0');
                        tcRpsInfRpsXml.Servico.ItemListaServico = itemListaServico.Substring(0, 2) + "." + itemListaServico.Substring(2, 2);
                    }
                }
                if (!string.IsNullOrEmpty(rps.ResponsavelRetencao)) {
                    posicaoCodigo = "Responsável retenção";
                    tcRpsInfRpsXml.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rps.ResponsavelRetencao);
                    tcRpsInfRpsXml.Servico.ResponsavelRetencaoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoCnae)) {
                    posicaoCodigo = "Código CNAE";
                    tcRpsInfRpsXml.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    tcRpsInfRpsXml.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio)) {
                    tcRpsInfRpsXml.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                }
                if (!string.IsNullOrEmpty(rps.Discriminacao))
                    tcRpsInfRpsXml.Servico.Discriminacao = rps.Discriminacao;
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio)) {
                    posicaoCodigo = "Código Município";
                    tcRpsInfRpsXml.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }
                if (!string.IsNullOrEmpty(rps.CodigoPais))
                    tcRpsInfRpsXml.Servico.CodigoPais = rps.CodigoPais;
                posicaoCodigo = "ExigibilidadeIss";
                // ExigibilidadeISS is read from NaturezaOperacaoExigibilidadeIss. It is set only
                // when present, and the text must parse as an sbyte.
                if (!string.IsNullOrEmpty(rps.NaturezaOperacaoExigibilidadeIss))
                    tcRpsInfRpsXml.Servico.ExigibilidadeISS = sbyte.Parse(rps.NaturezaOperacaoExigibilidadeIss);
                if (!string.IsNullOrEmpty(rps.MunicipioIncidencia)) {
                    posicaoCodigo = "Município Incidência";
                    tcRpsInfRpsXml.Servico.MunicipioIncidencia = Convert.ToInt32(rps.MunicipioIncidencia);
                    tcRpsInfRpsXml.Servico.MunicipioIncidenciaSpecified = true;
                }
                if (!string.IsNullOrWhiteSpace(rps.NumeroProcesso))
                    tcRpsInfRpsXml.Servico.NumeroProcesso = rps.NumeroProcesso;

                // Identificação do prestador dos serviços.
                posicaoCodigo = "Dados do prestador";
                tcRpsInfRpsXml.Prestador = new tcIdentificacaoPrestador() {
                                                                              CpfCnpj = new tcCpfCnpj() {
                                                                                                            Item = loteRps.CpfCnpjRemetente
                                                                                                        }
                                                                          };
                // The provider identity comes from the lot's CpfCnpjRemetente and
                // InscriaoMunicipalRemetente, so every RPS repeats them. The Cpf or Cnpj choice
                // again uses the raw string length.
                tcRpsInfRpsXml.Prestador.CpfCnpj.ItemElementName = (loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
                tcRpsInfRpsXml.Prestador.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;

                // Identificação do tomador dos serviços.
                tcRpsInfRpsXml.Tomador = new tcDadosTomador();
                if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
                    tcRpsInfRpsXml.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;
                // Taker data is read from rps.Tomador, including the phone from
                // TelefoneCompletoTomador. The rules for creating the identification, address and
                // contact blocks match the Abrasf path.
                if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador)) {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    tcRpsInfRpsXml.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador)) {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        tcRpsInfRpsXml.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj() {
                                                                                                  Item = rps.Tomador.CpfCnpjTomador,
                                                                                                  ItemElementName = (rps.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)
                                                                                              };
                    }
                    if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                        tcRpsInfRpsXml.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
                }
                if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador)) {
                    posicaoCodigo = "Endereço Tomador";
                    tcRpsInfRpsXml.Tomador.Endereco = new tcEndereco() {
                                                                           Endereco = rps.Tomador.EnderecoTomador,
                                                                           Numero = rps.Tomador.NumeroEnderecoTomador
                                                                       };
                    if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
                        tcRpsInfRpsXml.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador))
                        tcRpsInfRpsXml.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador)) {
                        posicaoCodigo = "Código do município do Tomador";
                        tcRpsInfRpsXml.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.Tomador.CodigoMunicipioTomador);
                        tcRpsInfRpsXml.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    tcRpsInfRpsXml.Tomador.Endereco.Uf = rps.Tomador.UfTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoPaisTomador))
                        tcRpsInfRpsXml.Tomador.Endereco.CodigoPais = rps.Tomador.CodigoPaisTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CepTomador)) {
                        posicaoCodigo = "Cep do Tomador";
                        tcRpsInfRpsXml.Tomador.Endereco.Cep = rps.Tomador.CepTomador;
                    }
                }
                if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) || !string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador)) {
                    tcRpsInfRpsXml.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador))
                        tcRpsInfRpsXml.Tomador.Contato.Email = rps.Tomador.EmailTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                        tcRpsInfRpsXml.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                }

                // Identificação do Intermediário dos serviços.
                if ((!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial) || !string.IsNullOrEmpty(rps.Intermediario.Inscricao)) || !string.IsNullOrEmpty(rps.Intermediario.CpfCnpj)) {
                    // Intermediary data is read from rps.Intermediario using the Inscricao and
                    // CpfCnpj names. The block appears under the same any-of-three condition as
                    // the Abrasf path.
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    tcRpsInfRpsXml.Intermediario = new tcDadosIntermediario();
                    if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
                        tcRpsInfRpsXml.Intermediario.RazaoSocial = rps.Intermediario.RazaoSocial;
                    tcRpsInfRpsXml.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rps.Intermediario.Inscricao))
                        tcRpsInfRpsXml.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rps.Intermediario.Inscricao;

                    if (!string.IsNullOrEmpty(rps.Intermediario.CpfCnpj)) {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        tcRpsInfRpsXml.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj();
                        tcRpsInfRpsXml.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = rps.Intermediario.CpfCnpj;
                        tcRpsInfRpsXml.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = (rps.Intermediario.CpfCnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
                    }
                }
                // Construction data uses CcCodigoObra and CcArt, and the block again depends only
                // on the work code.
                if (!string.IsNullOrEmpty(rps.CcCodigoObra)) {
                    posicaoCodigo = "Código de Obra";
                    tcRpsInfRpsXml.ConstrucaoCivil = new tcDadosConstrucaoCivil() {
                                                                                      Art = rps.CcArt,
                                                                                      CodigoObra = rps.CcCodigoObra
                                                                                  };
                }
                listaRps[iPos] = tcRpsXml;
                iPos++;
            }

            //Contém a tag que envolve todo o lote, dentro dela está sendo incluido (1π) no campo ListaRps a lista que contém os Rps's (1..n)
            Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";
            var tcLoteXml = new EnviarLoteRpsSincronoEnvio();
            // The lot number comes from loteRps.Numero, which is the lot object's own property,
            // not the number of any RPS.
            var tcLoteSemSenhaLote = new tcLoteRps() {
                                                         CpfCnpj = new tcCpfCnpj {
                                                                                     Item = loteRps.CpfCnpjRemetente,
                                                                                     ItemElementName = (loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)
                                                                                 },
                                                         InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente,
                                                         NumeroLote = loteRps.Numero
                                                     };
            tcLoteXml.LoteRps = tcLoteSemSenhaLote;
            // The fallback Id follows the same concatenation as the Abrasf path, from the
            // Remetente identity and the lot number.
            if (!string.IsNullOrEmpty(loteRps.Id)) {
                tcLoteSemSenhaLote.Id = loteRps.Id;
            } else {
                tcLoteSemSenhaLote.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente +
                                        loteRps.Numero;
            }
            tcLoteSemSenhaLote.versao = VersaoSchema;
            // As in the Abrasf path, the count is the list size, which matches the array filled by
            // the loop above.
            tcLoteSemSenhaLote.QuantidadeRps = loteRps.ListaRps.Count;
            tcLoteSemSenhaLote.ListaRps = listaRps;
            return tcLoteXml;
        }

        #endregion
    }
}
