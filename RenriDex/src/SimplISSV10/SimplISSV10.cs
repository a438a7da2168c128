/*
 * Connects the SimplISS 1.0 NFS-e web service to the shared Implementacao contract. Each service
 * operation builds a request object, calls NfseService with a login/password pair and returns
 * either the serialized reply or an error document built from RetNfseEasy. Batch submission starts
 * from a text lot: TabelaDados parses it in one of two layouts, InicializarGenerico or
 * InicializarAbrasf map it to EnviarLoteRpsEnvio, and the result is serialized to XML and handed
 * to InternalRecepcionarLoteRps, which loads it back and sends it. Lot consultation first asks for
 * the lot's situation, reads a number from it through ConverterXml2Txt and
 * ProcessarConsultaSituacao, and only fetches the lot when that number is above 2. Two static
 * fields are shared by all of this: SetExpect100Continue, rewritten by each constructor and passed
 * to EasySslValidator before every call, and the thread-static retNfseEasy, which holds the
 * current thread's last error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SharedUtils;
using log4net;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.wsSimplISSV10;
using tcIdentificacaoRps = RenriDex.wsSimplISSV10.tcIdentificacaoRps;

namespace RenriDex.SimplISSV10
{
    /// <summary>
    /// The web-service methods catch their exceptions and return a string instead: the reply XML on
    /// success, otherwise the XML of a RetNfseEasy built from a "MensagemNfseEasy|code|text|"
    /// string plus a detail text. Codes used here are -1026 for WebException, -1028 for
    /// CryptographicException, -1031 for a failed XML-to-text conversion, and one code per
    /// operation (-1032 to -1037) for any other exception. Each call to the service is bracketed by
    /// EasySslValidator.OverrideValidation inside a try and RestoreValidation in the matching
    /// finally.
    /// </summary>
    internal class SimplISSV10 : Implementacao
    {
        /// <summary>
        /// ThreadStatic gives every thread its own copy, null until first assigned, so concurrent
        /// calls on different threads do not overwrite each other's error. Every failure path below
        /// assigns it right before serializing it, and TabelaDados.GerarGenerico/GerarAbrasf assign
        /// it through their out parameter, so its content is only meaningful directly after the
        /// call that set it.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy;

        /// <summary>
        /// A plain static, not thread-static: one value for the whole process, overwritten by every
        /// constructor call, so the municipality constructed last decides what OverrideValidation
        /// receives in later calls on any instance and any thread.
        /// </summary>
        internal static bool SetExpect100Continue;

        /// <summary>
        /// The culture set inside applies only to the thread that runs this constructor. The
        /// Decimal.Parse and DateTime.Parse calls in the Inicializar methods read the current
        /// thread's culture, so under en-US "1234.50" parses as 1234.50, while under pt-BR the dot
        /// is a group separator and the same text would give 123450.
        /// </summary>
        public SimplISSV10(string codIbgeMunicipio)
        {
            // Pushes a name on the log4net NDC stack; disposing the using block pops it, so log
            // lines inside carry this context and the stack stays balanced even when an exception
            // leaves the block. Every method below follows the same pattern.
            using (ThreadContext.Stacks["NDC"].Push("SimplISSV10"))
            {
                // Garantir Cultura para a conversão do decimal no modelo de nota fiscal ABRASF
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                ProjetoBase.Log.Debug(String.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].",
                    codIbgeMunicipio));

                // Reads the Expect100Continue attribute for this municipality from the
                // municipality configuration as text; bool.TryParse below accepts only "true" or
                // "false" in any letter case, with surrounding spaces.
                var setExpect100Continue =
                    MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio,
                        MunicipioKeyValues.Expect100Continue);

                // TryParse writes straight into the static field. On failure, whether from a
                // missing attribute (null) or text such as "1" or "yes", it already leaves false
                // there; the branch below sets false again and logs.
                var result = bool.TryParse(setExpect100Continue, out SetExpect100Continue);
                if (!result)
                {
                    // Caso não econtre o atributo, setar como "falso"
                    SetExpect100Continue = false;

                    // Only logs: construction continues with false, so a missing or malformed
                    // attribute does not stop the instance from being created.
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        /// <summary>
        /// Método utilizado para envio do lote. SimplISSV1 somente aceita um Txt montado
        /// segundo o codeplex do easy nfse
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="conteudoLoteTxt"></param>
        /// <param name="certFileNameOrThumbPrint"></param>
        /// <param name="senha"></param>
        /// <returns></returns>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método SimplISSV10.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ",
                    codIbgeMunicipio));

                // Generic submission takes the text lot, not XML; all parsing, mapping and error
                // wrapping happen in RecepcionarLoteRpsTxt, so this method only adds its log
                // context.
                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt,
                    certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Método utilizado para consulta do loteconsultado em EnviarLoteGenerico.
        /// SimplISSV1 envia dois documentos: 
        /// 1- ConsultarSituacaoLoteRps para certificar que o lote foi processado, e posteriormente ConsultarLoteRps
        /// que faz o papel da consulta.
        /// Retorna documento com status de erro do PadraoABRASF10
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="cnpj"></param>
        /// <param name="inscricaoEmissor"></param>
        /// <param name="protocolo"></param>
        /// <param name="certFileNameOrThumbPrint"></param>
        /// <param name="senha"></param>
        /// <returns></returns>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
            string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método SimplISSV10.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ",
                    codIbgeMunicipio));

                // First call: asks the service for the lot's situation by protocol. On a network
                // or other failure this returns a RetNfseEasy error XML instead of a reply, and
                // that document flows into the parsing step below like a reply would.
                var protocoloResult = ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj,
                    inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);

                // Turns the situation reply into an int: the third '|' field of the first
                // converted line that starts with "Situacao", or -1 when no such line exists.
                // Parsing errors from that method are not caught here and propagate to the caller.
                var situacaoProcessamento = ProcessarConsultaSituacao(protocoloResult);

                // Values up to 2, including the -1 sentinel, return the situation reply as is, so
                // the caller sees it without a second request. Anything above 2, for example 3 or
                // 4, triggers ConsultarLoteRps with the same parameters, and only that second
                // reply is returned.
                return (situacaoProcessamento <= 2)
                    ? protocoloResult // Não processou. Retorna o protocolo de não processamento ou erro
                    : ConsultarLoteRps(codIbgeMunicipio, cnpj,
                        inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Método Utilizado para processar resultado do método ConsultarSituacaoLoteRps
        /// nos param de retorno do método GenerecoConsultarLoteGenerico
        /// </summary>
        /// <param name="consulta"></param>
        /// <returns></returns>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            // Reads the situation number out of a reply by converting it to the line-based text
            // form first, rather than reading the XML directly.
            using (ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                // Reuses ConverterXml2Txt with an empty municipality code, which that method uses
                // only in its log text. On a conversion error it returns the RetNfseEasy message
                // text instead of throwing, so this method always receives a string to split.
                var result = ConverterXml2Txt("", consulta);
                // Splitting on the characters of Environment.NewLine ('\r' and '\n' on Windows)
                // with RemoveEmptyEntries yields one entry per non-empty line, so a "\r\n" pair
                // leaves no blank entries between lines.
                var linhas = result.Split(Environment.NewLine.ToCharArray(),
                    StringSplitOptions.RemoveEmptyEntries);
                // StartsWith here is case-sensitive and uses the current culture; only the first
                // matching line counts, any later "Situacao" lines are ignored.
                var situacao = linhas.FirstOrDefault(x => x.StartsWith("Situacao"));

                if (situacao == null)
                {
                    ProjetoBase.Log.Debug(String.Format("Erro no ConsultarSituacaoLoteRps {0}", consulta));
                    // -1 is below the threshold of ConsultarLoteGenerico, so a reply without a
                    // situation line is returned to the caller as it is instead of triggering the
                    // lot query.
                    return -1;
                }

                var arSituacao = situacao.Split("|".ToCharArray());

                // Index 2 is the third field: for a line "Situacao|X|4|" the split gives
                // ["Situacao","X","4",""] and the result is 4. A line with fewer than three fields
                // throws IndexOutOfRangeException and a non-numeric third field throws
                // FormatException; neither is caught here.
                return int.Parse(arSituacao[2]);
            }
        }

        /// <summary>
        /// Método que recepciona o lote.
        /// 
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="conteudoLoteXml"></param>
        /// <param name="certFileNameOrThumbPrint"></param>
        /// <param name="senha"></param>
        /// <returns></returns>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método SimplISSV10.RecepcionarLoteRps(). codIbgeMunicípio:[{0}] ",
                    codIbgeMunicipio));

                // For callers that already hold the EnviarLoteRpsEnvio XML: skips the text parsing
                // and mapping of RecepcionarLoteRpsTxt and goes straight to the shared sender,
                // which does its own error wrapping.
                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml,
                    certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Método que recepciona o lote em formato txt segundo o codeplex do easy nfse v2.4.0 (naval)
        /// e retorna um XML seguindo o ws da cidade de Cajazeiras
        /// </summary>
        /// <param name="codIbgeMunicipio"></param>
        /// <param name="conteudoLoteTxt"></param>
        /// <param name="certFileNameOrThumbPrint"></param>
        /// <param name="senha"></param>
        /// <returns></returns>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt,
                                                       string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                ProjetoBase.Log.Debug(String.Format(
                    "Entrando no método SimplISSV10.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));

                // Holds a short label of the last stage reached, which the catch puts in the error
                // message. The Inicializar methods update it through their out parameter, which
                // aliases this variable, so a label set inside them is still visible here when
                // they throw.
                var posicaoCodigo = "";

                try
                {
                    // Both holders are created up front because each parser call overwrites only
                    // the one it fills; the other stays an empty object and is not read on that
                    // path.
                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteRps = new Lote();

                    // The layout is chosen from the first two characters only: text beginning "GN"
                    // goes to the generic parser, anything else, including an empty string, to the
                    // ABRASF parser. A null lot throws here and is reported by the catch with code
                    // -1037 and an empty stage label.
                    var isAbrasfGen = conteudoLoteTxt.StartsWith("GN");

                    posicaoCodigo = "Iniciando validação de dados.";
                    if (isAbrasfGen)
                    {
                        //retorna objeto convertido caso nao haja erro
                        //retorna RetNfseEasy caso ocorra erro
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out retNfseEasy))
                        {
                            // A false return means the parser rejected the text; the error it
                            // placed in retNfseEasy is returned as XML and nothing is sent to the
                            // service.
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        // retorna objeto convertido caso nao haja erro
                        // retorna RetNfseEasy caso ocorra erro
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy))
                        {
                            // Same rule for the ABRASF layout: the parser's own error document is
                            // returned and no request is built.
                            return retNfseEasy.SerializeToXml();
                        }
                    }

                    // Preenche o Objeto
                    var loteRpsAbrasfEnvio = isAbrasfGen ? InicializarGenerico(out posicaoCodigo, loteRps)
                        : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    // Both mapping branches produce the same EnviarLoteRpsEnvio shape, so the
                    // serialization and the send below do not depend on the input layout.
                    ProjetoBase.Log.Debug("Inicia serialização do lote.");

                    // The request is serialized to an in-memory stream and then read back as text,
                    // because the shared sender takes XML text, not the object.
                    MemoryStream retorno = loteRpsAbrasfEnvio.SerializeToXmlStream();

                    retorno.Flush();
                    // Rewinding makes ReadToEnd start at the first byte; a stream left at the end
                    // of the written data would yield an empty string and an empty lot would be
                    // sent to the loader.
                    retorno.Position = 0;

                    // StreamReader detects the encoding from a byte-order mark and otherwise reads
                    // the bytes as UTF-8.
                    StreamReader leitor = new StreamReader(retorno);
                    var xmlString = leitor.ReadToEnd();

                    // Closing the reader also closes the MemoryStream it wraps; the XML is already
                    // held in xmlString, so nothing is lost.
                    leitor.Close();
                    retorno.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");

                    posicaoCodigo = "Chamada do método para envio do lote";
                    // Hands the XML to the same sender used by RecepcionarLoteRps, which loads it
                    // back into EnviarLoteRpsEnvio. That sender catches its own errors, so its
                    // result, reply or error XML, is returned unchanged and this method's catch is
                    // not involved.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, xmlString,
                        certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // Any exception from parsing, mapping or serialization ends here. The message
                    // joins the stage label with the exception text, e.g. "... Erro em
                    // RecepcionarLoteRpsTxt: Cep do Tomador. Erro: ..." when a CEP written with a
                    // dash fails Int32.Parse.
                    var msgerro = "(wsSimplISSV10) Erro em RecepcionarLoteRpsTxt: " +
                                  posicaoCodigo + ". Erro: " + ex.Message;
                    ProjetoBase.Log.Error(msgerro, ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037" +
                                                  "|Ocorreu um erro de processamento em: " +
                                                  "Recepcionar Lotes.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Sends ConsultarSituacaoLoteRpsEnvio with the provider CNPJ, municipal registration and
        /// protocol and returns the serialized reply. certFileNameOrThumbPrint is passed as the
        /// login (P1) and senha as the password (P2); no certificate is loaded from it in this
        /// class.
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
            string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                ProjetoBase.Log.Debug(String.Format(
                      "Entrando no método SimplISSV10.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                      codIbgeMunicipio, certFileNameOrThumbPrint));
                // OverrideValidation is called inside the try so the finally block restores the
                // validator whether the method returns a reply, returns an error document from a
                // catch, or the override call itself throws.
                try
                {
                    // Remove certificados incorretos no Ambiente de Homologação
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    ProjetoBase.Log.Debug("Versão 1.0 SimplISS não utiliza Certificado Digital. Passando a próxima etapa.");

                    // Instanciar uma classe de acesso a Web Service do Simpliss
                    var cabec = new ConsultarSituacaoLoteRpsEnvio();
                    cabec.Prestador = new tcIdentificacaoPrestador();
                    cabec.Prestador.Cnpj = cnpj;
                    cabec.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    cabec.Protocolo = protocolo;

                    // WsHelper returns the service instance for this municipality code; any
                    // exception it throws is handled by the catch blocks below just like one from
                    // the service call.
                    var ws = WsHelper.GetWebService<NfseService>(codIbgeMunicipio);

                    ProjetoBase.Log.Debug(String.Format(
                        "Gerando credenciais para acesso no WS. Login:[{0}], Senha criptografada:[{1}].",
                        certFileNameOrThumbPrint, ABXmlUtils.AXml(senha)));

                    // The credential pair travels with every service call in this class, built the
                    // same way in each method.
                    var credenciais = new ddDuasStrings();
                    credenciais.P1 = certFileNameOrThumbPrint;
                    credenciais.P2 = senha;

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (SimplISSV10) ws.ConsultarSituacaoLoteRps().");

                    // The only network call of the method: a WebException from it maps to -1026, a
                    // CryptographicException to -1028 and anything else to -1032.
                    var resultado = ws.ConsultarSituacaoLoteRps(cabec, credenciais);

                    ProjetoBase.Log.Debug(
                        "Terminou chamada do ws.ConsultarSituacaoLoteRps(). Serializando objeto ConsultarSituacaoLoteRpsResposta() para xml...");
                    // Serializing the reply object back to XML is what makes the return value a
                    // string that callers and ProcessarConsultaSituacao can parse.
                    string xmlRetorno = resultado.Serialize();

                    ProjetoBase.Log.Debug(
                        string.Format("Retorno do ws.ConsultarSituacaoLoteRps(): {0}{1}", Environment.NewLine,
                            xmlRetorno));
                    return xmlRetorno;
                }
                catch (System.Security.Cryptography.CryptographicException excCrypt)
                {
                    // Specific exception types are caught before Exception, as the compiler
                    // requires, so each gets its own code. The exception's message and stack trace
                    // become the detail argument, while the first argument carries the fixed code
                    // and text.
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(excCrypt);

                    ProjetoBase.Log.Error("Erro em (wsSimplISSV10) ws.RecepcionarLoteRps().", excCrypt);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028" +
                                                  "|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException eWeb)
                {
                    // Network failures are reported separately from other errors so the returned
                    // message can point at the connection rather than the data.
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(eWeb);

                    ProjetoBase.Log.Error("Erro em (wsSimplISSV10) ws.RecepcionarLoteRps().", eWeb);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026" +
                                                  "|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception excp)
                {
                    // Any other exception, such as one from serialization or from WsHelper, ends
                    // here with the operation-specific code.
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(excp);
                    ProjetoBase.Log.Error("Erro em (wsSimplISSV10) ConsultarSituaçãoLoteRps", excp);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032" +
                                                  "|Ocorreu um erro de processamento em: " +
                                                  "Consultar Situação do Lote RPS.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs after every return above, so the validation override does not outlive
                    // this call on any of those paths.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Builds an nsGinfes30.cabecalho with the fixed versao "0100" and the caller's versaoDados
        /// and returns it serialized; it reads no instance state.
        /// </summary>
        public static string GetCabec(string versao)
        {
            var xmlCabec = new nsGinfes30.cabecalho { versao = "0100", versaoDados = versao };
            return xmlCabec.Serialize();
        }

        /// <summary>
        /// Queries one NFS-e by the RPS that produced it (number, series and type) together with
        /// the provider identification; the reply is serialized and returned, and failures map to
        /// -1026, -1028 or -1033.
        /// </summary>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
            string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint,
            string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                ProjetoBase.Log.Debug(String.Format(
                    "Entrando no método SimplISSV10.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    // Remove certificados incorretos no Ambiente de Homologação
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var consultarNfseRpsEnvio = new ConsultarNfseRpsEnvio();
                    consultarNfseRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarNfseRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarNfseRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();
                    consultarNfseRpsEnvio.IdentificacaoRps.Numero = numRps;
                    consultarNfseRpsEnvio.IdentificacaoRps.Serie = serieRps;
                    try
                    {
                        // Convert.ToSByte accepts only -128 to 127; a null string gives 0, while
                        // text such as "A" or "300" throws and is handled right below.
                        consultarNfseRpsEnvio.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This path returns the plain message text rather than a RetNfseEasy XML
                        // document; the outer finally still restores validation.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    string request = consultarNfseRpsEnvio.Serialize();

                    var ws = WsHelper.GetWebService<NfseService>(codIbgeMunicipio);

                    ProjetoBase.Log.Debug(String.Format(
                        "Gerando credenciais para acesso no WS. Login:[{0}], Senha criptografada:[{1}].",
                        certFileNameOrThumbPrint, ABXmlUtils.AXml(senha)));

                    var credenciais = new ddDuasStrings();
                    credenciais.P1 = certFileNameOrThumbPrint;
                    credenciais.P2 = senha;

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (SimplISSV10) ws.ConsultarNfsePorRps().");

                    // The request object itself is sent together with the credential pair; the
                    // reply is serialized below.
                    var resultado = ws.ConsultarNfsePorRps(consultarNfseRpsEnvio, credenciais);

                    ProjetoBase.Log.Debug(String.Format(
                        "Terminou chamada do ws.ConsultarNfsePorRps(). Serializando objeto ConsultarSituacaoLoteRpsResposta() para xml..."));
                    string xmlRetorno = resultado.Serialize();

                    ProjetoBase.Log.Debug(
                        string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine,
                            xmlRetorno));
                    return xmlRetorno;
                }
                catch (System.Security.Cryptography.CryptographicException excCrypt)
                {
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(excCrypt);

                    ProjetoBase.Log.Error("Erro em (SimplISSV10) ws.ConsultarNfsePorRps().", excCrypt);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028" +
                                                  "|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException eWeb)
                {
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(eWeb);

                    ProjetoBase.Log.Error("Erro em (SimplISSV10) ws.ConsultarNfsePorRps().", eWeb);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026" +
                                                  "|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception excp)
                {
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(excp);
                    ProjetoBase.Log.Error("Erro em (SimplISSV10) ws.ConsultarNfsePorRps().", excp);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033" +
                                                  "|Ocorreu um erro de processamento em: " +
                                                  "Consultar NFS-e por RPS.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Retrieves the content of a lot by protocol. ConsultarLoteGenerico calls it only after
        /// the situation check reports a value above 2; failures map to -1026, -1028 or -1034.
        /// </summary>
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
            string protocolo,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                ProjetoBase.Log.Debug(String.Format(
                    "Entrando no método SimplISSV10.ConsultarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    // Remove certificados incorretos no Ambiente de Homologação
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var consultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();

                    consultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarLoteRpsEnvio.Prestador.Cnpj = cnpj;
                    consultarLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    // The protocol is the one returned by the earlier submission; the same value
                    // is also used for the situation query.
                    consultarLoteRpsEnvio.Protocolo = protocolo;

                    var ws = WsHelper.GetWebService<NfseService>(codIbgeMunicipio);

                    ProjetoBase.Log.Debug(String.Format(
                        "Gerando credenciais para acesso no WS. Login:[{0}], Senha criptografada:[{1}].",
                        certFileNameOrThumbPrint, ABXmlUtils.AXml(senha)));

                    var credenciais = new ddDuasStrings();
                    credenciais.P1 = certFileNameOrThumbPrint;
                    credenciais.P2 = senha;

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (SimplISSV10) ws.ConsultarLoteRps().");

                    // Returns the lot reply; a lot still being processed gives whatever reply the
                    // service sends, which is why ConsultarLoteGenerico checks the situation
                    // first.
                    var resultado = ws.ConsultarLoteRps(consultarLoteRpsEnvio, credenciais);

                    ProjetoBase.Log.Debug(
                        "Terminou chamada do ws.ConsultarNfsePorRps(). Serializando objeto ConsultarLoteRpsResposta() para xml...");
                    string xmlRetorno = resultado.Serialize();

                    ProjetoBase.Log.Debug(
                        string.Format("Retorno do ws.ConsultarLoteRps(): {0}{1}", Environment.NewLine,
                            xmlRetorno));
                    return xmlRetorno;
                }
                catch (System.Security.Cryptography.CryptographicException excCrypt)
                {
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(excCrypt);

                    ProjetoBase.Log.Error("Erro em (SimplISSV10) ws.ConsultarLoteRps().", excCrypt);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028" +
                                                  "|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException eWeb)
                {
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(eWeb);

                    ProjetoBase.Log.Error("Erro em (SimplISSV10) ws.ConsultarLoteRps().", eWeb);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026" +
                                                  "|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception excp)
                {
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(excp);
                    ProjetoBase.Log.Error("Erro em (SimplISSV10) ws.ConsultarLoteRps().", excp);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034" +
                                                  "|Ocorreu um erro de processamento em: " +
                                                  "Consultar Lote por RPS.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Forwards every filter unchanged to ConsultarNfse; only the log context differs.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio,
            string cnpjEmissor, string inscricaoEmissor,
            string numNfse, string dataInicial, string dataFinal,
            string cnpjTomador, string inscricaoTomador,
            string cnpjIntermediario, string inscricaoIntermediario,
            string razaoSocialIntermediario,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método SimplISSV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ",
                    codIbgeMunicipio));

                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor,
                    numNfse, dataInicial, dataFinal,
                    cnpjTomador, inscricaoTomador,
                    cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario,
                    certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Builds a ConsultarNfseEnvio in which the provider is mandatory and every other filter is
        /// added only when its input is non-empty, so an empty string means no filter rather than
        /// an empty element.
        /// </summary>
        internal override string ConsultarNfse(string codIbgeMunicipio,
            string cnpjEmissor, string inscricaoEmissor,
            string numNfSe, string dataInicial, string dataFinal,
            string cnpjTomador, string inscricaoTomador,
            string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método SimplISSV10.ConsultarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    // Remove certificados incorretos no Ambiente de Homologação
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var cabec = new ConsultarNfseEnvio();
                    cabec.Prestador = new tcIdentificacaoPrestador();
                    cabec.Prestador.Cnpj = cnpjEmissor;
                    cabec.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    if (!String.IsNullOrEmpty(numNfSe))
                        cabec.NumeroNfse = numNfSe;
                    // The period is sent only when both dates are present; a single date is
                    // dropped. ConvertUtils.StringToDate does the conversion, and an exception
                    // from it maps to -1035.
                    if (!String.IsNullOrEmpty(dataInicial) && !String.IsNullOrEmpty(dataFinal))
                    {
                        cabec.PeriodoEmissao = new ConsultarNfseEnvioPeriodoEmissao();
                        cabec.PeriodoEmissao.DataInicial = ConvertUtils.StringToDate(dataInicial);
                        cabec.PeriodoEmissao.DataFinal = ConvertUtils.StringToDate(dataFinal);
                    }
                    if (!String.IsNullOrEmpty(cnpjTomador))
                    {
                        cabec.Tomador = new tcIdentificacaoTomador();
                        cabec.Tomador.CpfCnpj = new tcCpfCnpj();
                        cabec.Tomador.CpfCnpj.Item = cnpjTomador;
                        // The CNPJ/CPF choice counts characters after removing '.', '-' and '/':
                        // "12.345.678/0001-90" leaves 14 and gives Cnpj, "123.456.789-09" leaves
                        // 11 and gives Cpf; 13 or more characters pick Cnpj.
                        if (FormatarUtils.RemoveFormat(cnpjTomador, ".-/").Length > 12)
                            cabec.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            cabec.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                        // The tomador's registration is copied even when empty, since only the
                        // CNPJ/CPF decides whether the Tomador node exists.
                        cabec.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }
                    // Same rule for the intermediary: it is created only when its CNPJ/CPF is
                    // given, so a name or registration without a document is ignored.
                    if (!String.IsNullOrEmpty(cnpjIntermediario))
                    {
                        cabec.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                        cabec.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        cabec.IntermediarioServico.CpfCnpj.Item = cnpjIntermediario;
                        if (FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/").Length > 12)
                            cabec.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            cabec.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                        cabec.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                        cabec.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
                    }
                    // The serialized request feeds only the debug log; the service call below
                    // takes the object itself.
                    string request = cabec.Serialize();
               
                    ProjetoBase.Log.Debug(String.Format("Documento XML do pedido de Consulta NFS-e sem Assinatura:{0}{1}",
                        Environment.NewLine, request.GetFormatXml()));

                    var ws = WsHelper.GetWebService<NfseService>(codIbgeMunicipio);

                    ProjetoBase.Log.Debug(String.Format(
                        "Gerando credenciais para acesso no WS. Login:[{0}], Senha criptografada:[{1}].",
                        certFileNameOrThumbPrint, ABXmlUtils.AXml(senha)));

                    var credenciais = new ddDuasStrings();
                    credenciais.P1 = certFileNameOrThumbPrint;
                    credenciais.P2 = senha;

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (SimplISSV10) ws.ConsultarNfse().");

                    // The network call; its exceptions map to -1026, -1028 or -1035 below.
                    var resultado = ws.ConsultarNfse(cabec, credenciais);

                    ProjetoBase.Log.Debug(String.Format(
                        "Terminou chamada do ws.ConsultarNfse(). Serializando objeto ConsultarNfseResposta() para xml..."));
                    string xmlRetorno = resultado.Serialize();

                    ProjetoBase.Log.Debug(
                        string.Format("Retorno do ws.ConsultarNfse(): {0}{1}", Environment.NewLine,
                            xmlRetorno));
                    return xmlRetorno;
                }
                catch (System.Security.Cryptography.CryptographicException excCrypt)
                {
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(excCrypt);

                    ProjetoBase.Log.Error("Erro em (SimplISSV10) ws.ConsultarNfse().", excCrypt);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028" +
                                                  "|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException eWeb)
                {
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(eWeb);

                    ProjetoBase.Log.Error("Erro em (SimplISSV10) ws.ConsultarNfse().", eWeb);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026" +
                                                  "|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception excp)
                {
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(excp);
                    ProjetoBase.Log.Error("Erro em (SimplISSV10) ws.ConsultarNfse().", excp);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035" +
                                                  "|Ocorreu um erro de processamento em: " +
                                                  "Consultar NFS-e.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Forwards the cancellation unchanged to CancelarNfse; only the log context differs.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio,
            string cnpj, string inscricaoEmissor,
            string numNfse, string codCancelamento,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método SimplISSV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ",
                    codIbgeMunicipio));

                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor,
                    numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Sends a cancellation request for one NFS-e identified by provider CNPJ, municipal
        /// registration, number and municipality code, with the caller's cancellation code;
        /// failures map to -1026, -1028 or -1036.
        /// </summary>
        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
            string numNFSe, string codCancelamento,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método SimplISSV10.CancelarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    // Remove certificados incorretos no Ambiente de Homologação
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var cabec = new CancelarNfseEnvio();
                    cabec.Pedido = new tcPedidoCancelamento();
                    cabec.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    cabec.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                    cabec.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = cnpj;
                    cabec.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal =
                        inscricaoEmissor;
                    cabec.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The municipality code is trimmed and converted to int, so " 1234567 "
                    // becomes 1234567. A null, non-numeric or out-of-range code throws and is
                    // reported as -1036.
                    cabec.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio =
                        Convert.ToInt32(codIbgeMunicipio.Trim());
                    cabec.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;
                    // The element id is "Canc" + CNPJ + number: CNPJ "12345678000199" with number
                    // "15" gives "Canc1234567800019915", and the same pair always yields the same
                    // id.
                    string strID = "Canc" + cnpj + numNFSe;
                    cabec.Pedido.InfPedidoCancelamento.id = strID;

                    var ws = WsHelper.GetWebService<NfseService>(codIbgeMunicipio);

                    ProjetoBase.Log.Debug(String.Format(
                        "Gerando credenciais para acesso no WS. Login:[{0}], Senha criptografada:[{1}].",
                        certFileNameOrThumbPrint, ABXmlUtils.AXml(senha)));

                    var credenciais = new ddDuasStrings();
                    credenciais.P1 = certFileNameOrThumbPrint;
                    credenciais.P2 = senha;

                    string request = cabec.Serialize();
                    
                    ProjetoBase.Log.Debug(String.Format("Docuemento XML do pedido de Consulta NFS-e sem Assinatura:{0}{1}",
                        Environment.NewLine, request.GetFormatXml()));

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (SimplISSV10) ws.CancelarNfse().");

                    // The request object is sent as built; the serialized text above is used only
                    // for logging.
                    var resultado = ws.CancelarNfse(cabec, credenciais);

                    ProjetoBase.Log.Debug(
                        "Terminou chamada do ws.CancelarNfse(). Serializando objeto CancelarNfseResposta() para xml...");
                    string xmlRetorno = resultado.Serialize();

                    ProjetoBase.Log.Debug(
                        string.Format("Retorno do ws.CancelarNfse(): {0}{1}", Environment.NewLine,
                            xmlRetorno));
                    return xmlRetorno;
                }
                catch (System.Security.Cryptography.CryptographicException excCrypt)
                {
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(excCrypt);

                    ProjetoBase.Log.Error("Erro em (SimplISSV10) ws.CancelarNfse().", excCrypt);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028" +
                                                  "|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException eWeb)
                {
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(eWeb);

                    ProjetoBase.Log.Error("Erro em (SimplISSV10) ws.CancelarNfse().", eWeb);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026" +
                                                  "|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception excp)
                {
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(excp);
                    ProjetoBase.Log.Error("Erro em (SimplISSV10) ws.CancelarNfse().", excp);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036" +
                                                  "|Ocorreu um erro de processamento em: " +
                                                  "Cancelamento da NFS-e.|", msgerro);

                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Does not reach the web service; it only formats the code and text back into a sentence,
        /// so a result here says nothing about whether the service is available.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(String.Format(
                    "Entrando no método SimplISSV10.Echo(). codIbgeMunicípio:[{0}].",
                    codIbgeMunicipio));

                return String.Format("Método chamado SimplISSV10.Echo(). Código IBGE:[{0}]. " +
                                     "Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        /// <summary>
        /// Converts a service XML reply into the line-based text form through
        /// ProtocoloSimplISSV10.GetProtocolo. On any exception it logs the whole XML and returns
        /// the -1031 error as text via MsgErrToStringTxt, not as XML, so callers such as
        /// ProcessarConsultaSituacao still get text to split.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método SimplISSV10.ConverterXml2Txt(). codIbgeMunicípio:[{0}].",
                    codIbgeMunicipio));
                try
                {
                    return ProtocoloSimplISSV10.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error(String.Format(
                        "[SimplISSV10] Erro em ws.InternalRecepcionarLoteRps()." +
                        "{0}--> Erro na analise do documento XML recebido. " +
                        "Verifique se o documento informado está correto. " +
                        "{0}Codigo Municipio: [{1}], " +
                        "{0}XML Recebido: {2}", Environment.NewLine, codIbgeMunicipio, xml), ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031" +
                                                  "| Falha na conversão do XML. O documento pode conter erros na sua "+
                                                  "formatação ou caracteres inválidos (parsing EntityName Error). " +
                                                  "Acione seu suporte caso persista a condição de erro.|", ex.Message);
                    return retNfseEasy.MsgErrToStringTxt();

                }
            }
        }

        #region Métodos Internos
        /// <summary>
        /// Shared sender for both submission paths: loads the XML into EnviarLoteRpsEnvio, logs it,
        /// calls RecepcionarLoteRps on the service and returns the serialized reply. Being static,
        /// it touches only the static SetExpect100Continue and the thread-static retNfseEasy.
        /// </summary>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml,
            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(String.Format(
                    "Entrando no método SimplISSV10.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                    codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    // Remove certificados incorretos no Ambiente de Homologação
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var ws = WsHelper.GetWebService<NfseService>(codIbgeMunicipio);

                    ProjetoBase.Log.Debug(String.Format(
                        "Gerando credenciais para acesso no WS. Login:[{0}], Senha criptografada:[{1}].",
                        certFileNameOrThumbPrint, ABXmlUtils.AXml(senha)));

                    // Credentials are built before the XML is loaded, so a malformed lot still
                    // goes through the override and restore sequence before its error is returned.
                    var credenciais = new ddDuasStrings();
                    credenciais.P1 = certFileNameOrThumbPrint;
                    credenciais.P2 = senha;

                    // The object from LoadObject is cast to EnviarLoteRpsEnvio; malformed XML or
                    // an object of another type throws, and the error is reported as -1037 unless
                    // it is one of the two exception types caught first.
                    EnviarLoteRpsEnvio loteRps = (EnviarLoteRpsEnvio)ProtocoloSimplISSV10.LoadObject(conteudoLoteXml,
                        typeof(EnviarLoteRpsEnvio));

                    const string mostrarxml = "Classe SimplISSV10, método InternalRecepcionarLoteRps() não usa XML assinado. Enviando XML para WS:";

                    ProjetoBase.Log.Debug("Gerando informação em Log. Serializando Objeto para string!");
                    // Logs the object re-serialized after loading, which shows what will actually
                    // be sent rather than the input text.
                    ProjetoBase.Log.Debug(string.Format("{0}{1}{2}",
                        mostrarxml,
                        Environment.NewLine,
                        loteRps.Serialize()));

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (SimplISSV10) ws.RecepcionarLoteRps().");

                    // The network call; the reply object is serialized below into the string
                    // returned to both submission entry points.
                    var resultado = ws.RecepcionarLoteRps(loteRps, credenciais);

                    ProjetoBase.Log.Debug(
                        "Terminou chamada do ws.RecepcionarLoteRps(). Serializando objeto EnviarLoteRpsResposta() para xml...");
                    string xmlRetorno = resultado.Serialize();

                    ProjetoBase.Log.Debug(
                        string.Format("Retorno do ws.RecepcionarLoteRps(): {0}{1}", Environment.NewLine,
                            xmlRetorno));
                    return xmlRetorno;
                }
                catch (System.Security.Cryptography.CryptographicException excCrypt)
                {
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(excCrypt);

                    ProjetoBase.Log.Error("Erro em (SimplISSV10) ws.InternalRecepcionarLoteRps().", excCrypt);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028" +
                                                  "|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException eWeb)
                {
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(eWeb);

                    ProjetoBase.Log.Error("Erro em (SimplISSV10) ws.InternalRecepcionarLoteRps().", eWeb);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026" +
                                                  "|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception excp)
                {
                    var msgerro = MessageUtils.ExtractMessageAndStackTrace(excp);
                    ProjetoBase.Log.Error("Erro em (SimplISSV10) ws.InternalRecepcionarLoteRps().", excp);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037" +
                                                  "|Ocorreu um erro de processamento em: " +
                                                  "Recepcionar Lotes.|", msgerro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Maps each RPS of the ABRASF text lot to a tcRps, then wraps them in a tcLoteRps inside
        /// EnviarLoteRpsEnvio. Text fields are copied; numbers and dates are parsed with the
        /// current culture and throw on bad input, which RecepcionarLoteRpsTxt catches. Optional
        /// values are set together with their Specified flag, which XmlSerializer reads to decide
        /// whether to write the element, so a value whose flag stays false is left out of the XML.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";
            // Sized to the list count and filled in order by contDoc, so after the loop every slot
            // holds an RPS and QuantidadeRps equals the array length.
            var rpsArray = new tcRps[loteRpsAbrasf.ListaRps.Count];
            var contDoc = 0;
            foreach (var rps in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug(
                    "Criando registro do RPS n. " + (contDoc + 1) + ".");

                var abrRps = new tcRps();
            
                var abrInfRps = new tcInfRps();
                abrRps.InfRps = abrInfRps;

                // ConvertUtils.GetSbyte converts the text type to sbyte; it is also used for
                // Status and the substituted RPS type. When IdRps is empty the id below is built
                // by concatenation: number "10", series "A" and type "1" give "Rps10A1".
                abrInfRps.IdentificacaoRps = new tcIdentificacaoRps
                                                 {
                                                     Numero = rps.Num,
                                                     Serie = rps.Serie,
                                                     Tipo = ConvertUtils.GetSbyte(rps.Tipo)
                                                 };

                // Gera ID pois ele não é nunhum campo de input no easy
                abrInfRps.id = !string.IsNullOrEmpty(rps.IdRps) ? rps.IdRps : "Rps" + rps.Num + rps.Serie + rps.Tipo;

                // DateTime.Parse uses the current thread's culture; under en-US a slash date is
                // read month first, so day-first text swaps day and month, or throws when the day
                // is above 12.
                abrInfRps.DataEmissao = DateTime.Parse(rps.DataEmissao);
                // Converted to int first and then to sbyte, so "1" becomes 1 while values outside
                // -128 to 127 throw OverflowException. The label is not updated before this line,
                // so such a failure is reported with the previous label, "Inicia loop" or the last
                // label of the prior RPS.
                abrInfRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacao));

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!String.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    // Set only when present; the Specified flag makes the serializer write the
                    // element.
                    abrInfRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    abrInfRps.RegimeEspecialTributacaoSpecified = true;
                }
                var optSimplNacional = rps.OptanteSimplesNacional;
                // Only "S" or "1" mean yes (1); any other value, including "s", "N", empty or
                // null, becomes 2, so the field is always filled.
                abrInfRps.OptanteSimplesNacional = (sbyte)((optSimplNacional == "S" || optSimplNacional == "1") ? 1 : 2);
                
                var isIncentCultural = rps.IncentivadorCultural;
                // Same yes/no rule as above: "S" or "1" give 1, anything else 2.
                abrInfRps.IncentivadorCultural = (sbyte)((isIncentCultural == "S" || isIncentCultural == "1") ? 1 : 2);

                abrInfRps.Status = ConvertUtils.GetSbyte(rps.Status);
                posicaoCodigo = "RpsSubstituida";
                // A substituted RPS is described only when its number is given; its series and
                // type are copied whatever they hold.
                if (!string.IsNullOrEmpty(rps.NumSubst))
                {
                    abrInfRps.RpsSubstituido = new tcIdentificacaoRps
                                                   {
                                                       Numero = rps.NumSubst,
                                                       Serie = rps.SerieSubst,
                                                       Tipo = ConvertUtils.GetSbyte(rps.TipoSubst)
                                                   };
                }
                abrInfRps.Servico = new tcDadosServico();
                abrInfRps.Servico.Valores = new tcValores();
                posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified flag: when the text is empty the property keeps
                // its default value instead of being parsed.
                if (!String.IsNullOrEmpty(rps.ValorServicos))
                    abrInfRps.Servico.Valores.ValorServicos = Decimal.Parse(rps.ValorServicos);
                // Each optional amount below follows the same pattern: set the label, parse with
                // Decimal.Parse under the current culture ("150.75" gives 150.75 under en-US),
                // then set the Specified flag. Empty text leaves both untouched, so the element is
                // omitted.
                if (!String.IsNullOrEmpty(rps.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    abrInfRps.Servico.Valores.ValorDeducoes = Decimal.Parse(rps.ValorDeducoes);
                    abrInfRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    abrInfRps.Servico.Valores.ValorPis = Decimal.Parse(rps.ValorPis);
                    abrInfRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    abrInfRps.Servico.Valores.ValorCofins = Decimal.Parse(rps.ValorCofins);
                    abrInfRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    abrInfRps.Servico.Valores.ValorInss = Decimal.Parse(rps.ValorInss);
                    abrInfRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    abrInfRps.Servico.Valores.ValorIr = Decimal.Parse(rps.ValorIr);
                    abrInfRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    abrInfRps.Servico.Valores.ValorCsll = Decimal.Parse(rps.ValorCsll);
                    abrInfRps.Servico.Valores.ValorCsllSpecified = true;
                }
                var issRetidoRps = rps.IssRetido;
                // IssRetido uses the same "S"/"1" rule and has no emptiness check, so it is always
                // filled with 1 or 2.
                abrInfRps.Servico.Valores.IssRetido = (sbyte)((issRetidoRps == "S" || issRetidoRps == "1") ? 1 : 2);

                if (!String.IsNullOrEmpty(rps.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    abrInfRps.Servico.Valores.OutrasRetencoes = Decimal.Parse(rps.OutrasRetencoes);
                    abrInfRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    abrInfRps.Servico.Valores.BaseCalculo = Decimal.Parse(rps.BaseCalculo);
                    abrInfRps.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    abrInfRps.Servico.Valores.Aliquota = Decimal.Parse(rps.Aliquota);
                    abrInfRps.Servico.Valores.AliquotaSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    abrInfRps.Servico.Valores.ValorLiquidoNfse = Decimal.Parse(rps.ValorLiquidoNfse);
                    abrInfRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    abrInfRps.Servico.Valores.ValorIssRetido = Decimal.Parse(rps.ValorIssRetido);
                    abrInfRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    abrInfRps.Servico.Valores.ValorIss = Decimal.Parse(rps.ValorIss);
                    abrInfRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    abrInfRps.Servico.Valores.DescontoCondicionado = Decimal.Parse(rps.DescontoCondicionado);
                    abrInfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    abrInfRps.Servico.Valores.DescontoIncondicionado = Decimal.Parse(rps.DescontoIncondicionado);
                    abrInfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                // Copied as is, with no emptiness check, unlike the code fields that follow.
                abrInfRps.Servico.ItemListaServico = rps.ItemListaServico;
                if (!String.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // Convert.ToInt32 accepts digits only, so a CNAE written with punctuation
                    // throws FormatException under the label "Código CNAE".
                    abrInfRps.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    abrInfRps.Servico.CodigoCnaeSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    abrInfRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                abrInfRps.Servico.Discriminacao = rps.Discriminacao;
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // Parsed only when present; no Specified flag is set for this field.
                    abrInfRps.Servico.CodigoMunicipio = Int32.Parse(rps.CodigoMunicipio);
                }
                // atualizandoPrestadorLte
                posicaoCodigo = "Informações Prestador";
                // Each RPS carries its own provider fields, independent of the lot header built
                // after the loop.
                abrInfRps.Prestador = new tcIdentificacaoPrestador
                                          {
                                              Cnpj = rps.CpfCnpjPrestador,
                                              InscricaoMunicipal = rps.InscricaoPrestador
                                          };
                // preenchendo os dados do Tomador
                abrInfRps.Tomador = new tcDadosTomador();

                // The Tomador node is always created, even when all its inputs are empty; each
                // part below is added only when it has data.
                if (!String.IsNullOrEmpty(rps.RazaoSocialTomador))
                    abrInfRps.Tomador.RazaoSocial = rps.RazaoSocialTomador;

                // caso exista CNPJ ou Inscrição, criar o nó dos dados do tomador.
                if (!String.IsNullOrEmpty(rps.CpfCnpjTomador) || !String.IsNullOrEmpty(rps.InscricaoTomador))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";
                    abrInfRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    {
                        if (!String.IsNullOrEmpty(rps.CpfCnpjTomador))
                        {
                            posicaoCodigo = "CNPJ/CPF tomador";
                            // The CPF/CNPJ choice uses the raw length: more than 11 characters
                            // gives Cnpj, so "12345678000199" (14) is a Cnpj and "12345678901"
                            // (11) a Cpf. Punctuation counts toward the length, so the text is
                            // expected as digits only.
                            abrInfRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                                                                                 {
                                                                                     Item = rps.CpfCnpjTomador,
                                                                                     ItemElementName = (rps.CpfCnpjTomador.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                                                                                 };
                        }

                        if (!String.IsNullOrEmpty(rps.InscricaoTomador)) // Inscricao é opcional
                            abrInfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.InscricaoTomador;
                    }
                }
                // prenchendo Endereço do Tomador
                if (!String.IsNullOrEmpty(rps.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    // Street and number are set together; the number is copied even when empty.
                    abrInfRps.Tomador.Endereco = new tcEndereco
                                                     {
                                                         Endereco = rps.EnderecoTomador,
                                                         Numero = rps.NumeroEnderecoTomador
                                                     };
                    if (!String.IsNullOrEmpty(rps.ComplementoTomador))
                        abrInfRps.Tomador.Endereco.Complemento = rps.ComplementoTomador;
                    if (!String.IsNullOrEmpty(rps.BairroTomador))
                        abrInfRps.Tomador.Endereco.Bairro = rps.BairroTomador;
                    if (!String.IsNullOrEmpty(rps.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        abrInfRps.Tomador.Endereco.CodigoMunicipio = Int32.Parse(rps.CodigoMunicipioTomador);
                        abrInfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    // Uf is copied even when empty, unlike the optional parts around it.
                    abrInfRps.Tomador.Endereco.Uf = rps.UfTomador;
                    if (!String.IsNullOrEmpty(rps.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        // The CEP must be digits only: "12345678" parses, "12345-678" throws
                        // FormatException, reported under the label "Cep do Tomador".
                        abrInfRps.Tomador.Endereco.Cep = Int32.Parse(rps.CepTomador);
                        abrInfRps.Tomador.Endereco.CepSpecified = true;
                    }
                }
                // Preenchendo Contatos do Tomador
                if (!String.IsNullOrEmpty(rps.EmailTomador) || !String.IsNullOrEmpty(rps.TelefoneTomador))
                {
                    // The contact node is created only when at least one of e-mail or phone is
                    // present, and each is then set only if non-empty.
                    abrInfRps.Tomador.Contato = new tcContato();
                    if (!String.IsNullOrEmpty(rps.EmailTomador))
                        abrInfRps.Tomador.Contato.Email = rps.EmailTomador;
                    if (!String.IsNullOrEmpty(rps.TelefoneTomador)) // Telefone é opcional
                        abrInfRps.Tomador.Contato.Telefone = rps.TelefoneTomador;
                }
                // Preenche os dados do intermediário caso necessário

                if (!String.IsNullOrEmpty(rps.RazaoSocialIntermediario) ||
                    !String.IsNullOrEmpty(rps.InscricaoIntermediario) ||
                    !String.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                {
                    // The intermediary node is created when any one of name, registration or
                    // CPF/CNPJ is present; the document type uses the same raw-length rule as the
                    // tomador.
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    abrInfRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                    if (!String.IsNullOrEmpty(rps.RazaoSocialIntermediario))
                        abrInfRps.IntermediarioServico.RazaoSocial = rps.RazaoSocialIntermediario;
                    if (!String.IsNullOrEmpty(rps.InscricaoIntermediario))
                        abrInfRps.IntermediarioServico.InscricaoMunicipal = rps.InscricaoIntermediario;
                    if (!String.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        abrInfRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj
                                                                     {
                                                                         Item = rps.CpfCnpjIntermediario,
                                                                         ItemElementName = (rps.CpfCnpjIntermediario.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                                                                     };
                    }
                }

                if (!string.IsNullOrEmpty(rps.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    // Art is copied only together with a work code; an ART given without
                    // CCCodigoObra is dropped.
                    abrInfRps.ContrucaoCivil = new tcDadosConstrucaoCivil
                        {
                            Art = rps.CCArt,
                            CodigoObra = rps.CCCodigoObra
                            
                        };
                }

                // The slot follows the foreach order of ListaRps, so RPS keep the order they have
                // in the lot.
                rpsArray[contDoc] = abrRps;

                contDoc++;
            }

            // ---------------------------------------
            // Criar o Registro do Lote (RPS's criados)
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            // Resets the label so a failure in the lot header is not attributed to the last RPS
            // field.
            posicaoCodigo = "Informações Prestador";

            var xmlCabec = new EnviarLoteRpsEnvio();
            var loteRps = new tcLoteRps();
            xmlCabec.LoteRps = loteRps;
            loteRps.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            loteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;

            // Lot number and provider come from the lot header fields of the parsed text, not from
            // any RPS.
            loteRps.NumeroLote = loteRpsAbrasf.NumLote;

            // The id fallback joins CNPJ, registration and lot number: "12345678000199", "987" and
            // "5" give "Lote123456780001999875".
            if (!String.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                loteRps.id = loteRpsAbrasf.IdLote;
            else
                loteRps.id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;

            // Count and array come from the same list, so the declared quantity matches the RPS
            // actually sent.
            loteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            loteRps.ListaRps = rpsArray;

            return xmlCabec;
        }

        /// <summary>
        /// Same mapping as InicializarAbrasf for the "GN" layout, where amounts, provider, tomador
        /// and intermediary are nested objects on each RPS; it also copies the list of service
        /// items. Those nested objects are dereferenced without null checks, so each must be
        /// present; a missing one throws NullReferenceException, reported with the current label.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            // Sized to the list count and filled by contDoc in list order, so QuantidadeRps below
            // matches the array length.
            var rpsArray = new tcRps[loteRps.ListaRps.Count];
            var contDoc = 0;
            foreach (var rps in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug(
                    "Criando registro do RPS n. " + (contDoc + 1) + ".");
                var abrRps = new tcRps();
                // Informações do RPS - INICIO
                var abrInfRps = new tcInfRps();
                abrRps.InfRps = abrInfRps;
                // Identification uses Numero/Serie/Tipo; the id fallback below works as in the
                // ABRASF mapping, e.g. "Rps10A1".
                abrInfRps.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = rps.Numero,
                    Serie = rps.Serie,
                    Tipo = ConvertUtils.GetSbyte(rps.Tipo)
                };

                // Gera ID pois ele não é nunhum campo de input no easy
                abrInfRps.id = !string.IsNullOrEmpty(rps.Id) ? rps.Id : "Rps" + rps.Numero + rps.Serie + rps.Tipo;

                // Parsed with the current culture, with the same month-first reading under en-US
                // as in the ABRASF mapping.
                abrInfRps.DataEmissao = DateTime.Parse(rps.DataEmissao);
                // Here the nature comes from NaturezaOperacaoExigibilidadeIss, converted the same
                // way: to int first, then to sbyte, throwing outside -128 to 127.
                abrInfRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacaoExigibilidadeIss));

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!String.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    abrInfRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    abrInfRps.RegimeEspecialTributacaoSpecified = true;
                }
                var optSimplNacional = rps.OptanteSimplesNacional;
                // "S" or "1" give 1, any other value 2.
                abrInfRps.OptanteSimplesNacional = (sbyte)((optSimplNacional == "S" || optSimplNacional == "1") ? 1 : 2);

                var isIncentCultural = rps.IncentivadorCulturalFiscal;
                // Reads IncentivadorCulturalFiscal and applies the same "S"/"1" rule.
                abrInfRps.IncentivadorCultural = (sbyte)((isIncentCultural == "S" || isIncentCultural == "1") ? 1 : 2);

                abrInfRps.Status = ConvertUtils.GetSbyte(rps.Status);
                posicaoCodigo = "RpsSubstituida";
                // The substituted RPS is added only when its number is present.
                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    abrInfRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rps.NumSubstituido,
                        Serie = rps.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubstituido)
                    };
                }

                // Informações do RPS - FIM


                // Informações do Serviço - INICIO

                abrInfRps.Servico = new tcDadosServico();
                abrInfRps.Servico.Valores = new tcValores();

                posicaoCodigo = "Valor Serviços";
                // Amounts are read from rps.Valores; a null Valores throws at this first access,
                // reported under the label "Valor Serviços" set just above.
                if (!String.IsNullOrEmpty(rps.Valores.ValorServicos))
                    abrInfRps.Servico.Valores.ValorServicos = Decimal.Parse(rps.Valores.ValorServicos);
                if (!String.IsNullOrEmpty(rps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    abrInfRps.Servico.Valores.ValorDeducoes = Decimal.Parse(rps.Valores.ValorDeducoes);
                    abrInfRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    abrInfRps.Servico.Valores.ValorPis = Decimal.Parse(rps.Valores.ValorPis);
                    abrInfRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    abrInfRps.Servico.Valores.ValorCofins = Decimal.Parse(rps.Valores.ValorCofins);
                    abrInfRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    abrInfRps.Servico.Valores.ValorInss = Decimal.Parse(rps.Valores.ValorInss);
                    abrInfRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    abrInfRps.Servico.Valores.ValorIr = Decimal.Parse(rps.Valores.ValorIr);
                    abrInfRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    abrInfRps.Servico.Valores.ValorCsll = Decimal.Parse(rps.Valores.ValorCsll);
                    abrInfRps.Servico.Valores.ValorCsllSpecified = true;
                }
                var issRetidoRps = rps.IssRetido;
                // IssRetido is read from the RPS itself, not from Valores, and always yields 1 or
                // 2.
                abrInfRps.Servico.Valores.IssRetido = (sbyte)((issRetidoRps == "S" || issRetidoRps == "1") ? 1 : 2);

                if (!String.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    abrInfRps.Servico.Valores.OutrasRetencoes = Decimal.Parse(rps.Valores.OutrasRetencoes);
                    abrInfRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    abrInfRps.Servico.Valores.BaseCalculo = Decimal.Parse(rps.Valores.BaseCalculo);
                    abrInfRps.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    abrInfRps.Servico.Valores.Aliquota = Decimal.Parse(rps.Valores.Aliquota);
                    abrInfRps.Servico.Valores.AliquotaSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    abrInfRps.Servico.Valores.ValorLiquidoNfse = Decimal.Parse(rps.Valores.ValorLiquidoNfse);
                    abrInfRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    abrInfRps.Servico.Valores.ValorIssRetido = Decimal.Parse(rps.Valores.ValorIssRetido);
                    abrInfRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    abrInfRps.Servico.Valores.ValorIss = Decimal.Parse(rps.Valores.ValorIss);
                    abrInfRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    abrInfRps.Servico.Valores.DescontoCondicionado = Decimal.Parse(rps.Valores.DescontoCondicionado);
                    abrInfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    abrInfRps.Servico.Valores.DescontoIncondicionado = Decimal.Parse(rps.Valores.DescontoIncondicionado);
                    abrInfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                // Copied as is, like in the ABRASF mapping.
                abrInfRps.Servico.ItemListaServico = rps.ItemListaServico;
                if (!String.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    abrInfRps.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    abrInfRps.Servico.CodigoCnaeSpecified = true;
                }
                if (!String.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    abrInfRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                abrInfRps.Servico.Discriminacao = rps.Discriminacao;
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    abrInfRps.Servico.CodigoMunicipio = Int32.Parse(rps.CodigoMunicipio);
                }

                // ItensServico must not be null: Count is read without a check. An empty list
                // yields an empty array, which is still assigned to the service.
                IList<ItemServico> serviceItems = rps.ItensServico;

                abrInfRps.Servico.ItensServico = new tcItemServico[serviceItems.Count];

                int posIt = 0;
                foreach (ItemServico serv in serviceItems)
                {
                    var regServ = new tcItemServico();
                    regServ.Descricao = serv.DiscriminacaoServico;
                    posicaoCodigo = "Quantidade";
                    // Quantidade and ValorUnitario are parsed without an emptiness check, so both
                    // are required for every item; empty or non-numeric text throws
                    // FormatException under the label "Quantidade" or "ValorUnitario". Descricao
                    // is copied as is.
                    regServ.Quantidade = Decimal.Parse(serv.Quantidade);
                    posicaoCodigo = "ValorUnitario";
                    regServ.ValorUnitario = Decimal.Parse(serv.ValorUnitario);

                    // posIt advances after each store, keeping items in list order; the array
                    // length equals the count, so every slot is filled.
                    abrInfRps.Servico.ItensServico[posIt++] = regServ;
                }
                // Informações do Serviço - FIM

                // Informações do Prestador- INICIO
                posicaoCodigo = "Informações Prestador";

                // The label was just set, so a null rps.Prestador is reported as "Informações
                // Prestador".
                abrInfRps.Prestador = new tcIdentificacaoPrestador
                {
                    Cnpj = rps.Prestador.CpfCnpjPrestador,
                    InscricaoMunicipal = rps.Prestador.InscricaoMunicipalPrestador
                };

                // Informações do Prestador- FIM

                // Informações do Tomador - INICIO
                abrInfRps.Tomador = new tcDadosTomador();

                // rps.Tomador is first read here with no label change since the provider step, so
                // a null Tomador is also reported under "Informações Prestador".
                if (!String.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
                    abrInfRps.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;

                // caso exista CNPJ ou Inscrição, criar o nó dos dados do tomador.
                if (!String.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) || !String.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";
                    abrInfRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    {
                        if (!String.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                        {
                            posicaoCodigo = "CNPJ/CPF tomador";
                            // Same raw-length rule: more than 11 characters gives Cnpj, otherwise
                            // Cpf, so digits-only text is expected.
                            abrInfRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                            {
                                Item = rps.Tomador.CpfCnpjTomador,
                                ItemElementName = (rps.Tomador.CpfCnpjTomador.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                            };
                        }

                        if (!String.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador)) // Inscricao é opcional
                            abrInfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
                    }
                }
                // prenchendo Endereço do Tomador
                if (!String.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    abrInfRps.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = rps.Tomador.EnderecoTomador,
                        Numero = rps.Tomador.NumeroEnderecoTomador
                    };
                    if (!String.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
                        abrInfRps.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;
                    if (!String.IsNullOrEmpty(rps.Tomador.BairroTomador))
                        abrInfRps.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;
                    if (!String.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        abrInfRps.Tomador.Endereco.CodigoMunicipio = Int32.Parse(rps.Tomador.CodigoMunicipioTomador);
                        abrInfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    abrInfRps.Tomador.Endereco.Uf = rps.Tomador.UfTomador;
                    if (!String.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        // Digits only, as in the ABRASF mapping; "12345-678" throws under "Cep do
                        // Tomador".
                        abrInfRps.Tomador.Endereco.Cep = Int32.Parse(rps.Tomador.CepTomador);
                        abrInfRps.Tomador.Endereco.CepSpecified = true;
                    }
                }
                // Preenchendo Contatos do Tomador
                if (!String.IsNullOrEmpty(rps.Tomador.EmailTomador) || !String.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                {
                    // The phone comes from TelefoneCompletoTomador; the node exists only when
                    // e-mail or phone is present.
                    abrInfRps.Tomador.Contato = new tcContato();
                    if (!String.IsNullOrEmpty(rps.Tomador.EmailTomador))
                        abrInfRps.Tomador.Contato.Email = rps.Tomador.EmailTomador;
                    if (!String.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador)) // Telefone é opcional
                        abrInfRps.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                }
                // Informações do Tomador - FIM

                // Informações do Intermediario de Serviço - INICIO
                // Preenche os dados do intermediário caso necessário

                if (!String.IsNullOrEmpty(rps.Intermediario.RazaoSocial) ||
                    !String.IsNullOrEmpty(rps.Intermediario.Inscricao) ||
                    !String.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                {
                    // A null rps.Intermediario throws in the condition above, which runs before
                    // this label is set, so it is reported under whichever tomador label was last
                    // set.
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    abrInfRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                    if (!String.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
                        abrInfRps.IntermediarioServico.RazaoSocial = rps.Intermediario.RazaoSocial;
                    if (!String.IsNullOrEmpty(rps.Intermediario.Inscricao))
                        abrInfRps.IntermediarioServico.InscricaoMunicipal = rps.Intermediario.Inscricao;
                    if (!String.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        abrInfRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.Intermediario.CpfCnpj,
                            ItemElementName = (rps.Intermediario.CpfCnpj.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }
                }
                // Informações do Intermediario de Serviço - FIM

                // Informações da construção civil - INICIO
                if (!string.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    // As in the ABRASF mapping, Art is sent only with a work code.
                    abrInfRps.ContrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rps.CcArt,
                        CodigoObra = rps.CcCodigoObra

                    };
                }
                // Informações da construção civil - FIM

                rpsArray[contDoc] = abrRps;

                // The counter moves after the slot is filled, so the next RPS goes to the next
                // index.
                contDoc++;
            }

            // ---------------------------------------
            // Criar o Registro do Lote (RPS's criados)
            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            // Resets the label so header failures are not attributed to the last RPS field.
            posicaoCodigo = "Informações Prestador";

            var xmlCabec = new EnviarLoteRpsEnvio();
            var loteRpsLt = new tcLoteRps();
            xmlCabec.LoteRps = loteRpsLt;
            // The lot header takes the remetente CNPJ and registration of the generic lot, not the
            // provider fields of any RPS.
            loteRpsLt.Cnpj = loteRps.CpfCnpjRemetente;
            loteRpsLt.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;

            loteRpsLt.NumeroLote = loteRps.Numero;

            // The id fallback joins remetente CNPJ, registration and lot number, e.g. "Lote" +
            // "12345678000199" + "987" + "5".
            if (!String.IsNullOrEmpty(loteRps.Id))
                loteRpsLt.id = loteRps.Id;
            else
                loteRpsLt.id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;

            // Count and array come from the same list, so the declared quantity matches the RPS
            // built above.
            loteRpsLt.QuantidadeRps = loteRps.ListaRps.Count;
            loteRpsLt.ListaRps = rpsArray;

            return xmlCabec;
        }

        #endregion
    }
}
