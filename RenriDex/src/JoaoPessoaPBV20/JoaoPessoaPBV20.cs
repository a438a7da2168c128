using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using log4net;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.wsJoaoPessoaPBV20;
using SharedUtils;
using ItemChoiceType = RenriDex.nsJoaoPessoaPBV20.ItemChoiceType;
using tcCpfCnpj = RenriDex.nsJoaoPessoaPBV20.tcCpfCnpj;
using tcDeclaracaoPrestacaoServico = RenriDex.nsJoaoPessoaPBV20.tcDeclaracaoPrestacaoServico;
using tcIdentificacaoPrestador = RenriDex.nsJoaoPessoaPBV20.tcIdentificacaoPrestador;
using RenriDex.Entidades;
using tcIdentificacaoIntermediario = RenriDex.nsJoaoPessoaPBV20.tcIdentificacaoIntermediario;
using tcDadosConstrucaoCivil = RenriDex.nsJoaoPessoaPBV20.tcDadosConstrucaoCivil;

namespace RenriDex.JoaoPessoaPBV20
{
    using nsJoaoPessoaPBV20;
    

    /// <summary>
    /// Implementation of the Implementacao contract for this municipality. The public overrides are
    /// thin wrappers that either delegate or convert input, and the private static Internal*
    /// methods do the certificate loading, signing and web service call, so both the TXT and the
    /// XML entry points end in the same sending code.
    /// </summary>
    internal class JoaoPessoaPBV20 : Implementacao
    {


        /// <summary>
        /// Schema version written into tcLoteRps.versao by both lot initializers. It is separate
        /// from the "1.02" versions that GerarCabecalho puts in the SOAP header, so changing one
        /// does not change the other.
        /// </summary>
        internal static string VersaoSchema
        {
            get
            {
                return "2.02";

            }
        }

        /// <summary>
        /// This is shared by every instance, with one value per thread. Each error path overwrites
        /// it before serializing. Callers should rely on the returned string, not on this field.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// Static and not thread-static, so it is shared by every instance and every thread; each
        /// constructor call overwrites it with the value configured for the municipality it was
        /// given. Its value is passed to EasySslValidator.OverrideValidation before each web
        /// service call.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <summary>
        /// Builds the instance for one IBGE municipality code and reads that municipality's
        /// Expect100 setting from Municipio.config into the shared static flag.
        /// </summary>
        public JoaoPessoaPBV20(string codIbgeMunicipio)
        {
            // The NDC push returns a disposable, so the "JoaoPessoaPBV20" context is on the
            // log4net stack only for the lines inside this using block and is popped when it ends,
            // even on an exception.
            using (ThreadContext.Stacks["NDC"].Push("JoaoPessoaPBV20"))
            {
                // Fixes the culture of the constructing thread to en-US, which governs the
                // decimal.Parse and DateTime.Parse calls in the lot initializers when they run on
                // that thread; for example "1500.75" parses as 1500.75 with '.' as the decimal
                // separator.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                ProjetoBase.Log.Debug(String.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                // The static field itself is the out target. bool.TryParse accepts only "true" or
                // "false" (case-insensitive, surrounding whitespace allowed), so a missing, empty
                // or misspelled attribute makes parsed false.
                bool parsed =  bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100), out SetExpect100Continue);
                if (!parsed)
                {
                    // TryParse already leaves the out value false on failure; the explicit
                    // assignment keeps the fallback visible next to the error log that reports it.
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        /// <summary>
        /// Chooses the service operation from the RPS count in the TXT: exactly one RPS goes
        /// through GerarNfseTxtV2 (single synchronous generation), any other count, including zero,
        /// goes through RecepcionarLoteRpsTxtV2 as a lot.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método JoaoPessoaPBV20.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                // ContarRps runs outside any try block here, so whatever it does with malformed
                // text is not turned into a RetNfseEasy by this method.
                if (ValidadorEntradaTxt.ContarRps(conteudoLoteTxt) == 1)
                {
                    return GerarNfseTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
                }
                return RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Delegates to ConsultarLoteRpsV2 with the same arguments; the lot is identified by the
        /// protocol returned when it was received.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método JoaoPessoaPBV20.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint,senha);
            }
        }

        /// <summary>
        /// Delegates unchanged to CancelarNfseV2, so the cancellation code is optional there as
        /// well.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento,
                                            string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método JoaoPessoaPBV20.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return CancelarNfseV2(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento,
                    certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Makes no network call and loads no certificate; it only returns a formatted string with
        /// the municipality code and the given text, which lets a caller check that dispatch
        /// reached this class.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {

                ProjetoBase.Log.Debug(String.Format("Entrando no método JoaoPessoaPBV20.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                return String.Format("Método chamado JoaoPessoaPBV20.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);

            }
        }

        /// <summary>
        /// Extracts the protocol data from a service response XML through
        /// ProtocoloJoaoPessoaPBV20.GetProtocolo and returns its text form.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método JoaoPessoaPBV20.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try 
                {
                    // Any exception from the parser, for instance an undeclared entity or
                    // malformed markup, is caught below rather than passed to the caller.
                    return ProtocoloJoaoPessoaPBV20.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error(String.Format("[JoaoPessoaPBV20] Erro em ws.ConverterXml2Txt()." +
                              "{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}Codigo Municipio: [{1}], " +
                              "{0}XML Recebido: {2}", Environment.NewLine, codIbgeMunicipio, xml), ex);
                    // Code -1031 is reserved for XML parsing failures in this conversion. Unlike
                    // the other methods, the error is returned through MsgErrToStringTxt, so the
                    // caller receives the text form rather than serialized XML.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031|" +
                                          " Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro."
                                          + "|", ex.Message);
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// XML entry point for lots. The XML is passed on without conversion, so it must already
        /// have the EnviarLoteRpsSincronoEnvio root with ListaRps/Rps children, because the signing
        /// step in InternalRecepcionarLoteRpsV2 looks up exactly those names.
        /// </summary>
        internal override string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método JoaoPessoaPBV20.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// TXT entry point for lots: parses the text into one of two lot models, maps it to the
        /// service object tree, serializes it to XML and sends it through
        /// InternalRecepcionarLoteRpsV2.
        /// </summary>
        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {

                ProjetoBase.Log.Debug(String.Format("Entrando no método JoaoPessoaPBV20.RecepcionarLoteRpsTxtV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                // Holds a description of the current step and is appended to the error text in the
                // catch. Because the initializers take it as an out parameter, which writes
                // straight into this variable, a failure inside them leaves the name of the last
                // field reached, for example "Valor PIS" when the PIS value is not a number.
                string posicaoCodigo = String.Empty;

                try
                {

                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteRps = new Lote();
                    // A leading "GN" selects the generic TXT layout and anything else the Abrasf
                    // layout. A null input throws here and is reported as -1020 with "Iniciando
                    // validação de dados." not yet set, so the step text is empty.
                    var generico = conteudoLoteTxt.StartsWith("GN");
                    posicaoCodigo = "Iniciando validação de dados.";
                    if (generico)
                    {
                        // On failure the parser fills the thread-static retNfseEasy through its
                        // out parameter and returns false, and that message is serialized and
                        // returned at once without calling the service.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }
                    
                    
                    
                    // Only one of the two lot objects was filled by the parser; the other remains
                    // the empty instance created above and is not read.
                    var loteRpsObj = generico ? InicializarGenerico(out posicaoCodigo, loteRps) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);
    
                    ProjetoBase.Log.Debug("Inicia serialização do lote.");

                    #region SERIALIZACAO

                    // Serializes the whole EnviarLoteRpsSincronoEnvio tree into a memory stream
                    // that is then read back as a string for signing.
                    MemoryStream ms = (SharedUtils.XmlUtils.SerializeToXmlStream(loteRpsObj));

                    ms.Flush();
                    // Rewinding puts ReadToEnd at the start of the XML whatever position
                    // SerializeToXmlStream left the stream in.
                    ms.Position = 0;

                    StreamReader sw = new StreamReader(ms);
                    string xmlLote = sw.ReadToEnd();
                    sw.Close();
                    
                    ms.Close();

                    ProjetoBase.Log.Debug("Lote xml Gerado: " + xmlLote);

                    #endregion SERIALIZACAO

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";
                    

                    // InternalRecepcionarLoteRpsV2 catches its own exceptions and returns them as
                    // serialized messages, so the catch below only sees failures from parsing,
                    // mapping and serialization.
                    return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, xmlLote, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // The reply text combines the exception message and stack trace with the step
                    // recorded in posicaoCodigo, so the -1020 reply tells which field of the TXT
                    // could not be converted.
                    string msgErro = MessageUtils.ExtractMessageAndStackTrace(ex);
                    msgErro += "Erro em RecepcionarLoteRpsTxtV2: " + posicaoCodigo;
                    ProjetoBase.Log.Error("Erro em (JoaoPessoaPBV20) ws.RecepcionarLoteRpsTxtV2().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", msgErro);
                    return retNfseEasy.SerializeToXml();

                }

                
            }
        }

        /// <summary>
        /// XML entry point for single-RPS generation; the XML is sent as given by
        /// InternalGerarNfseV2, so it must already be a complete GerarNfseEnvio document.
        /// </summary>
        internal override string GerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseV2"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método JoaoPessoaPBV20.GerarNfseV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// TXT entry point for single-RPS generation. It reuses the lot parsing and mapping of
        /// RecepcionarLoteRpsTxtV2 and then wraps one RPS in a GerarNfseEnvio.
        /// </summary>
        internal override string GerarNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseTxtV2"))
            {

                ProjetoBase.Log.Debug(String.Format("Entrando no método JoaoPessoaPBV20.GerarNfseV2Txt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                string posicaoCodigo = String.Empty;

                try
                {


                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteRps = new Lote();
                    // Same layout choice as in the lot path: a leading "GN" means the generic TXT
                    // layout.
                    var generico = conteudoRpsTxt.StartsWith("GN");
                    posicaoCodigo = "Iniciando validação de dados.";
                    if (generico)
                    {
                        if (!TabelaDados.GerarGenerico(conteudoRpsTxt, out loteRps, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoRpsTxt, out loteRpsAbrasf, out retNfseEasy))
                            return retNfseEasy.SerializeToXml();
                    }
                    
                    
                    
                    // The whole lot tree is built even here, so every RPS in the text is parsed
                    // and checked field by field before one is picked.
                    var loteRpsObj = generico ? InicializarGenerico(out posicaoCodigo, loteRps) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

                    // Only the first RPS is wrapped; any others in the list are not sent. If the
                    // list is empty, First() throws InvalidOperationException, which is caught
                    // below and returned as -1020.
                    var rps = new GerarNfseEnvio { Rps = loteRpsObj.LoteRps.ListaRps.First() };

                    ProjetoBase.Log.Debug("Inicia serialização do Rps.");

                    #region SERIALIZACAO

                    // Same serialize, rewind and read sequence as the lot path, applied to the
                    // GerarNfseEnvio wrapper.
                    MemoryStream ms = (SharedUtils.XmlUtils.SerializeToXmlStream(rps));

                    ms.Flush();
                    ms.Position = 0;

                    StreamReader sw = new StreamReader(ms);
                    string xmlLote = sw.ReadToEnd();
                    sw.Close();
                    ms.Close();

                    #endregion SERIALIZACAO

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do Rps.");
                    posicaoCodigo = "Executando chamada do método para envio do Rps.";
                    

                    // The XML is handed to InternalGerarNfseV2, which returns service and
                    // certificate errors as serialized strings rather than exceptions.
                    return InternalGerarNfseV2(codIbgeMunicipio, xmlLote, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // Builds the -1020 reply from the exception text plus the last step recorded
                    // in posicaoCodigo.
                    string msgErro = MessageUtils.ExtractMessageAndStackTrace(ex);
                    msgErro += "Erro em GerarNfseTxtV2: " + posicaoCodigo;
                    ProjetoBase.Log.Error("Erro em (VitoriaESV21) ws.RecepcionarLoteRpsTxtV2().", ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", msgErro);
                    return retNfseEasy.SerializeToXml();

                }

                
            }
        }

        /// <summary>
        /// Answers every call with the fixed -1038 message and ignores all of its parameters; no
        /// certificate is loaded and no service is called.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, 
                                                        string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", "Caso necessite, acione o suporte da Mivilia. Abrasf V2.XX não possui este método, somente ConsultarLoteRps ou ConsultarNfsePorRps");
                return retNfseEasy.SerializeToXml();
            }
        }

        /// <summary>
        /// Queries the status of a lot by provider CPF/CNPJ, municipal registration and protocol.
        /// The request is serialized without a signature and sent to ConsultarLoteRps, and the
        /// service reply is returned unchanged.
        /// </summary>
        internal override string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método JoaoPessoaPBV20.ConsultarLoteRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));


                try
                {
                    // Applied before anything else in the try so that the finally's
                    // RestoreValidation pairs with it on every exit, including the early
                    // certificate returns below.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                        CertificadoUtils.SituacaoCertificado situacaocertf;
                        // The third argument is true only when the X509KeyStorageFlags setting is
                        // non-blank. The out value reports why a certificate could not be used.
                        X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                            !String.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacaocertf);
                        // Three certificate states stop the call with fixed codes: -1058
                        // incomplete chain, -1059 expired, -1060 missing or unloadable. Any other
                        // state falls through and the request is built.
                        switch (situacaocertf)
                        {
                            case CertificadoUtils.SituacaoCertificado.Off_Line:
                                return
                                    new RetNfseEasy(
                                        "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                        .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Vencido:
                                return
                                    new RetNfseEasy(
                                        "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                        .SerializeToXml();
                            case CertificadoUtils.SituacaoCertificado.Invalido:
                                return
                                    new RetNfseEasy(
                                        "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                        .SerializeToXml();
                        }

                        // The query element carries only the provider identification and the
                        // protocol; it is serialized as is and not signed.
                        ConsultarLoteRpsEnvio consultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
                        consultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                        consultarLoteRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
                        consultarLoteRpsEnvio.Prestador.CpfCnpj.Item = cnpj;
                        // As in the other queries, formatting is removed before the length is
                        // taken, so a formatted CPF such as "123.456.789-01" is tagged as Cpf.
                        if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                            consultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            consultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                        consultarLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                        consultarLoteRpsEnvio.Protocolo = protocolo;

                        ProjetoBase.Log.Debug("Serializando o objeto para consulta");

                        // XmlUtils.Serialize turns the request object into the XML string passed
                        // as the message body to the service.
                        string msgConsulta = XmlUtils.Serialize(consultarLoteRpsEnvio);

                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (JoaoPessoaPBV20) ws.ConsultarLoteRpsV2().");

                        // WsHelper resolves the service client for this municipality code. The
                        // certificate is attached to the client's ClientCertificates so it is
                        // offered for TLS client authentication on the call.
                        NfseWSService nfsews_server = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                        nfsews_server.ClientCertificates.Add(certificado);

                        // GerarCabecalho supplies the header XML and msgConsulta the body; the
                        // response string is logged and returned without parsing, so service-side
                        // errors reach the caller in the service's own format.
                        string contentRetorno = nfsews_server.ConsultarLoteRps(GerarCabecalho(), msgConsulta);
                        ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarLoteRpsV2(): {0}{1}", Environment.NewLine, contentRetorno));

                        return contentRetorno;
                    }
                catch (Exception eConsultarLoteRpsV2)
                {
                    // Any exception from serialization, the client or the call becomes code -1034
                    // with message and stack trace.
                    string msgErro = MessageUtils.ExtractMessageAndStackTrace(eConsultarLoteRpsV2);

                    ProjetoBase.Log.Error("Erro em ws.ConsultarLoteRpsV2().", eConsultarLoteRpsV2);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", msgErro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs after every return path, including the certificate early returns and
                    // the catch, so the validation override never outlives this call.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Looks up the NFS-e generated for one RPS identified by number, series and type, on
        /// behalf of the provider given by CPF/CNPJ and municipal registration.
        /// </summary>
        internal override string ConsultarNfsePorRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsV2"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método JoaoPessoaPBV20.ConsultarNfsePorRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));


                try
                {
                    // Set before the certificate is loaded so the finally below restores it on
                    // every exit.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CertificadoUtils.SituacaoCertificado situacaocertf;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                        !String.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacaocertf);
                    // Same certificate state handling as the other service calls: -1058, -1059 or
                    // -1060, otherwise continue.
                    switch (situacaocertf)
                    {
                        case CertificadoUtils.SituacaoCertificado.Off_Line:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Invalido:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                    }

                    ConsultarNfseRpsEnvio consultarNfseRpsEnvio = new ConsultarNfseRpsEnvio();

                    consultarNfseRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                    consultarNfseRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
                    consultarNfseRpsEnvio.Prestador.CpfCnpj.Item = cnpj;
                    // Formatting characters are stripped only for this length test; for example
                    // "12.345.678/0001-90" becomes 14 digits and is tagged Cnpj, while Item keeps
                    // the string as given.
                    if (SharedUtils.FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        consultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        consultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                    consultarNfseRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    // The RPS is identified by the three values the service uses as its key;
                    // number and series are copied as strings.
                    consultarNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();
                    consultarNfseRpsEnvio.IdentificacaoRps.Numero = numRps;
                    consultarNfseRpsEnvio.IdentificacaoRps.Serie = serieRps;
                    try
                    {
                        // Convert.ToSByte accepts only whole numbers from -128 to 127; "1" gives
                        // 1, while "abc" or "300" throws. A null tipoRps gives 0 rather than an
                        // exception.
                        consultarNfseRpsEnvio.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This path returns a plain message, not a serialized RetNfseEasy, so
                        // callers see a different format for a bad RPS type than for other errors.
                        // The finally still restores validation.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");

                    // The query is serialized without a signature.
                    string consulta = XmlUtils.Serialize(consultarNfseRpsEnvio);

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (JoaoPessoaPBV20) ws.ConsultarNfsePorRpsV2().");

                    NfseWSService nfsews_server = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                    nfsews_server.ClientCertificates.Add(certificado);

                    // The raw service response is logged and returned unchanged.
                    string consultarNfsePorRpsResposta = nfsews_server.ConsultarNfsePorRps(GerarCabecalho(), consulta);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRpsV2(): {0}{1}", Environment.NewLine, consultarNfsePorRpsResposta));

                    return consultarNfsePorRpsResposta;
                }
                catch (Exception eConsultarNfsePorRps)
                {
                    // Any other failure is returned as code -1033 with the exception's message and
                    // stack trace.
                    string msgErro = MessageUtils.ExtractMessageAndStackTrace(eConsultarNfsePorRps);

                    ProjetoBase.Log.Error("Erro em ConsultarNfsePorRpsV2", eConsultarNfsePorRps);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", msgErro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Cancels one NFS-e: builds the CancelarNfseEnvio request, signs its Pedido element with
        /// the certificate and sends it to CancelarNfse. Unlike the queries, the request is built
        /// and serialized before the certificate is loaded.
        /// </summary>
        internal override string CancelarNfseV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseV2"))
            {
                ProjetoBase.Log.Debug(String.Format("Entrando no método JoaoPessoaPBV20.CancelarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    // The override is set first so that the finally restores it even when building
                    // or signing the request fails.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    CancelarNfseEnvio cancNfseEnvio = new CancelarNfseEnvio();
                    cancNfseEnvio.Pedido = new tcPedidoCancelamento();
                    cancNfseEnvio.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    cancNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                    cancNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
                    cancNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = cnpj;
                    // Same CPF/CNPJ rule as in the queries: formatting is removed before counting,
                    // more than 11 digits means Cnpj.
                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        cancNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        cancNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                    cancNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    cancNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The municipality code must be numeric after trimming; " 2507507 " style
                    // padding is tolerated, but a non-numeric or null code throws and is returned
                    // as -1036.
                    cancNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());
                    // The cancellation code is optional; when empty the CodigoCancelamento
                    // property is left untouched, and when present it is converted by
                    // ConvertUtils.GetUltimoSbyte.
                    if (!String.IsNullOrEmpty(codCancelamento))
                        cancNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento = ConvertUtils.GetUltimoSbyte(codCancelamento);
                    // The Id is "Canc_" + cnpj + NFS-e number + time of day. With cnpj
                    // "12345678000190", number "15" and a time of 14:05:09.123 it becomes
                    // "Canc_1234567800019015-14h05m9s123ms"; the single 's' format gives seconds
                    // without a leading zero.
                    string idCanc = String.Format("Canc_{0}{1}{2}", cnpj, numNFSe, (DateTime.Now.ToString("-HH'h'mm'm's's'fff'ms'")));
                    // The Id is set on InfPedidoCancelamento before serialization, so it is part
                    // of the XML that the signature step then signs.
                    cancNfseEnvio.Pedido.InfPedidoCancelamento.Id = idCanc;
                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // Serialized before the certificate is checked; a certificate problem
                    // therefore still returns the fixed -1058/-1059/-1060 replies, but only after
                    // this work is done.
                    string cancNfse = XmlUtils.Serialize(cancNfseEnvio);

                    CertificadoUtils.SituacaoCertificado situacaocertf;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                        !String.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacaocertf);
                    // Same certificate state handling as in the queries.
                    switch (situacaocertf)
                    {
                        case CertificadoUtils.SituacaoCertificado.Off_Line:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Invalido:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                    }

                    // The serialized request is turned into UTF-8 bytes so the signing helper can
                    // load it from a stream.
                    MemoryStream memStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(cancNfse));

                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                    // AssinaLote signs the element found at the path "CancelarNfseEnvio/Pedido"
                    // and returns a new stream that replaces memStream.
                    memStream = AssinaDocs.AssinaLote(memStream, "CancelarNfseEnvio/Pedido", certificado);

                    // The signed XML is read back as text; this string, not the unsigned cancNfse,
                    // is what the service receives.
                    string cancelarNfseTextoAssinado = XmlUtils.MsToString(memStream);
                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(cancelarNfseTextoAssinado)));

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (JoaoPessoaPBV20) ws.CancelarNfseV2().");

                    NfseWSService nfsews_server = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                    nfsews_server.ClientCertificates.Add(certificado);

                    // Sends header and signed request; the service reply is returned unchanged.
                    string cancContent = nfsews_server.CancelarNfse(GerarCabecalho(), cancelarNfseTextoAssinado);
                    ProjetoBase.Log.Debug(string.Format("Retorno do CancelarNfseV2(): {0}{1}", Environment.NewLine, cancContent));
                    return cancContent;
                }
                catch (Exception eCancelarNfseV2)
                {
                    // Failures in building, signing or sending the cancellation become code -1036.
                    string msgErro = MessageUtils.ExtractMessageAndStackTrace(eCancelarNfseV2);
                    ProjetoBase.Log.Error("Erro em CancelarNfseV2().", eCancelarNfseV2);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", msgErro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restores validation on every exit of the cancellation.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #region Métodos Auxiliares

        /// <summary>
        /// Shared sender for lots from both the TXT and the XML entry points: loads the
        /// certificate, signs each RPS and then the lot, calls RecepcionarLoteRpsSincrono and
        /// returns the raw reply.
        /// </summary>
        private static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2"))
            {

                ProjetoBase.Log.Debug(String.Format("Entrando no método JoaoPessoaPBV20.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    // The override is set before the certificate and signing steps so the finally
                    // pairs with it on every exit.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    #region CARREGAR CERTIFICADO

                    CertificadoUtils.SituacaoCertificado situacaocertf;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                        !String.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacaocertf);
                    // An unusable certificate stops the send before any signing, with -1058, -1059
                    // or -1060.
                    switch (situacaocertf)
                    {
                        case CertificadoUtils.SituacaoCertificado.Off_Line:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Invalido:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                    }

                    ProjetoBase.Log.Debug("Certificado carregado.");

                    #endregion CARREGAR CERTIFICADO

                    #region ASSINAR

                    // The lot XML is loaded from its UTF-8 bytes; this stream is replaced by each
                    // signing step.
                    MemoryStream ms =
                        new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    const string signaturelocation1 = "ListaRps";
                    const string signaturelocation2 = "Rps";
                    // Signs every "Rps" element under "ListaRps" with the certificate. These
                    // signatures must be added first: the lot signature below is then computed
                    // over XML that already contains them, while adding them afterwards would
                    // alter the content the lot signature covers.
                    ms = AssinaDocs.AssinaListaRps(ms, signaturelocation1, signaturelocation2, certificado);

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    const string signaturelocationLote = "EnviarLoteRpsSincronoEnvio";
                    // Signs the "EnviarLoteRpsSincronoEnvio" element and reads the result back as
                    // text in one step; this string is what gets logged and sent.
                    string loteRpsTextoAssinado =
                        XmlUtils.MsToString(AssinaDocs.AssinaLote(ms, signaturelocationLote, certificado));

                    ProjetoBase.Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}",
                                              Environment.NewLine, FormatarUtils.GetFormatXml(loteRpsTextoAssinado)));

                    #endregion ASSINAR

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (JoaoPessoaPBV20) ws.RecepcionarLoteRpsTxtV2().");
                    
                    
                    // The certificate used for signing is also attached as the TLS client
                    // certificate.
                    NfseWSService nfsews_server = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                    nfsews_server.ClientCertificates.Add(certificado);

                    // Synchronous reception: the reply is returned unchanged to the caller.
                    string recepcionarLoteRpsV2Content =
                        nfsews_server.RecepcionarLoteRpsSincrono(GerarCabecalho(), loteRpsTextoAssinado);
                    ProjetoBase.Log.Debug(string.Format("Retorno do RecepcionarLoteRpsTxtV2(): {0}{1}",
                                              Environment.NewLine, recepcionarLoteRpsV2Content));
                    return (recepcionarLoteRpsV2Content);

                }
                catch (Exception eRecepcionarLoteRpsTxtV2)
                {
                    // Any failure in loading, signing or sending becomes code -1037 with message
                    // and stack trace.
                    string msgErro = MessageUtils.ExtractMessageAndStackTrace(eRecepcionarLoteRpsTxtV2);

                    ProjetoBase.Log.Error("Erro em RecepcionarLoteRpsTxtV20().", eRecepcionarLoteRpsTxtV2);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msgErro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restores validation on every exit, including the early certificate returns.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Shared sender for single-RPS generation from both entry points: loads the certificate,
        /// sends the XML as received to GerarNfse and returns the reply. No signing is done in this
        /// method.
        /// </summary>
        private static string InternalGerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalGerarNfseV2"))
            {
                #region Validação também Assinatura
                ProjetoBase.Log.Debug(String.Format("Entrando no método JoaoPessoaPBV20.InternalGerarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));


                try
                {
                    // Set before the certificate is loaded so every return path passes through the
                    // restoring finally.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    #region CARREGAR CERTIFICADO

                    CertificadoUtils.SituacaoCertificado situacaocertf;
                    X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                        !String.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacaocertf);
                    // An unusable certificate stops the send with -1058, -1059 or -1060 before any
                    // service call.
                    switch (situacaocertf)
                    {
                        case CertificadoUtils.SituacaoCertificado.Off_Line:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Invalido:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|")
                                    .SerializeToXml();
                    }
                    #endregion CARREGAR CERTIFICADO

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (JoaoPessoaPBV20) GerarNfseV2.");
                    ProjetoBase.Log.Debug(string.Format("Cabeçalho e Documento XML do pedido de Cancelamento Sem Assinatura:{0}Cabeçalho/GerarNfseV2:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(conteudoRpsXml)));

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (JoaoPessoaPBV20) ws.GerarNfse().");

                    // The certificate is attached only as the TLS client certificate here, since
                    // the XML is not signed in this method.
                    NfseWSService nfsews_server = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                    nfsews_server.ClientCertificates.Add(certificado);

                    // The header and the unchanged RPS XML are sent; the reply is logged and
                    // returned as is.
                    string gerarNfseContent = nfsews_server.GerarNfse(GerarCabecalho(), conteudoRpsXml);
                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.GerarNfse(): {0}{1}",
                                              Environment.NewLine, gerarNfseContent));

                    return (gerarNfseContent);


                }
                catch (Exception eGerarNfseV2)
                {
                    // Any failure in this method becomes code -1053 with message and stack trace.
                    string msgErro = MessageUtils.ExtractMessageAndStackTrace(eGerarNfseV2);

                    ProjetoBase.Log.Error("Erro em InternalGerarNfseV2().", eGerarNfseV2);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|", msgErro);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Restores validation on every exit from generation.
                    EasySslValidator.RestoreValidation();
                }
                #endregion Validação também Assinatura
            }
        }

        /// <summary>
        /// Maps an Abrasf TXT lot into the service's EnviarLoteRpsSincronoEnvio tree, one
        /// tcDeclaracaoPrestacaoServico per RPS in list order. Parse errors are thrown to the
        /// caller, and posicaoCodigo is written before each risky conversion so the caller can
        /// report the field that failed.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {

            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");



            posicaoCodigo = "Inicia loop";
            // The array is sized to the list count and filled by index in foreach order, so its
            // length always equals the QuantidadeRps set at the end.
            var listaRps = new tcDeclaracaoPrestacaoServico[loteRpsAbrasf.ListaRps.Count];
            int i = 0;
            foreach (var rps in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (i + 1) + ".");

                var decServico = new tcDeclaracaoPrestacaoServico();
                var infDecServico = new tcInfDeclaracaoPrestacaoServico();
                var infoRps = new tcInfRps();
               

                decServico.InfDeclaracaoPrestacaoServico = infDecServico;

                infDecServico.Rps = infoRps;
                infoRps.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = rps.Num,
                    Serie = rps.Serie,
                    Tipo = ConvertUtils.GetSbyte(rps.Tipo)
                };

                // Without an explicit Id the RPS Id is built as "Rps" + number + series + type;
                // number "10", series "A" and type "1" give "Rps10A1".
                if (!String.IsNullOrEmpty(rps.IdRps))
                    infoRps.Id = rps.IdRps;
                else
                    infoRps.Id = "Rps" + rps.Num + rps.Serie + rps.Tipo;

                posicaoCodigo = "DataEmissao";
                // DateTime.Parse uses the current thread culture; an empty or unreadable date
                // throws and is reported as "DataEmissao".
                infoRps.DataEmissao = DateTime.Parse(rps.DataEmissao);


                posicaoCodigo = "Status";
                infoRps.Status = ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RegimeEspecialTributacao";
                // Empty and "0" both leave the special regime out. The ...Specified flags follow
                // the XmlSerializer convention: an optional value type is written only when its
                // flag is true.
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao) && rps.RegimeEspecialTributacao != "0")
                {
                    infDecServico.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    infDecServico.RegimeEspecialTributacaoSpecified = true;
                }

                string opSN = rps.OptanteSimplesNacional;
                // "S" or "1" gives 1; anything else, including "N", "2", an empty value or a
                // lowercase "s", gives 2.
                infDecServico.OptanteSimplesNacional = (sbyte)((opSN == "S" || opSN == "1") ? 1 : 2);

                string inCult = rps.IncentivadorCultural;
                // Same S/1 rule as above, applied to the cultural incentive field and stored in
                // IncentivoFiscal.
                infDecServico.IncentivoFiscal = (sbyte)((inCult == "S" || inCult == "1") ? 1 : 2);

                posicaoCodigo = "CompetenciaV2";
                // Whitespace-only competence is skipped here, while the other optional fields only
                // skip null or empty values.
                if (!string.IsNullOrWhiteSpace(rps.CompetenciaV2))
                    infDecServico.Competencia = DateTime.Parse(rps.CompetenciaV2);
                posicaoCodigo = "RpsSubstituida";
                // The substituted RPS is added only when its number is present; series and type
                // are taken as given.
                if (!string.IsNullOrEmpty(rps.NumSubst))
                {
                    infoRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rps.NumSubst,
                        Serie = rps.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubst)
                    };
                }

                // Servico and its Valores are always created, so the service section exists even
                // when every value field is empty.
                infDecServico.Servico = new tcDadosServico();
                infDecServico.Servico.Valores = new tcValoresDeclaracaoServico();



                posicaoCodigo = "Valor Serviços";
                // The service value has no Specified flag; when empty it keeps the decimal default
                // of 0.
                if (!String.IsNullOrEmpty(rps.ValorServicos))
                    infDecServico.Servico.Valores.ValorServicos = decimal.Parse(rps.ValorServicos);

                // Each optional amount below follows the same pattern: set the step text, parse
                // with the thread culture, then set the Specified flag so the element is emitted.
                // An unparsable amount throws with that step text recorded.
                if (!String.IsNullOrEmpty(rps.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infDecServico.Servico.Valores.ValorDeducoes = decimal.Parse(rps.ValorDeducoes);
                    infDecServico.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infDecServico.Servico.Valores.ValorPis = decimal.Parse(rps.ValorPis);
                    infDecServico.Servico.Valores.ValorPisSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infDecServico.Servico.Valores.ValorCofins = decimal.Parse(rps.ValorCofins);
                    infDecServico.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infDecServico.Servico.Valores.ValorInss = decimal.Parse(rps.ValorInss);
                    infDecServico.Servico.Valores.ValorInssSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infDecServico.Servico.Valores.ValorIr = decimal.Parse(rps.ValorIr);
                    infDecServico.Servico.Valores.ValorIrSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infDecServico.Servico.Valores.ValorCsll = decimal.Parse(rps.ValorCsll);
                    infDecServico.Servico.Valores.ValorCsllSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infDecServico.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.OutrasRetencoes);
                    infDecServico.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                // The step text documents the expected format d.dd, for example "2.00"; the value
                // is parsed as an ordinary decimal with no rounding or range check.
                if (!String.IsNullOrEmpty(rps.Aliquota))
                {
                    posicaoCodigo = "Aliquota - Grupo G01: digito formato d.dd";
                    infDecServico.Servico.Valores.Aliquota = decimal.Parse(rps.Aliquota);
                    infDecServico.Servico.Valores.AliquotaSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.ValorIss))
                {
                    posicaoCodigo = "Valor ISS - Grupo G01";
                    infDecServico.Servico.Valores.ValorIss = decimal.Parse(rps.ValorIss);
                    infDecServico.Servico.Valores.ValorIssSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado - Grupo G01";
                    infDecServico.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.DescontoCondicionado);
                    infDecServico.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado - Grupo G01";
                    infDecServico.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.DescontoIncondicionado);
                    infDecServico.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                posicaoCodigo = "Iss Retido - Grupo G01: 1(sim) ou 2(nao)";
                // ISS retention is mandatory: sbyte.Parse throws on null, empty, non-numeric or
                // out-of-range text, and the failure is reported with this step text.
                infDecServico.Servico.IssRetido = sbyte.Parse(rps.IssRetido);

                posicaoCodigo = "Item Lista Serviço  - Grupo G";
                if (!String.IsNullOrEmpty(rps.ItemListaServico))
                    infDecServico.Servico.ItemListaServico = rps.ItemListaServico;

                posicaoCodigo = "Responsável Retenção - Grupo G01";
                // The retention responsible value is emitted only when present, converted through
                // ConvertUtils.GetSbyte.
                if (!String.IsNullOrEmpty(rps.ResponsavelRetencaoV2))
                {
                    posicaoCodigo = "Responsável retenção - Grupo G01 - RESPONSAVELRETENCAOV2";
                    infDecServico.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rps.ResponsavelRetencaoV2);
                    infDecServico.Servico.ResponsavelRetencaoSpecified = true;
                }

                posicaoCodigo = "Código Cnae- Grupo G";
                if (!String.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE - Grupo G";
                    // Convert.ToInt32 accepts only whole numbers within the Int32 range; anything
                    // else throws under the CNAE step text.
                    infDecServico.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    infDecServico.Servico.CodigoCnaeSpecified = true;
                }

                posicaoCodigo = "Código Tributação Município - Grupo G";
                if (!String.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    infDecServico.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;

                posicaoCodigo = "Discriminação - Grupo G";
                if (!String.IsNullOrEmpty(rps.Discriminacao))
                    infDecServico.Servico.Discriminacao = rps.Discriminacao;

                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município - Grupo G";
                    // The service municipality code has no Specified flag; it is parsed only when
                    // present and otherwise keeps its default.
                    infDecServico.Servico.CodigoMunicipio = Int32.Parse(rps.CodigoMunicipio);
                }

                posicaoCodigo = "Código País - Grupo G";
                if (!String.IsNullOrEmpty(rps.CodigoPaisV2))
                    infDecServico.Servico.CodigoPais = rps.CodigoPaisV2;

                posicaoCodigo = "Exigibilidade ISS - Grupo G01";
                // Exigibility is mandatory like ISS retention; a missing or non-numeric value
                // throws here.
                infDecServico.Servico.ExigibilidadeISS = sbyte.Parse(rps.ExigibilidadeISSV2);

                posicaoCodigo = "Município Incidência";
                if (!String.IsNullOrEmpty(rps.MunicipioIncidenciaV2))
                {
                    posicaoCodigo = "Município Incidência - Grupo G";
                    // The incidence municipality is emitted only when given, as an Int32 with its
                    // Specified flag.
                    infDecServico.Servico.MunicipioIncidencia = Convert.ToInt32(rps.MunicipioIncidenciaV2);
                    infDecServico.Servico.MunicipioIncidenciaSpecified = true;
                }

                posicaoCodigo = "Número Processo - Grupo G";
                if (!String.IsNullOrEmpty(rps.NumeroProcessoV2))
                    infDecServico.Servico.NumeroProcesso = rps.NumeroProcessoV2;

                posicaoCodigo = "Dados do prestador";
                // The provider comes from the lot header, so every RPS in the lot carries the same
                // provider identification.
                infDecServico.Prestador = new tcIdentificacaoPrestador();
                infDecServico.Prestador.CpfCnpj = new tcCpfCnpj
                {
                    Item = loteRpsAbrasf.CpfCnpjPrestador,
                    ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                };
                infDecServico.Prestador.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;

                // The tomador element is always created, even when none of its fields is filled in
                // the TXT.
                infDecServico.Tomador = new tcDadosTomador();

                posicaoCodigo = "Razão Social Tomador";
                if (!string.IsNullOrEmpty(rps.RazaoSocialTomador))
                    infDecServico.Tomador.RazaoSocial = rps.RazaoSocialTomador;

                // IdentificacaoTomador is created only when a CPF/CNPJ or a municipal registration
                // exists, and each of the two is copied only when present.
                if (!string.IsNullOrEmpty(rps.CpfCnpjTomador) || (!string.IsNullOrEmpty(rps.InscricaoTomador)))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infDecServico.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rps.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infDecServico.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.CpfCnpjTomador,
                            ItemElementName =
                                rps.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }

                    posicaoCodigo = "Inscrição tomador";
                    if (!string.IsNullOrEmpty(rps.InscricaoTomador))
                        infDecServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.InscricaoTomador;

                }

                // The address block depends only on the street; number is copied even when empty,
                // and UF is always assigned once the block exists.
                if (!string.IsNullOrEmpty(rps.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infDecServico.Tomador.Endereco = new tcEndereco { Endereco = rps.EnderecoTomador, Numero = rps.NumeroEnderecoTomador };

                    if (!string.IsNullOrEmpty(rps.ComplementoTomador))
                        infDecServico.Tomador.Endereco.Complemento = rps.ComplementoTomador;

                    if (!string.IsNullOrEmpty(rps.BairroTomador))
                        infDecServico.Tomador.Endereco.Bairro = rps.BairroTomador;

                    if (!string.IsNullOrEmpty(rps.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        // Int32.Parse throws on a non-numeric code, reported as "Código do
                        // município do Tomador".
                        infDecServico.Tomador.Endereco.CodigoMunicipio =
                            Int32.Parse(rps.CodigoMunicipioTomador);
                        infDecServico.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infDecServico.Tomador.Endereco.Uf = rps.UfTomador;

                    posicaoCodigo = "´Código país tomador";
                    if (!string.IsNullOrEmpty(rps.CodigoPaisTomadorV2))
                        infDecServico.Tomador.Endereco.CodigoPais = rps.CodigoPaisTomadorV2;


                    posicaoCodigo = "CEP tomador";
                    if (!String.IsNullOrEmpty(rps.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infDecServico.Tomador.Endereco.Cep = rps.CepTomador;
                    }

                }

                posicaoCodigo = "Contato tomador";
                // The contact block is created only when an email or a phone exists, and each is
                // copied only when present.
                if (!string.IsNullOrEmpty(rps.EmailTomador) || !string.IsNullOrEmpty(rps.TelefoneTomador))
                {
                    infDecServico.Tomador.Contato = new tcContato();

                    if (!String.IsNullOrEmpty(rps.EmailTomador))
                        infDecServico.Tomador.Contato.Email = rps.EmailTomador;
                    if (!String.IsNullOrEmpty(rps.TelefoneTomador))
                        infDecServico.Tomador.Contato.Telefone = rps.TelefoneTomador;

                }
                posicaoCodigo = "Dados intermediário";
                // The intermediary block is created when any of name, registration or CPF/CNPJ is
                // present; its identification element is then always created even if only the name
                // was given.
                if ((!String.IsNullOrEmpty(rps.RazaoSocialIntermediario) ||
                        !String.IsNullOrEmpty(rps.InscricaoIntermediario)) || !String.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infDecServico.Intermediario = new tcDadosIntermediario();

                    if (!String.IsNullOrEmpty(rps.RazaoSocialIntermediario))
                        infDecServico.Intermediario.RazaoSocial = rps.RazaoSocialIntermediario;

                    infDecServico.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!String.IsNullOrEmpty(rps.InscricaoIntermediario))
                        infDecServico.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rps.InscricaoIntermediario;

                    if (!String.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infDecServico.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.CpfCnpjIntermediario,
                            ItemElementName =
                                rps.CpfCnpjIntermediario.Length > 11
                                    ? ItemChoiceType.Cnpj
                                    : ItemChoiceType.Cpf
                        };
                    }
                }


                posicaoCodigo = "Dados obra";
                // Construction data is added only when a work code exists; the ART value is copied
                // as given, even when empty.
                if (!String.IsNullOrEmpty(rps.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infDecServico.ConstrucaoCivil = new tcDadosConstrucaoCivil { Art = rps.CCArt, CodigoObra = rps.CCCodigoObra };
                }

                listaRps[i] = decServico;
                ++i;
            }


            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");


            posicaoCodigo = "Informações Prestador";
            // After the loop, the lot wrapper is built with the provider identification, lot
            // number and the filled RPS array.
            var envioLoteRps = new EnviarLoteRpsSincronoEnvio();
            var infoLote = new tcLoteRps();
            envioLoteRps.LoteRps = infoLote;
            infoLote.CpfCnpj = new tcCpfCnpj
            {
                Item = loteRpsAbrasf.CpfCnpjPrestador,
                ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
            };
            infoLote.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            infoLote.NumeroLote = loteRpsAbrasf.NumLote;
            // Without an explicit lot Id, one is built by concatenation: "12345678000190",
            // "998877" and lot number "5" give "Lote123456780001909988775".
            if (!String.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                infoLote.Id = loteRpsAbrasf.IdLote;
            else
                infoLote.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador +
                               loteRpsAbrasf.NumLote;

            // The version comes from VersaoSchema, so every lot built here carries "2.02".
            infoLote.versao = VersaoSchema; // Versão Parametrizada

            // Count and array always agree because the array was sized from the same list.
            infoLote.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            infoLote.ListaRps = listaRps;

            return envioLoteRps;
        }

        /// <summary>
        /// Maps a generic ("GN") TXT lot into the same EnviarLoteRpsSincronoEnvio tree as
        /// InicializarAbrasf, with the same rules but different source names: values, tomador and
        /// intermediary come from nested objects, and the provider comes from the lot's remetente
        /// fields.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {

            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");



            posicaoCodigo = "Inicia loop";
            // Sized from the generic lot's list and filled by index, matching QuantidadeRps below.
            var listaRps = new tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];
            int i = 0;
            foreach (var rps in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug("Criando registro do RPS n. " + (i + 1) + ".");

                var decServico = new tcDeclaracaoPrestacaoServico();
                var infDecServico = new tcInfDeclaracaoPrestacaoServico();
                var infoRps = new tcInfRps();


                decServico.InfDeclaracaoPrestacaoServico = infDecServico;

                infDecServico.Rps = infoRps;
                infoRps.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = rps.Numero,
                    Serie = rps.Serie,
                    Tipo = ConvertUtils.GetSbyte(rps.Tipo)
                };

                // Same Id fallback as the Abrasf mapping: "Rps" + number + series + type.
                if (!String.IsNullOrEmpty(rps.Id))
                    infoRps.Id = rps.Id;
                else
                    infoRps.Id = "Rps" + rps.Numero + rps.Serie + rps.Tipo;

                posicaoCodigo = "DataEmissao";
                // Parsed with the current thread culture; a bad date throws with the step text
                // "DataEmissao".
                infoRps.DataEmissao = DateTime.Parse(rps.DataEmissao);


                posicaoCodigo = "Status";
                infoRps.Status = ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RegimeEspecialTributacao";
                // Empty or "0" leaves the special regime out; any other value must fit in an
                // sbyte.
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao) && rps.RegimeEspecialTributacao != "0")
                {
                    infDecServico.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    infDecServico.RegimeEspecialTributacaoSpecified = true;
                }

                string opSN = rps.OptanteSimplesNacional;
                // "S" or "1" gives 1, every other value gives 2.
                infDecServico.OptanteSimplesNacional = (sbyte)((opSN == "S" || opSN == "1") ? 1 : 2);

                string inCult = rps.IncentivadorCulturalFiscal;
                // The generic layout supplies the incentive from IncentivadorCulturalFiscal, with
                // the same S/1 rule.
                infDecServico.IncentivoFiscal = (sbyte)((inCult == "S" || inCult == "1") ? 1 : 2);

                posicaoCodigo = "CompetenciaV2";
                // Whitespace-only competence dates are skipped, as in the Abrasf mapping.
                if (!string.IsNullOrWhiteSpace(rps.DataCompetencia))
                    infDecServico.Competencia = DateTime.Parse(rps.DataCompetencia);
                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    infoRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rps.NumSubstituido,
                        Serie = rps.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubstituido)
                    };
                }

                infDecServico.Servico = new tcDadosServico();
                infDecServico.Servico.Valores = new tcValoresDeclaracaoServico();



                // The step text is set before rps.Valores is read, so a lot whose RPS has no
                // Valores object fails with "Valor Serviços" as the reported step.
                posicaoCodigo = "Valor Serviços";
                if (!String.IsNullOrEmpty(rps.Valores.ValorServicos))
                    infDecServico.Servico.Valores.ValorServicos = decimal.Parse(rps.Valores.ValorServicos);

                // As in the Abrasf mapping, each optional amount is parsed only when present and
                // then marked Specified so the serializer writes it.
                if (!String.IsNullOrEmpty(rps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infDecServico.Servico.Valores.ValorDeducoes = decimal.Parse(rps.Valores.ValorDeducoes);
                    infDecServico.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infDecServico.Servico.Valores.ValorPis = decimal.Parse(rps.Valores.ValorPis);
                    infDecServico.Servico.Valores.ValorPisSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infDecServico.Servico.Valores.ValorCofins = decimal.Parse(rps.Valores.ValorCofins);
                    infDecServico.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infDecServico.Servico.Valores.ValorInss = decimal.Parse(rps.Valores.ValorInss);
                    infDecServico.Servico.Valores.ValorInssSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infDecServico.Servico.Valores.ValorIr = decimal.Parse(rps.Valores.ValorIr);
                    infDecServico.Servico.Valores.ValorIrSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infDecServico.Servico.Valores.ValorCsll = decimal.Parse(rps.Valores.ValorCsll);
                    infDecServico.Servico.Valores.ValorCsllSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infDecServico.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.Valores.OutrasRetencoes);
                    infDecServico.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota - Grupo G01: digito formato d.dd";
                    infDecServico.Servico.Valores.Aliquota = decimal.Parse(rps.Valores.Aliquota);
                    infDecServico.Servico.Valores.AliquotaSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS - Grupo G01";
                    infDecServico.Servico.Valores.ValorIss = decimal.Parse(rps.Valores.ValorIss);
                    infDecServico.Servico.Valores.ValorIssSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado - Grupo G01";
                    infDecServico.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.Valores.DescontoCondicionado);
                    infDecServico.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!String.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado - Grupo G01";
                    infDecServico.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.Valores.DescontoIncondicionado);
                    infDecServico.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                posicaoCodigo = "Iss Retido - Grupo G01: 1(sim) ou 2(nao)";
                // Mandatory: a missing or non-numeric value throws and is reported with this step
                // text.
                infDecServico.Servico.IssRetido = sbyte.Parse(rps.IssRetido);

                posicaoCodigo = "Item Lista Serviço  - Grupo G";
                if (!String.IsNullOrEmpty(rps.ItemListaServico))
                    infDecServico.Servico.ItemListaServico = rps.ItemListaServico;

                posicaoCodigo = "Responsável Retenção - Grupo G01";
                if (!String.IsNullOrEmpty(rps.ResponsavelRetencao))
                {
                    posicaoCodigo = "Responsável retenção - Grupo G01 - RESPONSAVELRETENCAOV2";
                    // Converted through ConvertUtils.GetSbyte and emitted only when present.
                    infDecServico.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rps.ResponsavelRetencao);
                    infDecServico.Servico.ResponsavelRetencaoSpecified = true;
                }

                posicaoCodigo = "Código Cnae- Grupo G";
                if (!String.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE - Grupo G";
                    infDecServico.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    infDecServico.Servico.CodigoCnaeSpecified = true;
                }

                posicaoCodigo = "Código Tributação Município - Grupo G";
                if (!String.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    infDecServico.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;

                posicaoCodigo = "Discriminação - Grupo G";
                if (!String.IsNullOrEmpty(rps.Discriminacao))
                    infDecServico.Servico.Discriminacao = rps.Discriminacao;

                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município - Grupo G";
                    infDecServico.Servico.CodigoMunicipio = Int32.Parse(rps.CodigoMunicipio);
                }

                posicaoCodigo = "Código País - Grupo G";
                if (!String.IsNullOrEmpty(rps.CodigoPais))
                    infDecServico.Servico.CodigoPais = rps.CodigoPais;

                posicaoCodigo = "Exigibilidade ISS - Grupo G01";
                // The generic layout takes exigibility from NaturezaOperacaoExigibilidadeIss; it
                // is mandatory and must parse as an sbyte.
                infDecServico.Servico.ExigibilidadeISS = sbyte.Parse(rps.NaturezaOperacaoExigibilidadeIss);

                posicaoCodigo = "Município Incidência";
                if (!String.IsNullOrEmpty(rps.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência - Grupo G";
                    infDecServico.Servico.MunicipioIncidencia = Convert.ToInt32(rps.MunicipioIncidencia);
                    infDecServico.Servico.MunicipioIncidenciaSpecified = true;
                }

                posicaoCodigo = "Número Processo - Grupo G";
                if (!String.IsNullOrEmpty(rps.NumeroProcesso))
                    infDecServico.Servico.NumeroProcesso = rps.NumeroProcesso;

                posicaoCodigo = "Dados do prestador";
                infDecServico.Prestador = new tcIdentificacaoPrestador();
                // The remetente CPF/CNPJ of the lot is used as provider for every RPS; a null
                // value fails at its Length under "Dados do prestador".
                var cpfCnpjRemetente = loteRps.CpfCnpjRemetente;
                infDecServico.Prestador.CpfCnpj = new tcCpfCnpj
                {
                    Item = cpfCnpjRemetente,
                    ItemElementName = cpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                };
                infDecServico.Prestador.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;

                infDecServico.Tomador = new tcDadosTomador();

                posicaoCodigo = "Razão Social Tomador";
                // The step text is set before rps.Tomador is read, so a missing Tomador object is
                // reported as "Razão Social Tomador".
                if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
                    infDecServico.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;

                // Identification is created only when CPF/CNPJ or municipal registration is
                // present, using the raw string length to choose Cpf or Cnpj.
                if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) || (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador)))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infDecServico.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infDecServico.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.Tomador.CpfCnpjTomador,
                            ItemElementName =
                                rps.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                        };
                    }

                    posicaoCodigo = "Inscrição tomador";
                    if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                        infDecServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;

                }

                // The address block depends only on the street; number and UF are copied as given
                // once it exists.
                if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infDecServico.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = rps.Tomador.EnderecoTomador,
                        Numero = rps.Tomador.NumeroEnderecoTomador
                    };

                    if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
                        infDecServico.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador))
                        infDecServico.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        // A non-numeric tomador municipality code throws under its own step text.
                        infDecServico.Tomador.Endereco.CodigoMunicipio =
                            Int32.Parse(rps.Tomador.CodigoMunicipioTomador);
                        infDecServico.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    infDecServico.Tomador.Endereco.Uf = rps.Tomador.UfTomador;

                    posicaoCodigo = "´Código país tomador";
                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoPaisTomador))
                        infDecServico.Tomador.Endereco.CodigoPais = rps.Tomador.CodigoPaisTomador;


                    posicaoCodigo = "CEP tomador";
                    if (!String.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infDecServico.Tomador.Endereco.Cep = rps.Tomador.CepTomador;
                    }

                }

                posicaoCodigo = "Contato tomador";
                // The generic layout supplies the full phone number; contact is added only when
                // email or phone exists.
                if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) || !string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                {
                    infDecServico.Tomador.Contato = new tcContato();

                    if (!String.IsNullOrEmpty(rps.Tomador.EmailTomador))
                        infDecServico.Tomador.Contato.Email = rps.Tomador.EmailTomador;
                    if (!String.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                        infDecServico.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;

                }
                posicaoCodigo = "Dados intermediário";
                // A missing Intermediario object throws here and is reported as "Dados
                // intermediário".
                if ((!String.IsNullOrEmpty(rps.Intermediario.RazaoSocial) ||
                        !String.IsNullOrEmpty(rps.Intermediario.Inscricao)) || !String.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infDecServico.Intermediario = new tcDadosIntermediario();

                    if (!String.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
                        infDecServico.Intermediario.RazaoSocial = rps.Intermediario.RazaoSocial;

                    infDecServico.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!String.IsNullOrEmpty(rps.Intermediario.Inscricao))
                        infDecServico.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rps.Intermediario.Inscricao;

                    if (!String.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infDecServico.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.Intermediario.CpfCnpj,
                            ItemElementName =
                                rps.Intermediario.CpfCnpj.Length > 11
                                    ? ItemChoiceType.Cnpj
                                    : ItemChoiceType.Cpf
                        };
                    }
                }


                posicaoCodigo = "Dados obra";
                // Construction data only when a work code exists, as in the Abrasf mapping.
                if (!String.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infDecServico.ConstrucaoCivil = new tcDadosConstrucaoCivil { Art = rps.CcArt, CodigoObra = rps.CcCodigoObra };
                }

                listaRps[i] = decServico;
                ++i;
            }


            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");


            posicaoCodigo = "Informações Prestador";
            // The lot wrapper takes provider data from the remetente fields of the generic lot.
            var envioLoteRps = new EnviarLoteRpsSincronoEnvio();
            var infoLote = new tcLoteRps();
            envioLoteRps.LoteRps = infoLote;
            var cpfCnpj = loteRps.CpfCnpjRemetente;
            infoLote.CpfCnpj = new tcCpfCnpj
            {
                Item = cpfCnpj,
                ItemElementName = cpfCnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
            };
            infoLote.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            infoLote.NumeroLote = loteRps.Numero;
            // Same Id fallback as the Abrasf mapping: "Lote" + CPF/CNPJ + registration + lot
            // number.
            if (!String.IsNullOrEmpty(loteRps.Id))
                infoLote.Id = loteRps.Id;
            else
                infoLote.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente +
                               loteRps.Numero;

            // Same schema version as the Abrasf mapping.
            infoLote.versao = VersaoSchema; // Versão Parametrizada

            infoLote.QuantidadeRps = loteRps.ListaRps.Count;
            infoLote.ListaRps = listaRps;

            return envioLoteRps;
        }
        /// <summary>
        /// Builds the SOAP header sent with every service call in this class, with versao and
        /// versaoDados both "1.02". A new header XML is serialized on each call, so nothing is
        /// cached between requests.
        /// </summary>
        private static string GerarCabecalho()
        {
            var cabec = new cabecalho { versao = "1.02", versaoDados = "1.02" };
            return SharedUtils.XmlUtils.Serialize(cabec);
        }
        #endregion Métodos Auxiliares
    }
}
