/*
 * Sends NFS-e requests to a municipal web service that uses the ABRASF 2.0x layout and returns the
 * service's raw reply as a string. A TXT batch is parsed by TabelaDados into either a generic or
 * an ABRASF model. InicializarGenerico or InicializarAbrasf then maps that model into an
 * EnviarLoteRpsEnvio tree, which is serialized to XML and handed to the Internal* senders. Each
 * network method loads the client certificate, rejects certificates that lack the chain, have
 * expired or are missing, signs the XML where that method needs it, and picks the production or
 * homologation endpoint from the configured Ambiente. Failures become RetNfseEasy messages
 * serialized to XML rather than propagated exceptions. The methods share the thread-static
 * retNfseEasy, the static SetExpect100Continue flag and the validation override, which every
 * network call sets and restores in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Globalization;
using System.ServiceModel;
using System.Threading;
using System.Xml.Serialization;
using log4net;
using SharedUtils;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.wsSemFazOnlineV20;
using System.Web.Services.Protocols;
using System.Net.Security;
using RenriDex.Entidades;
using System.Security.Cryptography.X509Certificates;


namespace RenriDex.SemFazOnlineV20
{
    /// <summary>
    /// Implements the Implementacao contract for this provider. The generic entry points delegate
    /// to the V2 methods, which in turn delegate to the private Internal* senders, so a call to
    /// EnviarLoteGenerico ends up in InternalRecepcionarLoteRpsV2.
    /// </summary>
    class SemFazOnlineV20 : Implementacao
    {
        /// <summary>
        /// Holds the last error or status message built by a method on this thread. It is
        /// [ThreadStatic], so concurrent requests on different threads never overwrite each other's
        /// message, and it starts as null on each new thread. TabelaDados also fills it through an
        /// out argument when parsing fails.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy;
        /// <summary>
        /// Static, so one value is shared by every instance and every thread. Each constructor call
        /// overwrites it, which means the methods always pass the value read by the most recently
        /// constructed instance to EasySslValidator.OverrideValidation.
        /// </summary>
        internal static bool SetExpect100Continue;
        
        /// <summary>
        /// Reads the per-municipality Expect100Continue attribute from the municipality
        /// configuration into the shared static flag and fixes the culture of the constructing
        /// thread. Nothing else is initialized here, so instances hold no per-object state.
        /// </summary>
        public SemFazOnlineV20(string codIbgeMunicipio)
        {
            // The log4net NDC push returns a disposable, and disposing it pops the context again.
            // Nested calls therefore stack their names in log lines, for example "SemFazOnlineV20
            // EnviarLoteGenerico RecepcionarLoteRpsTxtV2", and each name is removed on every exit
            // path.
            using (ThreadContext.Stacks["NDC"].Push("SemFazOnlineV20"))
            {

                // Only the current thread's culture changes. With en-US, the later decimal.Parse
                // and DateTime.Parse calls read "1234.56" as 1234.56, using a dot as the decimal
                // point. Methods that run on a different thread keep that thread's own culture.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                // TryParse accepts "true" or "false" in any letter case. A missing attribute
                // (null), an empty string or any other text makes it return false.
                bool good = Boolean.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100Continue), out SetExpect100Continue);
                if (!good)
                {
                    // TryParse already leaves the out value false on failure. The explicit
                    // assignment keeps the fallback visible next to the error log entry.
                    SetExpect100Continue = false;
                    Log.Error("Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }

            }
        }

        #region Implementação dos métodos da interface

        #region Métodos genéricos

        #region Métodos de  envio Asssincrono

        /// <summary>
        /// The generic send entry point receives TXT content, not XML, so it goes through
        /// RecepcionarLoteRpsTxtV2, which parses, maps and serializes the batch before signing and
        /// sending it.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                Log.Debug(string.Format("Entrando no método SemFazOnlineV20.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                #region 2.18.03.07
                return RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
                #endregion
            }
        }

        #endregion

        #region Métodos de  consulta Sincrona

        /// <summary>
        /// Maps the generic lot query onto ConsultarLoteRpsV2 and passes the protocol returned by
        /// an earlier lot submission. The certificate is loaded there, not here.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                Log.Debug(string.Format("Entrando no método QuatroRSistemasV20.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                #region 2.18.03.07
                return ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
                #endregion
            }
        }

        #endregion 

        #region Métodos de Cancelamento

        /// <summary>
        /// Maps the generic cancellation onto CancelarNfseV2 with the same arguments. The
        /// cancellation code may be empty, in which case that method omits it from the request.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                Log.Debug(string.Format("Entrando no método QuatroRSistemasV20.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                #region 2.18.03.07
                return CancelarNfseV2(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
                #endregion

            }
        }


        #endregion
        #endregion

        #region Métodos para testes de homologação

        /// <summary>
        /// Produz uma string que represente um teste de comunicação.
        /// </summary>
        /// <param name="texto">Texto a ser ecoado.</param>
        /// <returns>Retorna uma string que represente um teste de comunicação.</returns>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            // Makes no network call and loads no certificate. It only echoes the municipality code
            // and text back in a formatted string, so it can check that routing to this class
            // works.
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                Log.Debug(string.Format("Entrando no método QuatroRSistemasV20.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                return string.Format("Método chamado QuatroRSistemasV20.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }
        #endregion

        #region Métodos adicionais/opcionais

        /// <summary>
        /// Returns an empty string whatever xml holds. The xml argument appears only in the error
        /// log text of the catch branch, which would build a -1999 message.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                Log.Debug(string.Format("Entrando no método SemFazOnlineV20.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                try
                {
                    return "";
                }
                catch (Exception exception)
                {
                    Log.Error(string.Format("[SemFazOnlineV20] Erro em ws.ConverterXml2Txt().{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}Codigo Municipio: [{1}], {0}XML Recebido: {2}", Environment.NewLine, codIbgeMunicipio, xml), exception);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", exception.Message);
                    return retNfseEasy.MsgErrToStringTxt();
                }

            }
        }

        #endregion

        #region métodos do 2.02
        /*
         * v2.02
         * layout padrão ABRASF
         *      EnviarLoteRpsEnvio
         *      ConsultarLoteRpsEnvio
         *      ConsultarNfsePorRpsEnvio
         *      CancelarNfseEnvio (v2.02)
        */


        internal override string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            // XML entry point for a lot: it skips TXT parsing and mapping and passes the caller's
            // XML straight to InternalRecepcionarLoteRpsV2, which signs and sends it as given.
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                Log.Debug(string.Format("Entrando no método QuatroRSistemasV20.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}] ",codIbgeMunicipio));

                #region 2.18.03.07
                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
                #endregion
            }
        }

        /// <summary>
        /// Layout version written into the versao attribute of every lot that InicializarAbrasf and
        /// InicializarGenerico build. GerarCabecalho writes the same "2.00" literal into the header
        /// separately, so the two values must be kept in step by hand.
        /// </summary>
        internal static string m_versao { get { return "2.00"; } }


        /// <summary>
        /// Turns a TXT batch into signed lot XML and sends it. It detects the layout, lets
        /// TabelaDados validate and parse the text, maps the result into EnviarLoteRpsEnvio,
        /// serializes that to a string and hands it to InternalRecepcionarLoteRpsV2. Validation
        /// failures return TabelaDados' own message. Any exception becomes a -1020 message that
        /// names the last step reached.
        /// </summary>
        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {
                Log.Debug(string.Format("Entrando no método SemFazOnlineV20.RecepcionarLoteRpsTxtV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                // Records the last step or field reached. It is passed as an out argument into the
                // Inicializar methods and they update it as they go. Out parameters write straight
                // to this variable, so when a parse throws midway the catch still sees the field
                // name set just before the failing call.
                string posicaoCodigo = string.Empty;
                try
                {
                    // Placeholders only: the branch that runs replaces one of them through its out
                    // argument, and the ternary below reads only the model matching isGenerico.
                    LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
                    Lote loteRps = new Lote();
                    // A batch whose text starts with "GN" is treated as the generic layout, and
                    // any other text as ABRASF. A null batch throws a NullReferenceException here,
                    // which the catch reports as -1020 with an empty step.
                    bool isGenerico = conteudoLoteTxt.StartsWith("GN");

                    posicaoCodigo = "Iniciando validação de dados.";
                    if (isGenerico)
                    {
                        // GerarGenerico and GerarAbrasf return false when the text does not
                        // validate and put their explanation into retNfseEasy. That explanation is
                        // returned as XML without reaching the certificate or the network.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }

                    // Picks the mapper that matches the layout detected above. Both mappers throw
                    // on the first field that fails to parse and leave posicaoCodigo pointing at
                    // that field.
                    EnviarLoteRpsEnvio parametros = (!isGenerico) ? InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf) : InicializarGenerico(out posicaoCodigo, loteRps);

                    Log.Debug("Inicia serialização do lote.");
                    //Serializa o objeto
                    MemoryStream msXmlEnvLote = XmlUtils.SerializeToXmlStream(parametros);
                    // XmlUtils.SerializeToXmlStream returns a stream, and it is rewound to
                    // position 0 before reading. Without the rewind the StreamReader would start
                    // at the end of the written data and ReadToEnd would return an empty string.
                    msXmlEnvLote.Flush();
                    msXmlEnvLote.Position = 0;
                    var sr = new StreamReader(msXmlEnvLote);
                    var conteudoLoteXml = sr.ReadToEnd();
                    sr.Close();
                    msXmlEnvLote.Close();

                    Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";
                    // Sending happens inside this try, but InternalRecepcionarLoteRpsV2 catches
                    // its own exceptions and returns a -1037 message. This catch therefore sees
                    // mainly parsing, mapping and serialization failures.
                    return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception lastErr)
                {
                    // The message gets the exception text and stack trace plus the step name. For
                    // example, a bad emission date inside the mapper produces "...Erro em
                    // RecepcionarLoteRpsTxtV2: DataEmissao".
                    var errMsg = MessageUtils.ExtractMessageAndStackTrace(lastErr);
                    errMsg += "Erro em RecepcionarLoteRpsTxtV2: " + posicaoCodigo;
                    Log.Error("Erro em ws.RecepcionarLoteRpsTxtV2().", lastErr);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", errMsg);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        #region <a name="Gerar Nfse v2"></a>
        /// <summary>
        /// XML entry point for generating one NFS-e: the caller's GerarNfseEnvio XML goes unchanged
        /// to InternalGerarNfseV2, which sends it without adding a signature.
        /// </summary>
        internal override string GerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseV2"))
            {
                Log.Debug(string.Format("Entrando no método QuatroRSistemasV20.GerarNfseV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                #region 2.18.03.07
                return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senha);
                #endregion
            }
        }
        #endregion

        #region <a name="Gerar Nfse txt v2"></a> 
        /// <summary>
        /// Same parse and map path as RecepcionarLoteRpsTxtV2, but the result is sent as a
        /// single-RPS GerarNfseEnvio through InternalGerarNfseV2 instead of as a lot. The TXT may
        /// describe several RPS, yet only one is sent.
        /// </summary>
        internal override string GerarNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseTxtV2"))
            {
                Log.Debug(string.Format("Entrando no método QuatroRSistemasV20.GerarNfseV2Txt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                string posicaoCodigo = string.Empty;
                try
                {
                    LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
                    Lote loteRps = new Lote();
                    bool isGenerico = conteudoRpsTxt.StartsWith("GN");

                    posicaoCodigo = "Iniciando validação de dados.";
                    if (isGenerico)
                    {
                        if (!TabelaDados.GerarGenerico(conteudoRpsTxt, out loteRps, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoRpsTxt, out loteRpsAbrasf, out retNfseEasy))
                        {
                            return retNfseEasy.SerializeToXml();
                        }
                    }

                    EnviarLoteRpsEnvio parametros = (!isGenerico) ? InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf) : InicializarGenerico(out posicaoCodigo, loteRps);
                    // Wraps only the first RPS of the mapped lot. With three RPS in the text, the
                    // second and third are mapped but never sent. With none, First() throws an
                    // InvalidOperationException and the catch returns -1020 with the step
                    // "Informações Prestador".
                    GerarNfseEnvio parametrosRps = new GerarNfseEnvio
                    {
                        Rps = (parametros.LoteRps.ListaRps.First())
                    };

                    Log.Debug("Inicia serialização do Rps.");
                    //Serializa o objeto
                    MemoryStream msXmlEnvLote = XmlUtils.SerializeToXmlStream(parametrosRps);
                    msXmlEnvLote.Flush();
                    msXmlEnvLote.Position = 0;
                    var sr = new StreamReader(msXmlEnvLote);
                    var conteudoLoteXml = sr.ReadToEnd();
                    sr.Close();
                    msXmlEnvLote.Close();

                    Log.Debug("Executando chamada do método para envio do Rps.");
                    posicaoCodigo = "Executando chamada do método para envio do Rps.";
                    // The XML built here is not signed before sending. InternalGerarNfseV2 uses
                    // the certificate only as a client certificate on the web service call.
                    return InternalGerarNfseV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception lastErr)
                {
                    var errMsg = MessageUtils.ExtractMessageAndStackTrace(lastErr);
                    errMsg += "Erro em GerarNfseTxtV2: " + posicaoCodigo;
                    Log.Error("Erro em (VitoriaESV21) ws.RecepcionarLoteRpsTxtV2().", lastErr);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", errMsg);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }
        #endregion

        /// <summary>
        /// Always answers with message -1038 serialized as XML, whatever the arguments. No
        /// certificate is loaded and no service is called, because this layout only offers the lot
        /// query and the query by RPS.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", "Caso necessite, acione o suporte da Mivilia, Abrasf V2.XX não possui este método, somente ConsultarLoteRps ou ConsultarNfsePorRps");
                return retNfseEasy.SerializeToXml();
            }
        }

        /// <summary>
        /// Queries a previously sent lot by its protocol. The method loads and checks the
        /// certificate, builds and serializes ConsultarLoteRpsEnvio without signing it, and calls
        /// the production service with the certificate attached. In homologation it returns -1051,
        /// because only the production client is used here, and any other Ambiente value returns
        /// -1030.
        /// </summary>
        internal override string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                Log.Debug(string.Format("Entrando no método QuatroRSistemasV20.ConsultarLoteRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                
                try
                {
                    // Each network method sets this override before any work, and the finally
                    // block below calls RestoreValidation. The override is therefore undone on
                    // every exit path, including the early returns for certificate problems and
                    // configuration errors.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    const string posicao = "ConsultarLoteRps";
                    //Carregar o certificado
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    // The third argument is true whenever the X509KeyStorageFlags app setting
                    // holds any non-blank text. GetCertificate reports problems through
                    // situacaoCertificado rather than by throwing, and the switch below turns
                    // those states into messages.
                    var certificadoDigital = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    // Turns the certificate states into fixed replies: -1058 when the chain is
                    // incomplete, -1059 when it has expired and -1060 when it is missing or could
                    // not be loaded. Every other state falls through and the request goes ahead.
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.SemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Inexistente:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        default:
                            break;
                    }

                    ConsultarLoteRpsEnvio parametros = new ConsultarLoteRpsEnvio();
                    parametros.Prestador = new tcIdentificacaoPrestador();
                    parametros.Prestador.CpfCnpj = new tcCpfCnpj();

                    // The identifier is stored as given, with any dots, dashes or slashes. Only
                    // the length test below strips them.
                    parametros.Prestador.CpfCnpj.Item = cnpj; 

                    // The Cpf/Cnpj choice uses the length after removing '.', '-' and '/'. For
                    // example, "12.345.678/0001-90" becomes 14 digits and is treated as a CNPJ,
                    // while "123.456.789-09" becomes 11 digits and is treated as a CPF.
                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        parametros.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        parametros.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;


                    parametros.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    parametros.Protocolo = protocolo;

                    Log.Debug("Serializando o objeto para consulta");
                    string conteudoXml = XmlUtils.Serialize(parametros);

                    Log.Debug("Iniciando chamada ao Web Service (QuatroRSistemasV20) ws.ConsultarLoteRpsV2().");

                    string strRetornoWebService;
                    // Ambiente is trimmed and upper-cased and only its first letter counts.
                    // "producao", " Producao" and "PROD" all select production, "Homologacao"
                    // selects the H branch, and an empty value falls to the final else.
                    if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("P"))
                    {
                        wsQuatroRSistemasV20ConsultarLoteRpsProd.ConsultarLoteRps ws = WsHelper.GetWebService<wsQuatroRSistemasV20ConsultarLoteRpsProd.ConsultarLoteRps>(codIbgeMunicipio, posicao);
                        ws.ClientCertificates.Add(certificadoDigital);
                        strRetornoWebService = ws.Execute(conteudoXml);
                    }
                    else if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("H"))
                    {
                        // Only a production client exists for this query, so homologation returns
                        // -1051 with no call made. The log line reuses the -1030 wording.
                        Log.Error("Erro em (QuatroRSistemasV20) ConsultarLoteRpsV2().MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1051|Método WS não implementado na prefeitura, checar documentação dos métodos implementados para o município e ambiente em questão .|", "Método ConsultarLoteRpsV2 não disponível, verifique o ambiente");
                        return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        Log.Error("Erro em (QuatroRSistemasV20) ws.ConsultarLoteRpsV2().MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|", "Verifique o parâmetro informado, erro em (QuatroRSistemasV20) ws.ConsultarLoteRpsV2().");
                        return retNfseEasy.SerializeToXml();
                    }
                    Log.Debug(string.Format("Retorno do ws.ConsultarLoteRpsV2(): {0}{1}", Environment.NewLine, strRetornoWebService));

                    return strRetornoWebService;
                }
                catch (Exception exception)
                {
                    // Any exception, including a network fault or a SOAP error from the service,
                    // is reported as -1034 with the message and stack trace. The finally block
                    // still restores validation afterwards.
                    string errMsg = MessageUtils.ExtractMessageAndStackTrace(exception);

                    Log.Error("Erro em ws.ConsultarLoteRpsV2().", exception);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", errMsg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Queries the NFS-e issued for one RPS, identified by number, series and type plus the
        /// provider's CPF/CNPJ and municipal registration. Unlike the lot query and GerarNfse, this
        /// method has a homologation client too, so both P and H Ambiente values reach a real
        /// service.
        /// </summary>
        internal override string ConsultarNfsePorRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsV2"))
            {
                Log.Debug(string.Format("Entrando no método QuatroRSistemasV20.ConsultarNfsePorRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    const string posicao = "ConsultarNfsePorRps";

                    //Carregar o certificado
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var certificadoDigital = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.SemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Inexistente:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        default:
                            break;
                    }

                    ConsultarNfseRpsEnvio parametros = new ConsultarNfseRpsEnvio();

                    parametros.Prestador = new tcIdentificacaoPrestador();
                    parametros.Prestador.CpfCnpj = new tcCpfCnpj();

                    parametros.Prestador.CpfCnpj.Item = cnpj;

                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        parametros.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        parametros.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;


                    parametros.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    parametros.IdentificacaoRps = new tcIdentificacaoRps();
                    parametros.IdentificacaoRps.Numero = numRps;
                    parametros.IdentificacaoRps.Serie = serieRps;



                    try
                    {
                        // Convert.ToSByte accepts values from -128 to 127. A null tipoRps becomes
                        // 0, "1" becomes 1, while "" or "x" throw a FormatException and "300"
                        // throws an OverflowException.
                        parametros.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This failure returns plain text instead of a serialized RetNfseEasy.
                        // Callers that parse the reply as XML receive a non-XML string in this one
                        // case.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    Log.Debug("Serializando o objeto para consulta");
                    string conteudoXml = XmlUtils.Serialize(parametros);

                    Log.Debug("Iniciando chamada ao Web Service (QuatroRSistemasV20) wsClient.ConsultarNfsePorRps().");

                    string strRetornoWebService;
                    // Both Ambiente branches attach the certificate to the client before Execute,
                    // so the same XML goes to the production and homologation endpoints alike.
                    if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("P"))
                    {
                        wsQuatroRSistemasV20ConsultarNfsePorRpsProd.ConsultarNfsePorRps ws = WsHelper.GetWebService<wsQuatroRSistemasV20ConsultarNfsePorRpsProd.ConsultarNfsePorRps>(codIbgeMunicipio, posicao);
                        ws.ClientCertificates.Add(certificadoDigital);
                        strRetornoWebService = ws.Execute(conteudoXml);
                    }
                    else if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("H"))
                    {
                        wsQuatroRSistemasV20ConsultarNfsePorRpsHomolog.hConsultarNfsePorRps ws = WsHelper.GetWebService<wsQuatroRSistemasV20ConsultarNfsePorRpsHomolog.hConsultarNfsePorRps>(codIbgeMunicipio, posicao);
                        ws.ClientCertificates.Add(certificadoDigital);
                        strRetornoWebService = ws.Execute(conteudoXml);
                    }
                    else
                    {
                        Log.Error("Erro em (QuatroRSistemasV20) ws.ConsultarNfsePorRpsV2().MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|", "Verifique o parâmetro informado, erro em (QuatroRSistemasV20) ws.ConsultarNfsePorRpsV2().");
                        return retNfseEasy.SerializeToXml();
                    }
                    Log.Debug(string.Format("Retorno do wsClient.ConsultarNfsePorRpsV2(): {0}{1}", Environment.NewLine, strRetornoWebService));

                    return strRetornoWebService;

                }
                catch (Exception exception)
                {
                    string errMsg = MessageUtils.ExtractMessageAndStackTrace(exception);

                    Log.Error("Erro em ConsultarNfsePorRpsV2", exception);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", errMsg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }

        }

        /// <summary>
        /// Cancels an issued NFS-e. The method builds CancelarNfseEnvio with an Id that includes
        /// the time, serializes it, checks the certificate, signs the Pedido element and sends the
        /// signed XML to the production or homologation cancellation service. Unlike the two
        /// queries, it serializes before loading the certificate, so a malformed municipality code
        /// fails before any certificate work is done.
        /// </summary>
        internal override string CancelarNfseV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseV2"))
            {
                Log.Debug(string.Format("Entrando no método QuatroRSistemasV20.CancelarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    const string posicao = "CancelarNfse";

                    CancelarNfseEnvio parametros = new CancelarNfseEnvio();
                    parametros.Pedido = new tcPedidoCancelamento();
                    parametros.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                    parametros.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                    parametros.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();

                    parametros.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = cnpj;

                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        parametros.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        parametros.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                    parametros.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    parametros.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // The municipality code must be an integer after trimming. A value such as "
                    // 3550308 " parses, while a non-numeric or null value throws, and the catch
                    // reports it as -1036.
                    parametros.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());

                    // The cancellation code is optional. Without it the Specified flag stays false
                    // and XmlSerializer leaves CodigoCancelamento out of the XML entirely.
                    if (!string.IsNullOrEmpty(codCancelamento))
                    {
                        parametros.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                        parametros.Pedido.InfPedidoCancelamento.CodigoCancelamento = ConvertUtils.GetUltimoSbyte(codCancelamento);
                    }

                    //Criar o Id do Cancelamento
                    string idCancelamento = string.Format("Canc_{0}{1}{2}", cnpj, numNFSe, DateTime.Now.ToString("-HH'h'mm'm's's'fff'ms'"));

                    // The Id joins "Canc_", the identifier, the NFS-e number and the current local
                    // time down to milliseconds. For example, identifier "11222333000181", number
                    // "45" and time 14:05:09.123 give "Canc_1122233300018145-14h05m09s123ms". Two
                    // calls within the same millisecond would produce the same Id.
                    parametros.Pedido.InfPedidoCancelamento.Id = idCancelamento;

                    Log.Debug("Serializando o objeto para consulta");
                    string conteudoXml = XmlUtils.Serialize(parametros);

                    //Carregar o certificado
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var certificadoDigital = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.SemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Inexistente:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        default:
                            break;
                    }

                    //Assinar o documento
                    MemoryStream msXmlDoc = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoXml));

                    Log.Debug("Assinando cancelamento de NFSe");
                    // Signs the Pedido element under CancelarNfseEnvio with the loaded
                    // certificate. The XML that is sent is the signed one read back from the
                    // stream, not the earlier unsigned conteudoXml.
                    msXmlDoc = AssinaDocs.AssinaLote(msXmlDoc, "CancelarNfseEnvio/Pedido", certificadoDigital);
                    string conteudoXmlAssinado = XmlUtils.MsToString(msXmlDoc);
                    Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(conteudoXmlAssinado)));

                    Log.Debug("Iniciando chamada ao Web Service (QuatroRSistemasV20) ws.CancelarNfseV2().");

                    string strRetornoWebService;
                    // Both branches send conteudoXmlAssinado, and the certificate is also attached
                    // to the client for the connection itself.
                    if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("P"))
                    {
                        wsQuatroRSistemasV20CancelarNfseProd.CancelarNfse ws = WsHelper.GetWebService<wsQuatroRSistemasV20CancelarNfseProd.CancelarNfse>(codIbgeMunicipio, posicao);
                        ws.ClientCertificates.Add(certificadoDigital);
                        strRetornoWebService = ws.Execute(conteudoXmlAssinado);
                    }
                    else if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("H"))
                    {
                        wsQuatroRSistemasV20CancelarNfseHomolog.hCancelarNfse ws = WsHelper.GetWebService<wsQuatroRSistemasV20CancelarNfseHomolog.hCancelarNfse>(codIbgeMunicipio, posicao);
                        ws.ClientCertificates.Add(certificadoDigital);
                        strRetornoWebService = ws.Execute(conteudoXmlAssinado);
                    }
                    else
                    {
                        Log.Error("Erro em (QuatroRSistemasV20) CancelarNfseV2().MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|", "Verifique o parâmetro informado, erro em (QuatroRSistemasV20) CancelarNfseV2().");
                        return retNfseEasy.SerializeToXml();
                    }
                    Log.Debug(string.Format("Retorno do CancelarNfseV2(): {0}{1}", Environment.NewLine, strRetornoWebService));

                    return strRetornoWebService;

                }
                catch (Exception exception)
                {
                    string errMsg = MessageUtils.ExtractMessageAndStackTrace(exception);

                    Log.Error("Erro em CancelarNfseV2().", exception);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", errMsg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Shared sender for every lot path. It takes lot XML, whether produced by
        /// RecepcionarLoteRpsTxtV2 or supplied directly by the caller, loads and checks the
        /// certificate, signs each RPS and then the whole lot, and posts the result with the header
        /// built by GerarCabecalho. The input is not validated against a schema here; it must
        /// already match the EnviarLoteRpsEnvio layout.
        /// </summary>
        private static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2"))
            {
                Log.Debug(string.Format("Entrando no método SemfazOnlineV20.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    const string posicao = "RecepcionarLoteRps";

                    Log.Debug("XML recebido foi validado corretamente.");

                    //Carregar o certificado
                    var situacaoCertificado = CertificadoUtils.SituacaoCertificado.Ok;
                    // The Ok initial value is immediately replaced, because GetCertificate always
                    // assigns the out argument.
                    var certificadoDigital = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.SemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Inexistente:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        default:
                            break;
                    }

                    Log.Debug("Certificado carregado.");

                    //Assinar o RPS e o lote
                    MemoryStream msXmlDoc = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

                    //Assinar Rps(s)
                    string tagRps = "ListaRps", tagAssRps = "Rps";
                    // Each Rps element under ListaRps is signed separately first. The lot is
                    // signed afterwards, so its signature is computed over XML that already
                    // contains the RPS signatures.
                    msXmlDoc = AssinaDocs.AssinaListaRps(msXmlDoc, tagRps, tagAssRps, certificadoDigital);

                    Log.Debug("Assinatura dos Rps's terminados.");

                    //Assinar Lote
                    string tagLoteAss = "EnviarLoteRpsEnvio";
                    // Signs the root EnviarLoteRpsEnvio element of the stream that already holds
                    // the RPS signatures, and converts the result to the string that is sent.
                    string conteudoXmlAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(msXmlDoc, tagLoteAss, certificadoDigital));

                    Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(conteudoXmlAssinado)));

                    Log.Debug("Iniciando chamada ao Web Service (QuatroRSistemasV20) RecepcionarLoteRpsTxtV2()");

                    // This service is looked up by municipality alone, with no posicao and no
                    // Ambiente test. The endpoint therefore comes only from the configuration
                    // resolved inside WsHelper.
                    NfseWSService webService = WsHelper.GetWebService<NfseWSService>(codIbgeMunicipio);
                    // The service takes the header XML from GerarCabecalho and the signed lot as
                    // two separate string arguments. No client certificate is attached here; the
                    // certificate is used only for signing.
                    string strRetornoWebService = webService.RecepcionarLoteRps(GerarCabecalho(), conteudoXmlAssinado);
                    Log.Debug(string.Format("Retorno do RecepcionarLoteRpsTxtV2(): {0}{1}", Environment.NewLine, strRetornoWebService));

                    return strRetornoWebService;
                }
                catch (Exception exception)
                {
                    string errMsg = MessageUtils.ExtractMessageAndStackTrace(exception);

                    Log.Error("Erro em RecepcionarLoteRpsTxtV20().", exception);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", errMsg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Sends one GerarNfseEnvio XML document as given, without signing it. The certificate is
        /// attached to the production client. Homologation returns -1051 and any other Ambiente
        /// value returns -1030, and exceptions become -1053.
        /// </summary>
        private static string InternalGerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalGerarNfseV2"))
            {
                Log.Debug(string.Format("Entrando no método QuatroRSistemasV20.InternalGerarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    const string posicao = "GerarNfse";

                     Log.Debug("XML recebido foi validado corretamente.");

                    //Carregar o certificado
                    CertificadoUtils.SituacaoCertificado situacaoCertificado;
                    var certificadoDigital = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.SemCadeia:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Inexistente:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                        default:
                            break;
                    }

                    Log.Debug("Iniciando chamada ao Web Service (QuatroRSistemasV20) GerarNfseV2.");

                    Log.Debug(string.Format("Cabeçalho e Documento XML do pedido de Cancelamento Sem Assinatura:{0}Cabeçalho/GerarNfseV2:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(conteudoRpsXml)));

                    string strRetornoWebService;
                    // The environment is read again on each call, so a configuration change
                    // between two requests takes effect on the next call without rebuilding the
                    // instance.
                    if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("P"))
                    {
                        wsQuatroRSistemasV20GerarNfseProd.GerarNfse ws = WsHelper.GetWebService<wsQuatroRSistemasV20GerarNfseProd.GerarNfse>(codIbgeMunicipio, posicao);
                        ws.ClientCertificates.Add(certificadoDigital);
                        strRetornoWebService = ws.Execute(conteudoRpsXml);
                    }
                    else if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("H"))
                    {
                        Log.Error("Erro em (QuatroRSistemasV20) GerarNfseTxtV2().MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1051|Método WS não implementado na prefeitura, checar documentação dos métodos implementados para o município e ambiente em questão .|", "Método GerarNfseTxtV2 não disponível, verifique o ambiente");
                        return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                        Log.Error("Erro em (QuatroRSistemasV20) GerarNfseTxtV2().MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
                        retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|", "Verifique o parâmetro informado, erro em (QuatroRSistemasV20) GerarNfseTxtV2().");
                        return retNfseEasy.SerializeToXml();
                    }
                    Log.Debug(string.Format("Retorno do ws.GerarNfse(): {0}{1}", Environment.NewLine, strRetornoWebService));

                    return strRetornoWebService;
                }
                catch (Exception exception)
                {
                    string errMsg = MessageUtils.ExtractMessageAndStackTrace(exception);

                    Log.Error("Erro em InternalGerarNfseV2().", exception);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|", errMsg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

     
        /// <summary>
        /// Maps the ABRASF TXT model into the EnviarLoteRpsEnvio tree, one
        /// tcDeclaracaoPrestacaoServico per RPS, followed by the lot header taken from the provider
        /// fields. Optional text is copied only when non-empty, and optional numbers also set their
        /// XxxSpecified flag so that XmlSerializer writes them. Before each parse, posicaoCodigo is
        /// updated, so the caller can report which field broke.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            Log.Debug("Dados do arquivo copiados para o Objeto.");

            // The caller reads this value as soon as the first assignment happens, because an out
            // parameter writes straight to the caller's variable.
            posicaoCodigo = "Inicia loop";
            var listaRps = new List<tcDeclaracaoPrestacaoServico>();
            var nCountRps = 0;
            foreach (RpsAbrasf rps in loteRpsAbrasf.ListaRps)
            {
                // nCountRps is used only to number these log lines from 1 and plays no part in the
                // XML.
                Log.Debug(string.Concat("Criando registro do RPS n. ", nCountRps + 1, "."));

                //Tags Rps
                tcDeclaracaoPrestacaoServico elementosRpsAssinada = new tcDeclaracaoPrestacaoServico();
                // Three linked objects: the declaration wraps the declaration info, and the info
                // holds the RPS data. Signing later targets the Rps elements inside ListaRps.
                tcInfDeclaracaoPrestacaoServico informacoesPrestacaoRps = new tcInfDeclaracaoPrestacaoServico();
                tcInfRps dadosRps = new tcInfRps();

                elementosRpsAssinada.InfDeclaracaoPrestacaoServico = informacoesPrestacaoRps;
                informacoesPrestacaoRps.Rps = dadosRps;

                dadosRps.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = rps.Num,
                    Serie = rps.Serie,
                    Tipo = ConvertUtils.GetSbyte(rps.Tipo)
                };

                // When no Id is supplied, one is built from number, series and type. For example,
                // number "15", series "A" and type "1" give "Rps15A1", so two RPS with the same
                // triple would get the same Id.
                if (!string.IsNullOrEmpty(rps.IdRps))
                    dadosRps.Id = rps.IdRps;
                else
                    dadosRps.Id = "Rps" + rps.Num + rps.Serie + rps.Tipo;

                posicaoCodigo = "DataEmissao";
                // Parsed with the thread culture set in the constructor, so en-US formats such as
                // "2018-03-07" or "3/7/2018" are accepted. An empty or null date throws here, with
                // the step name "DataEmissao".
                dadosRps.DataEmissao = DateTime.Parse(rps.DataEmissao);
                posicaoCodigo = "Status";
                dadosRps.Status = ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RegimeEspecialTributacao";
                // Empty and "0" both mean no special regime, so the element is left out. Any other
                // value must fit a signed byte, so "300" throws. Right after this block,
                // OptanteSimplesNacional and IncentivoFiscal map "S" or "1" to 1 and everything
                // else, including null, "N" or a lowercase "s", to 2.
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao) && rps.RegimeEspecialTributacao != "0")
                {
                    //RegimeEspecialTributacao
                    informacoesPrestacaoRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    informacoesPrestacaoRps.RegimeEspecialTributacaoSpecified = true;
                }

                #region OptanteSimplesNacional
                //OptanteSimplesNacional
                string optanteSimplesNacional = rps.OptanteSimplesNacional;

                //só para garantir compatibidade
                //SN_OPTANTESIMPLESNACIONAL	FIS	S	1	S=SIM / N=NAO
                if (optanteSimplesNacional == "S" || optanteSimplesNacional == "1")
                    informacoesPrestacaoRps.OptanteSimplesNacional = 1; //simplesNacional.Sim
                else
                    informacoesPrestacaoRps.OptanteSimplesNacional = 2; //simplesNacional.Nao
                #endregion

                #region IncentivadorCultural
                //IncentivadorCultural
                string incentivadorCultural = rps.IncentivadorCultural;

                //só para garantir compatibidade
                //SN_INCENTIVADORCULTURAL	FIS	S	1	S=SIM / N=NAO
                if (incentivadorCultural == "S" || incentivadorCultural == "1")
                    informacoesPrestacaoRps.IncentivoFiscal = 1; //sim
                else
                    informacoesPrestacaoRps.IncentivoFiscal = 2; //nao
                #endregion

                // Competence is written only when the text is not blank, and otherwise stays at
                // its default. A non-blank value that is not a date throws with the step name
                // "CompetenciaV2".
                posicaoCodigo = "CompetenciaV2";
                // Competencia
                if (!string.IsNullOrWhiteSpace(rps.CompetenciaV2))
                    informacoesPrestacaoRps.Competencia = DateTime.Parse(rps.CompetenciaV2);

                posicaoCodigo = "RpsSubstituida";
                //RpsSubstituida
                if (!string.IsNullOrEmpty(rps.NumSubst))
                {
                    // The replaced RPS is identified only when its number is present. Its series
                    // and type are then copied even if they are empty.
                    dadosRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rps.NumSubst,
                        Serie = rps.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubst)
                    };
                }

                #region Services

                // Servico and Valores are always created, so each RPS carries a Servico element
                // even when every value below is empty.
                informacoesPrestacaoRps.Servico = new tcDadosServico();
                informacoesPrestacaoRps.Servico.Valores = new tcValoresDeclaracaoServico();

                posicaoCodigo = "Valor Serviços";
                // ValorServicos has no Specified flag and is set only when text is present. With
                // an empty field it keeps its default of 0.
                if (!string.IsNullOrEmpty(rps.ValorServicos)) informacoesPrestacaoRps.Servico.Valores.ValorServicos = decimal.Parse(rps.ValorServicos);
                // Every optional amount follows the same pattern. The step name is set first, then
                // decimal.Parse runs with the en-US culture, then the Specified flag is set so the
                // value is written. For example, "1234.56" becomes 1234.56, while text with a
                // comma as the decimal mark may fail or parse differently.
                if (!string.IsNullOrEmpty(rps.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    informacoesPrestacaoRps.Servico.Valores.ValorDeducoes = decimal.Parse(rps.ValorDeducoes);
                    informacoesPrestacaoRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    informacoesPrestacaoRps.Servico.Valores.ValorPis = decimal.Parse(rps.ValorPis);
                    informacoesPrestacaoRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    informacoesPrestacaoRps.Servico.Valores.ValorCofins = decimal.Parse(rps.ValorCofins);
                    informacoesPrestacaoRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    informacoesPrestacaoRps.Servico.Valores.ValorInss = decimal.Parse(rps.ValorInss);
                    informacoesPrestacaoRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    informacoesPrestacaoRps.Servico.Valores.ValorIr = decimal.Parse(rps.ValorIr);
                    informacoesPrestacaoRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    informacoesPrestacaoRps.Servico.Valores.ValorCsll = decimal.Parse(rps.ValorCsll);
                    informacoesPrestacaoRps.Servico.Valores.ValorCsllSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    informacoesPrestacaoRps.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.OutrasRetencoes);
                    informacoesPrestacaoRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    informacoesPrestacaoRps.Servico.Valores.Aliquota = decimal.Parse(rps.Aliquota);
                    informacoesPrestacaoRps.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    informacoesPrestacaoRps.Servico.Valores.ValorIss = decimal.Parse(rps.ValorIss);
                    informacoesPrestacaoRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    informacoesPrestacaoRps.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.DescontoCondicionado);
                    informacoesPrestacaoRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    informacoesPrestacaoRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.DescontoIncondicionado);
                    informacoesPrestacaoRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                posicaoCodigo = "IssRetido";
                // IssRetido is required. There is no emptiness check, so a null value throws an
                // ArgumentNullException, and "", "x" or a value outside -128 to 127 throw too, all
                // reported under "IssRetido".
                informacoesPrestacaoRps.Servico.IssRetido = sbyte.Parse(rps.IssRetido);

                if (!string.IsNullOrEmpty(rps.ItemListaServico)) informacoesPrestacaoRps.Servico.ItemListaServico = rps.ItemListaServico;
                if (!string.IsNullOrEmpty(rps.ResponsavelRetencaoV2))
                {
                    posicaoCodigo = "Responsável retenção";
                    informacoesPrestacaoRps.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rps.ResponsavelRetencaoV2);
                    informacoesPrestacaoRps.Servico.ResponsavelRetencaoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // Convert.ToInt32 is used here, and the step name "Código CNAE" is set only
                    // inside this branch, so it appears in error reports only when a CNAE was
                    // supplied.
                    informacoesPrestacaoRps.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    informacoesPrestacaoRps.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio)) informacoesPrestacaoRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                if (!string.IsNullOrEmpty(rps.Discriminacao)) informacoesPrestacaoRps.Servico.Discriminacao = rps.Discriminacao;
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // The service municipality code has no Specified flag in this model, so only
                    // its value is set, and an unparseable code throws under "Código Município".
                    informacoesPrestacaoRps.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }
                if (!string.IsNullOrEmpty(rps.CodigoPaisV2)) informacoesPrestacaoRps.Servico.CodigoPais = rps.CodigoPaisV2;
                posicaoCodigo = "ExigibilidadeIss";
                // ExigibilidadeISS is required in the same way as IssRetido: an empty or
                // non-numeric value throws with the step "ExigibilidadeIss".
                informacoesPrestacaoRps.Servico.ExigibilidadeISS = sbyte.Parse(rps.ExigibilidadeISSV2);
                if (!string.IsNullOrEmpty(rps.MunicipioIncidenciaV2))
                {
                    posicaoCodigo = "Município Incidência";
                    informacoesPrestacaoRps.Servico.MunicipioIncidencia = Convert.ToInt32(rps.MunicipioIncidenciaV2);
                    informacoesPrestacaoRps.Servico.MunicipioIncidenciaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.NumeroProcessoV2)) informacoesPrestacaoRps.Servico.NumeroProcesso = rps.NumeroProcessoV2;

                #endregion

                // The Cpf/Cnpj choice here uses the raw string length without stripping
                // formatting, unlike the query methods. The provider identifier is therefore
                // expected as digits only: 11 digits give Cpf and 14 give Cnpj.
                posicaoCodigo = "Dados do prestador";
                // Prestador
                informacoesPrestacaoRps.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRpsAbrasf.CpfCnpjPrestador,
                        ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                    },
                    InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador
                };

                #region Tomador

                // Tomador is always created. Its identification, address and contact are added
                // only when their source fields are present, so an RPS with no tomador data still
                // carries an empty Tomador element.
                informacoesPrestacaoRps.Tomador = new tcDadosTomador();
                if (!string.IsNullOrEmpty(rps.RazaoSocialTomador)) informacoesPrestacaoRps.Tomador.RazaoSocial = rps.RazaoSocialTomador;
                // Identification is created when either the CPF/CNPJ or the municipal registration
                // is present, and each of the two is then filled only if it has a value itself.
                if (!string.IsNullOrEmpty(rps.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    informacoesPrestacaoRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rps.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        informacoesPrestacaoRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.CpfCnpjTomador,
                            ItemElementName = (rps.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)
                        };
                    }
                    if (!string.IsNullOrEmpty(rps.InscricaoTomador)) informacoesPrestacaoRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.InscricaoTomador;
                }
                // The address street is the trigger for the whole address block. Without it,
                // number, district, municipality, UF and CEP are all dropped even when they were
                // supplied.
                if (!string.IsNullOrEmpty(rps.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    informacoesPrestacaoRps.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = rps.EnderecoTomador,
                        Numero = rps.NumeroEnderecoTomador
                    };
                    if (!string.IsNullOrEmpty(rps.ComplementoTomador)) informacoesPrestacaoRps.Tomador.Endereco.Complemento = rps.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rps.BairroTomador)) informacoesPrestacaoRps.Tomador.Endereco.Bairro = rps.BairroTomador;
                    if (!string.IsNullOrEmpty(rps.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        informacoesPrestacaoRps.Tomador.Endereco.CodigoMunicipio = Int32.Parse(rps.CodigoMunicipioTomador);
                        informacoesPrestacaoRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    // UF is copied without an emptiness check, so it may be null or empty inside
                    // an address that exists.
                    informacoesPrestacaoRps.Tomador.Endereco.Uf = rps.UfTomador;
                    if (!string.IsNullOrEmpty(rps.CodigoPaisTomadorV2)) informacoesPrestacaoRps.Tomador.Endereco.CodigoPais = rps.CodigoPaisTomadorV2;
                    if (!string.IsNullOrEmpty(rps.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        informacoesPrestacaoRps.Tomador.Endereco.Cep = rps.CepTomador;
                    }
                }
                // Contato Tomador
                if (!string.IsNullOrEmpty(rps.EmailTomador) || !string.IsNullOrEmpty(rps.TelefoneTomador))
                {
                    // Contact is created when at least one of e-mail or phone is present, and each
                    // of them is copied only when non-empty.
                    informacoesPrestacaoRps.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rps.EmailTomador)) informacoesPrestacaoRps.Tomador.Contato.Email = rps.EmailTomador;
                    if (!string.IsNullOrEmpty(rps.TelefoneTomador)) informacoesPrestacaoRps.Tomador.Contato.Telefone = rps.TelefoneTomador;
                }

                #endregion

                #region Intermediario de serviço
                // Any one of name, registration or CPF/CNPJ creates the intermediary. Its
                // identification object is then always present inside it, even when only the name
                // was given.
                if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario) || !string.IsNullOrEmpty(rps.InscricaoIntermediario) || !string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    informacoesPrestacaoRps.Intermediario = new tcDadosIntermediario();
                    if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario)) informacoesPrestacaoRps.Intermediario.RazaoSocial = rps.RazaoSocialIntermediario;
                    informacoesPrestacaoRps.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rps.InscricaoIntermediario)) informacoesPrestacaoRps.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rps.InscricaoIntermediario;
                    if (!string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        informacoesPrestacaoRps.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.CpfCnpjIntermediario,
                            ItemElementName = (rps.CpfCnpjIntermediario.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)
                        };
                    }
                }

                #endregion

                #region Construção civil
                // Construction data depends on the work code alone. When present, the ART value is
                // copied as it stands, even if empty.
                if (!string.IsNullOrEmpty(rps.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    informacoesPrestacaoRps.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rps.CCArt,
                        CodigoObra = rps.CCCodigoObra
                    };
                }
                #endregion

                // Adicionar o Rps na relacao
                listaRps.Add(elementosRpsAssinada);
                // The counter is advanced after the Add, so the next log line shows the next RPS
                // number.
                nCountRps++;
            }

            Log.Debug("Criando registro do lote (RPS's já criados).");

            // From here on, only lot-level fields are read. A failure, such as a null provider
            // identifier, is reported under this step.
            posicaoCodigo = "Informações Prestador";

            //Tag principal
            var recepcionarLoteRps = new EnviarLoteRpsEnvio();

            //Tags Lote
            tcLoteRps elementsLoteAssinada = new tcLoteRps
            {
                CpfCnpj = new tcCpfCnpj
                {
                    Item = loteRpsAbrasf.CpfCnpjPrestador,
                    ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                },
                InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador,
                NumeroLote = loteRpsAbrasf.NumLote
            };

            // Without an explicit lot Id, one is built from the provider's identifier,
            // registration and lot number. For example, "11222333000181", "98765" and "3" give
            // "Lote11222333000181987653".
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                elementsLoteAssinada.Id = loteRpsAbrasf.IdLote;
            else
                elementsLoteAssinada.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;

            elementsLoteAssinada.versao = m_versao;
            // The count is taken from the source list. Every loop pass adds exactly one entry or
            // throws, so when this line runs it equals the length of the ListaRps array set next.
            elementsLoteAssinada.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            elementsLoteAssinada.ListaRps = listaRps.ToArray();

            //Adiciona os elementos no RpsPrincipal
            recepcionarLoteRps.LoteRps = elementsLoteAssinada;

            return recepcionarLoteRps;
        }

        /// <summary>
        /// Same mapping as InicializarAbrasf, but for the generic TXT model. Amounts come from
        /// rps.Valores, tomador data from rps.Tomador and intermediary data from rps.Intermediario,
        /// and the provider and lot come from the Remetente fields. The rules for Specified flags,
        /// Ids, defaults and posicaoCodigo match the ABRASF version line for line.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            Log.Debug("Dados do arquivo copiados para o Objeto.");

            posicaoCodigo = "Inicia loop";
            var listaRps = new List<tcDeclaracaoPrestacaoServico>();
            var nCountRps = 0;
            // Each generic Rps in loteRps.ListaRps produces one declaration. An empty list gives a
            // lot with QuantidadeRps 0 and an empty ListaRps.
            foreach (Rps rps in loteRps.ListaRps)
            {
                Log.Debug(string.Concat("Criando registro do RPS n. ", nCountRps + 1, "."));

                //Tags Rps
                tcDeclaracaoPrestacaoServico elementosRpsAssinada = new tcDeclaracaoPrestacaoServico();
                tcInfDeclaracaoPrestacaoServico informacoesPrestacaoRps = new tcInfDeclaracaoPrestacaoServico();
                tcInfRps dadosRps = new tcInfRps();

                elementosRpsAssinada.InfDeclaracaoPrestacaoServico = informacoesPrestacaoRps;
                informacoesPrestacaoRps.Rps = dadosRps;

                dadosRps.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = rps.Numero,
                    Serie = rps.Serie,
                    Tipo = ConvertUtils.GetSbyte(rps.Tipo)
                };

                // Falls back to "Rps" plus number, series and type when the generic Id is empty,
                // the same scheme as the ABRASF mapper.
                if (!string.IsNullOrEmpty(rps.Id))
                    dadosRps.Id = rps.Id;
                else
                    dadosRps.Id = "Rps" + rps.Numero + rps.Serie + rps.Tipo;

                posicaoCodigo = "DataEmissao";
                // The same culture rules apply as in the ABRASF mapper. A missing date throws
                // under "DataEmissao".
                dadosRps.DataEmissao = DateTime.Parse(rps.DataEmissao);
                posicaoCodigo = "Status";
                dadosRps.Status = ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao) && rps.RegimeEspecialTributacao != "0")
                {
                    //RegimeEspecialTributacao
                    informacoesPrestacaoRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
                    informacoesPrestacaoRps.RegimeEspecialTributacaoSpecified = true;
                }

                #region OptanteSimplesNacional
                //OptanteSimplesNacional
                string optanteSimplesNacional = rps.OptanteSimplesNacional;

                //só para garantir compatibidade
                //SN_OPTANTESIMPLESNACIONAL	FIS	S	1	S=SIM / N=NAO
                if (optanteSimplesNacional == "S" || optanteSimplesNacional == "1")
                    informacoesPrestacaoRps.OptanteSimplesNacional = 1; //simplesNacional.Sim
                else
                    informacoesPrestacaoRps.OptanteSimplesNacional = 2; //simplesNacional.Nao
                #endregion

                #region IncentivadorCultural
                //IncentivadorCultural
                string incentivadorCultural = rps.IncentivadorCulturalFiscal;

                //só para garantir compatibidade
                //SN_INCENTIVADORCULTURAL	FIS	S	1	S=SIM / N=NAO
                if (incentivadorCultural == "S" || incentivadorCultural == "1")
                    informacoesPrestacaoRps.IncentivoFiscal = 1; //sim
                else
                    informacoesPrestacaoRps.IncentivoFiscal = 2; //nao
                #endregion

                // The generic model stores competence as DataCompetencia, but the step name keeps
                // "CompetenciaV2" so error texts match the ABRASF path.
                posicaoCodigo = "CompetenciaV2";
                // Competencia
                if (!string.IsNullOrWhiteSpace(rps.DataCompetencia))
                    informacoesPrestacaoRps.Competencia = DateTime.Parse(rps.DataCompetencia);

                posicaoCodigo = "RpsSubstituida";
                //RpsSubstituida
                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    dadosRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rps.NumSubstituido,
                        Serie = rps.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(rps.TipoSubstituido)
                    };
                }

                #region Services

                informacoesPrestacaoRps.Servico = new tcDadosServico();
                informacoesPrestacaoRps.Servico.Valores = new tcValoresDeclaracaoServico();

                posicaoCodigo = "Valor Serviços";
                // rps.Valores is read with no null test, so every generic RPS must carry a Valores
                // object. A null one throws a NullReferenceException, reported under "Valor
                // Serviços".
                if (!string.IsNullOrEmpty(rps.Valores.ValorServicos)) informacoesPrestacaoRps.Servico.Valores.ValorServicos = decimal.Parse(rps.Valores.ValorServicos);
                if (!string.IsNullOrEmpty(rps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    informacoesPrestacaoRps.Servico.Valores.ValorDeducoes = decimal.Parse(rps.Valores.ValorDeducoes);
                    informacoesPrestacaoRps.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    informacoesPrestacaoRps.Servico.Valores.ValorPis = decimal.Parse(rps.Valores.ValorPis);
                    informacoesPrestacaoRps.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    informacoesPrestacaoRps.Servico.Valores.ValorCofins = decimal.Parse(rps.Valores.ValorCofins);
                    informacoesPrestacaoRps.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    informacoesPrestacaoRps.Servico.Valores.ValorInss = decimal.Parse(rps.Valores.ValorInss);
                    informacoesPrestacaoRps.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    informacoesPrestacaoRps.Servico.Valores.ValorIr = decimal.Parse(rps.Valores.ValorIr);
                    informacoesPrestacaoRps.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    informacoesPrestacaoRps.Servico.Valores.ValorCsll = decimal.Parse(rps.Valores.ValorCsll);
                    informacoesPrestacaoRps.Servico.Valores.ValorCsllSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    informacoesPrestacaoRps.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.Valores.OutrasRetencoes);
                    informacoesPrestacaoRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    informacoesPrestacaoRps.Servico.Valores.Aliquota = decimal.Parse(rps.Valores.Aliquota);
                    informacoesPrestacaoRps.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    informacoesPrestacaoRps.Servico.Valores.ValorIss = decimal.Parse(rps.Valores.ValorIss);
                    informacoesPrestacaoRps.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    informacoesPrestacaoRps.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.Valores.DescontoCondicionado);
                    informacoesPrestacaoRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    informacoesPrestacaoRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.Valores.DescontoIncondicionado);
                    informacoesPrestacaoRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                posicaoCodigo = "IssRetido";
                // The generic IssRetido is required, exactly as in the ABRASF mapper.
                informacoesPrestacaoRps.Servico.IssRetido = sbyte.Parse(rps.IssRetido);

                if (!string.IsNullOrEmpty(rps.ItemListaServico)) informacoesPrestacaoRps.Servico.ItemListaServico = rps.ItemListaServico;
                if (!string.IsNullOrEmpty(rps.ResponsavelRetencao))
                {
                    posicaoCodigo = "Responsável retenção";
                    informacoesPrestacaoRps.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rps.ResponsavelRetencao);
                    informacoesPrestacaoRps.Servico.ResponsavelRetencaoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    informacoesPrestacaoRps.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
                    informacoesPrestacaoRps.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio)) informacoesPrestacaoRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;
                if (!string.IsNullOrEmpty(rps.Discriminacao)) informacoesPrestacaoRps.Servico.Discriminacao = rps.Discriminacao;
                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    informacoesPrestacaoRps.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }
                if (!string.IsNullOrEmpty(rps.CodigoPais)) informacoesPrestacaoRps.Servico.CodigoPais = rps.CodigoPais;
                posicaoCodigo = "ExigibilidadeIss";
                // In the generic model, the required exigibility comes from
                // NaturezaOperacaoExigibilidadeIss and is parsed as a signed byte.
                informacoesPrestacaoRps.Servico.ExigibilidadeISS = sbyte.Parse(rps.NaturezaOperacaoExigibilidadeIss);
                if (!string.IsNullOrEmpty(rps.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência";
                    informacoesPrestacaoRps.Servico.MunicipioIncidencia = Convert.ToInt32(rps.MunicipioIncidencia);
                    informacoesPrestacaoRps.Servico.MunicipioIncidenciaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rps.NumeroProcesso)) informacoesPrestacaoRps.Servico.NumeroProcesso = rps.NumeroProcesso;

                #endregion

                // The provider comes from the lot's Remetente fields, using the same unstripped
                // 11/14-character length rule as the ABRASF mapper.
                posicaoCodigo = "Dados do prestador";
                // Prestador
                informacoesPrestacaoRps.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRps.CpfCnpjRemetente,
                        ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                    },
                    InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente
                };

                #region Tomador

                // rps.Tomador is read with no null test, so the generic model must always supply a
                // Tomador object, even when all its fields are empty.
                informacoesPrestacaoRps.Tomador = new tcDadosTomador();
                if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador)) informacoesPrestacaoRps.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;
                if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    informacoesPrestacaoRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        informacoesPrestacaoRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.Tomador.CpfCnpjTomador,
                            ItemElementName = (rps.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)
                        };
                    }
                    if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador)) informacoesPrestacaoRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
                }
                if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    informacoesPrestacaoRps.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = rps.Tomador.EnderecoTomador,
                        Numero = rps.Tomador.NumeroEnderecoTomador
                    };
                    if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador)) informacoesPrestacaoRps.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador)) informacoesPrestacaoRps.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        informacoesPrestacaoRps.Tomador.Endereco.CodigoMunicipio = Int32.Parse(rps.Tomador.CodigoMunicipioTomador);
                        informacoesPrestacaoRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    informacoesPrestacaoRps.Tomador.Endereco.Uf = rps.Tomador.UfTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoPaisTomador)) informacoesPrestacaoRps.Tomador.Endereco.CodigoPais = rps.Tomador.CodigoPaisTomador;
                    if (!string.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        informacoesPrestacaoRps.Tomador.Endereco.Cep = rps.Tomador.CepTomador;
                    }
                }
                // Contato Tomador
                if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) || !string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                {
                    informacoesPrestacaoRps.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador)) informacoesPrestacaoRps.Tomador.Contato.Email = rps.Tomador.EmailTomador;
                    // The generic phone comes from TelefoneCompletoTomador and is copied as it
                    // stands.
                    if (!string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador)) informacoesPrestacaoRps.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                }

                #endregion

                #region Intermediario de serviço
                // rps.Intermediario must also be non-null. Only its field values decide whether
                // the intermediary element is written.
                if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial) || !string.IsNullOrEmpty(rps.Intermediario.Inscricao) || !string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    informacoesPrestacaoRps.Intermediario = new tcDadosIntermediario();
                    if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial)) informacoesPrestacaoRps.Intermediario.RazaoSocial = rps.Intermediario.RazaoSocial;
                    informacoesPrestacaoRps.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rps.Intermediario.Inscricao)) informacoesPrestacaoRps.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rps.Intermediario.Inscricao;
                    if (!string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        informacoesPrestacaoRps.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj
                        {
                            Item = rps.Intermediario.CpfCnpj,
                            ItemElementName = (rps.Intermediario.CpfCnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)
                        };
                    }
                }

                #endregion

                #region Construção civil
                if (!string.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    informacoesPrestacaoRps.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rps.CcArt,
                        CodigoObra = rps.CcCodigoObra
                    };
                }
                #endregion

                // Adicionar o Rps na relacao
                listaRps.Add(elementosRpsAssinada);
                nCountRps++;
            }

            Log.Debug("Criando registro do lote (RPS's já criados).");

            posicaoCodigo = "Informações Prestador";

            //Tag principal
            var recepcionarLoteRps = new EnviarLoteRpsEnvio();

            //Tags Lote
            tcLoteRps elementsLoteAssinada = new tcLoteRps
            {
                CpfCnpj = new tcCpfCnpj
                {
                    Item = loteRps.CpfCnpjRemetente,
                    ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
                },
                InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente,
                NumeroLote = loteRps.Numero
            };

            // Falls back to "Lote" plus the Remetente identifier, registration and lot number when
            // no lot Id is supplied.
            if (!string.IsNullOrEmpty(loteRps.Id))
                elementsLoteAssinada.Id = loteRps.Id;
            else
                elementsLoteAssinada.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;

            elementsLoteAssinada.versao = m_versao;
            // Taken from the source list, which matches the number of declarations built, because
            // each loop pass adds one.
            elementsLoteAssinada.QuantidadeRps = loteRps.ListaRps.Count;
            elementsLoteAssinada.ListaRps = listaRps.ToArray();

            //Adiciona os elementos no RpsPrincipal
            recepcionarLoteRps.LoteRps = elementsLoteAssinada;

            return recepcionarLoteRps;
        }

        #endregion
        #endregion

        /// <summary>
        /// Builds the header XML that InternalRecepcionarLoteRpsV2 passes as the first argument of
        /// RecepcionarLoteRps. The header is rebuilt on every call, and only the two version
        /// attributes are set.
        /// </summary>
        internal static string GerarCabecalho()
        {
            var cabecalho = new cabecalho
            {
                versao = "2.00",
                versaoDados = "2.00"
            };
            // Serialized separately from the lot and never signed. Only the lot XML goes through
            // AssinaDocs.
            return XmlUtils.Serialize(cabecalho);
        }
    }
}
