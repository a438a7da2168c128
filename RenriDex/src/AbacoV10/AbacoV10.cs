using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SharedUtils;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.FrameWork.nsHeaderAbacoV10;
using log4net;
using RenriDex.wsAbacoV10CancelarNfse;
using RenriDex.wsAbacoV10ConsultarLoteRps;
using RenriDex.wsAbacoV10ConsultarNfse;
using RenriDex.wsAbacoV10ConsultarNfsePorRps;
using RenriDex.wsAbacoV10ConsultarSituacaoLoteRps;

namespace RenriDex.AbacoV10
{
    using nsAbacoV10;

    /// <summary>
    /// Provider implementation whose overrides are reached through the Implementacao base. The
    /// static fields are shared by every instance, so building a new instance for another
    /// municipality changes the Expect100 setting used by calls already made through older
    /// instances.
    /// </summary>
    internal class AbacoV10: Implementacao
    {
        /// <summary>
        /// With ThreadStatic, each thread has its own copy. Error paths assign it and then
        /// serialize it in the same call, so concurrent requests on different threads do not
        /// overwrite each other's message. The initializer runs only once, but the default is null
        /// on every thread anyway.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// Fixed schema version string for this provider, exposed as a computed property and never
        /// stored.
        /// </summary>
        internal static string VersaoSchema => "2.01";
        /// <summary>
        /// Flag passed to every EasySslValidator.OverrideValidation call in this class. It is
        /// static, so the most recent constructor run decides its value for all instances and
        /// threads.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <summary>
        /// Reads the Expect100 setting for codIbgeMunicipio from Municipio.config into the static
        /// flag, and also switches the calling thread to the en-US culture.
        /// </summary>
        public AbacoV10(string codIbgeMunicipio)
        {
            // The log4net NDC push returns a disposable, and the using block pops the entry on
            // exit. Nested calls stack their names, so a send logs the context path
            // EnviarLoteGenerico, RecepcionarLoteRpsTxt, InternalRecepcionarLoteRps.
            using (ThreadContext.Stacks["NDC"].Push("Cctr::AbacoV10"))
            {

                /*
                 * Corrigido o problema de problema do ponto no parse do valor float.
                 * Pega a cultura atual do thread e altera para en-US
                 */
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                // The culture change affects only the thread running this constructor. Methods
                // called later on another thread parse decimals and dates with that thread's own
                // culture. On an en-US thread, "1,500.50" parses as 1500.50.
                ProjetoBase.Log.Debug(
                    $"Entrando no contrutor da classe, codIbgeMunicípio:[{codIbgeMunicipio}].");



                // Verifica se a chave Expect100 está presente e se esta contendo o valor true no Municipio.config



                bool isValid = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.SetExpect100Continue), out SetExpect100Continue);

                // bool.TryParse accepts only true or false, ignoring case and surrounding
                // whitespace. A missing attribute or a value such as "sim" leaves the flag false
                // and logs an error, but construction still succeeds.
                if (!isValid)
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error($"{" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue]"} {" definido como falso"}");
                }
            }
        }
        /// <summary>
        /// Entry point for a text lot. It forwards unchanged to RecepcionarLoteRpsTxt, which
        /// decides between the generic and Abrasf layouts from the content itself.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            // Preenche a pilha de log com a string EnviarLoteGenerico
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbacoV10.EnviarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }
        /// <summary>
        /// Two-step lot query. It first asks for the lot's situation and fetches the full lot with
        /// ConsultarLoteRps only when the reported situation is above 2. Otherwise the caller gets
        /// the situation reply itself.
        /// </summary>
        internal override string ConsultarLoteGenerico(
            string codIbgeMunicipio,
            string cnpj,
            string inscricaoEmissor,
            string protocolo,
            string certFileNameOrThumbPrint,
            string senha)
        {
            // Preenche a pilha de log com a string ConsultarLoteGenerico
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbacoV10.ConsultarLoteGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                var consulta = ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);

                // The reply is split on each '\r' and '\n' character, with empty pieces dropped.
                // If the second piece contains "ListaMensagemRetorno", the service answered with a
                // message list instead of a situation, and that reply is returned untouched. A
                // one-line reply skips this check.
                var linhas = consulta.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                // Erro zerou protocolo! Este tratamento pode ser apenas OnLine do Web Services. Necessário emitir erro correto.
                if (linhas.Count() > 1 && linhas[1].Contains("ListaMensagemRetorno"))
                {
                    return consulta;
                }

                // A numeric situation from ProcessarConsultaSituacao of 2 or less, including -1
                // when no Situacao line was found, returns the situation reply. Example: a value
                // of 4 triggers ConsultarLoteRps with the same CNPJ, registration, protocol and
                // certificate.
                var nSit = ProcessarConsultaSituacao(consulta);

                // Processar
                return nSit <= 2 ? consulta : ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }
        /// <summary>
        /// Converts the XML situation reply to pipe-separated text lines and reads the number in
        /// the third field of the first line that starts with "Situacao". It returns -1 when there
        /// is no such line.
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            // Preenche a pilha de log com a string ProcessarConsultaSituacao
            using (ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                int nSit;
                // An empty municipality code is passed because ConverterXml2Txt uses the code only
                // in its log and error messages. If conversion fails, the error text it returns is
                // searched for a Situacao line in the same way.
                var retorno = ConverterXml2Txt("", consulta);

                var linhas = retorno.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // Only the first matching line counts. Lines are split on each character of
                // Environment.NewLine, with empty pieces removed.
                var retSituacao = linhas.FirstOrDefault(x => x.StartsWith("Situacao"));

                // A missing Situacao line is logged at debug level only, and -1 signals that the
                // caller should not fetch the lot.
                if (retSituacao == null)
                {
                    ProjetoBase.Log.Debug($"Erro no ConsultarSituacaoLoteRps {consulta}");
                    nSit = -1;
                }
                else
                {
                    // Example: a line "Situacao|A|4" splits into three fields, and field index 2
                    // gives 4. Fewer than three fields, or a non-numeric third field, throws out
                    // of this method, because nothing here catches it.
                    var itensSitucao = retSituacao.Split("|".ToCharArray());
                    nSit = int.Parse(itensSitucao[2]);
                }
                return nSit;
            }
        }
        /// <summary>
        /// Pass-through to CancelarNfse with the same arguments, adding only its own log context.
        /// </summary>
        internal override string CancelarNfseGenerico(
            string codIbgeMunicipio,
            string cnpj,
            string inscricaoEmissor,
            string numNfse,
            string codCancelamento,
            string certFileNameOrThumbPrint,
            string senha)
        {
            // Preenche a pilha de log com a string CancelarNfseGenerico
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbacoV10.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return CancelarNfse(
                    codIbgeMunicipio,
                    cnpj,
                    inscricaoEmissor,
                    numNfse,
                    codCancelamento,
                    certFileNameOrThumbPrint,
                    senha);
            }
        }
        /// <summary>
        /// Makes no web-service call. It echoes the municipality code and text back in a fixed
        /// sentence, which lets a caller check that dispatch reached this class.
        /// </summary>
        internal override string Echo(
            string codIbgeMunicipio,
            string texto)
        {
            // Preenche a pilha de log com a string Echo
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbacoV10.Echo(). codIbgeMunicípio:[{codIbgeMunicipio}].");
                return
                    $"Método chamado AbacoV10.Echo(). Código IBGE:[{codIbgeMunicipio}]. Texto ECHO[{texto}].";
            }
        }
        /// <summary>
        /// Delegates parsing to ProtocoloAbacoV10.GetProtocolo. On any exception it returns error
        /// text instead of throwing, so callers always get a string.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            // Preenche a pilha de log com a string ConverterXml2Txt
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbacoV10.ConverterXml2Txt(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                try
                {
                    // OverrideValidation is paired with RestoreValidation in finally, so the
                    // override never outlives this call, even when GetProtocolo throws.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    return ProtocoloAbacoV10.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error(
                        $"[AbacoV10] Erro em ConverterXml2Txt(). (1.) Erro na analise do documento XML recebido. Verifique se o documento informado está correto. Codigo Municipio: [{codIbgeMunicipio}], XML Recebido: {xml}",ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    // Error code -1031 covers any conversion failure. Unlike the web-service
                    // methods, the result is built with MsgErrToStringTxt, the text form, not
                    // SerializeToXml.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", xMotivo);
                    return retNfseEasy.MsgErrToStringTxt();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        /// <summary>
        /// For callers that already hold the lot XML. It skips TabelaDados parsing and mapping and
        /// goes straight to signing and sending.
        /// </summary>
        internal override string RecepcionarLoteRps(
            string codIbgeMunicipio,
            string conteudoLoteXml,
            string certFileNameOrThumbPrint,
            string senha)
        {
            // Preenche a pilha de log com a string RecepcionarLoteRps
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbacoV10.RecepcionarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }
        /// <summary>
        /// Parses the text lot into an object model, maps it to EnviarLoteRpsEnvio, serializes it
        /// to XML and sends it through InternalRecepcionarLoteRps. Parse failures and exceptions
        /// are returned as serialized RetNfseEasy XML.
        /// </summary>
        internal override string RecepcionarLoteRpsTxt(
            string codIbgeMunicipio,
            string conteudoLoteTxt,
            string certFileNameOrThumbPrint,
            string senha)
        {
            // Preenche a pilha de log com a string RecepcionarLoteRpsTxt
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                ProjetoBase.Log.Debug(
                            $"Entrando no método AbacoV10.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                ProjetoBase.Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");

                // Holds the name of the step in progress so the catch block can say where
                // processing stopped. The Inicializar methods write to it through their out
                // parameter while they run.
                var posicaoCodigo = string.Empty; // Usada para Debug e tratamento de erro

                try
                {
                    var LoteRpsAbrasf = new LoteRpsAbrasf();
                    var LoteRpsGenerico = new Lote();

                    posicaoCodigo = "Iniciando validação de dados.";
                    // A text lot beginning with "GN" is treated as the generic layout, and
                    // anything else as Abrasf. A null conteudoLoteTxt throws here and is reported
                    // as -1037.
                    var ehGenerico = conteudoLoteTxt.StartsWith("GN");
                    if (ehGenerico)
                    {
                        // When parsing fails, TabelaDados supplies the error in retNfseEasy, and
                        // it is returned as XML without anything being sent.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out LoteRpsGenerico, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out LoteRpsAbrasf, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }


                    // Because posicaoCodigo is passed as out, every step name the Inicializar
                    // method assigns is written straight into this method's variable. After an
                    // exception in, for example, the aliquota parse, the catch sees "Aliquota".
                    var enviarLoteRpsEnvio = ehGenerico
                        ? InicializarGenerico(out posicaoCodigo, LoteRpsGenerico)
                        : InicializarAbrasf(out posicaoCodigo, LoteRpsAbrasf);
                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    StreamReader sr;
                    // The serializer's stream is flushed and rewound before reading. Without
                    // resetting Position to 0, ReadToEnd would start at the end and return an
                    // empty string.
                    using (var ms = XmlUtils.SerializeToXmlStream(enviarLoteRpsEnvio))
                    {
                        ms.Flush();
                        ms.Position = 0;
                        using (sr = new StreamReader(ms))
                        {
                            string conteudoLoteXmlCT = sr.ReadToEnd();
                            sr.Close();
                            ms.Close();

                            ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                            posicaoCodigo = "Executando chamada do método para envio do lote.";
                            // InternalRecepcionarLoteRps signs and sends the lot and has its own
                            // exception handling. Certificate and network errors therefore come
                            // back from it as XML, not through this method's catch.
                            return
                                InternalRecepcionarLoteRps(
                                    codIbgeMunicipio,
                                    conteudoLoteXmlCT,
                                    certFileNameOrThumbPrint,
                                    senha);
                        }
                    }
                }
                catch (Exception excErr)
                {
                    // The message and stack trace are extracted, then the failing step is
                    // appended. Example: a bad date gives "…Erro em RecepcionarLoteRpsTxt: Data
                    // Emissão", returned under code -1037.
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(excErr);
                    xMotivo += $"Erro em RecepcionarLoteRpsTxt: {posicaoCodigo}";
                    ProjetoBase.Log.Error(xMotivo, excErr);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }
        /// <summary>
        /// Queries the processing situation of a lot by protocol. The request is sent unsigned, and
        /// the service's raw reply string is returned unchanged.
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(
            string codIbgeMunicipio,
            string cnpj,
            string inscricaoEmissor,
            string protocolo,
            string certFileNameOrThumbPrint,
            string senha)
        {
            // Preenche a pilha de log com a string ConsultarSituacaoLoteRps
            using (ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbacoV10.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    // The override set here is undone in finally on every exit, including the
                    // early certificate returns in the switch below.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    var helper = new WsHelper();
                    const string wsNameSpace = "ConsultarSituacaoLoteRps";

                    // inicializar o certificado com o caminho para o arquivo contendo o certificado.
                    var situacaoCertificado = CertificadoUtils.SituacaoCertificado.Indefinida;
                    // The third argument is true whenever the X509KeyStorageFlags app setting is
                    // non-blank, whatever its value. The out status drives the checks that follow.
                    var certificado = CertificadoUtils.GetCertificate(
                        certFileNameOrThumbPrint,
                        senha,
                        !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                        out situacaoCertificado);
                    // Three certificate states stop the call with codes -1058, -1059 or -1060
                    // before any request is built. Every other state, including Indefinida,
                    // continues with the certificate as loaded.
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoSemCadeiaCompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNull:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    // The request carries only the provider's CNPJ, municipal registration and the
                    // protocol returned when the lot was sent.
                    var enviobj = new ConsultarSituacaoLoteRpsEnvio();
                    enviobj.Prestador = new tcIdentificacaoPrestador();
                    enviobj.Prestador.Cnpj = cnpj;
                    enviobj.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    enviobj.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var loteStr = XmlUtils.Serialize(enviobj);

                    // The proxy is looked up by municipality code and by the operation name in
                    // wsNameSpace, so each municipality can point to its own endpoint.
                    var  ConsultarSituacaoLoteRps = WsHelper.GetWebService<RenriDex.wsAbacoV10ConsultarSituacaoLoteRps.ConsultarSituacaoLoteRps>(codIbgeMunicipio, wsNameSpace);
                    // The certificate must be attached before Execute, since the service
                    // authenticates the client over TLS with it.
                    ConsultarSituacaoLoteRps.ClientCertificates.Add(certificado);

                    // The header from cabecalho is passed beside the body on each call; the body
                    // itself carries no header.
                    var cabec = cabecalho.GetCabec();

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (AbacoV10) ws.ConsultarSituacaoLoteRps().");
                    // Execute takes the header and the serialized body as strings and returns the
                    // service's reply as a string. Success and error replies are not told apart
                    // here.
                    var retorno = ConsultarSituacaoLoteRps.Execute(cabec, loteStr);
                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarSituacaoLoteRps(): {Environment.NewLine}" + retorno);
                    return retorno;
                }
                catch (CryptographicException ex)
                {
                    // The catch order goes from specific to general: cryptographic problems give
                    // -1028, network problems -1026, and anything else the operation's own code.
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.ConsultarSituacaoLoteRps().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    // A WebException covers connection and HTTP-level failures reported by the
                    // proxy call.
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.ConsultarSituacaoLoteRps().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // Code -1032 identifies this operation in the catch-all, for example a
                    // serialization failure.
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.ConsultarSituacaoLoteRps().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restoring here keeps the override in effect only while this request runs.
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        /// <summary>
        /// Queries an NFS-e by the RPS that produced it, identified by number, series and type. The
        /// request is sent unsigned.
        /// </summary>
        internal override string ConsultarNfsePorRps(
            string codIbgeMunicipio,
            string cnpj,
            string inscricaoEmissor,
            string numRps,
            string serieRps,
            string tipoRps,
            string certFileNameOrThumbPrint,
            string senha)
        {
            // Preenche a pilha de log com a string ConsultarNfsePorRps
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbacoV10.ConsultarNfsePorRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    const string wsNameSpace = "ConsultarNfsePorRps";
                    // inicializar o certificado com o caminho para o arquivo contendo o certificado.
                    var situacaoCertificado = CertificadoUtils.SituacaoCertificado.Indefinida;
                    var certificado = CertificadoUtils.GetCertificate(
                        certFileNameOrThumbPrint,
                        senha,
                        !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                        out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoSemCadeiaCompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNull:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    var consultarNfseRps = new ConsultarNfseRpsEnvio();
                    consultarNfseRps.Prestador = new tcIdentificacaoPrestador();
                    consultarNfseRps.Prestador.Cnpj = cnpj;
                    consultarNfseRps.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    consultarNfseRps.IdentificacaoRps = new tcIdentificacaoRps();
                    consultarNfseRps.IdentificacaoRps.Numero = numRps;
                    consultarNfseRps.IdentificacaoRps.Serie = serieRps;
                    try
                    {
                        // tipoRps must convert to a signed byte, from -128 to 127. A non-numeric
                        // or out-of-range value lands in the inner catch. A null string converts
                        // to 0.
                        consultarNfseRps.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This failure returns a plain sentence, not a serialized RetNfseEasy, so
                        // callers parsing XML replies should expect this form too.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // The serialized request is sent as is, with no signature step.
                    var loteStr = XmlUtils.Serialize(consultarNfseRps);

                    var  ConsultarNfsePorRps = WsHelper.GetWebService<RenriDex.wsAbacoV10ConsultarNfsePorRps.ConsultarNfsePorRps>(codIbgeMunicipio, wsNameSpace);

                    ConsultarNfsePorRps.ClientCertificates.Add(certificado);

                    var cabec = cabecalho.GetCabec();

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (AbacoV10) ws.ConsultarNfsePorRps().");

                    var retorno = ConsultarNfsePorRps.Execute(cabec, loteStr);
                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarNfsePorRps(): {Environment.NewLine}" + retorno);
                    return retorno;
                }
                catch (CryptographicException ex)
                {
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.ConsultarNfsePorRps().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.ConsultarNfsePorRps().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.ConsultarNfsePorRps().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    // Code -1033 identifies this operation in the catch-all.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        /// <summary>
        /// Fetches the full content of a lot by protocol. ConsultarLoteGenerico calls it once the
        /// lot's situation is above 2.
        /// </summary>
        internal override string ConsultarLoteRps(
            string codIbgeMunicipio,
            string cnpj,
            string inscricaoEmissor,
            string protocolo,
            string certFileNameOrThumbPrint,
            string senha)
        {
            // Preenche a pilha de log com a string ConsultarLoteRps
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbacoV10.ConsultarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    const string wsNameSpace = "ConsultarLoteRps";

                    // inicializar o certificado com o caminho para o arquivo contendo o certificado.
                    var situacaoCertificado = CertificadoUtils.SituacaoCertificado.Indefinida;
                    var certificado = CertificadoUtils.GetCertificate(
                        certFileNameOrThumbPrint,
                        senha,
                        !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                        out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoSemCadeiaCompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNull:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    var enviobj = new ConsultarLoteRpsEnvio();
                    enviobj.Prestador = new tcIdentificacaoPrestador();
                    enviobj.Prestador.Cnpj = cnpj;
                    enviobj.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    // The protocol is the value the service returned when the lot was received.
                    enviobj.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var loteStr = XmlUtils.Serialize(enviobj);

                    var ConsultarLoteRps = WsHelper.GetWebService<RenriDex.wsAbacoV10ConsultarLoteRps.ConsultarLoteRps>(codIbgeMunicipio, wsNameSpace);
                    ConsultarLoteRps.ClientCertificates.Add(certificado);

                    var cabec = cabecalho.GetCabec();

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (AbacoV10) ws.ConsultarLoteRps().");
                    var retorno = ConsultarLoteRps.Execute(cabec, loteStr);
                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarLoteRps(): {Environment.NewLine}" + retorno);
                    return retorno;
                }
                catch (CryptographicException ex)
                {
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.ConsultarLoteRps().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.ConsultarLoteRps().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.ConsultarLoteRps().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    // Code -1034 identifies this operation in the catch-all.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        /// <summary>
        /// Pass-through to ConsultarNfse with identical arguments, adding only its own log context.
        /// </summary>
        internal override string ConsultarNfseGenerico(
            string codIbgeMunicipio,
            string cnpjEmissor,
            string inscricaoEmissor,
            string numNfse,
            string dataInicial,
            string dataFinal,
            string cnpjTomador,
            string inscricaoTomador,
            string cnpjIntermediario,
            string inscricaoIntermediario,
            string razaoSocialIntermediario,
            string certFileNameOrThumbPrint,
            string senha)
        {
            // Preenche a pilha de log com a string ConsultarNfseGenerico
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbacoV10.CancelarNfseGenerico(). codIbgeMunicípio:[{codIbgeMunicipio}] ");

                return ConsultarNfse(
                    codIbgeMunicipio,
                    cnpjEmissor,
                    inscricaoEmissor,
                    numNfse,
                    dataInicial,
                    dataFinal,
                    cnpjTomador,
                    inscricaoTomador,
                    cnpjIntermediario,
                    inscricaoIntermediario,
                    razaoSocialIntermediario,
                    certFileNameOrThumbPrint,
                    senha);
            }
        }
        /// <summary>
        /// Queries NFS-e by filters. Each optional filter is added only when its input is
        /// non-empty, so empty inputs leave the element out of the request instead of sending
        /// blanks.
        /// </summary>
        internal override string ConsultarNfse(
            string codIbgeMunicipio,
            string cnpjEmissor,
            string inscricaoEmissor,
            string numNfSe,
            string dataInicial,
            string dataFinal,
            string cnpjTomador,
            string inscricaoTomador,
            string cnpjIntermediario,
            string inscricaoIntermediario,
            string razaoSocialIntermediario,
            string certFileNameOrThumbPrint,
            string senha)
        {
            // Preenche a pilha de log com a string ConsultarNfse
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbacoV10.ConsultarNfse(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    const string wsNameSpace = "ConsultarNfse";
                    // inicializar o certificado com o caminho para o arquivo contendo o certificado.
                    var situacaoCertificado = CertificadoUtils.SituacaoCertificado.Indefinida;
                    var certificado = CertificadoUtils.GetCertificate(
                        certFileNameOrThumbPrint,
                        senha,
                        !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                        out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoSemCadeiaCompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNull:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    var consultarNfse = new ConsultarNfseEnvio();
                    consultarNfse.Prestador = new tcIdentificacaoPrestador();
                    consultarNfse.Prestador.Cnpj = cnpjEmissor;
                    consultarNfse.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    // Without a number, the query relies on the other filters for the provider's
                    // notes.
                    if (!string.IsNullOrEmpty(numNfSe))
                        consultarNfse.NumeroNfse = numNfSe;


                    // The period is sent only when both dates are present. A single date is
                    // ignored. ConvertUtils.StringToDate converts each date.
                    if (!string.IsNullOrEmpty(dataInicial) && !string.IsNullOrEmpty(dataFinal))
                    {
                        consultarNfse.PeriodoEmissao = new ConsultarNfseEnvioPeriodoEmissao();
                        consultarNfse.PeriodoEmissao.DataInicial = ConvertUtils.StringToDate(dataInicial);
                        consultarNfse.PeriodoEmissao.DataFinal = ConvertUtils.StringToDate(dataFinal);
                    }

                    // The whole tomador block depends on cnpjTomador alone. An inscricaoTomador
                    // given without a CPF/CNPJ is dropped.
                    if (!string.IsNullOrEmpty(cnpjTomador))
                    {
                        consultarNfse.Tomador = new tcIdentificacaoTomador();
                        consultarNfse.Tomador.CpfCnpj = new tcCpfCnpj();
                        consultarNfse.Tomador.CpfCnpj.Item = cnpjTomador;
                        // The chosen element depends on the length after RemoveFormat(".-/"). A
                        // result of 14 characters selects Cnpj, and one of 11 selects Cpf. The
                        // value stored in Item is still the original string.
                        consultarNfse.Tomador.CpfCnpj.ItemElementName = (cnpjTomador.RemoveFormat(".-/").Length > 12)
                            ? ItemChoiceType.Cnpj
                            : ItemChoiceType.Cpf;
                        consultarNfse.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }

                    // Same rule as the tomador: the intermediary's registration and company name
                    // are sent only when its CPF/CNPJ is present.
                    if (!string.IsNullOrEmpty(cnpjIntermediario))
                    {
                        consultarNfse.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                        consultarNfse.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        consultarNfse.IntermediarioServico.CpfCnpj.Item = cnpjIntermediario;
                        consultarNfse.IntermediarioServico.CpfCnpj.ItemElementName =
                            (cnpjIntermediario.RemoveFormat(".-/").Length > 12)
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf;
                        consultarNfse.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                        consultarNfse.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var loteStr = XmlUtils.Serialize(consultarNfse);

                    // Logs the request as sent, because this query has no signature step.
                    ProjetoBase.Log.Debug(
                        $"Documento XML do pedido de Consulta NFS-e sem Assinatura:{Environment.NewLine}" +
                        loteStr.GetFormatXml());

                    var ConsultarNfse = WsHelper.GetWebService<RenriDex.wsAbacoV10ConsultarNfse.ConsultarNfse>(codIbgeMunicipio, wsNameSpace);

                    ConsultarNfse.ClientCertificates.Add(certificado);

                    var cabec = cabecalho.GetCabec();

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (AbacoV10) ws.ConsultarNfse().");
                    var retorno = ConsultarNfse.Execute(cabec, loteStr);
                    ProjetoBase.Log.Debug($"Retorno do ws.ConsultarNfse(): {Environment.NewLine}" + retorno);
                    return retorno;
                }
                catch (CryptographicException ex)
                {
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.ConsultarNfse().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.ConsultarNfse().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.ConsultarNfse().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    // Code -1035 identifies this operation in the catch-all.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        /// <summary>
        /// Builds a cancellation request, signs it at the Pedido element with the client
        /// certificate, and sends the signed XML.
        /// </summary>
        internal override string CancelarNfse(
            string codIbgeMunicipio,
            string cnpj,
            string inscricaoEmissor,
            string numNFSe,
            string codCancelamento,
            string certFileNameOrThumbPrint,
            string senha)
        {
            // Preenche a pilha de log com a string CancelarNfse
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbacoV10.CancelarNfse(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    const string wsNameSpace = "CancelarNfse";
                    // inicializar o certificado com o caminho para o arquivo contendo o certificado.
                    var situacaoCertificado = CertificadoUtils.SituacaoCertificado.Indefinida;
                    var certificado = CertificadoUtils.GetCertificate(
                        certFileNameOrThumbPrint,
                        senha,
                        !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                        out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoSemCadeiaCompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNull:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }
                    var cancelarNfse = new CancelarNfseEnvio();
                    cancelarNfse.Pedido = new tcPedidoCancelamento();
                    cancelarNfse.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    cancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                    cancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = cnpj;
                    cancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    cancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The municipality code must be numeric after trimming. A non-numeric code
                    // throws FormatException and returns code -1036.
                    cancelarNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());
                    cancelarNfse.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;
                    // The id is "Canc" followed by the CNPJ and the NFS-e number. Example: cnpj
                    // "123" and numNFSe "45" give "Canc12345". The signature refers to this id, so
                    // it must be set before serialization.
                    cancelarNfse.Pedido.InfPedidoCancelamento.id = $"Canc{cnpj}{numNFSe}"; //Obrigatório !!!!

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var loteStr = XmlUtils.Serialize(cancelarNfse);

                    ProjetoBase.Log.Debug("Convertendo string para array de bytes");
                    // The signer reads a stream, so the serialized string is encoded as UTF-8
                    // bytes first.
                    var xmlStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(loteStr));


                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");

                    // Only the Pedido element is signed. The signed stream is turned back into a
                    // string, and that string, not loteStr, is what gets sent.
                    var loteStrAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(xmlStream, "Pedido", certificado));

                    ProjetoBase.Log.Debug(
                        $"Documento XML do pedido de Cancelamento Assinado:{Environment.NewLine}" +
                        loteStrAssinado.GetFormatXml());

                    // O Objeto nao eh como o do CES (auto-gerado pelo xsd.exe) mas auto-gerado pelo WCF 
                    // na referencia do WebService no Visual Studio
                    var  CancelarNfse = WsHelper.GetWebService<RenriDex.wsAbacoV10CancelarNfse.CancelarNfse>(codIbgeMunicipio, wsNameSpace);
                    CancelarNfse.ClientCertificates.Add(certificado);

                    var cabec = cabecalho.GetCabec();

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (AbacoV10) ws.CancelarNfse().");
                    // Sending the unsigned loteStr instead of loteStrAssinado would drop the
                    // signature.
                    var retorno = CancelarNfse.Execute(cabec, loteStrAssinado);
                    ProjetoBase.Log.Debug($"Retorno do ws.CancelarNfse(): {Environment.NewLine}" + retorno);
                    return retorno;
                }
                catch (CryptographicException ex)
                {
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.CancelarNfse().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.CancelarNfse().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.CancelarNfse().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    // Code -1036 identifies this operation in the catch-all.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        /// <summary>
        /// Shared by RecepcionarLoteRps and RecepcionarLoteRpsTxt. It signs the EnviarLoteRpsEnvio
        /// XML with the certificate and sends it. It is static because it uses only static state.
        /// </summary>
        private static string InternalRecepcionarLoteRps(
            string codIbgeMunicipio,
            string conteudoLoteXml,
            string certFileNameOrThumbPrint,
            string senha)
        {
            // Preenche a pilha de log com a string InternalRecepcionarLoteRps
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(
                    $"Entrando no método AbacoV10.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{codIbgeMunicipio}], certFileNameOrThumbPrint[{certFileNameOrThumbPrint}].");

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    const string wsNameSpace = "RecepcionarLoteRps";
                    // Name of the element AssinaLote signs. It must match the root element
                    // produced by serializing EnviarLoteRpsEnvio.
                    const string tagEnvio = "EnviarLoteRpsEnvio";
                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    // inicializar o certificado com o caminho para o arquivo contendo o certificado.
                    var situacaoCertificado = CertificadoUtils.SituacaoCertificado.Indefinida;
                    var certificado = CertificadoUtils.GetCertificate(
                        certFileNameOrThumbPrint,
                        senha,
                        !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags),
                        out situacaoCertificado);
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoSemCadeiaCompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoNull:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }
                    ProjetoBase.Log.Debug("Certificado carregado.");

                    // The lot XML is turned into UTF-8 bytes because AssinaLote works on a stream.
                    var xmlStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));
                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");
                    // Signing happens after the certificate checks, so an expired or incomplete
                    // certificate never reaches the signer.
                    var loteStrAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(xmlStream, tagEnvio, certificado));


                    ProjetoBase.Log.Debug($"Assinatura do lote terminada. NFS-e assinada:{Environment.NewLine}" + loteStrAssinado.GetFormatXml());

                    // O Objeto nao eh como o do CES (auto-gerado pelo xsd.exe) mas auto-gerado pelo WCF 
                    // na referencia do WebService no Visual Studio
                    var RecepcionarLoteRps = WsHelper.GetWebService<RenriDex.wsAbacoV10RecepcionarLoteRps.RecepcionarLoteRPS>(codIbgeMunicipio, wsNameSpace);
                    RecepcionarLoteRps.ClientCertificates.Add(certificado);

                    var cabec = cabecalho.GetCabec();

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (AbacoV10) ws.RecepcionarLoteRps().");
                    // The signed lot goes out with the header. The reply, normally containing the
                    // protocol later used by the query methods, is returned raw.
                    var retorno = RecepcionarLoteRps.Execute(cabec, loteStrAssinado);
                    ProjetoBase.Log.Debug($"Retorno do ws.RecepcionarLoteRps(): {Environment.NewLine}" + retorno);
                    return retorno;
                }
                catch (CryptographicException ex)
                {
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.InternalRecepcionarLoteRps().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.InternalRecepcionarLoteRps().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error($"Erro em (AbacoV10) ws.InternalRecepcionarLoteRps().", ex);
                    var xMotivo = MessageUtils.ExtractMessageAndStackTrace(ex);
                    // Uses the same code, -1037, as the catch in RecepcionarLoteRpsTxt, so a send
                    // failure looks the same whichever entry point was used.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", xMotivo);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();

                }
            }
        }
        /// <summary>
        /// Maps an Abrasf lot to EnviarLoteRpsEnvio. The RPS array is sized from ListaRps.Count and
        /// filled in list order. Decimal and date fields are parsed with the calling thread's
        /// culture.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            // Lista dos Recibo Provisorio de Serviço
            var listaRps = new tcRps[loteRpsAbrasf.ListaRps.Count];

            // Indice que percorre o array
            var indLista = 0;
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";
            // One tcRps per input RPS. posicaoCodigo is updated before each parse that can throw,
            // so a failure names the field it occurred in.
            foreach (var rps in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug($"Criando registro do RPS n. {indLista + 1}.");

                // Objeto de cada Recibo Provisorio de Serviço
                var objRps = new tcRps();
                var infRps = new tcInfRps();
                objRps.InfRps = infRps;
                // Number and series are copied as given. The type goes through GetSbyte.
                infRps.IdentificacaoRps = new tcIdentificacaoRps { Numero = rps.Num, Serie = rps.Serie, Tipo = rps.Tipo.GetSbyte() };
                // Without an explicit IdRps, the id is built from number, series and type.
                // Example: Num "10", Serie "A", Tipo "1" give "Rps10A1". Two RPS with the same
                // triple in one lot end up with the same id.
                infRps.id = string.IsNullOrEmpty(rps.IdRps) ? $"Rps{rps.Num}{rps.Serie}{rps.Tipo}" : rps.IdRps; //Adicionado pois eh Obrigatorio

                posicaoCodigo = "Data Emissão";
                // DateTime.Parse follows the current culture and throws on an unparsable string,
                // which is reported with the step "Data Emissão".
                infRps.DataEmissao = DateTime.Parse(rps.DataEmissao); //Horário sempre zerado

                posicaoCodigo = "Natureza Operação";
                // The text goes through Int32 first, then narrows to sbyte. Example: "1" becomes
                // 1, while "200" overflows and throws.
                infRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacao));

                posicaoCodigo = "RegimeEspecialTributacao";
                // The XmlSerializer writes an optional value-type element only when its Specified
                // flag is true, so both the value and the flag are set.
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    infRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    infRps.RegimeEspecialTributacaoSpecified = true;
                }

                var optSimples = rps.OptanteSimplesNacional;
                // Only "S" or "1" maps to 1. Any other value, including null, "N" or "s", maps to
                // 2.
                infRps.OptanteSimplesNacional = (optSimples == "S" || optSimples == "1") ? ((sbyte)1) : ((sbyte)2);

                var incentivadorCultural = rps.IncentivadorCultural;
                infRps.IncentivadorCultural =
                    (incentivadorCultural == "S" || incentivadorCultural == "1") ? ((sbyte)1) : ((sbyte)2);

                // Status has no fallback: whatever GetSbyte returns for the input is sent.
                infRps.Status = rps.Status.GetSbyte();

                posicaoCodigo = "RpsSubstituida";
                // The replaced RPS is sent only when its number is present. Its series and type
                // are copied even if empty.
                if (!string.IsNullOrEmpty(rps.NumSubst))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps();
                    infRps.RpsSubstituido.Numero = rps.NumSubst;
                    infRps.RpsSubstituido.Serie = rps.SerieSubst;
                    infRps.RpsSubstituido.Tipo = rps.TipoSubst.GetSbyte();
                }

                infRps.Servico = new tcDadosServico();
                infRps.Servico.Valores = new tcValores();

                posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified flag. When the input is empty, the field keeps
                // its default of 0 and is still serialized.
                if (!string.IsNullOrEmpty(rps.ValorServicos)) infRps.Servico.Valores.ValorServicos = decimal.Parse(rps.ValorServicos);
                // Every optional amount follows the same pattern: parse with decimal.Parse, then
                // set its Specified flag so the element is emitted.
                if (!string.IsNullOrEmpty(rps.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infRps.Servico.Valores.ValorDeducoes = decimal.Parse(rps.ValorDeducoes);
                    infRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infRps.Servico.Valores.ValorPis = decimal.Parse(rps.ValorPis);
                    infRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infRps.Servico.Valores.ValorCofins = decimal.Parse(rps.ValorCofins);
                    infRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infRps.Servico.Valores.ValorInss = decimal.Parse(rps.ValorInss);
                    infRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infRps.Servico.Valores.ValorIr = decimal.Parse(rps.ValorIr);
                    infRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infRps.Servico.Valores.ValorCsll = decimal.Parse(rps.ValorCsll);
                    infRps.Servico.Valores.ValorCsllSpecified = true;
                }

                var issRetido = rps.IssRetido;
                // Same S/1 rule as above: only "S" or "1" yields 1, everything else 2.
                infRps.Servico.Valores.IssRetido = (issRetido == "S" || issRetido == "1") ? ((sbyte)1) : ((sbyte)2);
                if (!string.IsNullOrEmpty(rps.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infRps.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.OutrasRetencoes);
                    infRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infRps.Servico.Valores.BaseCalculo = decimal.Parse(rps.BaseCalculo);
                    infRps.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The input is a percentage and the field holds a fraction. Example: "5"
                    // becomes 0.05, and "2.5" becomes 0.025 on an en-US thread.
                    infRps.Servico.Valores.Aliquota = decimal.Parse(rps.Aliquota) * (decimal)0.01;
                    infRps.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rps.ValorLiquidoNfse);
                    infRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infRps.Servico.Valores.ValorIssRetido = decimal.Parse(rps.ValorIssRetido);
                    infRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infRps.Servico.Valores.ValorIss = decimal.Parse(rps.ValorIss);
                    infRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infRps.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.DescontoCondicionado);
                    infRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.DescontoIncondicionado);
                    infRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                // The service item and description are copied unconditionally, empty or not.
                infRps.Servico.ItemListaServico = rps.ItemListaServico;
                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // The CNAE must be numeric and fit an Int32, otherwise it throws with the step
                    // "Código CNAE".
                    infRps.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    infRps.Servico.CodigoCnaeSpecified = true;
                }
                if(!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                {
                    infRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                }
                infRps.Servico.Discriminacao = rps.Discriminacao;
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // No Specified flag is set for this field, so the element's presence does not
                    // depend on whether the input was given.
                    infRps.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }
                infRps.Prestador = new tcIdentificacaoPrestador();
                infRps.Prestador.Cnpj = rps.CpfCnpjPrestador;
                infRps.Prestador.InscricaoMunicipal = rps.InscricaoPrestador;

                // The tomador object is always created, so the element is present even when every
                // tomador field is empty.
                infRps.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(rps.RazaoSocialTomador))
                {
                    infRps.Tomador.RazaoSocial = rps.RazaoSocialTomador;
                }


                // The identification block is created if either the CPF/CNPJ or the registration
                // is present, and each part is then filled on its own.
                if (!string.IsNullOrEmpty(rps.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.InscricaoTomador))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";
                    infRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rps.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CNPJ/CPF tomador";
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = rps.CpfCnpjTomador;
                        // Raw string length is compared with 11, without removing formatting.
                        // Example: 11 characters select Cpf, and 14 select Cnpj.
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                            infRps.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf;
                    }
                    if (!string.IsNullOrEmpty(rps.InscricaoTomador))
                    {
                        infRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.InscricaoTomador;
                    }
                }

                // The address block exists only when a street is given. The number, complement,
                // district and other parts are ignored otherwise.
                if (!string.IsNullOrEmpty(rps.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infRps.Tomador.Endereco = new tcEndereco { Endereco = rps.EnderecoTomador, Numero = rps.NumeroEnderecoTomador };
                    if (!string.IsNullOrEmpty(rps.ComplementoTomador))
                    {
                        infRps.Tomador.Endereco.Complemento = rps.ComplementoTomador;
                    }
                    if (!string.IsNullOrEmpty(rps.BairroTomador))
                    {
                        infRps.Tomador.Endereco.Bairro = rps.BairroTomador;
                    }
                    if (!string.IsNullOrEmpty(rps.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.CodigoMunicipioTomador);
                        infRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    // The state is copied unconditionally once the address block exists. The CEP
                    // must be digits only for int.Parse to succeed.
                    infRps.Tomador.Endereco.Uf = rps.UfTomador;
                    if (!string.IsNullOrEmpty(rps.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infRps.Tomador.Endereco.Cep = int.Parse(rps.CepTomador);
                        infRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                // Contact is added when either email or phone is present, and only the non-empty
                // parts are filled.
                if (!string.IsNullOrEmpty(rps.EmailTomador) || !string.IsNullOrEmpty(rps.TelefoneTomador))
                {
                    infRps.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rps.EmailTomador))
                    {
                        infRps.Tomador.Contato.Email = rps.EmailTomador;
                    }
                    if (!string.IsNullOrEmpty(rps.TelefoneTomador))
                    {
                        infRps.Tomador.Contato.Telefone = rps.TelefoneTomador;
                    }
                }

                // Any one of company name, registration or CPF/CNPJ creates the intermediary
                // block. The CPF/CNPJ element follows the same rule as the tomador, with a length
                // above 11 meaning Cnpj.
                if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario) || !string.IsNullOrEmpty(rps.InscricaoIntermediario)
                    || !string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                    if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario))
                    {
                        infRps.IntermediarioServico.RazaoSocial = rps.RazaoSocialIntermediario;
                    }
                    if (!string.IsNullOrEmpty(rps.InscricaoIntermediario))
                    {
                        infRps.IntermediarioServico.InscricaoMunicipal = rps.InscricaoIntermediario;
                    }
                    if (!string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        infRps.IntermediarioServico.CpfCnpj.Item = rps.CpfCnpjIntermediario;
                        infRps.IntermediarioServico.CpfCnpj.ItemElementName =
                            infRps.IntermediarioServico.CpfCnpj.Item.Length > 11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf;
                    }
                }

                // The construction block depends on the work code. An ART given without a work
                // code is dropped.
                if (!string.IsNullOrEmpty(rps.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infRps.ContrucaoCivil = new tcDadosConstrucaoCivil { Art = rps.CCArt, CodigoObra = rps.CCCodigoObra };
                }

                // indLista advances once per RPS, so the array is fully filled and matches
                // ListaRps.Count.
                listaRps[indLista] = objRps;

                indLista++;
            }

            // The envelope carries the lot header and the mapped RPS array. It is serialized by
            // RecepcionarLoteRpsTxt.
            var enviobj = new EnviarLoteRpsEnvio();

            var lote = new tcLoteRps();
            enviobj.LoteRps = lote;
            lote.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            lote.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            lote.NumeroLote = loteRpsAbrasf.NumLote;
            // Without an explicit IdLote, the id concatenates the provider's CPF/CNPJ, municipal
            // registration and lot number. Example: "123", "9" and "7" give "Lote12397".
            lote.id = string.IsNullOrEmpty(loteRpsAbrasf.IdLote) ?
                $"Lote{loteRpsAbrasf.CpfCnpjPrestador}{loteRpsAbrasf.InscriaoPrestador}{loteRpsAbrasf.NumLote}" :
                loteRpsAbrasf.IdLote;

            // QuantidadeRps comes from the same list that sized the array, so count and content
            // agree.
            lote.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;

            lote.ListaRps = listaRps;
            return enviobj;
        }
        /// <summary>
        /// Generic-layout counterpart of InicializarAbrasf with the same field rules. Values come
        /// from the nested Valores, Prestador, Tomador and Intermediario objects of each RPS, which
        /// must all be non-null.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            // Lista dos Recibo Provisorio de Serviço
            var listaRps = new tcRps[loteRps.ListaRps.Count];

            // Indice que percorre o array
            var indLista = 0;
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";
            foreach (var rps in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug($"Criando registro do RPS n. {indLista + 1}.");

                // Objeto de cada Recibo Provisorio de Serviço
                var objRps = new tcRps();
                var infRps = new tcInfRps();

                objRps.InfRps = infRps;
                // The id default follows the Abrasf rule, built from Numero, Serie and Tipo when
                // Id is empty.
                infRps.IdentificacaoRps = new tcIdentificacaoRps { Numero = rps.Numero, Serie = rps.Serie, Tipo = rps.Tipo.GetSbyte() };
                infRps.id = string.IsNullOrEmpty(rps.Id) ?
                    $"Rps{rps.Numero}{rps.Serie}{rps.Tipo}" :
                    rps.Id; //Adicionado pois eh Obrigatorio

                posicaoCodigo = "Data Emissão";
                infRps.DataEmissao = DateTime.Parse(rps.DataEmissao); //Horário sempre zerado

                posicaoCodigo = "Natureza Operação";
                // In this layout, NaturezaOperacao comes from NaturezaOperacaoExigibilidadeIss. It
                // goes through Int32 first and then narrows to sbyte, so out-of-range values
                // throw.
                infRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacaoExigibilidadeIss));

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    infRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    infRps.RegimeEspecialTributacaoSpecified = true;
                }

                var optSimples = rps.OptanteSimplesNacional;
                infRps.OptanteSimplesNacional = (optSimples == "S" || optSimples == "1") ? ((sbyte)1) : ((sbyte)2);

                // The cultural-incentive flag is read from IncentivadorCulturalFiscal. As with the
                // other flags, only "S" or "1" gives 1.
                var incentivadorCultural = rps.IncentivadorCulturalFiscal;
                infRps.IncentivadorCultural =
                    (incentivadorCultural == "S" || incentivadorCultural == "1") ? ((sbyte)1) : ((sbyte)2);

                infRps.Status = rps.Status.GetSbyte();

                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    // The replaced RPS is built in one initializer when its number is present.
                    // Series and type are copied even if empty.
                    infRps.RpsSubstituido = new tcIdentificacaoRps { Numero = rps.NumSubstituido, Serie = rps.SerieSubstituido, Tipo = rps.TipoSubstituido.GetSbyte() };
                }

                infRps.Servico = new tcDadosServico { Valores = new tcValores() };

                posicaoCodigo = "Valor Serviços";
                // Amounts are read from rps.Valores. The empty-check and Specified rules are the
                // same as in the Abrasf mapping.
                if (!string.IsNullOrEmpty(rps.Valores.ValorServicos)) infRps.Servico.Valores.ValorServicos = decimal.Parse(rps.Valores.ValorServicos);
                if (!string.IsNullOrEmpty(rps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infRps.Servico.Valores.ValorDeducoes = decimal.Parse(rps.Valores.ValorDeducoes);
                    infRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infRps.Servico.Valores.ValorPis = decimal.Parse(rps.Valores.ValorPis);
                    infRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infRps.Servico.Valores.ValorCofins = decimal.Parse(rps.Valores.ValorCofins);
                    infRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infRps.Servico.Valores.ValorInss = decimal.Parse(rps.Valores.ValorInss);
                    infRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infRps.Servico.Valores.ValorIr = decimal.Parse(rps.Valores.ValorIr);
                    infRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infRps.Servico.Valores.ValorCsll = decimal.Parse(rps.Valores.ValorCsll);
                    infRps.Servico.Valores.ValorCsllSpecified = true;
                }

                var issRetido = rps.IssRetido;
                infRps.Servico.Valores.IssRetido = (issRetido == "S" || issRetido == "1") ? ((sbyte)1) : ((sbyte)2);
                if (!string.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infRps.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.Valores.OutrasRetencoes);
                    infRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    infRps.Servico.Valores.BaseCalculo = decimal.Parse(rps.Valores.BaseCalculo);
                    infRps.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The percentage is converted to a fraction. Example: "3" becomes 0.03.
                    infRps.Servico.Valores.Aliquota = decimal.Parse(rps.Valores.Aliquota) * (decimal)0.01;
                    infRps.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    infRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rps.Valores.ValorLiquidoNfse);
                    infRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    infRps.Servico.Valores.ValorIssRetido = decimal.Parse(rps.Valores.ValorIssRetido);
                    infRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infRps.Servico.Valores.ValorIss = decimal.Parse(rps.Valores.ValorIss);
                    infRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infRps.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.Valores.DescontoCondicionado);
                    infRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.Valores.DescontoIncondicionado);
                    infRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                infRps.Servico.ItemListaServico = rps.ItemListaServico;
                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infRps.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    infRps.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                {
                    infRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                }
                infRps.Servico.Discriminacao = rps.Discriminacao;
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infRps.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }
                // The provider's CPF/CNPJ goes into the Cnpj element with no length check, unlike
                // the tomador and intermediary.
                infRps.Prestador = new tcIdentificacaoPrestador { Cnpj = rps.Prestador.CpfCnpjPrestador, InscricaoMunicipal = rps.Prestador.InscricaoMunicipalPrestador };

                infRps.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
                {
                    infRps.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;
                }

                // The block is created when either the tomador's CPF/CNPJ or municipal
                // registration is present.
                if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";
                    infRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CNPJ/CPF tomador";
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = rps.Tomador.CpfCnpjTomador;
                        // The raw length is compared with 11: more than 11 characters writes Cnpj,
                        // otherwise Cpf.
                        infRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                            infRps.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf;
                    }
                    if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                    {
                        infRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
                    }
                }

                if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infRps.Tomador.Endereco = new tcEndereco { Endereco = rps.Tomador.EnderecoTomador, Numero = rps.Tomador.NumeroEnderecoTomador };
                    if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
                    {
                        infRps.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;
                    }
                    if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador))
                    {
                        infRps.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;
                    }
                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.Tomador.CodigoMunicipioTomador);
                        infRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    infRps.Tomador.Endereco.Uf = rps.Tomador.UfTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infRps.Tomador.Endereco.Cep = int.Parse(rps.Tomador.CepTomador);
                        infRps.Tomador.Endereco.CepSpecified = true;
                    }
                }

                // The phone comes from TelefoneCompletoTomador in this layout.
                if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) || !string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                {
                    infRps.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador))
                    {
                        infRps.Tomador.Contato.Email = rps.Tomador.EmailTomador;
                    }
                    if (!string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                    {
                        infRps.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                    }
                }

                // The intermediary's fields are read from rps.Intermediario. Any one of the three
                // being non-empty creates the block.
                if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial) || !string.IsNullOrEmpty(rps.Intermediario.Inscricao)
                    || !string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                    if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
                    {
                        infRps.IntermediarioServico.RazaoSocial = rps.Intermediario.RazaoSocial;
                    }
                    if (!string.IsNullOrEmpty(rps.Intermediario.Inscricao))
                    {
                        infRps.IntermediarioServico.InscricaoMunicipal = rps.Intermediario.Inscricao;
                    }
                    if (!string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        infRps.IntermediarioServico.CpfCnpj.Item = rps.Intermediario.CpfCnpj;
                        infRps.IntermediarioServico.CpfCnpj.ItemElementName =
                            infRps.IntermediarioServico.CpfCnpj.Item.Length > 11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf;
                    }
                }

                // The construction block depends on CcCodigoObra. CcArt alone is dropped.
                if (!string.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infRps.ContrucaoCivil = new tcDadosConstrucaoCivil { Art = rps.CcArt, CodigoObra = rps.CcCodigoObra };
                }

                listaRps[indLista] = objRps;

                indLista++;
            }

            var enviobj = new EnviarLoteRpsEnvio();

            var lote = new tcLoteRps();
            enviobj.LoteRps = lote;
            lote.Cnpj = loteRps.CpfCnpjRemetente;
            lote.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            lote.NumeroLote = loteRps.Numero;

            // Without an explicit Id, the lot id concatenates the sender's CPF/CNPJ, municipal
            // registration and lot number.
            lote.id = string.IsNullOrEmpty(loteRps.Id) ?
                $"Lote{loteRps.CpfCnpjRemetente}{loteRps.InscriaoMunicipalRemetente}{loteRps.Numero}" :
                loteRps.Id;

            // The count comes from the same list that sized the array, so QuantidadeRps equals the
            // number of RPS sent.
            lote.QuantidadeRps = loteRps.ListaRps.Count;

            lote.ListaRps = listaRps;
            return enviobj;
        }
    }
}
