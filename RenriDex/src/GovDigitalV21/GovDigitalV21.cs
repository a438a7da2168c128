/*
 * Sends NFS-e requests to a municipal web service that uses schema version 2.01, and reads and
 * writes the pipe-delimited text layout of the calling system. Text input is parsed by TabelaDados
 * and mapped by InicializarAbrasf or InicializarGenerico into an EnviarLoteRpsSincronoEnvio
 * object, then serialized to XML. From that point it follows the same private send path as XML
 * input. Each web call follows the same order: EasySslValidator.OverrideValidation, loading and
 * checking the certificate, signing where the operation needs it, then a call on
 * NfseServiceImplDivService with a serialized cabecalho header, and finally RestoreValidation in a
 * finally block. Failures are turned into RetNfseEasy messages serialized to XML. The class keeps
 * shared state in the static SetExpect100Continue, which the constructor sets, and in the
 * per-thread retNfseEasy.
 */
namespace RenriDex.GovDigitalV21
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Web.Services.Protocols;
    using System.Xml;
    using log4net;
    using RenriDex.Entidades;
    using RenriDex.Entidades.Generico;
    using RenriDex.FrameWork;
    using RenriDex.nsGovDigitalV21;
    using RenriDex.wsGovDigitalV21;
    using SharedUtils;

    /// <summary>
    /// Classe específica para execução dos método com protocolos da versão 2.01.
    /// </summary>
    internal class GovDigitalV21 : Implementacao
    {
        /// <summary>
        /// Informação da versão atualizada de Schemas XML
        /// </summary>
        internal static string VersaoSchema
        {
            // The same constant fills the versao and versaoDados of every cabecalho and the versao
            // of every tcLoteRps built here, so changing it changes the header of every request
            // and every batch together.
            get { return "2.01"; }
        }

        /// <summary>
        /// Inicializa a classe com os dados necessário
        /// </summary>
        /// <param name="codIbgeMunicipio">Código IBGE do município</param>
        public GovDigitalV21(string codIbgeMunicipio)
        {
            // Push returns a disposable that pops the entry when the using block ends. Nested
            // calls therefore stack their names, and log lines written inside a sender show the
            // whole chain, for example RecepcionarLoteRpsTxtV2 followed by
            // InternalRecepcionarLoteRpsV2.
            using (ThreadContext.Stacks["NDC"].Push("GovDigitalV21"))
            {
                // Only the thread that runs the constructor gets the en-US culture, and it keeps
                // it after the constructor returns. The DateTime.Parse and decimal.Parse calls in
                // the Inicializar methods use the current culture, so on that thread "1234.56"
                // parses as 1234.56.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                // TryParse writes straight into the static field, so whichever instance was
                // constructed last decides the value that every method on every thread passes to
                // OverrideValidation. Case does not matter in the text, so "True" and "false" are
                // both accepted.
                var expect100Resp = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.expect100), out SetExpect100Continue);

                // A missing, empty or unrecognised attribute, such as "yes", makes TryParse return
                // false. The field then ends up false, an error is logged, and construction
                // continues normally.
                if (!expect100Resp)
                {
                    SetExpect100Continue = false;
                    Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        #region Métodos sobre-escritos em Implementação

        /// <summary>
        /// Método Generico para envio de um arquivo e lote de RPS's (NFS-e)
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município emissor</param>
        /// <param name="conteudoLoteTxt">Conteúdo do lote em TXT</param>
        /// <param name="certFileNameOrThumbPrint">Nome e localização física do arquivo do certificado ou ThumbPrint do mesmo</param>
        /// <param name="senha">Senha do certificado digital</param>
        /// <returns>Resultado do envio</returns>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                Log.Debug(string.Format("Entrando no método GovDigitalV21.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // This entry point always takes the text route. The content therefore has to be in
                // the pipe-delimited layout that TabelaDados expects, starting with "GN" for the
                // generic layout or with anything else for the Abrasf layout.
                return RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Método sobre-escrito que retorna erro informando que a consulta de NFS-e não é suportada
        /// </summary>
        /// <param name="codIbgeMunicipio">Código IBGE do município</param>
        /// <param name="cnpjEmissor">CNPJ do prestador dos serviços</param>
        /// <param name="inscricaoEmissor">Inscrição municipal do prestador</param>
        /// <param name="certFileNameOrThumbPrint">Nome e localização física do arquivo do certificado ou ThumbPrint do mesmo</param>
        /// <param name="senha">Senha do certificado digital</param>
        /// <returns>Retorna o XML com a mensagem de erro</returns>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                // Builds a fixed message with no service call and never reads any of the
                // parameters. The message goes into the per-thread static retNfseEasy and stays
                // there until the next message built on this thread replaces it.
                retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", "Caso necessite, acione o suporte da Mivilia, Abrasf V2.XX não possui este método, somente ConsultarLoteRps ou ConsultarNfsePorRps");
                return retNfseEasy.SerializeToXml();
            }
        }

        /// <summary>
        /// Método Generico para consulta de lote
        /// </summary>
        /// <param name="certFileNameOrThumbPrint">Nome e localização física do arquivo do certificado ou ThumbPrint do mesmo</param>
        /// <param name="senha">Senha do certificado digital</param>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                Log.Debug(string.Format("Entrando no método GovDigitalV21.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // Passes the call straight to ConsultarLoteRpsV2, which does the certificate
                // check, the serialization and the web call.
                return ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Método Generico para cancelamento de NF
        /// </summary>
        /// <param name="certFileNameOrThumbPrint">Nome e localização física do arquivo do certificado ou ThumbPrint do mesmo</param>
        /// <param name="senha">Senha do certificado digital</param>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                Log.Debug(string.Format("Entrando no método GovDigitalV21.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // Passes the call straight to CancelarNfseV2, which signs the cancellation request
                // before sending it.
                return CancelarNfseV2(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Reenvia um texto informado e informações sobre o método para testar conexão
        /// </summary>
        /// <returns>Retorna o TEXTO enviado como parâmetro</returns>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                Log.Debug(string.Format("Entrando no método GovDigitalV21.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                // Builds the reply locally and makes no web service call, so a reply only shows
                // that the call reached this class. For example, ("1234567", "ping") returns the
                // text with Código IBGE:[1234567] and Texto ECHO[ping].
                return string.Format("Método chamado GovDigitalV21.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        /// <summary>
        /// Converter XML em retorno com o protocolo (TXT).
        /// </summary>
        /// <param name="codIbgeMunicipio">Código IBGE do município</param>
        /// <param name="xml">XML que será convertido para o protocolo Txt</param>
        /// <returns>XML com o protocolo Txt</returns>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                Log.Debug(string.Format("Entrando no método GovDigitalV21.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try
                {
                    // GetProtocolo does the whole conversion. Any exception it raises, including
                    // XML parse errors from malformed input or unescaped entities, is caught
                    // below.
                    return ProtocoloGovDigitalV21.GetProtocolo(xml);
                }
                catch (Exception exc)
                {
                    // The log entry includes the full XML received, so the input that failed can
                    // be rebuilt from the log.
                    Log.Error(string.Format("[GovDigitalV21] Erro em ws.ConverterXml2Txt().{0}" +
                                                "--> Erro na analise do documento XML recebido. Verifique se o" +
                                                " documento informado está correto. " +
                                                "{0}Codigo Municipio: [{1}], " +
                                                "{0}XML Recebido: {2}", Environment.NewLine, codIbgeMunicipio, xml), exc);

                    // Unlike the other methods, the failure goes back in text form through
                    // MsgErrToStringTxt and not as serialized XML. This keeps the output in the
                    // same text format this method returns when it succeeds.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", exc.Message);
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }
        #endregion Métodos sobre-escritos em Implementação

        #region Métodos não sobre-escritos

        /// <summary>
        /// Envia o lote de RPS's (NFS-e) para o município
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município emissor</param>
        /// <param name="conteudoLoteXml">Conteúdo do lote em XML</param>
        /// <param name="certFileNameOrThumbPrint">Nome e localização física do arquivo do certificado ou ThumbPrint do mesmo</param>
        /// <param name="senha">Senha do certificado digital</param>
        /// <returns>Protocolo do arquivo de envio (lote)</returns>
        internal override string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                Log.Debug(string.Format("Entrando no método GovDigitalV21.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // XML input skips TabelaDados and the Inicializar mapping entirely. The string
                // must already be an EnviarLoteRpsSincronoEnvio document whose ListaRps holds Rps
                // elements, because the sender signs those tags by name.
                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Envia o lote de RPS's (NFS-e) para o município
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município emissor</param>
        /// <param name="conteudoLoteTxt">Conteúdo do lote em TXT</param>
        /// <param name="certFileNameOrThumbPrint">Nome e localização física do arquivo do certificado ou ThumbPrint do mesmo</param>
        /// <param name="senha">Senha do certificado digital</param>
        /// <returns>Protocolo do arquivo de envio (lote)</returns>
        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {
                Log.Debug(string.Format("Entrando no método GovDigitalV21.RecepcionarLoteRpsTxtV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                // This local hides the static field of the same name. The out parameters of
                // TabelaDados fill this local, so parser rejections never touch the per-thread
                // static.
                RetNfseEasy retNfseEasy;
                // Records which step is running. It is passed as an out argument to the
                // Inicializar methods, and an out argument is a reference to this variable, so
                // each label they set is visible here at once. If a field parse throws, the catch
                // logs the last label, such as "Valor PIS".
                var posicaoCodigo = string.Empty;
                try
                {
                    //Le o conteudo do arquivo e converte para XML, feito isso coloca no corpo a parte do SOAP para envio
                    LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
                    Lote loteRps = new Lote();
                    // A "GN" prefix selects the generic parser and model. Anything else goes to
                    // the Abrasf parser. Null content throws NullReferenceException here, and the
                    // catch reports it with posicaoCodigo still holding the empty string.
                    var ehGenerico = conteudoLoteTxt.StartsWith("GN");
                    
                    posicaoCodigo = "Iniciando validação de dados.";

                    if (ehGenerico)
                    {
                        // When the parser returns false it has already built its own message. That
                        // message is returned as XML and nothing is sent to the service.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }
                    // Builds the full request object for the layout that was chosen. Any exception
                    // from a field conversion propagates from here to the catch, together with the
                    // label the mapping method last set.
                    var enviarLoteRpsEnvio = ehGenerico ? InicializarGenerico(out posicaoCodigo, loteRps) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    Log.Debug("Inicia serialização do lote.");
                    // Serializes into a stream. The next steps flush it and move back to position
                    // 0, so ReadToEnd reads the document from its first byte wherever
                    // serialization left the stream position.
                    var serializedXml = XmlUtils.SerializeToXmlStream(enviarLoteRpsEnvio);
                    
                    serializedXml.Flush();
                    serializedXml.Position = 0;
                    var reader = new StreamReader(serializedXml);
                    // The string read here is what gets signed and sent, so it must hold the
                    // complete serialized document before the reader and stream are closed.
                    var conteudoLoteXml = reader.ReadToEnd();
                    reader.Close();
                    serializedXml.Close();
                    Log.Debug("Executando chamada do método para envio do lote.");

                    posicaoCodigo = "Executando chamada do método para envio do lote.";
                    // Hands the XML to the same sender used by RecepcionarLoteRpsV2, so text and
                    // XML input are signed and sent in exactly the same way.
                    return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception exc)
                {
                    // The sender catches its own exceptions and returns its own messages. This
                    // handler therefore sees failures from text parsing, object mapping and
                    // serialization, and it reports them with the step label.
                    Log.Error(string.Format("Erro em RecepcionarLoteRpsTxtV2:[{0}]", posicaoCodigo), exc);
                    var strException = exc.Message;
                    strException += Environment.NewLine + string.Format("Erro em RecepcionarLoteRpsTxtV2:[{0}]", posicaoCodigo);
                    // The returned detail joins the exception message and the step label on
                    // separate lines, for example a FormatException message followed by "Erro em
                    // RecepcionarLoteRpsTxtV2:[Iss Retido]".
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", strException);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Gera RPS (NFS-e) para o município
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município emissor</param>
        /// <param name="conteudoRpsXml">Conteúdo do RPS em XML</param>
        /// <param name="certFileNameOrThumbPrint">Nome e localização física do arquivo do certificado ou ThumbPrint do mesmo</param>
        /// <param name="senha">Senha do certificado digital</param>
        /// <returns>Retorno da geração da NFS-e</returns>
        internal override string GerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseV2"))
            {
                Log.Debug(string.Format("Entrando no método GovDigitalV21.GerarNfseV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // Passes the XML straight to InternalGerarNfseV2, which removes namespaces and
                // sends it without a signing step.
                return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Gera RPS (NFS-e) para o município utilizando o padrão TXT
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município emissor</param>
        /// <param name="conteudoRpsTxt">Conteúdo do RPS em TXT</param>
        /// <param name="certFileNameOrThumbPrint">Nome e localização física do arquivo do certificado ou ThumbPrint do mesmo</param>
        /// <param name="senha">Senha do certificado digital</param>
        /// <returns>Retorno da geração da NFS-e</returns>
        internal override string GerarNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseTxtV2"))
            {
                Log.Debug(string.Format("Entrando no método GovDigitalV21.GerarNfseV2Txt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                RetNfseEasy retNfseEasy;
                var posicaoCodigo = string.Empty;
                try
                {
                    //Le o conteudo do arquivo e converte para XML, feito isso coloca no corpo a parte do SOAP para envio
                    LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
                    Lote loteRps = new Lote();

                    // Uses the same prefix rule as the batch method: "GN" selects the generic
                    // layout and anything else the Abrasf layout.
                    var ehGenerico = conteudoRpsTxt.StartsWith("GN");

                    posicaoCodigo = "Iniciando validação de dados.";
                    if (ehGenerico)
                    {
                        if (!TabelaDados.GerarGenerico(conteudoRpsTxt, out loteRps, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoRpsTxt, out loteRpsAbrasf, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }

                    // A whole batch object is built, even though only one RPS from it is sent
                    // below.
                    var enviarLoteRpsEnvio = ehGenerico ? InicializarGenerico(out posicaoCodigo, loteRps) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    // Only the first RPS goes into GerarNfseEnvio, and any further RPS in the text
                    // are not sent. If the list is empty, First throws InvalidOperationException.
                    // The catch then reports -1020 with the label "Informações Prestador", the
                    // last one the Inicializar method set.
                    var gNfseEnvio = new GerarNfseEnvio { Rps = enviarLoteRpsEnvio.LoteRps.ListaRps.First() };

                    Log.Debug("Inicia serialização do Rps.");
                    // Serializes GerarNfseEnvio, whose single Rps is the first RPS from the batch.
                    // Flush and the rewind to position 0 then let ReadToEnd read the document from
                    // its start.
                    var serializedXml = XmlUtils.SerializeToXmlStream(gNfseEnvio);

                    serializedXml.Flush();
                    serializedXml.Position = 0;
                    var reader = new StreamReader(serializedXml);
                    var conteudoRpsXml = reader.ReadToEnd();
                    reader.Close();
                    serializedXml.Close();
                    Log.Debug("Executando chamada do método para envio do Rps.");

                    posicaoCodigo = "Executando chamada do método para envio do Rps.";
                    // From here the generate flow is the same as for XML input. Failures inside
                    // the sender come back as its -1053 message and not as -1020.
                    return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception exc)
                {
                    Log.Error(string.Format("Erro em GerarNfseTxtV2:[{0}]", posicaoCodigo), exc);
                    var strException = exc.Message;
                    strException += Environment.NewLine + string.Format("Erro em GerarNfseTxtV2:[{0}]", posicaoCodigo);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", strException);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Este método PERMITE consultar o status em que o lote se encontra no município.
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município emissor</param>
        /// <param name="cnpj">CNPJ do emissor da NFS-e</param>
        /// <param name="inscricaoEmissor">Inscrição municipal do emissor da NFS-e</param>
        /// <param name="protocolo">Protocolo de envio do lote</param>
        /// <param name="certFileNameOrThumbPrint">Nome e localização física do arquivo do certificado ou ThumbPrint do mesmo</param>
        /// <param name="senha">Senha do certificado digital</param>
        /// <returns>Retorna o Xml da Consulta</returns>
        internal override string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                Log.Debug(string.Format("Entrando no método GovDigitalV21.ConsultarLoteRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    // Changes the process-wide certificate validation for this call. The finally
                    // block undoes it on every exit, including the early returns for certificate
                    // problems.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    //Carrega o Certificado
                    X509Certificate2 cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, (!string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags)), out CertificadoUtils.SituacaoCertificado situacao);
                    #region Switch Verificação Certificado
                    // GetCertificate reports the result through situacao. Its third argument is
                    // true when the X509KeyStorageFlags app setting is not blank. The statuses
                    // listed below are returned at once as messages -1058, -1059 or -1060, before
                    // any request is built.
                    if (situacao != CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacao)
                        {
                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Carregamento:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }
                    #endregion Switch Verificação Certificado

                    // The query holds only the prestador identification and the protocol returned
                    // by an earlier batch submission.
                    ConsultarLoteRpsEnvio element = new ConsultarLoteRpsEnvio();

                    element.Prestador = new tcIdentificacaoPrestador();
                    element.Prestador.CpfCnpj = new tcCpfCnpj();
                    element.Prestador.CpfCnpj.Item = cnpj;
                    // The element name depends on the length of the RemoveFormat(".-/") result.
                    // Fourteen digits, such as 12345678000190, give Cnpj. Eleven digits, such as
                    // 12345678909, give Cpf, because 11 is not greater than 11.
                    if (cnpj.RemoveFormat(".-/").Length > 11)
                        element.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        element.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                    element.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    element.Protocolo = protocolo;

                    Log.Debug("Serializando o objeto para consulta");
                    // The body and the cabecalho header are serialized into separate strings,
                    // because each service method takes the header and the body as two string
                    // arguments.
                    var xmlEnvio = XmlUtils.Serialize(element);

                    var cabec = new cabecalho
                    {
                        versao = VersaoSchema,
                        versaoDados = VersaoSchema
                    };

                    var cabecXml = XmlUtils.Serialize(cabec);

                    Log.Debug("Iniciando chamada ao Web Service (GovDigitalV21) ws.ConsultarLoteRpsV2().");
                    // WsHelper picks the service proxy for the municipality code. Here the
                    // certificate is only attached as a TLS client certificate. This query is not
                    // signed.
                    var ws = WsHelper.GetWebService<NfseServiceImplDivService>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(cert);
                    
                    // The service reply is logged and returned as received, with no parsing or
                    // checks on its content.
                    var retornoXmlWs = ws.ConsultarLoteRps(cabecXml, xmlEnvio);
                    Log.Debug(string.Format("Retorno do ws.ConsultarLoteRpsV2(): {0}{1}", Environment.NewLine, retornoXmlWs));
                    return retornoXmlWs;
                }
                catch (Exception exc)
                {
                    // The returned detail holds both the message and the stack trace, built by
                    // ExtractMessageAndStackTrace, under code -1034.
                    string mensagem = exc.ExtractMessageAndStackTrace();
                    Log.Error("Erro em (GovDigitalV21) ws.ConsultarLoteRpsV2().", exc);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs after every return and every exception in the try block, so the
                    // validation override never lasts beyond this call.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Consultar no Web Service dados da(s) NFS-e(s) a partir da reposta da geração da NFS-e ou ConsultaLoteRpsV2().
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município emissor</param>
        /// <param name="cnpj">CNPJ do emissor da NFS-e</param>
        /// <param name="inscricaoEmissor">Inscrição municipal do emissor da NFS-e</param>
        /// <param name="certFileNameOrThumbPrint">Nome e localização física do arquivo do certificado ou ThumbPrint do mesmo</param>
        /// <param name="senha">Senha do certificado digital</param>
        /// <returns>Retorna o Xml da nota emitida</returns>
        internal override string ConsultarNfsePorRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsV2"))
            {
                Log.Debug(string.Format("Entrando no método GovDigitalV21.ConsultarNfsePorRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    // The override is undone in finally, and that includes the early return when
                    // the RPS type cannot be converted.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    #region Carrega o Certificado
                    X509Certificate2 cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, (!string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags)), out CertificadoUtils.SituacaoCertificado situacao);

                    #region Switch Verificação Certificado
                    // Certificate problems are reported before any part of the query is built,
                    // with the same three messages used by the other senders.
                    if (situacao != CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacao)
                        {
                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Carregamento:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }
                    #endregion Switch Verificação Certificado
                    #endregion Carrega o Certificado

                    ConsultarNfseRpsEnvio element = new ConsultarNfseRpsEnvio();

                    element.Prestador = new tcIdentificacaoPrestador();
                    element.Prestador.CpfCnpj = new tcCpfCnpj();
                    element.Prestador.CpfCnpj.Item = cnpj;
                    // Uses the same Cpf/Cnpj choice as the batch query: more than 11 characters
                    // after RemoveFormat(".-/") gives Cnpj.
                    if (cnpj.RemoveFormat(".-/").Length > 11)
                        element.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        element.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                    element.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    // The RPS number and series are copied as given, with no check on their
                    // format. Only the type goes through a conversion.
                    element.IdentificacaoRps = new tcIdentificacaoRps();
                    element.IdentificacaoRps.Numero = numRps;
                    element.IdentificacaoRps.Serie = serieRps;
                    try
                    {
                        // Convert.ToSByte turns "1" into 1 and null into 0. It throws
                        // FormatException for "abc" and OverflowException for "300", because the
                        // sbyte range ends at 127.
                        element.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This failure returns a plain text sentence and not a RetNfseEasy XML
                        // message. The finally block still restores validation.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    Log.Debug("Serializando o objeto para consulta");
                    var xmlEnvio = XmlUtils.Serialize(element);

                    var cabec = new cabecalho
                    {
                        versao = VersaoSchema,
                        versaoDados = VersaoSchema
                    };

                    var cabecXml = XmlUtils.Serialize(cabec);

                    Log.Debug("Iniciando chamada ao Web Service (GovDigitalV21) ws.ConsultarNfsePorRpsV2().");
                    var ws = WsHelper.GetWebService<NfseServiceImplDivService>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(cert);

                    // The reply is logged and returned as received, just as in the lot query.
                    var retornoXmlWs = ws.ConsultarNfsePorRps(cabecXml, xmlEnvio);
                    Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRpsV2(): {0}{1}", Environment.NewLine, retornoXmlWs));
                    return retornoXmlWs;

                }
                catch (Exception exc)
                {
                    string mensagem = exc.ExtractMessageAndStackTrace();
                    Log.Error("Erro em ConsultarNfsePorRpsV2", exc);
                    // Exceptions from the proxy call or from serialization end up here and are
                    // returned as code -1033 with the message and stack trace.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Efetuar o cancelamento de uma NFS-e
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município emissor</param>
        /// <param name="cnpj">CNPJ do emissor da NFS-e</param>
        /// <param name="inscricaoEmissor">Inscrição municipal do emissor da NFS-e</param>
        /// <param name="numNFSe">Número da NFS-e a ser cancelado</param>
        /// <param name="codCancelamento">Código do Cancelamento</param>
        /// <param name="certFileNameOrThumbPrint">Nome e localização física do arquivo do certificado ou ThumbPrint do mesmo</param>
        /// <param name="senha">Senha do certificado digital</param>
        /// <returns>Retorna o Xml da resposta do cancelamento</returns>
        internal override string CancelarNfseV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseV2"))
            {
                Log.Debug(string.Format("Entrando no método GovDigitalV21.CancelarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    // The override is undone in finally, and that includes the early returns for
                    // certificate problems further down.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Builds the nested structure Pedido, then InfPedidoCancelamento, then
                    // IdentificacaoNfse. The signature is later applied to the Pedido element of
                    // this tree.
                    CancelarNfseEnvio cancelarNfseEnvio = new CancelarNfseEnvio();
                    cancelarNfseEnvio.Pedido = new tcPedidoCancelamento();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = cnpj;
                    // Uses the same rule as the queries: more than 11 characters after
                    // RemoveFormat(".-/") selects Cnpj, otherwise Cpf.
                    if (cnpj.RemoveFormat(".-/").Length > 11)
                        cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The municipality code is trimmed before conversion, so " 1234567 " becomes
                    // 1234567. A non-numeric code throws FormatException, which comes back as
                    // message -1036.
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());
                    // A cancellation code is set only when one is given. An empty or null code
                    // leaves the field at its default, and GetUltimoSbyte is never called.
                    if (!string.IsNullOrEmpty(codCancelamento))
                        cancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento = ConvertUtils.GetUltimoSbyte(codCancelamento);

                    // Builds the Id from the CNPJ, the note number and the current time. With CNPJ
                    // 12345678000190 and note 55 at 14:05:09.123 it gives
                    // "Canc_1234567800019055-14h05m09s123ms". The quoted letters in the format are
                    // literal text, and the milliseconds part makes Ids differ between repeated
                    // requests.
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id = string.Format("Canc_{0}{1}{2}", cnpj, numNFSe, DateTime.Now.ToString("-HH'h'mm'm's's'fff'ms'"));

                    #region Assinatura do Documento
                    Log.Debug("Serializando o objeto para consulta");
                    // The namespace step runs on the serialized text before signing, because the
                    // signature covers the exact final text. Any change made after signing would
                    // break the digest.
                    var xmlEnvio = XmlUtils.Serialize(cancelarNfseEnvio);
                    xmlEnvio = XmlUtils.RemoverNamespaceW3C(xmlEnvio, "CancelarNfseEnvio");

                    #region Carrega o Certificado
                    // The certificate is loaded after serialization but before signing. A
                    // certificate problem therefore returns before anything is signed or sent.
                    X509Certificate2 cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, (!string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags)), out CertificadoUtils.SituacaoCertificado situacao);

                    #region Switch Verificação Certificado
                    if (situacao != CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacao)
                        {
                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Carregamento:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }
                    #endregion Switch Verificação Certificado
                    #endregion Carrega o Certificado

                    // The XML is turned into UTF-8 bytes for AssinaLote, which signs the element
                    // at the path CancelarNfseEnvio/Pedido and returns a new stream. MsToString
                    // then turns that stream back into the text that is sent.
                    MemoryStream xmlStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(xmlEnvio));
                    Log.Debug("Assinando cancelamento de NFSe");
                    xmlStream = AssinaDocs.AssinaLote(xmlStream, "CancelarNfseEnvio/Pedido", cert);
                    string xmlAssinado = XmlUtils.MsToString(xmlStream);
                    // Only the copy written to the log is reformatted. The string sent is
                    // xmlAssinado unchanged, which matters because reindenting signed XML changes
                    // its canonical form and breaks the signature.
                    Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, xmlAssinado.GetFormatXml()));
                    #endregion Assinatura do Documento

                    var cabec = new cabecalho
                    {
                        versao = VersaoSchema,
                        versaoDados = VersaoSchema
                    };

                    var cabecXml = XmlUtils.Serialize(cabec);

                    Log.Debug("Iniciando chamada ao Web Service (GovDigitalV21) ws.CancelarNfseV2().");
                    var ws = WsHelper.GetWebService<NfseServiceImplDivService>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(cert);

                    // The signed document goes out as the body and the certificate as the TLS
                    // client certificate. The reply is returned as received.
                    var retornoXmlWs = ws.CancelarNfse(cabecXml, xmlAssinado);
                    Log.Debug(string.Format("Retorno do CancelarNfseV2(): {0}{1}", Environment.NewLine, retornoXmlWs));
                    return retornoXmlWs;

                }
                catch (Exception exc)
                {
                    string mensagem = exc.ExtractMessageAndStackTrace();
                    Log.Error("Erro em (GovDigitalV21) CancelarNfseV2().", exc);
                    // Failures during serialization, signing or the call come back as code -1036
                    // with the message and stack trace.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }
        #endregion Métodos não sobre-escritos

        #region Métodos Privates

        /// <summary>
        /// Envia o lote de RPS's (NFS-e) para o município
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município emissor</param>
        /// <param name="conteudoLoteXml">Conteúdo do lote em XML</param>
        /// <param name="certFileNameOrThumbPrint">Nome e localização física do arquivo do certificado ou ThumbPrint do mesmo</param>
        /// <param name="senha">Senha do certificado digital</param>
        /// <returns>Protocolo do arquivo de envio (lote)</returns>
        private static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            // A static sender shared by the XML and text batch paths, so both get identical
            // namespace removal, certificate checks, signing and transport.
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2"))
            {
                Log.Debug(string.Format("Entrando no método GovDigitalV21.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    // The override is undone in finally, and that includes the early returns for
                    // certificate problems.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    #region Assinar documento XML
                    Log.Debug("XML recebido foi validado corretamente.");
                    // Namespace removal for the root EnviarLoteRpsSincronoEnvio happens before any
                    // signature is computed, so the signed text is the text that is sent.
                    conteudoLoteXml = XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, "EnviarLoteRpsSincronoEnvio");
                    
                    //Carrega o Certificado
                    X509Certificate2 cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, (!string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags)), out CertificadoUtils.SituacaoCertificado situacao);
                    #region Switch Verificação Certificado
                    // Certificate problems return one of the three fixed messages before the batch
                    // is signed.
                    if (situacao != CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacao)
                        {
                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Carregamento:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }
                    #endregion Switch Verificação Certificado
                    Log.Debug("Certificado carregado.");

                    //Assinar o conteúdo (Lote de RPSs)
                    MemoryStream xmlStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));
                    // These tag names must match the serialized element names: each Rps element
                    // inside ListaRps gets its own signature.
                    string tag_ListaRps = "ListaRps";
                    string tag_Rps = "Rps";
                    // The individual RPS are signed first. The stream that comes back already
                    // holds their signatures and is the input for signing the root.
                    xmlStream = AssinaDocs.AssinaListaRps(xmlStream, tag_ListaRps, tag_Rps, cert);
                    Log.Debug("Assinatura dos Rps's terminados.");

                    //Assinar Raiz do documento
                    string tag_raiz = "EnviarLoteRpsSincronoEnvio";
                    // The root is signed last, so its signature covers the RPS signatures. If the
                    // order were reversed, adding RPS signatures inside the signed root would
                    // change its content and break the root digest.
                    string xmlAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(xmlStream, tag_raiz, cert));
                    Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine, xmlAssinado.GetFormatXml()));
                    #endregion Assinar documento XML

                    // The header carries the same version in versao and versaoDados, both taken
                    // from VersaoSchema.
                    var cabec = new cabecalho
                    {
                        versao = VersaoSchema,
                        versaoDados = VersaoSchema
                    };

                    var cabecXml = XmlUtils.Serialize(cabec);

                    Log.Debug("Iniciando chamada ao Web Service (GovDigitalV21) ws.RecepcionarLoteRpsTxtV2().");
                    // The proxy is chosen by municipality code, and the certificate is added for
                    // TLS next to the signatures already in the document.
                    var ws = WsHelper.GetWebService<NfseServiceImplDivService>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(cert);

                    // Uses the synchronous batch operation. Whatever the service returns is logged
                    // and passed back unchanged to both batch entry points.
                    var retornoXmlWs = ws.RecepcionarLoteRpsSincrono(cabecXml, xmlAssinado);
                    Log.Debug(string.Format("Retorno do RecepcionarLoteRpsTxtV2(): {0}{1}", Environment.NewLine, retornoXmlWs));
                    return retornoXmlWs;
                }
                catch (Exception exc)
                {
                    string mensagem = exc.ExtractMessageAndStackTrace();
                    Log.Error("Erro em (GovDigitalV21) RecepcionarLoteRpsTxtV20().", exc);
                    // Failures during namespace removal, signing or the call come back as code
                    // -1037 with the message and stack trace.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restores certificate validation on every way out of the try block.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Envia o RPS para geração da NFS-e no município
        /// </summary>
        /// <param name="codIbgeMunicipio">Código do município emissor</param>
        /// <param name="conteudoRpsXml">Conteúdo do Rps em XML</param>
        /// <param name="certFileNameOrThumbPrint">Nome e localização física do arquivo do certificado ou ThumbPrint do mesmo</param>
        /// <param name="senha">Senha do certificado digital</param>
        /// <returns>Retorno da geração da NFS-e</returns>
        private static string InternalGerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalGerarNfseV2"))
            {
                Log.Debug(string.Format("Entrando no método GovDigitalV21.InternalGerarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    // The override is undone in finally, and that includes the early returns for
                    // certificate problems.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    #region Carrega o Certificado
                    Log.Debug("XML recebido foi validado corretamente.");

                    // Only namespace removal for the root GerarNfseEnvio is applied. This method
                    // has no signing step, so the document goes out as it is after this call.
                    conteudoRpsXml = XmlUtils.RemoverNamespaceW3C(conteudoRpsXml, "GerarNfseEnvio");

                    //Carrega o Certificado
                    X509Certificate2 cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, (!string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags)), out CertificadoUtils.SituacaoCertificado situacao);

                    #region Switch Verificação Certificado
                    // The certificate is checked, but here it is only used as the TLS client
                    // certificate for the proxy.
                    if (situacao != CertificadoUtils.SituacaoCertificado.OK)
                    {
                        switch (situacao)
                        {
                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Carregamento:
                                return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        }
                    }
                    #endregion Switch Verificação Certificado

                    #endregion Carrega o Certificado

                    Log.Debug("Iniciando chamada ao Web Service (GovDigitalV21) GerarNfseV2.");
                    // Only a formatted copy is logged. The text actually sent is conteudoRpsXml as
                    // it stands after namespace removal.
                    Log.Debug(string.Format("Cabeçalho e Documento XML do pedido de Cancelamento Sem Assinatura:{0}Cabeçalho/GerarNfseV2:{0}{1}", Environment.NewLine, conteudoRpsXml.GetFormatXml()));

                    var cabec = new cabecalho
                    {
                        versao = VersaoSchema,
                        versaoDados = VersaoSchema
                    };

                    var cabecXml = XmlUtils.Serialize(cabec);

                    Log.Debug("Iniciando chamada ao Web Service (GovDigitalV21) ws.GerarNfse().");
                    var ws = WsHelper.GetWebService<NfseServiceImplDivService>(codIbgeMunicipio);
                    ws.ClientCertificates.Add(cert);

                    // The header and the unsigned body are sent to GerarNfse, and the reply is
                    // returned as received.
                    var retornoXmlWs = ws.GerarNfse(cabecXml, conteudoRpsXml);
                    Log.Debug(string.Format("Retorno do ws.GerarNfse(): {0}{1}", Environment.NewLine, retornoXmlWs));
                    return retornoXmlWs;
                }
                catch (Exception exc)
                {
                    string mensagem = exc.ExtractMessageAndStackTrace();
                    Log.Error("Erro em (GovDigitalV21) InternalGerarNfseV2().", exc);
                    // Exceptions in this sender come back as code -1053. The text entry point
                    // therefore reports -1020 only for failures that happen before this method is
                    // called.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|", mensagem);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Inicializar uma instância EnviarLoteRpsSincronoEnvio para envio criando todas as instâncias apenas se existe algum conteúdo.
        /// </summary>
        /// <param name="posicaoCodigo">Local para marcar a posição do código no caso de erro registrar no log.</param>
        /// <param name="loteRpsAbrasf">Dados para atribuir a instância.</param>
        /// <returns>Retorna a instância EnviarLoteRpsSincronoEnvio para envio com as informações preenchidas.</returns>
        private EnviarLoteRpsSincronoEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            // Maps the Abrasf text model into one tcDeclaracaoPrestacaoServico per RPS, in list
            // order, and then wraps the array in a tcLoteRps. posicaoCodigo is updated before each
            // conversion that can throw. Nothing is caught here, so the caller's handler reports
            // the label of the field that failed.
            Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            // The array length equals ListaRps.Count, and i advances exactly once per loop pass,
            // so every slot gets filled. The same count later becomes QuantidadeRps, which keeps
            // the declared count equal to the array length.
            tcDeclaracaoPrestacaoServico[] listaRpsServico = new tcDeclaracaoPrestacaoServico[loteRpsAbrasf.ListaRps.Count];

            int i = 0;
            #region RPS
            foreach (var rpsAbrasf in loteRpsAbrasf.ListaRps)
            {
                Log.Debug(string.Concat("Criando registro do RPS n. ", i + 1, "."));
                #region Objetos para cada RPS
                // Dados dos RPS são adicionados em um vetor ao final deste loop
                var itemDeclaracaoPrestacaoServico = new tcDeclaracaoPrestacaoServico();   // Cada RPS
                // Each RPS is a small graph: the item holds InfDeclaracaoPrestacaoServico, and
                // that holds Rps, which has the identification and dates. The links are set right
                // away, so everything filled in later is reachable from the item stored in the
                // array.
                var infDeclaracao = new tcInfDeclaracaoPrestacaoServico();   // Requer todo o conteúdo de um RPS
                var rpsInfRps = new tcInfRps();   // Dados básicos, prestador, tomador etc
                #endregion

                itemDeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = infDeclaracao;

                infDeclaracao.Rps = rpsInfRps;

                #region Id, RpsIdentificacao
                // Classe EnviarLoteRpsSincronoEnvio
                rpsInfRps.IdentificacaoRps = new tcIdentificacaoRps()
                {
                    Numero = rpsAbrasf.Num,
                    Serie = rpsAbrasf.Serie,
                    Tipo = rpsAbrasf.Tipo.GetSbyte()
                };
                #endregion

                // Without an explicit IdRps, the Id joins number, series and type. Number "15",
                // series "A" and type "1" give "Rps15A1".
                if (!string.IsNullOrEmpty(rpsAbrasf.IdRps))
                    infDeclaracao.Id = rpsAbrasf.IdRps;
                else
                    infDeclaracao.Id = "Rps" + rpsAbrasf.Num + rpsAbrasf.Serie + rpsAbrasf.Tipo;

                posicaoCodigo = "DataEmissao";
                // Parses with the current culture. An empty value throws FormatException and a
                // null value throws ArgumentNullException, and both are reported with the label
                // DataEmissao.
                rpsInfRps.DataEmissao = DateTime.Parse(rpsAbrasf.DataEmissao);

                posicaoCodigo = "Status";
                rpsInfRps.Status = rpsAbrasf.Status.GetSbyte();

                posicaoCodigo = "RegimeEspecialTributacao";
                // Empty or "0" leaves the element out. Any other value, for example "3", is
                // converted and the Specified flag is set, which is what makes XmlSerializer write
                // the element.
                if (!string.IsNullOrEmpty(rpsAbrasf.RegimeEspecialTributacao) && rpsAbrasf.RegimeEspecialTributacao != "0")
                {
                    infDeclaracao.RegimeEspecialTributacao = Convert.ToSByte(rpsAbrasf.RegimeEspecialTributacao);
                    infDeclaracao.RegimeEspecialTributacaoSpecified = true;
                }

                #region Optante por Simples Nacional Sim ou Não (opcional)

                var optanteSimplesNacional = rpsAbrasf.OptanteSimplesNacional;
                // Only an exact "S" or "1" maps to S. "N", "0", an empty value, null and a
                // lowercase "s" all map to N, because the comparison is case-sensitive. The
                // element is always set.
                infDeclaracao.OptanteSimplesNacional = (sbyte) ((optanteSimplesNacional == "S" || optanteSimplesNacional == "1")
                                                                    ? tcSimNao.S
                                                                    : tcSimNao.N);
                #endregion

                #region Incentivador Cultural Sim ou Não (opcional)

                var incentivadorCultural = rpsAbrasf.IncentivadorCultural;
                // Uses the same S/N mapping, reading IncentivadorCultural and writing it to
                // IncentivoFiscal.
                infDeclaracao.IncentivoFiscal = (sbyte) ((incentivadorCultural == "S" || incentivadorCultural == "1")
                                                            ? tcSimNao.S
                                                            : tcSimNao.N);
                #endregion

                posicaoCodigo = "CompetenciaV2";
                // IsNullOrWhiteSpace also skips a value made only of spaces, so a blank competence
                // field is left out and not parsed.
                if (!string.IsNullOrWhiteSpace(rpsAbrasf.CompetenciaV2))
                    infDeclaracao.Competencia = DateTime.Parse(rpsAbrasf.CompetenciaV2);

                posicaoCodigo = "RpsSubstituida";
                // A substituted RPS is created only when its number is present. Its series and
                // type are then copied even if they are empty.
                if (!string.IsNullOrEmpty(rpsAbrasf.NumSubst))
                {
                    rpsInfRps.RpsSubstituido = new tcIdentificacaoRps()
                    {
                        Numero = rpsAbrasf.NumSubst,
                        Serie = rpsAbrasf.SerieSubst,
                        Tipo = rpsAbrasf.TipoSubst.GetSbyte()
                    };
                }

                #region Serviço
                // Servico and Valores are always created, because the service block is filled on
                // every RPS.
                infDeclaracao.Servico = new tcDadosServico() { Valores = new tcValoresDeclaracaoServico() };

                posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified flag. It is assigned only when text is present
                // and otherwise keeps the decimal default of zero.
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorServicos))
                    infDeclaracao.Servico.Valores.ValorServicos = decimal.Parse(rpsAbrasf.ValorServicos);
                
                // Each optional value below follows the same pattern: skip it if empty, otherwise
                // set the label, parse with decimal.Parse in the current culture, and set the
                // Specified flag. Under en-US "12.50" gives 12.50, and "12,5" is read as 125
                // because the comma counts as a thousands separator.
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infDeclaracao.Servico.Valores.ValorDeducoes = decimal.Parse(rpsAbrasf.ValorDeducoes);
                    infDeclaracao.Servico.Valores.ValorDeducoesSpecified = true;
                }
                
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infDeclaracao.Servico.Valores.ValorPis = decimal.Parse(rpsAbrasf.ValorPis);
                    infDeclaracao.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infDeclaracao.Servico.Valores.ValorCofins = decimal.Parse(rpsAbrasf.ValorCofins);
                    infDeclaracao.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infDeclaracao.Servico.Valores.ValorInss = decimal.Parse(rpsAbrasf.ValorInss);
                    infDeclaracao.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infDeclaracao.Servico.Valores.ValorIr = decimal.Parse(rpsAbrasf.ValorIr);
                    infDeclaracao.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infDeclaracao.Servico.Valores.ValorCsll = decimal.Parse(rpsAbrasf.ValorCsll);
                    infDeclaracao.Servico.Valores.ValorCsllSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infDeclaracao.Servico.Valores.OutrasRetencoes = decimal.Parse(rpsAbrasf.OutrasRetencoes);
                    infDeclaracao.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                // The rate is stored just as parsed, with no scaling, so "2.5" stays 2.5 and
                // "0.025" stays 0.025.
                if (!string.IsNullOrEmpty(rpsAbrasf.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    infDeclaracao.Servico.Valores.Aliquota = decimal.Parse(rpsAbrasf.Aliquota);
                    infDeclaracao.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infDeclaracao.Servico.Valores.ValorIss = decimal.Parse(rpsAbrasf.ValorIss);
                    infDeclaracao.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infDeclaracao.Servico.Valores.DescontoCondicionado = decimal.Parse(rpsAbrasf.DescontoCondicionado);
                    infDeclaracao.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infDeclaracao.Servico.Valores.DescontoIncondicionado = decimal.Parse(rpsAbrasf.DescontoIncondicionado);
                    infDeclaracao.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                posicaoCodigo = "Iss Retido";
                // Required field: there is no empty check. "1" gives 1, an empty value throws
                // FormatException, and "200" throws OverflowException. Each of these is reported
                // with the label "Iss Retido".
                infDeclaracao.Servico.IssRetido = sbyte.Parse(rpsAbrasf.IssRetido);

                posicaoCodigo = "Item Lista Serviço";
                if (!string.IsNullOrEmpty(rpsAbrasf.ItemListaServico))
                    infDeclaracao.Servico.ItemListaServico = rpsAbrasf.ItemListaServico;

                posicaoCodigo = "Responsável Retenção";
                // The element is set together with its Specified flag, and only when the text
                // supplies a value.
                if (!string.IsNullOrEmpty(rpsAbrasf.ResponsavelRetencaoV2)) 
                {
                    posicaoCodigo = "Responsável retenção";
                    infDeclaracao.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rpsAbrasf.ResponsavelRetencaoV2);
                    infDeclaracao.Servico.ResponsavelRetencaoSpecified = true;
                }

                posicaoCodigo = "Código Cnae";
                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // Convert.ToInt32 throws FormatException for non-digits, and the error is
                    // reported with the label "Código CNAE".
                    infDeclaracao.Servico.CodigoCnae = Convert.ToInt32(rpsAbrasf.CodigoCnae);
                    infDeclaracao.Servico.CodigoCnaeSpecified = true;
                }
                posicaoCodigo = "Código Tributação Município";
                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoTributacaoMunicipio))
                    infDeclaracao.Servico.CodigoTributacaoMunicipio = rpsAbrasf.CodigoTributacaoMunicipio;

                posicaoCodigo = "Discriminação";
                if (!string.IsNullOrEmpty(rpsAbrasf.Discriminacao))
                    infDeclaracao.Servico.Discriminacao = rpsAbrasf.Discriminacao;
                // The label is set only inside this block. A parse failure here is therefore
                // reported as "Código Município", and a skipped value leaves the label at
                // "Discriminação".
                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infDeclaracao.Servico.CodigoMunicipio = Int32.Parse(rpsAbrasf.CodigoMunicipio);
                }
                posicaoCodigo = "Código País";
                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoPaisV2)) 
                    infDeclaracao.Servico.CodigoPais = rpsAbrasf.CodigoPaisV2;

                posicaoCodigo = "Exigibilidade ISS";
                // Required field, like IssRetido: sbyte.Parse runs without an empty check, so a
                // missing value stops the mapping of the whole batch.
                infDeclaracao.Servico.ExigibilidadeISS = sbyte.Parse(rpsAbrasf.ExigibilidadeISSV2);

                posicaoCodigo = "Município Incidência";
                if (!string.IsNullOrEmpty(rpsAbrasf.MunicipioIncidenciaV2))
                {
                    posicaoCodigo = "Município Incidência";
                    // Emitted only when supplied. Convert.ToInt32 turns "1234567" into 1234567,
                    // and the Specified flag is set.
                    infDeclaracao.Servico.MunicipioIncidencia = Convert.ToInt32(rpsAbrasf.MunicipioIncidenciaV2);
                    infDeclaracao.Servico.MunicipioIncidenciaSpecified = true;
                }

                posicaoCodigo = "Número Processo";
                if (!string.IsNullOrEmpty(rpsAbrasf.NumeroProcessoV2))
                    infDeclaracao.Servico.NumeroProcesso = rpsAbrasf.NumeroProcessoV2;

                #endregion

                #region Prestador
                posicaoCodigo = "Dados do prestador";

                // Every RPS gets the batch-level prestador, so all RPS in one batch share one
                // prestador. Here the CPF/CNPJ length is taken from the string as it is, with no
                // separators removed.
                infDeclaracao.Prestador = new tcIdentificacaoPrestador()
                {
                    CpfCnpj = new tcCpfCnpj()
                    {
                        Item = loteRpsAbrasf.CpfCnpjPrestador,
                        ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                    },
                    InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador
                };
                #endregion Prestador

                #region Tomador
                // A Tomador is always created. Its identification, address and contact blocks are
                // added only when their source fields have content.
                infDeclaracao.Tomador = new tcDadosTomador();

                posicaoCodigo = "Razão Social Tomador";
                if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialTomador))
                    infDeclaracao.Tomador.RazaoSocial = rpsAbrasf.RazaoSocialTomador;

                // IdentificacaoTomador exists only when there is a CPF/CNPJ or a municipal
                // registration. It can then hold either one or both.
                if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador) || !string.IsNullOrEmpty(rpsAbrasf.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infDeclaracao.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";

                        infDeclaracao.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj()
                        {
                            Item = rpsAbrasf.CpfCnpjTomador,
                            ItemElementName = rpsAbrasf.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }
                    posicaoCodigo = "Inscrição tomador";
                    if (!string.IsNullOrEmpty(rpsAbrasf.InscricaoTomador))
                        infDeclaracao.Tomador.IdentificacaoTomador.InscricaoMunicipal = rpsAbrasf.InscricaoTomador;
                }
                // The address is built only when a street is given. Number and UF are then copied
                // even if they are empty, and the other parts are added only when present.
                if (!string.IsNullOrEmpty(rpsAbrasf.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infDeclaracao.Tomador.Endereco = new tcEndereco()
                    {
                        Endereco = rpsAbrasf.EnderecoTomador,
                        Numero = rpsAbrasf.NumeroEnderecoTomador
                    };

                    if (!string.IsNullOrEmpty(rpsAbrasf.ComplementoTomador))
                        infDeclaracao.Tomador.Endereco.Complemento = rpsAbrasf.ComplementoTomador;

                    if (!string.IsNullOrEmpty(rpsAbrasf.BairroTomador))
                        infDeclaracao.Tomador.Endereco.Bairro = rpsAbrasf.BairroTomador;

                    if (!string.IsNullOrEmpty(rpsAbrasf.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        // The tomador's municipality code is parsed with Int32.Parse and marked
                        // Specified. Non-digits are reported with this label.
                        infDeclaracao.Tomador.Endereco.CodigoMunicipio = Int32.Parse(rpsAbrasf.CodigoMunicipioTomador);
                        infDeclaracao.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infDeclaracao.Tomador.Endereco.Uf = rpsAbrasf.UfTomador;
                    posicaoCodigo = "Código país tomador";
                    if (!string.IsNullOrEmpty(rpsAbrasf.CodigoPaisTomadorV2)) 
                        infDeclaracao.Tomador.Endereco.CodigoPais = rpsAbrasf.CodigoPaisTomadorV2;

                    posicaoCodigo = "CEP tomador";
                    if (!string.IsNullOrEmpty(rpsAbrasf.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infDeclaracao.Tomador.Endereco.Cep = rpsAbrasf.CepTomador;
                    }
                }

                posicaoCodigo = "Contato tomador";
                // A contact block is created only when there is an email or a phone, and each of
                // the two is filled only if it is present.
                if (!string.IsNullOrEmpty(rpsAbrasf.EmailTomador) || !string.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                {
                    infDeclaracao.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rpsAbrasf.EmailTomador))
                        infDeclaracao.Tomador.Contato.Email = rpsAbrasf.EmailTomador;
                    if (!string.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                        infDeclaracao.Tomador.Contato.Telefone = rpsAbrasf.TelefoneTomador;
                }

                #endregion Tomador

                #region intermediario
                posicaoCodigo = "Dados intermediário";

                // Any one of the three intermediary fields creates the block.
                // IdentificacaoIntermediario is always created inside it, even when only a company
                // name was given.
                if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario) ||
                    !string.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario) ||
                    !string.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infDeclaracao.Intermediario = new tcDadosIntermediario();

                    if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario))
                        infDeclaracao.Intermediario.RazaoSocial = rpsAbrasf.RazaoSocialIntermediario;

                    infDeclaracao.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario))
                        infDeclaracao.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rpsAbrasf.InscricaoIntermediario;

                    if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";

                        infDeclaracao.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj()
                        {
                            Item = rpsAbrasf.CpfCnpjIntermediario,
                            ItemElementName = rpsAbrasf.CpfCnpjIntermediario.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }
                }

                #endregion

                posicaoCodigo = "Dados obra";
                // Construction data depends on the work code alone. Art is copied just as it is,
                // even when it is empty.
                if (!string.IsNullOrEmpty(rpsAbrasf.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infDeclaracao.ConstrucaoCivil = new tcDadosConstrucaoCivil()
                    {
                        Art = rpsAbrasf.CCArt,
                        CodigoObra = rpsAbrasf.CCCodigoObra
                    };
                }
                #region Salva o RPS no vetor de todos RPS
                // Stores the finished RPS at slot i, so the array keeps the order of the input
                // list.
                listaRpsServico[i] = itemDeclaracaoPrestacaoServico;
                #endregion
                i++;
            }
            #endregion

            Log.Debug("Criando registro do lote (RPS's já criados).");

            posicaoCodigo = "Informações Prestador";
            // The wrapper and the lote are linked first, and the lote's fields are filled in after
            // that.
            var elementLoteRpsAbrasf = new EnviarLoteRpsSincronoEnvio();
            var rps = new tcLoteRps();

            elementLoteRpsAbrasf.LoteRps = rps;
            
            // The batch identity uses the same prestador fields as each RPS, with the same
            // raw-length rule to choose between Cpf and Cnpj.
            rps.CpfCnpj = new tcCpfCnpj()
            {
                Item = loteRpsAbrasf.CpfCnpjPrestador,
                ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
            };

            rps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            rps.NumeroLote = loteRpsAbrasf.NumLote;

            // Without an explicit IdLote, the Id joins "Lote", the CPF/CNPJ, the registration and
            // the batch number. For example, 12345678000190, 9876 and 3 give
            // "Lote1234567800019098763".
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                rps.Id = loteRpsAbrasf.IdLote;
            else
                rps.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;
                
            // The batch version comes from VersaoSchema, the same value sent in the header.
            rps.versao = VersaoSchema;
            // The declared quantity is the list count, which equals the length of the array
            // assigned on the next line.
            rps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            rps.ListaRps = listaRpsServico;

            return elementLoteRpsAbrasf;
        }

        /// <summary>
        /// Inicializar uma instância EnviarLoteRpsSincronoEnvio para envio criando todas as instâncias apenas se existe algum conteúdo.
        /// </summary>
        /// <param name="posicaoCodigo">Local para marcar a posição do código no caso de erro registrar no log.</param>
        /// <param name="loteRps">Dados para atribuir a instância.</param>
        /// <returns>Retorna a instância EnviarLoteRpsSincronoEnvio para envio com as informações preenchidas.</returns>
        private EnviarLoteRpsSincronoEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            // Does the same mapping as InicializarAbrasf but reads the generic text model. Here
            // values, tomador and intermediary data sit in the sub-objects Valores, Tomador and
            // Intermediario, which are read without null checks. A missing sub-object throws
            // NullReferenceException, reported with the current label.
            Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            // The array is sized to the list count and filled by index in list order, just as in
            // the Abrasf mapping.
            tcDeclaracaoPrestacaoServico[] listaRpsServico = new tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];

            int i = 0;
            #region RPS
            foreach (var rpsGenerico in loteRps.ListaRps)
            {
                Log.Debug(string.Concat("Criando registro do RPS n. ", i + 1, "."));
                #region Objetos para cada RPS
                // Dados dos RPS são adicionados em um vetor ao final deste loop
                var itemDeclaracaoPrestacaoServico = new tcDeclaracaoPrestacaoServico();   // Cada RPS
                var infDeclaracao = new tcInfDeclaracaoPrestacaoServico();   // Requer todo o conteúdo de um RPS
                var rpsInfRps = new tcInfRps();   // Dados básicos, prestador, tomador etc
                #endregion

                itemDeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = infDeclaracao;

                infDeclaracao.Rps = rpsInfRps;

                #region Id, RpsIdentificacao
                // Classe EnviarLoteRpsSincronoEnvio
                rpsInfRps.IdentificacaoRps = new tcIdentificacaoRps()
                {
                    Numero = rpsGenerico.Numero,
                    Serie = rpsGenerico.Serie,
                    Tipo = rpsGenerico.Tipo.GetSbyte()
                };
                #endregion

                // Without an explicit Id, the Id joins number, series and type. Number "7", series
                // "B" and type "1" give "Rps7B1".
                if (!string.IsNullOrEmpty(rpsGenerico.Id))
                    infDeclaracao.Id = rpsGenerico.Id;
                else
                    infDeclaracao.Id = "Rps" + rpsGenerico.Numero + rpsGenerico.Serie + rpsGenerico.Tipo;

                posicaoCodigo = "DataEmissao";
                // The issue date is required. It is parsed with the current culture, and an empty
                // value throws with the label DataEmissao.
                rpsInfRps.DataEmissao = DateTime.Parse(rpsGenerico.DataEmissao);

                posicaoCodigo = "Status";
                rpsInfRps.Status = rpsGenerico.Status.GetSbyte();

                posicaoCodigo = "RegimeEspecialTributacao";
                // Empty or "0" leaves the regime out. Any other value is converted and marked
                // Specified, so the element is written.
                if (!string.IsNullOrEmpty(rpsGenerico.RegimeEspecialTributacao) && rpsGenerico.RegimeEspecialTributacao != "0")
                {
                    infDeclaracao.RegimeEspecialTributacao = Convert.ToSByte(rpsGenerico.RegimeEspecialTributacao);
                    infDeclaracao.RegimeEspecialTributacaoSpecified = true;
                }

                #region Optante por Simples Nacional Sim ou Não (opcional)

                var optanteSimplesNacional = rpsGenerico.OptanteSimplesNacional;
                // Only an exact "S" or "1" maps to S. Every other value, including empty, null and
                // lowercase, maps to N.
                infDeclaracao.OptanteSimplesNacional = (sbyte) ((optanteSimplesNacional == "S" || optanteSimplesNacional == "1")
                                                                    ? tcSimNao.S
                                                                    : tcSimNao.N);
                #endregion

                #region Incentivador Cultural Sim ou Não (opcional)

                var incentivadorCultural = rpsGenerico.IncentivadorCulturalFiscal;
                // Here the source field is IncentivadorCulturalFiscal, mapped to IncentivoFiscal
                // with the same S/N rule.
                infDeclaracao.IncentivoFiscal = (sbyte) ((incentivadorCultural == "S" || incentivadorCultural == "1")
                                                            ? tcSimNao.S
                                                            : tcSimNao.N);
                #endregion

                posicaoCodigo = "CompetenciaV2";
                // In this model the competence comes from DataCompetencia. A blank value is
                // skipped, and anything else is parsed with the current culture.
                if (!string.IsNullOrWhiteSpace(rpsGenerico.DataCompetencia))
                    infDeclaracao.Competencia = DateTime.Parse(rpsGenerico.DataCompetencia);

                posicaoCodigo = "RpsSubstituida";
                // The substituted RPS uses the NumSubstituido, SerieSubstituido and
                // TipoSubstituido fields and is created only when its number is present.
                if (!string.IsNullOrEmpty(rpsGenerico.NumSubstituido))
                {
                    rpsInfRps.RpsSubstituido = new tcIdentificacaoRps()
                    {
                        Numero = rpsGenerico.NumSubstituido,
                        Serie = rpsGenerico.SerieSubstituido,
                        Tipo = rpsGenerico.TipoSubstituido.GetSbyte()
                    };
                }

                #region Serviço
                infDeclaracao.Servico = new tcDadosServico() { Valores = new tcValoresDeclaracaoServico() };

                posicaoCodigo = "Valor Serviços";
                // Every amount is read from rpsGenerico.Valores. That sub-object must exist, or
                // the first access throws with the label "Valor Serviços".
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorServicos))
                    infDeclaracao.Servico.Valores.ValorServicos = decimal.Parse(rpsGenerico.Valores.ValorServicos);
                
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infDeclaracao.Servico.Valores.ValorDeducoes = decimal.Parse(rpsGenerico.Valores.ValorDeducoes);
                    infDeclaracao.Servico.Valores.ValorDeducoesSpecified = true;
                }
                
                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infDeclaracao.Servico.Valores.ValorPis = decimal.Parse(rpsGenerico.Valores.ValorPis);
                    infDeclaracao.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infDeclaracao.Servico.Valores.ValorCofins = decimal.Parse(rpsGenerico.Valores.ValorCofins);
                    infDeclaracao.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infDeclaracao.Servico.Valores.ValorInss = decimal.Parse(rpsGenerico.Valores.ValorInss);
                    infDeclaracao.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infDeclaracao.Servico.Valores.ValorIr = decimal.Parse(rpsGenerico.Valores.ValorIr);
                    infDeclaracao.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infDeclaracao.Servico.Valores.ValorCsll = decimal.Parse(rpsGenerico.Valores.ValorCsll);
                    infDeclaracao.Servico.Valores.ValorCsllSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsGenerico.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infDeclaracao.Servico.Valores.OutrasRetencoes = decimal.Parse(rpsGenerico.Valores.OutrasRetencoes);
                    infDeclaracao.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsGenerico.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    infDeclaracao.Servico.Valores.Aliquota = decimal.Parse(rpsGenerico.Valores.Aliquota);
                    infDeclaracao.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsGenerico.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infDeclaracao.Servico.Valores.ValorIss = decimal.Parse(rpsGenerico.Valores.ValorIss);
                    infDeclaracao.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsGenerico.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infDeclaracao.Servico.Valores.DescontoCondicionado = decimal.Parse(rpsGenerico.Valores.DescontoCondicionado);
                    infDeclaracao.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsGenerico.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infDeclaracao.Servico.Valores.DescontoIncondicionado = decimal.Parse(rpsGenerico.Valores.DescontoIncondicionado);
                    infDeclaracao.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                posicaoCodigo = "Iss Retido";
                // Required field: an empty IssRetido throws at this point and stops the whole
                // batch.
                infDeclaracao.Servico.IssRetido = sbyte.Parse(rpsGenerico.IssRetido);

                posicaoCodigo = "Item Lista Serviço";
                if (!string.IsNullOrEmpty(rpsGenerico.ItemListaServico))
                    infDeclaracao.Servico.ItemListaServico = rpsGenerico.ItemListaServico;

                posicaoCodigo = "Responsável Retenção";
                if (!string.IsNullOrEmpty(rpsGenerico.ResponsavelRetencao)) 
                {
                    posicaoCodigo = "Responsável retenção";
                    infDeclaracao.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rpsGenerico.ResponsavelRetencao);
                    infDeclaracao.Servico.ResponsavelRetencaoSpecified = true;
                }

                posicaoCodigo = "Código Cnae";
                if (!string.IsNullOrEmpty(rpsGenerico.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infDeclaracao.Servico.CodigoCnae = Convert.ToInt32(rpsGenerico.CodigoCnae);
                    infDeclaracao.Servico.CodigoCnaeSpecified = true;
                }
                posicaoCodigo = "Código Tributação Município";
                if (!string.IsNullOrEmpty(rpsGenerico.CodigoTributacaoMunicipio))
                    infDeclaracao.Servico.CodigoTributacaoMunicipio = rpsGenerico.CodigoTributacaoMunicipio;

                posicaoCodigo = "Discriminação";
                if (!string.IsNullOrEmpty(rpsGenerico.Discriminacao))
                    infDeclaracao.Servico.Discriminacao = rpsGenerico.Discriminacao;
                if (!string.IsNullOrEmpty(rpsGenerico.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infDeclaracao.Servico.CodigoMunicipio = Int32.Parse(rpsGenerico.CodigoMunicipio);
                }
                posicaoCodigo = "Código País";
                if (!string.IsNullOrEmpty(rpsGenerico.CodigoPais)) 
                    infDeclaracao.Servico.CodigoPais = rpsGenerico.CodigoPais;

                posicaoCodigo = "Exigibilidade ISS";
                // Here the ISS exigibility is read from NaturezaOperacaoExigibilidadeIss. It is
                // required and parsed into an sbyte without an empty check.
                infDeclaracao.Servico.ExigibilidadeISS = sbyte.Parse(rpsGenerico.NaturezaOperacaoExigibilidadeIss);

                posicaoCodigo = "Município Incidência";
                if (!string.IsNullOrEmpty(rpsGenerico.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência";
                    infDeclaracao.Servico.MunicipioIncidencia = Convert.ToInt32(rpsGenerico.MunicipioIncidencia);
                    infDeclaracao.Servico.MunicipioIncidenciaSpecified = true;
                }

                posicaoCodigo = "Número Processo";
                if (!string.IsNullOrEmpty(rpsGenerico.NumeroProcesso))
                    infDeclaracao.Servico.NumeroProcesso = rpsGenerico.NumeroProcesso;

                #endregion

                #region Prestador
                posicaoCodigo = "Dados do prestador";

                // The prestador comes from the batch-level remetente fields and is repeated on
                // every RPS, with the raw-length rule to choose between Cpf and Cnpj.
                infDeclaracao.Prestador = new tcIdentificacaoPrestador()
                {
                    CpfCnpj = new tcCpfCnpj()
                    {
                        Item = loteRps.CpfCnpjRemetente,
                        ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                    },
                    InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente
                };
                #endregion Prestador

                #region Tomador
                infDeclaracao.Tomador = new tcDadosTomador();

                posicaoCodigo = "Razão Social Tomador";
                // Every tomador field comes from rpsGenerico.Tomador. The first access throws with
                // the label "Razão Social Tomador" if that sub-object is missing.
                if (!string.IsNullOrEmpty(rpsGenerico.Tomador.RazaoSocialTomador))
                    infDeclaracao.Tomador.RazaoSocial = rpsGenerico.Tomador.RazaoSocialTomador;

                if (!string.IsNullOrEmpty(rpsGenerico.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(rpsGenerico.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infDeclaracao.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rpsGenerico.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";

                        infDeclaracao.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj()
                        {
                            Item = rpsGenerico.Tomador.CpfCnpjTomador,
                            ItemElementName = rpsGenerico.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }
                    posicaoCodigo = "Inscrição tomador";
                    if (!string.IsNullOrEmpty(rpsGenerico.Tomador.InscricaoMunicipalTomador))
                        infDeclaracao.Tomador.IdentificacaoTomador.InscricaoMunicipal = rpsGenerico.Tomador.InscricaoMunicipalTomador;
                }
                // The address is built only when a street is given. Number and UF are always
                // copied into it, and the remaining parts only when present.
                if (!string.IsNullOrEmpty(rpsGenerico.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infDeclaracao.Tomador.Endereco = new tcEndereco()
                    {
                        Endereco = rpsGenerico.Tomador.EnderecoTomador,
                        Numero = rpsGenerico.Tomador.NumeroEnderecoTomador
                    };

                    if (!string.IsNullOrEmpty(rpsGenerico.Tomador.ComplementoTomador))
                        infDeclaracao.Tomador.Endereco.Complemento = rpsGenerico.Tomador.ComplementoTomador;

                    if (!string.IsNullOrEmpty(rpsGenerico.Tomador.BairroTomador))
                        infDeclaracao.Tomador.Endereco.Bairro = rpsGenerico.Tomador.BairroTomador;

                    if (!string.IsNullOrEmpty(rpsGenerico.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infDeclaracao.Tomador.Endereco.CodigoMunicipio = Int32.Parse(rpsGenerico.Tomador.CodigoMunicipioTomador);
                        infDeclaracao.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infDeclaracao.Tomador.Endereco.Uf = rpsGenerico.Tomador.UfTomador;
                    posicaoCodigo = "Código país tomador";
                    if (!string.IsNullOrEmpty(rpsGenerico.Tomador.CodigoPaisTomador)) 
                        infDeclaracao.Tomador.Endereco.CodigoPais = rpsGenerico.Tomador.CodigoPaisTomador;

                    posicaoCodigo = "CEP tomador";
                    if (!string.IsNullOrEmpty(rpsGenerico.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infDeclaracao.Tomador.Endereco.Cep = rpsGenerico.Tomador.CepTomador;
                    }
                }

                posicaoCodigo = "Contato tomador";
                // The contact uses TelefoneCompletoTomador as the phone. It is created only when
                // an email or a phone is present.
                if (!string.IsNullOrEmpty(rpsGenerico.Tomador.EmailTomador) || !string.IsNullOrEmpty(rpsGenerico.Tomador.TelefoneCompletoTomador))
                {
                    infDeclaracao.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rpsGenerico.Tomador.EmailTomador))
                        infDeclaracao.Tomador.Contato.Email = rpsGenerico.Tomador.EmailTomador;
                    if (!string.IsNullOrEmpty(rpsGenerico.Tomador.TelefoneCompletoTomador))
                        infDeclaracao.Tomador.Contato.Telefone = rpsGenerico.Tomador.TelefoneCompletoTomador;
                }

                #endregion Tomador

                #region intermediario
                posicaoCodigo = "Dados intermediário";

                // Any non-empty field of rpsGenerico.Intermediario creates the block. The first
                // condition reads that sub-object, so it must not be null, even when there is no
                // intermediary.
                if (!string.IsNullOrEmpty(rpsGenerico.Intermediario.RazaoSocial) ||
                    !string.IsNullOrEmpty(rpsGenerico.Intermediario.Inscricao) ||
                    !string.IsNullOrEmpty(rpsGenerico.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infDeclaracao.Intermediario = new tcDadosIntermediario();

                    if (!string.IsNullOrEmpty(rpsGenerico.Intermediario.RazaoSocial))
                        infDeclaracao.Intermediario.RazaoSocial = rpsGenerico.Intermediario.RazaoSocial;

                    infDeclaracao.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rpsGenerico.Intermediario.Inscricao))
                        infDeclaracao.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rpsGenerico.Intermediario.Inscricao;

                    if (!string.IsNullOrEmpty(rpsGenerico.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";

                        infDeclaracao.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj()
                        {
                            Item = rpsGenerico.Intermediario.CpfCnpj,
                            ItemElementName = rpsGenerico.Intermediario.CpfCnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }
                }

                #endregion

                posicaoCodigo = "Dados obra";
                // Construction data is added only when CcCodigoObra is given, and CcArt is copied
                // just as it is.
                if (!string.IsNullOrEmpty(rpsGenerico.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infDeclaracao.ConstrucaoCivil = new tcDadosConstrucaoCivil()
                    {
                        Art = rpsGenerico.CcArt,
                        CodigoObra = rpsGenerico.CcCodigoObra
                    };
                }
                #region Salva o RPS no vetor de todos RPS
                listaRpsServico[i] = itemDeclaracaoPrestacaoServico;
                #endregion
                i++;
            }
            #endregion

            Log.Debug("Criando registro do lote (RPS's já criados).");

            posicaoCodigo = "Informações Prestador";
            var elementLoteRpsAbrasf = new EnviarLoteRpsSincronoEnvio();
            var rps = new tcLoteRps();

            elementLoteRpsAbrasf.LoteRps = rps;
            
            rps.CpfCnpj = new tcCpfCnpj()
            {
                Item = loteRps.CpfCnpjRemetente,
                ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
            };

            rps.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            rps.NumeroLote = loteRps.Numero;

            // Without an explicit Id, the lote Id joins "Lote" with the remetente's CPF/CNPJ,
            // registration and batch number, just as in the Abrasf mapping.
            if (!string.IsNullOrEmpty(loteRps.Id))
                rps.Id = loteRps.Id;
            else
                rps.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;
                
            rps.versao = VersaoSchema;
            // The declared quantity equals the list count and so also the array length, because
            // every slot was filled in the loop.
            rps.QuantidadeRps = loteRps.ListaRps.Count;
            rps.ListaRps = listaRpsServico;

            return elementLoteRpsAbrasf;
        }
        #endregion Métodos Privates
        /// <summary>
        /// Each thread has its own copy, so messages built during one request never reach another
        /// thread. The null initializer makes no difference, because the default is null anyway.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// A single value shared by every instance and thread. The most recent constructor call
        /// sets it, and every OverrideValidation call in this class receives it.
        /// </summary>
        internal static bool SetExpect100Continue = false;
    }
}
