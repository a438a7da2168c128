using log4net;
using RenriDex.FrameWork;
using RenriDex.FrameWork.nsHeaderBHISSV10;
using RenriDex.wsBHISSV10;
using SharedUtils;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace RenriDex.BHISSV10
{
    /// <summary>
    /// Overrides the framework's per-layout operations. Instances carry no fields of their own, so
    /// every call gets its data from its parameters plus the two static fields below, and any
    /// instance can serve any municipality code passed in.
    /// </summary>
    internal class BHISSV10 : RenriDex.FrameWork.Implementacao
    {
        /// <summary>
        /// Static and shared by all instances, with one value per thread. It holds the last error built by any
        /// method, and the methods return its serialized form right after assigning it.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// Static and not thread-static, so one value is shared by every instance and thread. Each
        /// constructor call overwrites it from the configuration of the municipality it was given,
        /// so the most recently constructed instance decides the value all later calls pass to
        /// EasySslValidator.OverrideValidation.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <summary>
        /// Reads the Expect100Continue attribute for the given municipality into the shared static
        /// flag, and switches the constructing thread to en-US. The culture switch matters because
        /// DateTime.Parse and decimal.Parse in the two Inicializar methods read the current
        /// culture. Under en-US "1234.56" parses as 1234.56, while a comma is taken as a group
        /// separator, so "10,50" becomes 1050. Calls made on a different thread use that thread's
        /// culture instead.
        /// </summary>
        public BHISSV10(string codIbgeMunicipio)
        {
            // Pushes a name onto the log4net NDC stack, and the using block pops it on exit, so
            // every log line written inside carries this context. Every method in the class wraps
            // its body the same way, and nested calls stack their names.
            using (ThreadContext.Stacks["NDC"].Push("BHISSV10"))
            {
                //Alterar o CurrentCulture thread para en-US
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                ProjetoBase.Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // bool.TryParse accepts only "true" or "false" in any letter case; a missing,
                // empty or other value makes it return false and leaves the flag false.
                bool resprProp = false;
                //Recuperar o valor do atributo expect100 que indica se deve ser utilizado o Expect: 100-continue no cabeçalho HTTP
                // resprProp contém o valor de retorno da operação do TryParse, booleano indicando se o parse funcionou ou não. Para fins de debug, ele pode ser usado.
                resprProp = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100Continue), out BHISSV10.SetExpect100Continue);

                //Verifica se o parse foi bem sucedido, caso não, report via log, porque esse é um atributo importante para o funcionamento do WS
                if (!resprProp)
                {
                    // A failed parse keeps the flag at false and records an error in the log.
                    // Construction still completes, so the instance remains usable with the
                    // default.
                    BHISSV10.SetExpect100Continue = false; // Valor default, o atributo não é necessário e sua ausência não deve influenciar
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }


            }
        }

        /// <summary>
        /// Treats the generic submission as a text batch, so the content must be in one of the two
        /// text layouts RecepcionarLoteRpsTxt accepts, not XML.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BHISSV10.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", (object)codIbgeMunicipio));
                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Queries the lot status first and only runs the full lot query once the parsed status is
        /// past the threshold below. Two service round trips happen on the second path, each
        /// loading the certificate and overriding TLS validation on its own. There is no try block
        /// here, so exceptions from ProcessarConsultaSituacao, such as a non-numeric status field,
        /// reach the caller.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BHISSV10.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", (object)codIbgeMunicipio));

                // Realizar a consulta pela situação...
                string respAux = this.ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
                // The status reply, whether a real service answer or a serialized RetNfseEasy
                // error, is converted to text and its "Situacao" line is parsed. When no such line
                // exists the result is -1.
                int      situacao  = this.ProcessarConsultaSituacao(respAux); // Obter a situação do lote, é uma int

                // Values of 2 or less, including the -1 returned when no status line is found,
                // return the status reply unchanged. For example, a parsed 1 returns the situation
                // XML and a parsed 4 triggers ConsultarLoteRps with the same protocol and
                // certificate.
                if (situacao <= 2)
                {
                    // Caso o lote ainda não tenha terminando o processamento retorna sem executar a consulta pelo lote
                    return respAux;
                }

                // The status reply is discarded on this path; only the lot query result reaches
                // the caller.
                return this.ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Converts a status reply to pipe-delimited text and reads the integer in the third field
        /// of the first line that starts with "Situacao". It returns -1 when no such line exists.
        /// If ConverterXml2Txt fails, it returns its own error text, which goes through the same
        /// search.
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            using (ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                // An empty municipality code is passed because ConverterXml2Txt uses the code only
                // in its log and error messages.
                string respAux = this.ConverterXml2Txt("", consulta);
                // Environment.NewLine.ToCharArray splits on each of its characters separately, so
                // on Windows "\r\n" yields an empty piece between '\r' and '\n'.
                // RemoveEmptyEntries drops those pieces, along with blank lines.
                string[] arrLinhasResp = respAux.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                // Obter o layout específico com a informação da situação
                string situacaoRegistro = arrLinhasResp.FirstOrDefault(x => x.StartsWith("Situacao")); 

                // A missing status line is logged at debug level only, and the sentinel -1 falls
                // into the caller's "not finished" branch.
                if (situacaoRegistro == null)
                {
                    ProjetoBase.Log.Debug(string.Format("Erro no ConsultarSituacaoLoteRps {0}", consulta));
                    return -1;
                }

                // Splits on every '|'. For example, "Situacao|A|3|" becomes ["Situacao", "A", "3",
                // ""], so index 2 holds "3".
                string[] arrLinhaRegistro = situacaoRegistro.Split("|".ToCharArray()); // Linha de descrição da situação

                // Throws IndexOutOfRangeException when the line has fewer than three fields and
                // FormatException when the third field is not an integer. Neither is caught here
                // or in ConsultarLoteGenerico.
                return int.Parse(arrLinhaRegistro[2]);
            }
        }

        /// <summary>
        /// Forwards unchanged to CancelarNfse; codCancelamento is copied into the request as given,
        /// without validation here.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BHISSV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", (object)codIbgeMunicipio));
                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Makes no network call and loads no certificate; it only echoes the municipality code and
        /// text back in a formatted sentence, which makes it usable for checking that dispatch
        /// reaches this class.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BHISSV10.Echo(). codIbgeMunicípio:[{0}].", (object)codIbgeMunicipio));
                return string.Format("Método chamado BHISSV10.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", (object)codIbgeMunicipio, (object)texto);    
            }
        }

        /// <summary>
        /// Turns a service XML reply into the pipe-delimited text layout through
        /// ProtocoloBHISSV10.GetProtocolo. Any exception from the conversion is logged with the
        /// full XML and turned into a -1031 message.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BHISSV10.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", (object)codIbgeMunicipio));

                try
                {
                    // This is the only conversion step; the municipality code plays no part in it.
                    return ProtocoloBHISSV10.GetProtocolo(xml);
                } catch (Exception ex)
                {
                    ProjetoBase.Log.Error(string.Format("[BHISSV10] Erro em ws.InternalRecepcionarLoteRps().{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}Codigo Municipio: [{1}], {0}XML Recebido: {2}", Environment.NewLine, codIbgeMunicipio, xml), ex);

                    string _stringMsgOrigin = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    // The error is stored in the thread-static field and then returned as text
                    // rather than XML. Callers that split the result into pipe-delimited lines
                    // therefore get the error in the same shape as a normal conversion.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", _stringMsgOrigin);

                    return retNfseEasy.MsgErrToStringTxt();
                }         
            }
        }

        /// <summary>
        /// Takes an XML batch that is already built and skips the text parsing and mapping;
        /// namespace cleanup and signing still happen inside InternalRecepcionarLoteRps.
        /// </summary>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BHISSV10.RecepcionarLoteRps(). codIbgeMunicípio:[{0}] ", (object)codIbgeMunicipio));
                return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Converts a text batch into the service request and submits it. The prefix chooses the
        /// parser, a failed parse returns the parser's error as XML, the parsed lot is mapped and
        /// serialized, and the XML goes to InternalRecepcionarLoteRps for signing and sending. Any
        /// exception raised before the send, including a null content string, is caught and
        /// returned as a -1037 message carrying the last stage name.
        /// </summary>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BHISSV10.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", (object)codIbgeMunicipio, (object)certFileNameOrThumbPrint));
                ProjetoBase.Log.Debug("Entrando no método Webiss.Echo. Município: " + codIbgeMunicipio);
                ProjetoBase.Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");
                // Holds the last stage reached. Because the Inicializar methods receive it as an
                // out parameter, each assignment inside them lands here immediately, so after an
                // exception it names the field being processed. For example, a bad tax rate leaves
                // "Aliquota".
                string etapa = "";

                try
                {
                    // Both entity objects are created, but only the one matching the detected
                    // layout gets filled and used; the other stays as constructed.
                    RenriDex.Entidades.LoteRpsAbrasf loteRpsAbrasf = new RenriDex.Entidades.LoteRpsAbrasf();
                    RenriDex.Entidades.Generico.Lote loteRps = new RenriDex.Entidades.Generico.Lote();
                    // A content starting with "GN" (case-sensitive, ordinal depending on culture
                    // rules of StartsWith) selects the generic layout, and anything else is
                    // treated as the Abrasf layout, including content the Abrasf parser will later
                    // reject.
                    bool formatoGenerico = conteudoLoteTxt.StartsWith("GN");

                    etapa = "Iniciando validação de dados.";
                    if (formatoGenerico)
                    {
                        // The parser fills the thread-static retNfseEasy through its out argument,
                        // so on failure the serialized error comes from the parser and not from
                        // this method.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    } else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }

                    // Both mapping methods return the same request type, so everything after this
                    // line is shared by the two layouts.
                    nsBHISSV10.EnviarLoteRpsEnvio enviarLoteRpsEnvio = formatoGenerico ? InicializarGenerico(out etapa, loteRps) : InicializarAbrasf(out etapa, loteRpsAbrasf);

                    // Corrigir discriminação
                    foreach (nsBHISSV10.tcRps tcRps in enviarLoteRpsEnvio.LoteRps.ListaRps)
                    {
                        // Only "\r\n" pairs are replaced, so "Linha 1\r\nLinha 2" becomes "Linha
                        // 1|Linha 2" while a lone '\n' stays as is. A null Discriminacao throws
                        // NullReferenceException here, which ends up as a -1037 message.
                        tcRps.InfRps.Servico.Discriminacao = tcRps.InfRps.Servico.Discriminacao.Replace("\r\n", "|");
                    }

                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    // Serializes the request into a stream; Position must be reset to 0 before
                    // reading, otherwise the reader starts at the end and ReadToEnd returns an
                    // empty string.
                    MemoryStream memoryStream = XmlUtils.SerializeToXmlStream(enviarLoteRpsEnvio);
                    memoryStream.Flush();
                    memoryStream.Position = 0L;
                    StreamReader streamReader = new StreamReader((Stream)memoryStream);
                    // The reader and stream are closed right after reading; the XML text is all
                    // that moves on.
                    string conteudoLoteXml = streamReader.ReadToEnd();
                    streamReader.Close();
                    memoryStream.Close();
                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    etapa = "Executando chamada do método para envio do lote.";
                    // The stage is set just before the send, but failures inside
                    // InternalRecepcionarLoteRps are turned into XML messages there and never
                    // reach this catch.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // The stage name is appended to the extracted message and stack trace, so the
                    // detail text ends with something like "Erro em RecepcionarLoteRpsTxt: Valor
                    // ISS" when parsing that value failed.
                    string erro = MessageUtils.ExtractMessageAndStackTrace(ex);
                    erro = erro + "Erro em RecepcionarLoteRpsTxt: " + etapa;
                    ProjetoBase.Log.Error("Erro em (wsBHISSV10) ws.RecepcionarLoteRpsTxtV2().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", erro);
                    return retNfseEasy.SerializeToXml();
                }                   

            }
        }

        /// <summary>
        /// Sends the prestador CNPJ, inscrição municipal and protocol as an unsigned query and
        /// returns the service reply unchanged. ConsultarLoteGenerico calls it first and reads its
        /// "Situacao" line.
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BHISSV10.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", (object)codIbgeMunicipio, (object)certFileNameOrThumbPrint));
                // The finally block restores certificate validation on every exit path, including
                // the early returns for a bad certificate status, so the override never outlives
                // the call.
                try
                {
                    // Controlar a validação do SSL/TLS
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Carregar o certificado
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The third argument is true whenever the X509KeyStorageFlags application
                    // setting is not blank; its content is not read here. The certificate status
                    // comes back through the out parameter instead of an exception.
                    X509Certificate2 clientCertificate = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    // Verificar a situação do Certificado e tomar as ações adequadas
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.Normal)
                    {
                        // Only three statuses are mapped to messages (-1058, -1059, -1060). Any
                        // status outside these cases leaves the switch, and the request goes ahead
                        // with whatever certificate was returned. These early returns build a new
                        // RetNfseEasy without storing it in the thread-static field.
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.QuebradaCadeia:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.StoreNulo:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    // Montar o pedido
                    nsBHISSV10.ConsultarSituacaoLoteRpsEnvio pedido = new nsBHISSV10.ConsultarSituacaoLoteRpsEnvio();
                    // Only the prestador identity and the protocol are filled; empty strings are
                    // copied as given.
                    pedido.Prestador = new nsBHISSV10.tcIdentificacaoPrestador();
                    pedido.Prestador.Cnpj = cnpj;
                    pedido.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    pedido.Protocolo = protocolo;
                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // The query is sent unsigned; only the batch and cancellation paths pass
                    // through AssinaDocs.
                    string value = XmlUtils.Serialize((object)pedido);
                    string result = string.Empty;

                    // Realizar a consulta propriamente dita
                    using (wsBHISSV10.NfseWSService ws = RenriDex.FrameWork.WsHelper.GetWebService<wsBHISSV10.NfseWSService>(codIbgeMunicipio))
                    {
                        // The client certificate is attached to the proxy so it takes part in the
                        // TLS handshake of this call.
                        ws.ClientCertificates.Add(clientCertificate);
                        // The header version "1.00" matches the versao value written into batches
                        // by the Inicializar methods.
                        string cabec = RenriDex.FrameWork.nsHeaderBHISSV10.cabecalho.GetCabec("1.00");
                        EasySslValidator.ShowPropertiesServicePoint(ws.Url);
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (BHISSV10) ws.ConsultarSituacaoLoteRps().");
                        // The reply string is returned as is; any business error from the service
                        // stays inside that XML and is not turned into a RetNfseEasy.
                        result = ws.ConsultarSituacaoLoteRps(cabec, value);
                        ws.Dispose();
                    }
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarSituacaoLoteRps(): {0}{1}", Environment.NewLine, result));

                    return result;
                }
                catch (CryptographicException ex)
                {
                    // Tratar exceções
                    ProjetoBase.Log.Error("Erro em (wsBHISSV10) ws.ConsultarSituacaoLoteRps().", ex);
                    // The catch order goes from the most specific exception type to the most
                    // general. Crypto failures give -1028, network failures give -1026, and
                    // anything else gives an operation-specific code, -1032 here.
                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (wsBHISSV10) ws.ConsultarSituacaoLoteRps().", ex);
                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (wsBHISSV10) ws.ConsultarSituacaoLoteRps().", ex);
                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Limpar a substituição da função de validação dos certificados
                    EasySslValidator.RestoreValidation();
                }

            }
        }

        /// <summary>
        /// Queries an NFS-e by RPS number, series and type. It follows the same certificate and TLS
        /// sequence as the other queries, with one extra conversion step for the RPS type.
        /// </summary>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BHISSV10.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", (object)codIbgeMunicipio, (object)certFileNameOrThumbPrint));
                try
                {
                    // Controlar a validação do SSL/TLS
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Carregar o certificado
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 clientCertificate = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    // Verificar a situação do Certificado e tomar as ações adequadas
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.Normal)
                    {
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.QuebradaCadeia:
                                return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.StoreNulo:
                                return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    // Montar o pedido
                    nsBHISSV10.ConsultarNfseRpsEnvio pedido = new nsBHISSV10.ConsultarNfseRpsEnvio();
                    pedido.Prestador = new nsBHISSV10.tcIdentificacaoPrestador();
                    pedido.Prestador.Cnpj = cnpj;
                    pedido.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    pedido.IdentificacaoRps = new nsBHISSV10.tcIdentificacaoRps();
                    pedido.IdentificacaoRps.Numero = numRps;
                    pedido.IdentificacaoRps.Serie = serieRps;
                    try
                    {
                        // Convert.ToSByte accepts only integer text from -128 to 127; null gives
                        // 0. For example, "1" becomes 1, while "200" raises OverflowException and
                        // "A" raises FormatException.
                        pedido.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This failure returns a plain sentence instead of serialized XML, and
                        // retNfseEasy is not updated. The finally block still restores validation.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }
                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    string value = XmlUtils.Serialize((object)pedido);
                    string result = string.Empty;

                    // Realizar a consulta propriamente dita
                    using (wsBHISSV10.NfseWSService ws = RenriDex.FrameWork.WsHelper.GetWebService<wsBHISSV10.NfseWSService>(codIbgeMunicipio))
                    {
                        ws.ClientCertificates.Add(clientCertificate);
                        string cabec = RenriDex.FrameWork.nsHeaderBHISSV10.cabecalho.GetCabec("1.00");
                        ProjetoBase.Log.Debug("Credentials: " + ws.UseDefaultCredentials.ToString());
                        EasySslValidator.ShowPropertiesServicePoint(ws.Url);
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (BHISSV10) ws.ConsultarNfsePorRps().");
                        result = ws.ConsultarNfsePorRps(cabec, value);
                        ws.Dispose();
                    }
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, result));

                    return result;
                }
                catch (CryptographicException ex)
                {
                    //Tratando exceções
                    ProjetoBase.Log.Error("Erro em (BHISSV10) ws.ConsultarNfsePorRps().", ex);
                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (BHISSV10) ws.ConsultarNfsePorRps().", ex);
                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (BHISSV10) ws.ConsultarNfsePorRps().", ex);
                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    //Limpar a substituição da função de validação dos certificados
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Queries the full lot by protocol. It is the second step of ConsultarLoteGenerico once
        /// the status is past 2, and it returns the service XML unchanged.
        /// </summary>
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BHISSV10.ConsultarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", (object)codIbgeMunicipio, (object)certFileNameOrThumbPrint));
                try
                {
                    // Controlar a validação do SSL/TLS
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Carregar o certificado
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 clientCertificate = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    // Verificar a situação do Certificado e tomar as ações adequadas
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.Normal)
                    {
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.QuebradaCadeia:
                                return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.StoreNulo:
                                return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    // Montar o pedido
                    nsBHISSV10.ConsultarLoteRpsEnvio pedido = new nsBHISSV10.ConsultarLoteRpsEnvio();
                    pedido.Prestador = new nsBHISSV10.tcIdentificacaoPrestador();
                    pedido.Prestador.Cnpj = cnpj;
                    pedido.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    pedido.Protocolo = protocolo;
                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    string value = XmlUtils.Serialize((object)pedido);
                    string result = string.Empty;

                    // Realizar a consulta propriamente dita
                    using (wsBHISSV10.NfseWSService ws = RenriDex.FrameWork.WsHelper.GetWebService<wsBHISSV10.NfseWSService>(codIbgeMunicipio))
                    {
                        ws.ClientCertificates.Add(clientCertificate);
                        string cabec = RenriDex.FrameWork.nsHeaderBHISSV10.cabecalho.GetCabec("1.00");
                        EasySslValidator.ShowPropertiesServicePoint(ws.Url);
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (BHISSV10) ws.ConsultarLoteRps().");
                        // The reply is returned as given; converting it to text is left to the
                        // caller, through ConverterXml2Txt.
                        result = ws.ConsultarLoteRps(cabec, value);
                        ws.Dispose();
                    }
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, result));

                    return result;
                }
                catch (CryptographicException ex)
                {
                    //Tratando exceções
                    ProjetoBase.Log.Error("Erro em (BHISSV10) ws.ConsultarLoteRps().", ex);
                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (BHISSV10) ws.ConsultarLoteRps().", ex);
                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (BHISSV10) ws.ConsultarLoteRps().", ex);
                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    //Limpar a substituição da função de validação dos certificados
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Forwards every filter unchanged to ConsultarNfse, including the intermediary company
        /// name.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BHISSV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", (object)codIbgeMunicipio));
                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Builds an unsigned NFS-e query with only the filters that were supplied. The number is
        /// sent when present, the period only when both dates are present, and the tomador and
        /// intermediary blocks only when their CPF/CNPJ is present.
        /// </summary>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfSe, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BHISSV10.ConsultarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", (object)codIbgeMunicipio, (object)certFileNameOrThumbPrint));
                try
                {
                    // Controlar a validação do SSL/TLS
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Carregar o certificado
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 clientCertificate = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    // Verificar a situação do Certificado e tomar as ações adequadas
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.Normal)
                    {
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.QuebradaCadeia:
                                return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.StoreNulo:
                                return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    // Montar o pedido
                    nsBHISSV10.ConsultarNfseEnvio pedido = new nsBHISSV10.ConsultarNfseEnvio();
                    pedido.Prestador = new nsBHISSV10.tcIdentificacaoPrestador();
                    pedido.Prestador.Cnpj = cnpjEmissor;
                    pedido.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    // An empty or null number is left out of the request rather than sent as an
                    // empty element.
                    if (!string.IsNullOrEmpty(numNfSe))
                        pedido.NumeroNfse = numNfSe;
                    // A single date on its own is ignored; both ends are needed.
                    // ConvertUtils.StringToDate does the parsing, so its accepted format governs
                    // these strings.
                    if (!string.IsNullOrEmpty(dataInicial) && !string.IsNullOrEmpty(dataFinal))
                    {
                        pedido.PeriodoEmissao = new nsBHISSV10.ConsultarNfseEnvioPeriodoEmissao();
                        pedido.PeriodoEmissao.DataInicial = ConvertUtils.StringToDate(dataInicial);
                        pedido.PeriodoEmissao.DataFinal = ConvertUtils.StringToDate(dataFinal);
                    }
                    // The tomador's inscrição is sent only together with a CPF/CNPJ; given alone
                    // it is ignored.
                    if (!string.IsNullOrEmpty(cnpjTomador))
                    {
                        pedido.Tomador = new nsBHISSV10.tcIdentificacaoTomador();
                        pedido.Tomador.CpfCnpj = new nsBHISSV10.tcCpfCnpj();
                        pedido.Tomador.CpfCnpj.Item = cnpjTomador;
                        // The choice between CPF and CNPJ counts digits after removing '.', '-'
                        // and '/'. A formatted 14-digit CNPJ gives 14 characters, so more than 12
                        // selects Cnpj, and an 11-digit CPF selects Cpf. The Item itself keeps the
                        // text as passed in, punctuation included.
                        if (FormatarUtils.RemoveFormat(cnpjTomador, ".-/").Length > 12)
                            pedido.Tomador.CpfCnpj.ItemElementName = nsBHISSV10.ItemChoiceType.Cnpj;
                        else
                            pedido.Tomador.CpfCnpj.ItemElementName = nsBHISSV10.ItemChoiceType.Cpf;
                        pedido.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }
                    // Same rule as the tomador block: the intermediary's inscrição goes out only
                    // when its CPF/CNPJ is present.
                    if (!string.IsNullOrEmpty(cnpjIntermediario))
                    {
                        pedido.IntermediarioServico = new nsBHISSV10.tcIdentificacaoIntermediario();
                        pedido.IntermediarioServico.CpfCnpj = new nsBHISSV10.tcCpfCnpj();
                        pedido.IntermediarioServico.CpfCnpj.Item = cnpjIntermediario;
                        if (FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/").Length > 12)
                            pedido.IntermediarioServico.CpfCnpj.ItemElementName = nsBHISSV10.ItemChoiceType.Cnpj;
                        else
                            pedido.IntermediarioServico.CpfCnpj.ItemElementName = nsBHISSV10.ItemChoiceType.Cpf;
                        pedido.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta. XML sem assinatura.");
                    // The unsigned XML is also pretty-printed into the debug log before sending.
                    string value = XmlUtils.Serialize((object)pedido);
                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Consulta NFS-e sem Assinatura:{0}{1}", Environment.NewLine, (object)SharedUtils.FormatarUtils.GetFormatXml(value)));

                    string result = string.Empty;

                    // Realizar a consulta propriamente dita
                    using (wsBHISSV10.NfseWSService ws = RenriDex.FrameWork.WsHelper.GetWebService<wsBHISSV10.NfseWSService>(codIbgeMunicipio))
                    {
                        ws.ClientCertificates.Add(clientCertificate);
                        string cabec = RenriDex.FrameWork.nsHeaderBHISSV10.cabecalho.GetCabec("1.00");
                        EasySslValidator.ShowPropertiesServicePoint(ws.Url);
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (BHISSV10) ws.ConsultarNfse().");
                        // No explicit Dispose here; the using block disposes the proxy on exit.
                        result = ws.ConsultarNfse(cabec, value);
                    }
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfse(): {0}{1}", Environment.NewLine, result));

                    return result;
                }
                catch (CryptographicException ex)
                {
                    //Tratando exceções
                    ProjetoBase.Log.Error("Erro em (BHISSV10) ws.ConsultarNfse().", ex);
                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (BHISSV10) ws.ConsultarNfse().", ex);
                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (BHISSV10) ws.ConsultarNfse().", ex);
                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    //Limpar a substituição da função de validação dos certificados
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Builds a cancellation request, strips namespaces, signs the Pedido element with the
        /// client certificate, then sends it. A code that does not parse as an integer, or a null
        /// code, raises an exception caught by the general handler, which returns -1036.
        /// </summary>
        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BHISSV10.CancelarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", (object)codIbgeMunicipio, (object)certFileNameOrThumbPrint));
                try
                {
                    // Controlar a validação do SSL/TLS
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Carregar o certificado
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 clientCertificate = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    // Verificar a situação do Certificado e tomar as ações adequadas
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.Normal)
                    {
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.QuebradaCadeia:
                                return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.StoreNulo:
                                return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    //Montar o cancelamento
                    nsBHISSV10.CancelarNfseEnvio pedido = new nsBHISSV10.CancelarNfseEnvio();

                    // The request tree is created level by level: envelope, Pedido,
                    // InfPedidoCancelamento, then IdentificacaoNfse.
                    pedido.Pedido = new nsBHISSV10.tcPedidoCancelamento();

                    pedido.Pedido.InfPedidoCancelamento = new nsBHISSV10.tcInfPedidoCancelamento();

                    pedido.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nsBHISSV10.tcIdentificacaoNfse();
                    pedido.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = cnpj;
                    pedido.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    pedido.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The municipality code is trimmed and parsed as an Int32; " 1234567 " becomes
                    // 1234567, while any letters throw FormatException.
                    pedido.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());

                    pedido.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;

                    // The element Id joins a fixed prefix, the CNPJ and the NFS-e number with no
                    // separator. CNPJ "12345678000199" and number "42" give
                    // "Canc1234567800019942".
                    pedido.Pedido.InfPedidoCancelamento.Id = string.Format("Canc{0}{1}", cnpj, numNFSe);

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    string xml = XmlUtils.Serialize(pedido);

                    // Namespaces are removed before signing, so the signature is computed over the
                    // text that is finally sent.
                    xml = XmlUtils.RemoverNamespaceW3C(xml, "CancelarNfseEnvio");

                    ProjetoBase.Log.Debug("Convertendo string para array de bytes");
                    // The XML is turned into UTF-8 bytes because the signing helper works on a
                    // stream, not a string.
                    MemoryStream docXmlMemoryStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(xml));

                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                    // The path "CancelarNfseEnvio/Pedido" tells the signer which element to sign.
                    // The signed stream replaces the unsigned one, and nothing edits the XML
                    // between this step and the call.
                    docXmlMemoryStream = AssinaDocs.AssinaLote(docXmlMemoryStream, "CancelarNfseEnvio/Pedido", clientCertificate);

                    // The signed stream is turned back into the string the proxy method expects.
                    string value = XmlUtils.MsToString(docXmlMemoryStream);
                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, (object)SharedUtils.FormatarUtils.GetFormatXml(value)));

                    //Consumir o método do web service


                    string result = string.Empty;
                    using (wsBHISSV10.NfseWSService ws = RenriDex.FrameWork.WsHelper.GetWebService<wsBHISSV10.NfseWSService>(codIbgeMunicipio))
                    {
                        ws.ClientCertificates.Add(clientCertificate);
                        string cabec = RenriDex.FrameWork.nsHeaderBHISSV10.cabecalho.GetCabec("1.00");
                        EasySslValidator.ShowPropertiesServicePoint(ws.Url);
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (BHISSV10) ws.CancelarNfse().");
                        // The signed XML goes out as the message body, alongside the "1.00"
                        // header.
                        result = ws.CancelarNfse(cabec, value);
                        ws.Dispose();
                    }
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.CancelarNfse(): {0}{1}", Environment.NewLine, result));

                    return result;
                }
                catch (CryptographicException ex)
                {
                    //Tratando exceções
                    ProjetoBase.Log.Error("Erro em (BHISSV10) ws.CancelarNfse().", ex);
                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (BHISSV10) ws.CancelarNfse().", ex);
                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (BHISSV10) ws.CancelarNfse().", ex);
                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Static, so it reads the flag through the full class name and can be shared by the XML
        /// and text entry points. It removes namespaces, signs each RPS, then signs the whole lot,
        /// and sends the result. Any failure comes back as a serialized RetNfseEasy, never as an
        /// exception.
        /// </summary>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método BHISSV10.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", (object)codIbgeMunicipio, (object)certFileNameOrThumbPrint));
                // Names the root element used for both namespace removal and the lot signature, so
                // the submitted XML must have this root.
                string tagEnvio = "EnviarLoteRpsEnvio";
                ProjetoBase.Log.Debug("XML recebido foi validado corretamente, iniciando o envio do documento XML.");
                // As in the other service calls, the override is set inside try so that finally
                // restores it even when certificate loading fails.
                try
                {
                    // Controlar a validação do SSL/TLS
                    EasySslValidator.OverrideValidation(RenriDex.BHISSV10.BHISSV10.SetExpect100Continue);

                    // Carregar o certificado
                    SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    X509Certificate2 clientCertificate = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    // Verificar a situação do Certificado e tomar as ações adequadas
                    if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.Normal)
                    {
                        switch (situacaoCertificado)
                        {
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.QuebradaCadeia:
                                return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case SharedUtils.CertificadoUtils.SituacaoCertificado.StoreNulo:
                                return new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }

                    ProjetoBase.Log.Debug("Certificado carregado.");
                    ProjetoBase.Log.Debug("Removendo namespaces da W3C");
                    // Namespace removal happens before any signing, since the signatures must
                    // cover the final text.
                    conteudoLoteXml = XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, "EnviarLoteRpsEnvio");

                    MemoryStream docXmlMemoryStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    string nodeListaRps = "ListaRps";
                    string nodeRps = "Rps";
                    // Signs each "Rps" element under "ListaRps" first. The lot signature that
                    // follows is computed over a document that already contains these RPS
                    // signatures; reversing the two steps would add content to what the lot
                    // signature covered.
                    docXmlMemoryStream = AssinaDocs.AssinaListaRps(docXmlMemoryStream, nodeListaRps, nodeRps, clientCertificate);
                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    // The second signature covers the EnviarLoteRpsEnvio root as it stands after
                    // the RPS signatures were added.
                    docXmlMemoryStream = AssinaDocs.AssinaLote(docXmlMemoryStream, tagEnvio, clientCertificate);
                    string value = XmlUtils.MsToString(docXmlMemoryStream);
                    ProjetoBase.Log.Debug("Assinatura do lote terminada.");

                    ProjetoBase.Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine, (object)SharedUtils.FormatarUtils.GetFormatXml(value)));

                    //Consumir o método do web service
                    string result = string.Empty;
                    using (wsBHISSV10.NfseWSService ws = RenriDex.FrameWork.WsHelper.GetWebService<wsBHISSV10.NfseWSService>(codIbgeMunicipio))
                    {
                        ws.ClientCertificates.Add(clientCertificate);
                        string cabec = RenriDex.FrameWork.nsHeaderBHISSV10.cabecalho.GetCabec("1.00");
                        EasySslValidator.ShowPropertiesServicePoint(ws.Url);
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (BHISSV10) ws.RecepcionarLoteRps().");
                        result = ws.RecepcionarLoteRps(cabec, value);
                    }
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.RecepcionarLoteRps(): {0}{1}", Environment.NewLine, result));

                    return result;
                }
                catch (CryptographicException ex)
                {
                    //Tratando exceções
                    ProjetoBase.Log.Error("Erro em (BHISSV10) ws.InternalRecepcionarLoteRps().", ex);
                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (BHISSV10) ws.InternalRecepcionarLoteRps().", ex);
                    // When the server answered, its body is read and logged, which keeps the
                    // service's own error text in the log; a failure without any response skips
                    // this.
                    if (ex.Response != null)
                    {
                        // Disposing the reader also disposes the response stream it wraps.
                        using (var responseStream = new StreamReader(ex.Response.GetResponseStream()))
                        {
                            ProjetoBase.Log.Error(responseStream.ReadToEnd());
                        }

                        // For HTTP errors the response is an HttpWebResponse, so the cast gives
                        // access to the status code and description for the log.
                        if (ex.Status == WebExceptionStatus.ProtocolError)
                        {
                            ProjetoBase.Log.Error(string.Format("Status Code : {0}", ((HttpWebResponse)ex.Response).StatusCode));
                            ProjetoBase.Log.Error(string.Format("Status Description : {0}", ((HttpWebResponse)ex.Response).StatusDescription));
                        }
                    }

                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (BHISSV10) ws.InternalRecepcionarLoteRps().", ex);
                    string erro = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RenriDex.FrameWork.RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", erro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Maps a parsed Abrasf lot onto the service's EnviarLoteRpsEnvio, one tcRps per entry in
        /// ListaRps, then fills the lot header. Optional text fields are copied only when
        /// non-empty. Optional numeric fields are parsed with the current culture and their
        /// matching Specified flag is set, which tells XmlSerializer to emit the element.
        /// posicaoCodigo is set before each risky conversion so the caller's error text names the
        /// failing field.
        /// </summary>
        private nsBHISSV10.EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, RenriDex.Entidades.LoteRpsAbrasf loteRpsAbrasf)
        {
            //Popular os dados do lote dentro do laço de repetição.
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Hashtable.");
            // Assigned first because an out parameter must be set on every path; it also marks a
            // failure before any field is read.
            posicaoCodigo = "Inicia loop";
            // The array is sized from ListaRps.Count, and indexRps fills it in iteration order, so
            // the RPS order in the XML matches the input.
            nsBHISSV10.tcRps[] tcRpsArray = new nsBHISSV10.tcRps[loteRpsAbrasf.ListaRps.Count];
            int indexRps = 0;
            foreach (RenriDex.Entidades.RpsAbrasf rps in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (indexRps + 1) + ".");
                nsBHISSV10.tcRps tcRps = new nsBHISSV10.tcRps();
                nsBHISSV10.tcInfRps tcInfRps = new nsBHISSV10.tcInfRps();
                tcRps.InfRps = tcInfRps;
                tcInfRps.IdentificacaoRps = new nsBHISSV10.tcIdentificacaoRps()
                { 
                    Numero = rps.Num,
                    Serie = rps.Serie,
                    Tipo = ConvertUtils.GetSbyte(rps.Tipo)
                };
                // Without an explicit Id the three identifiers are joined as text; number "10",
                // series "A" and type "1" give "10A1".
                if (!string.IsNullOrEmpty(rps.IdRps))
                    tcInfRps.Id = rps.IdRps;
                else
                    tcInfRps.Id = rps.Num + rps.Serie + rps.Tipo;
                posicaoCodigo = "Data de Emissão";
                // DateTime.Parse uses the current thread culture; under en-US, "03/04/2024" is
                // read as March 4.
                tcInfRps.DataEmissao = System.DateTime.Parse(rps.DataEmissao);
                posicaoCodigo = "Natureza da Operação";
                // The text is first read as Int32 (null gives 0) and then narrowed to SByte, so
                // "1" gives 1 and "300" throws OverflowException at this stage.
                tcInfRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacao));
                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    // Sets the Specified flag only when a value exists, so an empty field leaves
                    // the element out of the XML instead of sending 0.
                    tcInfRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    tcInfRps.RegimeEspecialTributacaoSpecified = true;
                }
                string optanteSimplesNacional = rps.OptanteSimplesNacional;
                // Only "S" or "1" mean yes (1); every other value gives 2, including "N",
                // lowercase "s", empty and null. The same rule is used for IncentivadorCultural
                // and IssRetido.
                tcInfRps.OptanteSimplesNacional = (optanteSimplesNacional == "S" || optanteSimplesNacional == "1") ? (sbyte)1 : (sbyte)2;
                string incentivadorCultural = rps.IncentivadorCultural;
                tcInfRps.IncentivadorCultural = (incentivadorCultural == "S" || incentivadorCultural == "1") ? (sbyte)1 : (sbyte)2;
                tcInfRps.Status = ConvertUtils.GetSbyte(rps.Status);
                posicaoCodigo = "RpsSubstituida";
                // A substituted RPS is added only when its number is present; its series and type
                // are copied as given.
                if (!string.IsNullOrEmpty(rps.NumSubst))
                {
                    tcInfRps.RpsSubstituido = new nsBHISSV10.tcIdentificacaoRps()
                    {
                        Numero = rps.NumSubst,
                        Serie = rps.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubst),
                    };
                }
                // Servico and Valores are always created, so the value assignments below never
                // find a null parent.
                tcInfRps.Servico = new nsBHISSV10.tcDadosServico()
                {
                    Valores = new nsBHISSV10.tcValores(),
                };
                posicaoCodigo = "Valor Serviços";
                // ValorServicos is parsed when present and has no Specified flag; when empty it
                // keeps the default value of the generated type.
                if (!string.IsNullOrEmpty(rps.ValorServicos))
                {
                    tcInfRps.Servico.Valores.ValorServicos = decimal.Parse(rps.ValorServicos);
                }
                // Each optional amount follows the same pattern: set the stage name, parse with
                // the current culture, and set Specified so the element is serialized.
                if (!string.IsNullOrEmpty(rps.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    tcInfRps.Servico.Valores.ValorDeducoes = decimal.Parse(rps.ValorDeducoes);
                    tcInfRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    tcInfRps.Servico.Valores.ValorPis = decimal.Parse(rps.ValorPis);
                    tcInfRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    tcInfRps.Servico.Valores.ValorCofins = decimal.Parse(rps.ValorCofins);
                    tcInfRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    tcInfRps.Servico.Valores.ValorInss = decimal.Parse(rps.ValorInss);
                    tcInfRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    tcInfRps.Servico.Valores.ValorIr = decimal.Parse(rps.ValorIr);
                    tcInfRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    tcInfRps.Servico.Valores.ValorCsll = decimal.Parse(rps.ValorCsll);
                    tcInfRps.Servico.Valores.ValorCsllSpecified = true;
                }
                string issRetido = rps.IssRetido;
                // IssRetido is always written, following the same "S"/"1" rule, so an empty field
                // sends 2.
                tcInfRps.Servico.Valores.IssRetido = (issRetido == "S" || issRetido == "1") ? (sbyte)1 : (sbyte)2;
                if (!string.IsNullOrEmpty(rps.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    tcInfRps.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.OutrasRetencoes);
                    tcInfRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    tcInfRps.Servico.Valores.BaseCalculo = decimal.Parse(rps.BaseCalculo);
                    tcInfRps.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // The constructor new decimal(1, 0, 0, false, 2) is 0.01, so the rate is
                    // divided by 100: "5" becomes 0.05 and "2.5" becomes 0.025.
                    tcInfRps.Servico.Valores.Aliquota = decimal.Parse(rps.Aliquota) * new decimal(1, 0, 0, false, (byte)2);
                    tcInfRps.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    tcInfRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rps.ValorLiquidoNfse);
                    tcInfRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    tcInfRps.Servico.Valores.ValorIssRetido = decimal.Parse(rps.ValorIssRetido);
                    tcInfRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    tcInfRps.Servico.Valores.ValorIss = decimal.Parse(rps.ValorIss);
                    tcInfRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    tcInfRps.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.DescontoCondicionado);
                    tcInfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    tcInfRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.DescontoIncondicionado);
                    tcInfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                tcInfRps.Servico.ItemListaServico = rps.ItemListaServico;
                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // Convert.ToInt32 throws FormatException for text with punctuation, such as
                    // "1234-5/67"; the code must be digits only.
                    tcInfRps.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    tcInfRps.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    tcInfRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                tcInfRps.Servico.Discriminacao = rps.Discriminacao;
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // Unlike the other optional numbers, CodigoMunicipio has no Specified flag
                    // here, so only its value is set.
                    tcInfRps.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }

                tcInfRps.Prestador = new nsBHISSV10.tcIdentificacaoPrestador()
                {
                    Cnpj = rps.CpfCnpjPrestador,
                    InscricaoMunicipal = rps.InscricaoPrestador,
                };
                // The tomador object is always created, even when every tomador field is empty.
                tcInfRps.Tomador = new nsBHISSV10.tcDadosTomador();
                if (!string.IsNullOrEmpty(rps.RazaoSocialTomador))
                    tcInfRps.Tomador.RazaoSocial = rps.RazaoSocialTomador;
                // The identification block exists when either a CPF/CNPJ or an inscrição is
                // present, and each is filled independently.
                if (!string.IsNullOrEmpty(rps.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    tcInfRps.Tomador.IdentificacaoTomador = new nsBHISSV10.tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rps.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        tcInfRps.Tomador.IdentificacaoTomador.CpfCnpj = new nsBHISSV10.tcCpfCnpj();
                        tcInfRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = rps.CpfCnpjTomador;
                        // The length is counted on the raw text, punctuation included.
                        // "12345678901" (11 characters) becomes Cpf, and "12345678000199" (14
                        // characters) becomes Cnpj.
                        tcInfRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = tcInfRps.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11 ? nsBHISSV10.ItemChoiceType.Cnpj : nsBHISSV10.ItemChoiceType.Cpf;
                    }
                    if (!string.IsNullOrEmpty(rps.InscricaoTomador))
                        tcInfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.InscricaoTomador;
                }
                // The address block depends only on the street field; number, complement,
                // district, city, state and CEP are ignored when the street is empty.
                if (!string.IsNullOrEmpty(rps.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    tcInfRps.Tomador.Endereco = new nsBHISSV10.tcEndereco()
                    {
                        Endereco = rps.EnderecoTomador,
                    };
                    if (!string.IsNullOrWhiteSpace(rps.NumeroEnderecoTomador))
                        tcInfRps.Tomador.Endereco.Numero = rps.NumeroEnderecoTomador;
                    if (!string.IsNullOrEmpty(rps.ComplementoTomador))
                        tcInfRps.Tomador.Endereco.Complemento = rps.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rps.BairroTomador))
                        tcInfRps.Tomador.Endereco.Bairro = rps.BairroTomador;
                    if (!string.IsNullOrEmpty(rps.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        // int.Parse rejects separators, so a CEP given as "12345-678" throws here;
                        // "12345678" parses.
                        tcInfRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.CodigoMunicipioTomador);
                        tcInfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    if (!string.IsNullOrWhiteSpace(rps.UfTomador))
                        tcInfRps.Tomador.Endereco.Uf = rps.UfTomador;
                    if (!string.IsNullOrEmpty(rps.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        tcInfRps.Tomador.Endereco.Cep = int.Parse(rps.CepTomador);
                        tcInfRps.Tomador.Endereco.CepSpecified = true;
                    }
                }
                // The contact block is created when either email or phone exists, and each field
                // is copied only when present.
                if (!string.IsNullOrEmpty(rps.EmailTomador) || !string.IsNullOrEmpty(rps.TelefoneTomador))
                {
                    tcInfRps.Tomador.Contato = new nsBHISSV10.tcContato();
                    if (!string.IsNullOrEmpty(rps.EmailTomador))
                        tcInfRps.Tomador.Contato.Email = rps.EmailTomador;
                    if (!string.IsNullOrEmpty(rps.TelefoneTomador))
                        tcInfRps.Tomador.Contato.Telefone = rps.TelefoneTomador;
                }

                // Any of the three intermediary fields creates the block. The initial CpfCnpj
                // holds the raw value, which may be null or empty, without an element name.
                if ((!string.IsNullOrEmpty(rps.RazaoSocialIntermediario) || !string.IsNullOrEmpty(rps.InscricaoIntermediario)) || !string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    tcInfRps.IntermediarioServico = new nsBHISSV10.tcDadosIntermediario()
                    {
                        IdentificacaoIntermediario = new nsBHISSV10.tcIdentificacaoIntermediario()
                        {
                            CpfCnpj = new nsBHISSV10.tcCpfCnpj { Item = rps.CpfCnpjIntermediario }
                        }
                    };
                    if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario))
                        tcInfRps.IntermediarioServico.RazaoSocial = rps.RazaoSocialIntermediario;
                    if (!string.IsNullOrEmpty(rps.InscricaoIntermediario))
                        tcInfRps.IntermediarioServico.IdentificacaoIntermediario.InscricaoMunicipal = rps.InscricaoIntermediario;
                    // When a CPF/CNPJ is present, the placeholder is replaced by a new object with
                    // the same value and an element name chosen by the same 11-character length
                    // rule used for the tomador.
                    if (!string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        tcInfRps.IntermediarioServico.IdentificacaoIntermediario.CpfCnpj = new nsBHISSV10.tcCpfCnpj();
                        tcInfRps.IntermediarioServico.IdentificacaoIntermediario.CpfCnpj.Item = rps.CpfCnpjIntermediario;
                        tcInfRps.IntermediarioServico.IdentificacaoIntermediario.CpfCnpj.ItemElementName = tcInfRps.IntermediarioServico.IdentificacaoIntermediario.CpfCnpj.Item.Length > 11 ? nsBHISSV10.ItemChoiceType.Cnpj : nsBHISSV10.ItemChoiceType.Cpf;
                    }
                }

                // Construction-work data is added only when a work code exists; the ART value is
                // copied alongside it as given.
                if (!string.IsNullOrEmpty(rps.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    tcInfRps.ConstrucaoCivil = new nsBHISSV10.tcDadosConstrucaoCivil()
                    {
                        Art = rps.CCArt,
                        CodigoObra = rps.CCCodigoObra,
                    };
                }
                // Stored at the running index, which stays aligned with the array sized from
                // ListaRps.Count.
                tcRpsArray[indexRps] = tcRps;
                indexRps++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";

            nsBHISSV10.EnviarLoteRpsEnvio enviarLoteRpsEnvio = new nsBHISSV10.EnviarLoteRpsEnvio();
            nsBHISSV10.tcLoteRps tcLoteRps = new nsBHISSV10.tcLoteRps();
            enviarLoteRpsEnvio.LoteRps = tcLoteRps;

            // The lot header comes from the lot's prestador data, not from any single RPS.
            tcLoteRps.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            tcLoteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            tcLoteRps.NumeroLote = loteRpsAbrasf.NumLote;
            // Without an explicit lot Id, CNPJ, inscrição and lot number are joined with no
            // separator.
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                tcLoteRps.Id = loteRpsAbrasf.IdLote;
            else
                tcLoteRps.Id = loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;
            tcLoteRps.versao = "1.00";
            // The count sent in the header always equals the number of array entries, since both
            // come from ListaRps.Count.
            tcLoteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            tcLoteRps.ListaRps = tcRpsArray;
            return enviarLoteRpsEnvio;
        }

        /// <summary>
        /// Maps the generic layout onto the same request type with the same rules as
        /// InicializarAbrasf. The source fields sit in nested objects (Valores, Prestador, Tomador,
        /// Intermediario), so any of those being null throws NullReferenceException, which the
        /// caller reports as -1037 with the current stage name.
        /// </summary>
        private nsBHISSV10.EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, RenriDex.Entidades.Generico.Lote loteRps)
        {
            //Popular os dados do lote dentro do laço de repetição.
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Hashtable.");
            posicaoCodigo = "Inicia loop";
            nsBHISSV10.tcRps[] tcRpsArray = new nsBHISSV10.tcRps[loteRps.ListaRps.Count];
            int indexRps = 0;
            foreach (RenriDex.Entidades.Generico.Rps rps in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug((object)("Criando registro do RPS n. " + (indexRps + 1) + "."));
                nsBHISSV10.tcRps tcRps = new nsBHISSV10.tcRps();
                nsBHISSV10.tcInfRps tcInfRps = new nsBHISSV10.tcInfRps();
                tcRps.InfRps = tcInfRps;
                tcInfRps.IdentificacaoRps = new nsBHISSV10.tcIdentificacaoRps()
                {
                    Numero = rps.Numero,
                    Serie = rps.Serie,
                    Tipo = ConvertUtils.GetSbyte(rps.Tipo),
                };
                // Without an explicit Id the number, series and type are joined as text, the same
                // as in the Abrasf mapping.
                if (!string.IsNullOrEmpty(rps.Id))
                    tcInfRps.Id = rps.Id;
                else
                    tcInfRps.Id = rps.Numero + rps.Serie + rps.Tipo;
                posicaoCodigo = "Data de Emissão";
                tcInfRps.DataEmissao = System.DateTime.Parse(rps.DataEmissao);
                posicaoCodigo = "Natureza da Operação";
                // The nature of operation comes from NaturezaOperacaoExigibilidadeIss and goes
                // through Int32 to SByte, so null gives 0 and values above 127 throw.
                tcInfRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacaoExigibilidadeIss));
                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    tcInfRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    tcInfRps.RegimeEspecialTributacaoSpecified = true;
                }
                string optanteSimplesNacional = rps.OptanteSimplesNacional;
                tcInfRps.OptanteSimplesNacional = (optanteSimplesNacional == "S" || optanteSimplesNacional == "1") ? (sbyte)1 : (sbyte)2;
                // The cultural-incentive flag is read from IncentivadorCulturalFiscal and uses the
                // same "S"/"1" rule, where anything else gives 2.
                string incentivadorCultural = rps.IncentivadorCulturalFiscal;
                tcInfRps.IncentivadorCultural = (incentivadorCultural == "S" || incentivadorCultural == "1") ? (sbyte)1 : (sbyte)2;
                tcInfRps.Status = ConvertUtils.GetSbyte(rps.Status);
                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    tcInfRps.RpsSubstituido = new nsBHISSV10.tcIdentificacaoRps()
                    {
                        Numero = rps.NumSubstituido,
                        Serie = rps.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubstituido),
                    };
                }
                tcInfRps.Servico = new nsBHISSV10.tcDadosServico()
                {
                    Valores = new nsBHISSV10.tcValores(),
                };
                posicaoCodigo = "Valor Serviços";
                // Every amount is read from rps.Valores; a null Valores object fails here before
                // any amount is parsed.
                if (!string.IsNullOrEmpty(rps.Valores.ValorServicos))
                {
                    tcInfRps.Servico.Valores.ValorServicos = decimal.Parse(rps.Valores.ValorServicos);
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    tcInfRps.Servico.Valores.ValorDeducoes = decimal.Parse(rps.Valores.ValorDeducoes);
                    tcInfRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    tcInfRps.Servico.Valores.ValorPis = decimal.Parse(rps.Valores.ValorPis);
                    tcInfRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    tcInfRps.Servico.Valores.ValorCofins = decimal.Parse(rps.Valores.ValorCofins);
                    tcInfRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    tcInfRps.Servico.Valores.ValorInss = decimal.Parse(rps.Valores.ValorInss);
                    tcInfRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    tcInfRps.Servico.Valores.ValorIr = decimal.Parse(rps.Valores.ValorIr);
                    tcInfRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    tcInfRps.Servico.Valores.ValorCsll = decimal.Parse(rps.Valores.ValorCsll);
                    tcInfRps.Servico.Valores.ValorCsllSpecified = true;
                }
                string issRetido = rps.IssRetido;
                tcInfRps.Servico.Valores.IssRetido = (issRetido == "S" || issRetido == "1") ? (sbyte)1 : (sbyte)2;
                if (!string.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    tcInfRps.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.Valores.OutrasRetencoes);
                    tcInfRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    tcInfRps.Servico.Valores.BaseCalculo = decimal.Parse(rps.Valores.BaseCalculo);
                    tcInfRps.Servico.Valores.BaseCalculoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // Divides the rate by 100, the same as the Abrasf mapping; "3" becomes 0.03.
                    tcInfRps.Servico.Valores.Aliquota = decimal.Parse(rps.Valores.Aliquota) * new decimal(1, 0, 0, false, (byte)2);
                    tcInfRps.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    tcInfRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rps.Valores.ValorLiquidoNfse);
                    tcInfRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    tcInfRps.Servico.Valores.ValorIssRetido = decimal.Parse(rps.Valores.ValorIssRetido);
                    tcInfRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    tcInfRps.Servico.Valores.ValorIss = decimal.Parse(rps.Valores.ValorIss);
                    tcInfRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    tcInfRps.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.Valores.DescontoCondicionado);
                    tcInfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    tcInfRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.Valores.DescontoIncondicionado);
                    tcInfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                tcInfRps.Servico.ItemListaServico = rps.ItemListaServico;
                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    tcInfRps.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    tcInfRps.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    tcInfRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                tcInfRps.Servico.Discriminacao = rps.Discriminacao;
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    tcInfRps.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }
                // Prestador data comes from the RPS's own Prestador object, while the lot header
                // below uses the lot's remetente fields.
                tcInfRps.Prestador = new nsBHISSV10.tcIdentificacaoPrestador()
                {
                    Cnpj = rps.Prestador.CpfCnpjPrestador,
                    InscricaoMunicipal = rps.Prestador.InscricaoMunicipalPrestador,
                };
                tcInfRps.Tomador = new nsBHISSV10.tcDadosTomador();
                // All tomador fields come from rps.Tomador, and the phone comes from
                // TelefoneCompletoTomador.
                if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
                    tcInfRps.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;
                if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    tcInfRps.Tomador.IdentificacaoTomador = new nsBHISSV10.tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        tcInfRps.Tomador.IdentificacaoTomador.CpfCnpj = new nsBHISSV10.tcCpfCnpj();
                        tcInfRps.Tomador.IdentificacaoTomador.CpfCnpj.Item = rps.Tomador.CpfCnpjTomador;
                        tcInfRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = tcInfRps.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11 ? nsBHISSV10.ItemChoiceType.Cnpj : nsBHISSV10.ItemChoiceType.Cpf;
                    }
                    if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                        tcInfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
                }
                if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    tcInfRps.Tomador.Endereco = new nsBHISSV10.tcEndereco()
                    {
                        Endereco = rps.Tomador.EnderecoTomador,
                    };
                    if (!string.IsNullOrWhiteSpace(rps.Tomador.NumeroEnderecoTomador))
                        tcInfRps.Tomador.Endereco.Numero = rps.Tomador.NumeroEnderecoTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
                        tcInfRps.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador))
                        tcInfRps.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        tcInfRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.Tomador.CodigoMunicipioTomador);
                        tcInfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    if (!string.IsNullOrWhiteSpace(rps.Tomador.UfTomador))
                        tcInfRps.Tomador.Endereco.Uf = rps.Tomador.UfTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        tcInfRps.Tomador.Endereco.Cep = int.Parse(rps.Tomador.CepTomador);
                        tcInfRps.Tomador.Endereco.CepSpecified = true;
                    }
                }
                if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) || !string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                {
                    tcInfRps.Tomador.Contato = new nsBHISSV10.tcContato();
                    if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador))
                        tcInfRps.Tomador.Contato.Email = rps.Tomador.EmailTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                        tcInfRps.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                }
                // The intermediary fields are read from rps.Intermediario, which must not be null
                // even when the RPS has no intermediary, since this check reads its properties.
                if ((!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial) || !string.IsNullOrEmpty(rps.Intermediario.Inscricao)) || !string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    tcInfRps.IntermediarioServico = new nsBHISSV10.tcDadosIntermediario()
                    {
                        IdentificacaoIntermediario = new nsBHISSV10.tcIdentificacaoIntermediario()
                        {
                            CpfCnpj = new nsBHISSV10.tcCpfCnpj { Item = rps.Intermediario.CpfCnpj }
                        }
                    };
                    if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
                        tcInfRps.IntermediarioServico.RazaoSocial = rps.Intermediario.RazaoSocial;
                    if (!string.IsNullOrEmpty(rps.Intermediario.Inscricao))
                        tcInfRps.IntermediarioServico.IdentificacaoIntermediario.InscricaoMunicipal = rps.Intermediario.Inscricao;
                    if (!string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        tcInfRps.IntermediarioServico.IdentificacaoIntermediario.CpfCnpj = new nsBHISSV10.tcCpfCnpj();
                        tcInfRps.IntermediarioServico.IdentificacaoIntermediario.CpfCnpj.Item = rps.Intermediario.CpfCnpj;
                        tcInfRps.IntermediarioServico.IdentificacaoIntermediario.CpfCnpj.ItemElementName = tcInfRps.IntermediarioServico.IdentificacaoIntermediario.CpfCnpj.Item.Length > 11 ? nsBHISSV10.ItemChoiceType.Cnpj : nsBHISSV10.ItemChoiceType.Cpf;
                    }
                }
                if (!string.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    tcInfRps.ConstrucaoCivil = new nsBHISSV10.tcDadosConstrucaoCivil()
                    {
                        Art = rps.CcArt,
                        CodigoObra = rps.CcCodigoObra,
                    };
                }
                tcRpsArray[indexRps] = tcRps;
                indexRps++;
            }

            ProjetoBase.Log.Debug((object)"Criando registro do lote (RPS's já criados).");
            posicaoCodigo = "Informações Prestador";

            nsBHISSV10.EnviarLoteRpsEnvio enviarLoteRpsEnvio = new nsBHISSV10.EnviarLoteRpsEnvio();
            nsBHISSV10.tcLoteRps tcLoteRps = new nsBHISSV10.tcLoteRps();
            enviarLoteRpsEnvio.LoteRps = tcLoteRps;
            // The header uses the lot's remetente CNPJ and inscrição, and the lot number comes
            // from Numero.
            tcLoteRps.Cnpj = loteRps.CpfCnpjRemetente;
            tcLoteRps.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            tcLoteRps.NumeroLote = loteRps.Numero;
            // Without an explicit lot Id, CNPJ, inscrição and number are joined with no separator,
            // as in the Abrasf mapping.
            if (!string.IsNullOrEmpty(loteRps.Id))
                tcLoteRps.Id = loteRps.Id;
            else
                tcLoteRps.Id = loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;
            tcLoteRps.versao = "1.00";
            tcLoteRps.QuantidadeRps = loteRps.ListaRps.Count;
            tcLoteRps.ListaRps = tcRpsArray;
            return enviarLoteRpsEnvio;
        }
    }
}
