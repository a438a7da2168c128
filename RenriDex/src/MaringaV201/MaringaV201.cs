/*
 * Adapts a common NFS-e interface (the Implementacao overrides) to the NfseServicesService SOAP
 * client, using schema version 2.01. Text input is parsed by TabelaDados into either a generic
 * Lote (text starting with "GN") or a LoteRpsAbrasf. The parsed lote is mapped field by field into
 * an EnviarLoteRpsSincronoEnvio, serialized to XML, signed with an X.509 certificate and posted;
 * one-RPS input goes to GerarNfse and other input to the synchronous batch call. Query and cancel
 * calls build their request objects directly. Each outbound call loads the certificate, runs
 * between EasySslValidator.OverrideValidation and RestoreValidation, and turns any exception into
 * a serialized RetNfseEasy reply that is also kept in the per-thread retNfseEasy field.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using log4net;

using RenriDex.AbrasfV201;
using RenriDex.Entidades;
using RenriDex.FrameWork;
using RenriDex.wsMaringaV201;
using SharedUtils;
using System.Web;
using RenriDex.Entidades.Generico;

namespace RenriDex.MaringaV201
{
    /// <summary>
    /// The methods that call the web service catch every Exception. Each of them returns a string
    /// that is either the service reply, passed through unchanged, or a serialized RetNfseEasy
    /// error with a negative code.
    /// </summary>
    internal class MaringaV201 : Implementacao
    {
        /// <summary>
        /// Both lote builders copy this value into tcLoteRps.versao, so each batch sent from here
        /// is labelled "2.01".
        /// </summary>
        internal static string VersaoSchema
        {
            get { return "2.01"; }
        }

        /// <summary>
        /// This holds the last error reply built by any method. It is static, so every instance
        /// shares it, with one value per thread.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// This field is static but not thread-static. Each constructor call overwrites it from
        /// Municipio.config for its own codIbgeMunicipio, and every instance and thread then reads
        /// the latest value when it calls EasySslValidator.OverrideValidation. The field starts as
        /// false.
        /// </summary>
        internal static Boolean SetExpect100Continue = false;

        public MaringaV201(string codIbgeMunicipio)
        {
            // Pushes a log4net NDC entry that stays on the stack for the using block and is popped
            // when the block is disposed, so log lines written inside carry this label. Every
            // method here follows the same pattern with its own label.
            using (ThreadContext.Stacks["NDC"].Push("MaringaV201"))
            {
                // Changes only the culture of the current thread. The later DateTime.Parse and
                // decimal.Parse calls in the mappers use it only when they run on this same
                // thread; for example, "1234.56" then reads as 1234.56 with '.' as the decimal
                // separator. A call made on another thread keeps that thread's own culture.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");            

                Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // Expect 100 Continue
                var resultado =
                    Boolean.TryParse(
                        MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio,
                                                              MunicipioKeyValues.SetExpect100Continue),
                        out SetExpect100Continue);

                // Boolean.TryParse accepts "true" or "false" in any letter case, with surrounding
                // white space. A missing attribute, empty text, or a value such as "1" or "sim"
                // fails and lands here.
                if (!resultado)
                {
                    SetExpect100Continue = false;
                    Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        #region Metodos GENERICOS
        //Padronizacao de metodos (Adaptador de protocolo EasyNfse)

        //Executa metodo RecepcionarLoteRpsTxtV2() ou GerarNfseTxtV2().
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                Log.Debug(string.Format("Entrando no método MaringaV201.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                // Chooses the route by counting RPS records. Exactly one RPS goes to
                // GerarNfseTxtV2; zero, two or more go to the batch path RecepcionarLoteRpsTxtV2.
                // Both receive the unchanged text and parse it again themselves.
                if (ValidadorEntradaTxt.ContarRps(conteudoLoteTxt) == 1)
                {
                    return GerarNfseTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
                }
                return RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        //Executa metodo ConsultarLoteRepsV2().
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                Log.Debug(string.Format("Entrando no método MaringaV201.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // Plain delegation: the protocol string is copied unchanged into the Protocolo
                // element of the request.
                return ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        //Executa metodo CancelarNfseV2()
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                Log.Debug(string.Format("Entrando no método MaringaV201.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // Delegates with the same arguments. When codCancelamento is null or empty,
                // CancelarNfseV2 leaves the cancellation code and its Specified flag unset.
                return CancelarNfseV2(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }


        #endregion
        
        /// <summary>
        /// Returns a string built only from its two inputs. It loads no certificate and makes no
        /// network call.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                Log.Debug(string.Format("Entrando no método MaringaV201.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                return string.Format("Método chamado MaringaV201.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        //Adaptador para versão 1 do EasyNfse para versão 2 do EasyNfse
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                Log.Debug(string.Format("Entrando no método MaringaV201.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
            
                try
                {
                    // Any exception from the conversion, such as malformed XML, is logged together
                    // with the full received XML and turned into error -1031.
                    return ProtocoloAbrasfV201.GetProtocolo(xml);
                }
                catch (Exception e)
                {
                    Log.Error(string.Format("[MaringaV201] Erro em ws.ConverterXml2Txt().{0}" +
                                              "--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. " +
                                              "{0}Codigo Municipio: [{1}], {0}XML Recebido: {2}", Environment.NewLine, codIbgeMunicipio, xml), e);

                    string msg = MessageUtils.ExtractMessageAndStackTrace(e);

                    // As in every other catch block here, the reply is also left in the thread's
                    // retNfseEasy field.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação" +
                                                    " ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", msg);
                    // The error is returned through MsgErrToStringTxt. The other failure paths in
                    // this class use SerializeToXml instead.
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        #region Metodos NF203

        internal override string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                Log.Debug(string.Format("Entrando no método MaringaV201.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                // The XML path skips all text parsing: the caller's XML goes straight to namespace
                // removal, signing and the synchronous batch call.
                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {
                Log.Debug(string.Format("Entrando no método MaringaV201.RecepcionarLoteRpsTxtV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                // posicaoCodigo records the last step reached. It is passed as an out argument to
                // the helpers, so their assignments write into this same variable. When a helper
                // throws, the catch below therefore reports the step where it stopped, for example
                // "Valor PIS" when that field holds "abc".
                string posicaoCodigo = string.Empty;

                try
                {
                    // GerarLoteRps returns one of three things. A string means parsing failed and
                    // the value is an already serialized error reply, returned as it is. Otherwise
                    // it is the parsed lote: a Lote when the text starts with "GN", or a
                    // LoteRpsAbrasf otherwise.
                    object loteRps = GerarLoteRps(out posicaoCodigo, conteudoLoteTxt);
                    if (loteRps is string) return (string)loteRps;
                    // This is the same "GN" prefix test that GerarLoteRps applied to the same
                    // string. The cast below therefore always matches the type that was produced.
                    var adaptador = conteudoLoteTxt.StartsWith("GN");
                    Log.Debug("Inicializando objeto (Sincrono)");
                    EnviarLoteRpsSincronoEnvio enviarLoteRpsSincronoEnvio = adaptador ? InicializarGenericoSincrono(out posicaoCodigo, (Lote)loteRps) : InicializarAbrasfSincrono(out posicaoCodigo, (LoteRpsAbrasf)loteRps);

                    Log.Debug("Inicia serialização do lote.");
                    // Serialization yields a MemoryStream. GerarLoteRpsXml rewinds it and reads it
                    // into the string that InternalRecepcionarLoteRpsV2 then cleans, signs and
                    // sends.
                    var conteudoLoteXml = GerarLoteRpsXml(XmlUtils.SerializeToXmlStream(enviarLoteRpsSincronoEnvio));

                    Log.Debug("Executando chamada do método para envio do lote.");
                    // InternalRecepcionarLoteRpsV2 catches its own exceptions and returns error
                    // -1015. The catch block below therefore handles failures from parsing,
                    // mapping and serialization.
                    posicaoCodigo = "Executando chamada do método para envio do lote.";
                    return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);

                }
                catch (Exception e)
                {
                    // The message starts with the recorded step, followed by the exception text
                    // and stack trace. A bad emission date, for example, yields "Erro em
                    // RecepcionarLoteRpsTxtV2: [Data de Emissão]. " followed by the
                    // FormatException details.
                    string msg = string.Format("Erro em RecepcionarLoteRpsTxtV2: [{0}]. ", posicaoCodigo);
                    msg += MessageUtils.ExtractMessageAndStackTrace(e);

                    Log.Error("Erro em (MaringaV201) ws.RecepcionarLoteRpsTxtV2().", e);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msg);

                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        internal override string GerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseV2"))
            {
                Log.Debug(string.Format("Entrando no método MaringaV201.GerarNfseV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // Same route as the text path after it has built its XML: namespace removal,
                // signing of the single RPS and the GerarNfse call.
                return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senha);
            }
        }

        internal override string GerarNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseTxtV2"))
            {
                Log.Debug(string.Format("Entrando no método MaringaV201.GerarNfseV2Txt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                string posicaoCodigo = string.Empty;

                try
                {
                    // Both lote variables start with instances so that both are definitely
                    // assigned. The out argument of whichever TabelaDados call runs replaces one
                    // of them, and only that one is read below.
                    var loteAbrasfRps = new LoteRpsAbrasf();
                    var loteGenericoRps = new Lote();
                    var adaptador = conteudoRpsTxt.StartsWith("GN");

                    posicaoCodigo = "Iniciando validação de dados.";
                    // On a parsing failure TabelaDados writes its reply into the thread's
                    // retNfseEasy field through the out argument, and that reply is returned
                    // serialized.
                    if (adaptador)
                    { if (!TabelaDados.GerarGenerico(conteudoRpsTxt, out loteGenericoRps, out retNfseEasy)) { return retNfseEasy.SerializeToXml(); } }
                    else
                    { if (!TabelaDados.GerarAbrasf(conteudoRpsTxt, out loteAbrasfRps, out retNfseEasy)) { return retNfseEasy.SerializeToXml(); } }
                    // The full batch object is built with the shared mappers, including Id and
                    // count. Only its first RPS is placed into GerarNfseEnvio, so further RPS
                    // records in the text are not sent. An empty list makes First() throw, which
                    // the catch reports as -1053.
                    EnviarLoteRpsSincronoEnvio enviarLoteRpsSincronoEnvio = adaptador ? InicializarGenericoSincrono(out posicaoCodigo, loteGenericoRps) : InicializarAbrasfSincrono(out posicaoCodigo, loteAbrasfRps);

                    var rpsAbrasf = new GerarNfseEnvio
                    {
                        Rps = enviarLoteRpsSincronoEnvio.LoteRps.ListaRps.First()
                    };
                    Log.Debug("Inicia serialização do Rps.");
                    // Same sequence as GerarLoteRpsXml, written inline: flush, rewind to position
                    // 0, read all text, then close the reader and the stream.
                    var ms = XmlUtils.SerializeToXmlStream(rpsAbrasf);
                    ms.Flush();
                    ms.Position = 0;
                    var sR = new StreamReader(ms);
                    var conteudoRpsXml = sR.ReadToEnd();
                    sR.Close();
                    ms.Close();

                    Log.Debug("Executando chamada do método para envio do Rps.");
                    posicaoCodigo = "Executando chamada do método para envio do Rps.";
                    return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senha);

                }
                catch (Exception e)
                {
                    string msg = MessageUtils.ExtractMessageAndStackTrace(e);
                    // Here the step text is appended after the exception details, the reverse of
                    // the order used in RecepcionarLoteRpsTxtV2.
                    msg += "Erro em GerarNfseTxtV2: " + posicaoCodigo;
                    Log.Error("Erro em ws.GerarNfseTxtV2().", e);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Looks up a batch by protocol number. It builds ConsultarLoteRpsEnvio with the provider
        /// identity and the protocol, serializes it and posts it without an XML signature.
        /// </summary>
        internal override string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                Log.Debug(string.Format("Entrando no método MaringaV201.ConsultarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    // OverrideValidation is the first step inside try. The finally block restores
                    // validation on every exit path, including the early return for a bad
                    // certificate and any exception.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    X509Certificate2 cert;
                    // GetCertificado returns null when the certificate is usable. Any other result
                    // is a serialized error reply (-1058, -1059 or -1060), which is returned
                    // straight to the caller.
                    var resCertificado = GetCertificado(out cert, certFileNameOrThumbPrint, senha);
                    if (resCertificado != null) return resCertificado;

                    var consultarLoteRpsEnvio = new ConsultarLoteRpsEnvio
                    {
                        Prestador = new tcIdentificacaoPrestador()
                        {
                            CpfCnpj = new tcCpfCnpj
                            {
                                Item = cnpj
                            }
                        }
                    };

                    // CPF and CNPJ share one element and are told apart by length: more than 11
                    // characters selects Cnpj. So "12345678000190" (14 characters) is a CNPJ and
                    // "12345678909" (11 characters) is a CPF. Here the length is taken from the
                    // raw cnpj string.
                    consultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = cnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    consultarLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarLoteRpsEnvio.Protocolo = protocolo;

                    Log.Debug("Serializando o objeto para consulta");
                    // The query XML is not signed. The certificate only goes into the client's
                    // ClientCertificates below.
                    var xml = XmlUtils.Serialize(consultarLoteRpsEnvio);
                    Log.Debug(string.Format("Objeto Consulta Serializado, XML:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xml)));

                    // Each call passes its own operation name to WsHelper together with
                    // codIbgeMunicipio: "ConsultarLoteRps" here, and "ConsultarNfseRps",
                    // "CancelarNfse", "GerarNfse" and "EnviarLoteRpsSincrono" elsewhere.
                    var ws = WsHelper.GetWebService<NfseServicesService>(codIbgeMunicipio, "ConsultarLoteRps");

                    ws.ClientCertificates.Add(cert);

                    Log.Debug("Iniciando chamada ao Web Service (MaringaV201) ws.ConsultarLoteRps().");

                    var retorno = ws.ConsultarLoteRps(xml);
                    Log.Debug(string.Format("Retorno do ws.ConsultarLoteRps(): {0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(retorno)));

                    // The service reply is returned as received. It is not parsed or checked for
                    // errors here.
                    return retorno;
                }
                catch (Exception e)
                {
                    string msg = MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em ws.ConsultarLoteRps().", e);

                    // -1015 is the shared code for a failure while preparing or making a service
                    // call. The exception text and stack trace travel as the second RetNfseEasy
                    // argument.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                // Always answers with error -1038 and makes no call, no matter which arguments are
                // passed. The text of the reply points to ConsultarLoteRps and ConsultarNfsePorRps
                // as the lookups this protocol offers.
                retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", "Caso necessite, acione o suporte da Mivilia, Abrasf V2.XX não possui este método, somente ConsultarLoteRps ou ConsultarNfsePorRps");
                return retNfseEasy.SerializeToXml();
            }
        }

        /// <summary>
        /// Looks up an NFS-e by the RPS number, series and type, plus the provider identity. The
        /// request is posted without an XML signature.
        /// </summary>
        internal override string ConsultarNfsePorRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsV2"))
            {
                Log.Debug(string.Format("Entrando no método MaringaV201.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    X509Certificate2 cert;
                    var resCertificado = GetCertificado(out cert, certFileNameOrThumbPrint, senha);

                    if (resCertificado != null) return resCertificado;

                    // Unlike ConsultarLoteRpsV2, the length test here runs on the result of
                    // FormatarUtils.RemoveFormat(cnpj, ".-/") rather than on the raw cnpj. Item
                    // still holds the cnpj exactly as passed.
                    var consultarNfseRpsEnvio = new ConsultarNfseRpsEnvio
                    {
                        Prestador = new tcIdentificacaoPrestador()
                        {
                            CpfCnpj = new tcCpfCnpj
                            {
                                Item = cnpj,
                                ItemElementName = (FormatarUtils.RemoveFormat(cnpj,".-/").Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf,
                            },
                            InscricaoMunicipal = inscricaoEmissor,
                        },
                        IdentificacaoRps = new tcIdentificacaoRps
                        {
                            Numero = numRps,
                            Serie = serieRps,
                        }
                    };

                    // Converte Tipo Rps
                    try { consultarNfseRpsEnvio.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps); }
                    catch (Exception)
                    {
                        // A tipoRps that Convert.ToSByte rejects, such as "A" or "200", ends the
                        // call here. The message is returned as plain text rather than as a
                        // RetNfseEasy reply, and the finally block still restores validation. A
                        // null tipoRps converts to 0 instead of failing.
                        Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    Log.Debug("Serializando o objeto para consulta");
                    var xml = XmlUtils.Serialize(consultarNfseRpsEnvio);
                    Log.Debug(string.Format("Objeto Consulta Serializado, XML:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xml)));

                    Log.Debug("Iniciando chamada ao Web Service (MaringaV201) ws.ConsultarNfsePorRpsV2().");

                    var ws = WsHelper.GetWebService<NfseServicesService>(codIbgeMunicipio, "ConsultarNfseRps");

                    ws.ClientCertificates.Add(cert);

                    var retorno = ws.ConsultarNfseRps(xml);
                    Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(retorno)));
                    return retorno;
                }
                catch (Exception e)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em ws.ConsultarNfsePorRps().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Builds a cancellation request for one NFS-e, signs its Pedido element with the
        /// certificate and sends the signed XML to CancelarNfse.
        /// </summary>
        internal override string CancelarNfseV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento,
                                                string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseV2 - ws.CancelarNfse()"))
            {
                Log.Debug(string.Format("Entrando no método MaringaV201.CancelarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    // In this method the request is built and serialized before the certificate is
                    // loaded. Input errors such as a non-numeric codIbgeMunicipio therefore come
                    // back as -1015 before the certificate is checked at all.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var cancelarNfseEnvio = new CancelarNfseEnvio
                    {
                        Pedido = new tcPedidoCancelamento
                        {
                            InfPedidoCancelamento = new tcInfPedidoCancelamento
                            {
                                IdentificacaoNfse = new tcIdentificacaoNfse
                                {
                                    CpfCnpj = new tcCpfCnpj
                                    {
                                        Item = cnpj,
                                    }
                                }
                            }
                        }
                    };
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName =
                        (FormatarUtils.RemoveFormat(cnpj,".-/").Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // After Trim, codIbgeMunicipio must be numeric; otherwise Convert.ToInt32
                    // throws FormatException, which the catch reports as -1015. A null
                    // codIbgeMunicipio fails earlier, at Trim.
                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());
                    // The code and its Specified flag are set together. With an empty
                    // codCancelamento the flag stays false, which is the usual XmlSerializer
                    // signal to leave the element out.
                    if (!String.IsNullOrEmpty(codCancelamento))
                    {
                        cancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento = ConvertUtils.GetUltimoSbyte(codCancelamento);
                        cancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                    }
                    // The Id joins "Canc_", the cnpj, the NFS-e number and the local time of day.
                    // For example, cnpj "12345678000190" and number "321" at 14:05:09.123 give
                    // "Canc_12345678000190321-14h05m09s123ms".
                    String id = String.Format("Canc_{0}{1}{2}", cnpj, numNFSe, DateTime.Now.ToString("-HH'h'mm'm's's'fff'ms'"));

                    cancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id = id;

                    Log.Debug("Serializando o objeto para consulta");
                    String xml = XmlUtils.Serialize(cancelarNfseEnvio);
                    // The namespace is removed from the serialized text before signing, so the
                    // signature is computed over the same text that is sent.
                    xml = XmlUtils.RemoverNamespaceW3C(xml, "CancelarNfseEnvio");

                    Log.Debug(String.Format("Protocolo de Cancelamento: {0}{1}", Environment.NewLine, xml));

                    X509Certificate2 cert;
                    var resCertificado = GetCertificado(out cert, certFileNameOrThumbPrint, senha);
                    if (resCertificado != null) return resCertificado;

                    // The XML is converted to UTF-8 bytes for the signer, which signs the element
                    // at path CancelarNfseEnvio/Pedido. The signer returns a new stream, which is
                    // read back to text for the call.
                    var ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(xml));
                    Log.Debug("Assinando cancelamento de NFSe");
                    ms = AssinaDocs.AssinaLote(ms, "CancelarNfseEnvio/Pedido", cert);

                    String xmlAssinado = XmlUtils.MsToString(ms);
                    Log.Debug(String.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlAssinado)));

                    Log.Debug("Iniciando chamada ao Web Service (MaringaV201) ws.CancelarNfse().");

                    var ws = WsHelper.GetWebService<NfseServicesService>(codIbgeMunicipio, "CancelarNfse");
                    ws.ClientCertificates.Add(cert);

                    // The service receives the signed text, not the unsigned xml string built
                    // above.
                    var retorno = ws.CancelarNfse(xmlAssinado);
                    Log.Debug(string.Format("Retorno do CancelarNfse(): {0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(retorno)));

                    return retorno;
                }
                catch (Exception e)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em ws.CancelarNfseV2().", e);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #region Metodos privados de InternalRecepcionarLote

        /// <summary>
        /// Shared by the XML and text batch paths. The order of steps matters: namespace removal,
        /// then the certificate, then signing inside GetWebService, then the call. Changing the XML
        /// after signing would make the signed content differ from the text that is sent.
        /// </summary>
        private static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2 - ws.RecepcionarLoteRpsSincrono"))
            {
                Log.Debug(string.Format("Entrando no método MaringaV201.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    Log.Debug("XML recebido foi validado corretamente.");

                    conteudoLoteXml = XmlUtils.RemoverNamespaceW3C(conteudoLoteXml, "EnviarLoteRpsSincronoEnvio");

                    X509Certificate2 cert;
                    var resCertificado = GetCertificado(out cert, certFileNameOrThumbPrint, senha);
                    if (resCertificado != null) return resCertificado;

                    Log.Debug("Certificado carregado.");

                    String xmlAssinado;
                    // GetWebService signs at the root EnviarLoteRpsSincronoEnvio and returns the
                    // client with the certificate already attached. The signed XML comes back
                    // through the out parameter, and only that text is sent.
                    var ws = GetWebService(out xmlAssinado, conteudoLoteXml, cert, codIbgeMunicipio, "EnviarLoteRpsSincronoEnvio");

                    Log.Debug("Iniciando chamada ao Web Service (MaringaV201) ws.RecepcionarLoteRpsSincrono");

                    var retorno = ws.EnviarLoteRpsSincrono(xmlAssinado);
                    Log.Debug(string.Format("Retorno do RecepcionarLoteRpsSincrono: {0}{1}", Environment.NewLine, retorno));

                    return retorno;
                }
                catch (Exception e)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em ws.RecepcionarLoteRpsSincrono", e);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Signs with AssinaDocs.AssinaRps at path GerarNfseEnvio/Rps instead of AssinaLote,
        /// because the element signed here is the single RPS. The result is sent to GerarNfse.
        /// </summary>
        private static string InternalGerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalGerarNfseV2 - ws.GerarNfse"))
            {
                Log.Debug(string.Format("Entrando no método MaringaV201.InternalGerarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    Log.Debug("XML recebido foi validado corretamente.");

                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // As in the batch path, the namespace is removed before signing so that the
                    // signed text is the text that is sent.
                    conteudoRpsXml = XmlUtils.RemoverNamespaceW3C(conteudoRpsXml, "GerarNfseEnvio");

                    X509Certificate2 cert;
                    var resCertificado = GetCertificado(out cert, certFileNameOrThumbPrint, senha);
                    if (resCertificado != null) return resCertificado;

                    var ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoRpsXml));
                    ms = AssinaDocs.AssinaRps(ms, "GerarNfseEnvio/Rps", cert);
                    Log.Debug("Assinatura dos Rps's terminados.");
                    var xmlAssinado = XmlUtils.MsToString(ms);
                    Log.Debug(string.Format("Assinatura do RPS terminada. XML assinado:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlAssinado)));

                    Log.Debug("Iniciando chamada ao Web Service (MaringaV201) ws.GerarNfse().");

                    var ws = WsHelper.GetWebService<NfseServicesService>(codIbgeMunicipio, "GerarNfse");
                    ws.ClientCertificates.Add(cert);

                    var retorno = ws.GerarNfse(xmlAssinado);
                    Log.Debug(string.Format("Retorno do sr.GerarNfse(): {0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(retorno)));

                    return retorno;
                }
                catch (Exception e)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(e);
                    Log.Error("Erro em (MaringaV201) ws.GerarNfse().", e);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        #endregion

        #region Funcoes comuns (AUXILIARES)

        /// <summary>
        /// Fills the batch header from the parsed lote, then hands the RPS list to
        /// InicializarAbrasf. The out posicaoCodigo is passed on, so its final value is whatever
        /// step InicializarAbrasf reached.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarAbrasfSincrono(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {            
            posicaoCodigo = "Informações Prestador";

            var enviarLoteRpsSincronoEnvio = new EnviarLoteRpsSincronoEnvio();
            var loteRps = new tcLoteRps();
            enviarLoteRpsSincronoEnvio.LoteRps = loteRps;
            loteRps.CpfCnpj = new tcCpfCnpj();

            posicaoCodigo = "Informações Prestador: [CPF ou CNPJ]";

            loteRps.CpfCnpj.Item = loteRpsAbrasf.CpfCnpjPrestador;
            loteRps.CpfCnpj.ItemElementName = (loteRpsAbrasf.CpfCnpjPrestador.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;

            posicaoCodigo = "Informações Prestador: [Insc. Prestador]";
            loteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            posicaoCodigo = "Informações Prestador: [Num. Lote]";
            loteRps.NumeroLote = loteRpsAbrasf.NumLote;

            // Without an IdLote, the Id is built by concatenation. CpfCnpjPrestador
            // "12345678000190", InscriaoPrestador "4567" and NumLote "15" give
            // "Lote12345678000190456715".
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                loteRps.Id = loteRpsAbrasf.IdLote;
            else
                loteRps.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;

            loteRps.versao = VersaoSchema;
            // QuantidadeRps comes from the same ListaRps that InicializarAbrasf maps into an array
            // of ListaRps.Count entries, so the header count equals the number of RPS sent.
            loteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            loteRps.ListaRps = InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

            return enviarLoteRpsSincronoEnvio;
        }

        /// <summary>
        /// Maps each RpsAbrasf to a tcDeclaracaoPrestacaoServico at the same index. A parse failure
        /// in any RPS throws and stops the whole lote, leaving posicaoCodigo at the field being
        /// read.
        /// </summary>
        private tcDeclaracaoPrestacaoServico[] InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";

            // The array is sized from Count and filled through the counter i, so the order of the
            // input list is kept.
            var lista = new tcDeclaracaoPrestacaoServico[loteRpsAbrasf.ListaRps.Count];
            var i = 0;
            foreach (RpsAbrasf rpsAbrasf in loteRpsAbrasf.ListaRps)
            {
                Log.Debug("Criando registro do RPS n. " + (i + 1) + ".");

                var rps = new tcDeclaracaoPrestacaoServico();
                var infDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                var infRps = new tcInfRps();
                rps.InfDeclaracaoPrestacaoServico = infDeclaracaoPrestacaoServico;
                infDeclaracaoPrestacaoServico.Rps = infRps;

                infRps.IdentificacaoRps = new tcIdentificacaoRps()
                {
                    Numero = rpsAbrasf.Num,
                    Serie = rpsAbrasf.Serie,
                    Tipo = ConvertUtils.GetSbyte(rpsAbrasf.Tipo)
                };

                // Fallback Id when IdRps is empty: Num "10", Serie "A" and Tipo "1" give
                // "Rps10A1".
                if (!string.IsNullOrEmpty(rpsAbrasf.IdRps))
                    infDeclaracaoPrestacaoServico.Id = rpsAbrasf.IdRps;
                else
                    infDeclaracaoPrestacaoServico.Id = "Rps" + rpsAbrasf.Num + rpsAbrasf.Serie + rpsAbrasf.Tipo;

                posicaoCodigo = "Data de Emissão";
                // DateTime.Parse uses the thread's current culture and throws on empty or
                // unreadable text. The exception reaches the caller's catch with the step "Data de
                // Emissão".
                infRps.DataEmissao = DateTime.Parse(rpsAbrasf.DataEmissao);
                posicaoCodigo = "Status";
                infRps.Status = ConvertUtils.GetSbyte(rpsAbrasf.Status);
                posicaoCodigo = "RegimeEspecialTributacao";
                // "0" is treated like an empty value: no regime is set and the Specified flag
                // stays false. Any other value must pass Convert.ToSByte; for example, "6" becomes
                // 6.
                if (!string.IsNullOrEmpty(rpsAbrasf.RegimeEspecialTributacao) && rpsAbrasf.RegimeEspecialTributacao != "0")
                {
                    infDeclaracaoPrestacaoServico.RegimeEspecialTributacao = Convert.ToSByte(rpsAbrasf.RegimeEspecialTributacao);
                    infDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = true;
                }

                var optanteSimplesNacional = rpsAbrasf.OptanteSimplesNacional;
                // Only the exact strings "S" and "1" count as yes (1). "N", "2", lowercase "s",
                // empty and null all give 2.
                infDeclaracaoPrestacaoServico.OptanteSimplesNacional = (sbyte)((optanteSimplesNacional == "S" || optanteSimplesNacional == "1") ? 1 : 2);     //1 = Optante (Sim) 2 = Optante (Não)
                var incentivador = rpsAbrasf.IncentivadorCultural;
                infDeclaracaoPrestacaoServico.IncentivoFiscal = (sbyte)((incentivador == "S" || incentivador == "1") ? 1 : 2);             //1 = Incentivador Cultural 2 = Não Incentivador Cultural

                // Competencia is set only for non-blank text. Blank or white-space-only input
                // leaves it at its default value.
                if (!string.IsNullOrWhiteSpace(rpsAbrasf.CompetenciaV2)) infDeclaracaoPrestacaoServico.Competencia = DateTime.Parse(rpsAbrasf.CompetenciaV2);

                infRps.Status = ConvertUtils.GetSbyte(rpsAbrasf.Status);

                posicaoCodigo = "RpsSubstituida";
                // The substituted RPS is described only when NumSubst is filled. Its series and
                // type are copied as given, even when empty.
                if (!string.IsNullOrEmpty(rpsAbrasf.NumSubst))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps()
                    {
                        Numero = rpsAbrasf.NumSubst,
                        Serie = rpsAbrasf.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(rpsAbrasf.TipoSubst)
                    };
                }

                // Servico and Valores are always created, so every RPS carries a service block
                // even when no amounts are filled.
                infDeclaracaoPrestacaoServico.Servico = new tcDadosServico
                {
                    Valores = new tcValoresDeclaracaoServico()
                };
                posicaoCodigo = "Valor Serviços";
                // ValorServicos is assigned without a Specified flag. Each optional amount below
                // is parsed with decimal.Parse in the thread culture and has its Specified flag
                // set to true.
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorServicos))
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = decimal.Parse(rpsAbrasf.ValorServicos);

                if (!string.IsNullOrEmpty(rpsAbrasf.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes = decimal.Parse(rpsAbrasf.ValorDeducoes);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = decimal.Parse(rpsAbrasf.ValorPis);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = decimal.Parse(rpsAbrasf.ValorCofins);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = decimal.Parse(rpsAbrasf.ValorInss);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = decimal.Parse(rpsAbrasf.ValorIr);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = decimal.Parse(rpsAbrasf.ValorCsll);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes = decimal.Parse(rpsAbrasf.OutrasRetencoes);
                    infDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    infDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = decimal.Parse(rpsAbrasf.Aliquota);
                    infDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = decimal.Parse(rpsAbrasf.ValorIss);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado = decimal.Parse(rpsAbrasf.DescontoCondicionado);
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = decimal.Parse(rpsAbrasf.DescontoIncondicionado);
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                posicaoCodigo = "Iss Retido";
                sbyte issRetido;
                // IssRetido is required. sbyte.TryParse fails on null, empty, non-numeric or
                // out-of-range text (outside -128..127), and the exception thrown here is reported
                // with the step "Iss Retido". Any number in range is accepted, not only 1 or 2.
                if (!sbyte.TryParse(rpsAbrasf.IssRetido, out issRetido))
                {
                    Log.Error("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                    throw new Exception("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                }
                infDeclaracaoPrestacaoServico.Servico.IssRetido = issRetido;

                if (!string.IsNullOrEmpty(rpsAbrasf.ItemListaServico))
                    infDeclaracaoPrestacaoServico.Servico.ItemListaServico = rpsAbrasf.ItemListaServico;

                if (!string.IsNullOrEmpty(rpsAbrasf.ResponsavelRetencaoV2))
                {
                    posicaoCodigo = "Responsável retenção";
                    infDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(rpsAbrasf.ResponsavelRetencaoV2);
                    infDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = true;
                }

                // The IsNullOrWhiteSpace check makes a blank code such as "  " get skipped instead
                // of failing in Convert.ToInt32.
                if (!string.IsNullOrWhiteSpace(rpsAbrasf.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infDeclaracaoPrestacaoServico.Servico.CodigoCnae = Convert.ToInt32(rpsAbrasf.CodigoCnae);
                    infDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = true;
                }

                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoTributacaoMunicipio))
                {
                    infDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = rpsAbrasf.CodigoTributacaoMunicipio;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.Discriminacao))
                    infDeclaracaoPrestacaoServico.Servico.Discriminacao = rpsAbrasf.Discriminacao;
                if (!String.IsNullOrWhiteSpace(rpsAbrasf.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // Int32.Parse throws on non-numeric text, which is reported with the step
                    // "Código Município". No Specified flag is set for this field.
                    infDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = Int32.Parse(rpsAbrasf.CodigoMunicipio);
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.CodigoPaisV2))
                    infDeclaracaoPrestacaoServico.Servico.CodigoPais = rpsAbrasf.CodigoPaisV2;

                posicaoCodigo = "ExigibilidadeIss";
                // ExigibilidadeISSV2 is required and has no emptiness check. sbyte.Parse throws
                // ArgumentNullException on null and FormatException on empty or non-numeric text.
                infDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = sbyte.Parse(rpsAbrasf.ExigibilidadeISSV2);

                if (!string.IsNullOrWhiteSpace(rpsAbrasf.MunicipioIncidenciaV2))
                {
                    posicaoCodigo = "Município Incidência";
                    infDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = Convert.ToInt32(rpsAbrasf.MunicipioIncidenciaV2);
                    infDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                }
                if (!string.IsNullOrEmpty(rpsAbrasf.NumeroProcessoV2))
                    infDeclaracaoPrestacaoServico.Servico.NumeroProcesso = rpsAbrasf.NumeroProcessoV2;

                posicaoCodigo = "Dados do prestador";
                // The provider block repeats the lote's own CPF/CNPJ and municipal registration in
                // every RPS. It uses the same more-than-11-characters rule as the header.
                infDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador()
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRpsAbrasf.CpfCnpjPrestador
                    }
                };
                infDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName = (loteRpsAbrasf.CpfCnpjPrestador.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                infDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
                // Tomador is always created. Its parts below are added only when their source
                // fields have content.
                infDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialTomador))
                    infDeclaracaoPrestacaoServico.Tomador.RazaoSocial = rpsAbrasf.RazaoSocialTomador;

                // IdentificacaoTomador is created when either a CPF/CNPJ or a municipal
                // registration is given. Each of the two is then set only if present.
                if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador) || !string.IsNullOrEmpty(rpsAbrasf.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item = rpsAbrasf.CpfCnpjTomador;
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                            (infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                    if (!string.IsNullOrEmpty(rpsAbrasf.InscricaoTomador))
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = rpsAbrasf.InscricaoTomador;

                }
                // The address block depends on EnderecoTomador alone. When it is empty, the
                // number, district, city code, state, country and postal code are all left out
                // even if they are filled.
                if (!string.IsNullOrEmpty(rpsAbrasf.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infDeclaracaoPrestacaoServico.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = rpsAbrasf.EnderecoTomador,
                        Numero = rpsAbrasf.NumeroEnderecoTomador
                    };
                    if (!string.IsNullOrEmpty(rpsAbrasf.ComplementoTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento = rpsAbrasf.ComplementoTomador;
                    if (!string.IsNullOrEmpty(rpsAbrasf.BairroTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro = rpsAbrasf.BairroTomador;
                    if (!string.IsNullOrEmpty(rpsAbrasf.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = int.Parse(rpsAbrasf.CodigoMunicipioTomador);
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    // Uf is copied without a check, so whenever the address exists an empty or
                    // null state is carried as it is.
                    infDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = rpsAbrasf.UfTomador;
                    if (!string.IsNullOrEmpty(rpsAbrasf.CodigoPaisTomadorV2))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais = rpsAbrasf.CodigoPaisTomadorV2;
                    if (!string.IsNullOrEmpty(rpsAbrasf.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Cep = rpsAbrasf.CepTomador;
                    }
                }
                // Contato is created only when an email or a phone is filled, and each of the two
                // is copied only when present.
                if (!string.IsNullOrEmpty(rpsAbrasf.EmailTomador) || !string.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                {
                    infDeclaracaoPrestacaoServico.Tomador.Contato = new tcContato();

                    if (!string.IsNullOrEmpty(rpsAbrasf.EmailTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Contato.Email = rpsAbrasf.EmailTomador;
                    if (!string.IsNullOrEmpty(rpsAbrasf.TelefoneTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = rpsAbrasf.TelefoneTomador;
                }

                // Any one of the three intermediary fields is enough to create the Intermediario
                // block. IdentificacaoIntermediario is then always created, even when only the
                // name is filled.
                if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario) || !string.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario) || !string.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infDeclaracaoPrestacaoServico.Intermediario = new tcDadosIntermediario();

                    if (!string.IsNullOrEmpty(rpsAbrasf.RazaoSocialIntermediario))
                        infDeclaracaoPrestacaoServico.Intermediario.RazaoSocial = rpsAbrasf.RazaoSocialIntermediario;
                    infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(rpsAbrasf.InscricaoIntermediario))
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rpsAbrasf.InscricaoIntermediario;

                    if (!string.IsNullOrEmpty(rpsAbrasf.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj();
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = rpsAbrasf.CpfCnpjIntermediario;
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName =
                            (infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }

                }
                // The civil-construction block is created only when CCCodigoObra is filled. CCArt
                // is copied only together with it, even if empty.
                if (!string.IsNullOrEmpty(rpsAbrasf.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infDeclaracaoPrestacaoServico.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rpsAbrasf.CCArt,
                        CodigoObra = rpsAbrasf.CCCodigoObra,
                    };
                }
                lista[i] = rps;


                i++;

            }
            Log.Debug("Criando registro do lote (RPS's já criados).");
            return lista;
        }

        //RECEPCIONAR SINCRONO GENERICO
        private EnviarLoteRpsSincronoEnvio InicializarGenericoSincrono(out string posicaoCodigo, Lote loteRps)
        {
            // Same header steps as InicializarAbrasfSincrono, but reading the generic Lote's
            // remetente fields. When Id is empty, the fallback is "Lote" + CpfCnpjRemetente +
            // InscriaoMunicipalRemetente + Numero.
            posicaoCodigo = "Informações Prestador";
            var enviarLoteRpsSincronoEnvio = new EnviarLoteRpsSincronoEnvio();
            var loteRpsEnviar = new tcLoteRps();
            enviarLoteRpsSincronoEnvio.LoteRps = loteRpsEnviar;
            loteRpsEnviar.CpfCnpj = new tcCpfCnpj();
            posicaoCodigo = "Informações Prestador: [CPF ou CNPJ]";
            loteRpsEnviar.CpfCnpj.Item = loteRps.CpfCnpjRemetente;
            loteRpsEnviar.CpfCnpj.ItemElementName = (loteRps.CpfCnpjRemetente.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
            posicaoCodigo = "Informações Prestador: [Insc. Prestador]";
            loteRpsEnviar.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            posicaoCodigo = "Informações Prestador: [Num. Lote]";
            loteRpsEnviar.NumeroLote = loteRps.Numero;
            if (!string.IsNullOrEmpty(loteRps.Id))
                loteRpsEnviar.Id = loteRps.Id;
            else
                loteRpsEnviar.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;
            loteRpsEnviar.versao = VersaoSchema;
            loteRpsEnviar.QuantidadeRps = loteRps.ListaRps.Count;
            loteRpsEnviar.ListaRps = InicializarGenerico(out posicaoCodigo, loteRps);
            return enviarLoteRpsSincronoEnvio;
        }
        /// <summary>
        /// Works like InicializarAbrasf for the generic model. Tomador and intermediary data come
        /// from the nested Tomador and Intermediario objects, amounts come from Valores, and
        /// ExigibilidadeISS is read from NaturezaOperacaoExigibilidadeIss.
        /// </summary>
        private tcDeclaracaoPrestacaoServico[] InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";
            var lista = new tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];
            var i = 0;
            foreach (var genericoRps in loteRps.ListaRps)
            {
                Log.Debug("Criando registro do RPS n. " + (i + 1) + ".");
                var rps = new tcDeclaracaoPrestacaoServico();
                var infDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                var infRps = new tcInfRps();
                rps.InfDeclaracaoPrestacaoServico = infDeclaracaoPrestacaoServico;
                infDeclaracaoPrestacaoServico.Rps = infRps;
                infRps.IdentificacaoRps = new tcIdentificacaoRps()
                {
                    Numero = genericoRps.Numero,
                    Serie = genericoRps.Serie,
                    Tipo = ConvertUtils.GetSbyte(genericoRps.Tipo)
                };
                if (!string.IsNullOrEmpty(genericoRps.Id))
                    infDeclaracaoPrestacaoServico.Id = genericoRps.Id;
                else
                    infDeclaracaoPrestacaoServico.Id = "Rps" + genericoRps.Numero + genericoRps.Serie + genericoRps.Tipo;
                posicaoCodigo = "Data de Emissão";
                DateTime dtEmissao;
                // Here the emission date is checked with TryParse and a message of its own is
                // thrown. The Abrasf mapper instead lets DateTime.Parse throw its own exception.
                if (!DateTime.TryParse(genericoRps.DataEmissao, out dtEmissao))
                    throw new Exception("Data de emissão inválida. Abortando envio...");
                infRps.DataEmissao = dtEmissao;
                posicaoCodigo = "Status";
                infRps.Status = ConvertUtils.GetSbyte(genericoRps.Status);
                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(genericoRps.RegimeEspecialTributacao) && genericoRps.RegimeEspecialTributacao != "0")
                {
                    infDeclaracaoPrestacaoServico.RegimeEspecialTributacao = Convert.ToSByte(genericoRps.RegimeEspecialTributacao);
                    infDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = true;
                }
                var optanteSimplesNacional = genericoRps.OptanteSimplesNacional;
                infDeclaracaoPrestacaoServico.OptanteSimplesNacional = (sbyte)((optanteSimplesNacional == "S" || optanteSimplesNacional == "1") ? 1 : 2);     // 1 = Optante (Sim) 2 = Optante (Não)
                var incentivador = genericoRps.IncentivadorCulturalFiscal;
                infDeclaracaoPrestacaoServico.IncentivoFiscal = (sbyte)((incentivador == "S" || incentivador == "1") ? 1 : 2);                               // 1 = Incentivador Cultural 2 = Não Incentivador Cultural
                posicaoCodigo = "Competência";
                // posicaoCodigo is set to the competence step first, so a bad DataCompetencia is
                // reported as "Competência".
                if (!string.IsNullOrWhiteSpace(genericoRps.DataCompetencia)) infDeclaracaoPrestacaoServico.Competencia = DateTime.Parse(genericoRps.DataCompetencia);
                infRps.Status = ConvertUtils.GetSbyte(genericoRps.Status);
                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(genericoRps.NumSubstituido))
                {
                    infRps.RpsSubstituido = new tcIdentificacaoRps()
                    {
                        Numero = genericoRps.NumSubstituido,
                        Serie = genericoRps.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(genericoRps.TipoSubstituido)
                    };
                }
                infDeclaracaoPrestacaoServico.Servico = new tcDadosServico
                {
                    Valores = new tcValoresDeclaracaoServico { }
                };
                posicaoCodigo = "Valor Serviços";
                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorServicos))
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = decimal.Parse(genericoRps.Valores.ValorServicos);
                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes = decimal.Parse(genericoRps.Valores.ValorDeducoes);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = decimal.Parse(genericoRps.Valores.ValorPis);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = true;
                }
                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = decimal.Parse(genericoRps.Valores.ValorCofins);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = true;
                }
                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = decimal.Parse(genericoRps.Valores.ValorInss);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = decimal.Parse(genericoRps.Valores.ValorIr);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = decimal.Parse(genericoRps.Valores.ValorCsll);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = true;
                }
                if (!string.IsNullOrEmpty(genericoRps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    infDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes = decimal.Parse(genericoRps.Valores.OutrasRetencoes);
                    infDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified = true;
                }
                if (!string.IsNullOrEmpty(genericoRps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    infDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = decimal.Parse(genericoRps.Valores.Aliquota);
                    infDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = true;
                }
                if (!string.IsNullOrEmpty(genericoRps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = decimal.Parse(genericoRps.Valores.ValorIss);
                    infDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = true;
                }
                if (!string.IsNullOrEmpty(genericoRps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado = decimal.Parse(genericoRps.Valores.DescontoCondicionado);
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified = true;
                }
                if (!string.IsNullOrEmpty(genericoRps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = decimal.Parse(genericoRps.Valores.DescontoIncondicionado);
                    infDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }
                posicaoCodigo = "Iss Retido";
                sbyte issRetido;
                // Same rule as in the Abrasf mapper: text missing, non-numeric or outside the
                // sbyte range aborts the whole lote with the step "Iss Retido".
                if (!sbyte.TryParse(genericoRps.IssRetido, out issRetido))
                {
                    Log.Error("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                    throw new Exception("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                }
                infDeclaracaoPrestacaoServico.Servico.IssRetido = issRetido;
                if (!string.IsNullOrEmpty(genericoRps.ItemListaServico))
                    infDeclaracaoPrestacaoServico.Servico.ItemListaServico = genericoRps.ItemListaServico;
                if (!string.IsNullOrEmpty(genericoRps.ResponsavelRetencao))
                {
                    posicaoCodigo = "Responsável retenção";
                    infDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = ConvertUtils.GetSbyte(genericoRps.ResponsavelRetencao);
                    infDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = true;
                }
                if (!string.IsNullOrWhiteSpace(genericoRps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    infDeclaracaoPrestacaoServico.Servico.CodigoCnae = Convert.ToInt32(genericoRps.CodigoCnae);
                    infDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = true;
                }
                if (!string.IsNullOrEmpty(genericoRps.CodigoTributacaoMunicipio))
                {
                    infDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = genericoRps.CodigoTributacaoMunicipio;
                }
                if (!string.IsNullOrEmpty(genericoRps.Discriminacao))
                    infDeclaracaoPrestacaoServico.Servico.Discriminacao = genericoRps.Discriminacao;
                if (!string.IsNullOrWhiteSpace(genericoRps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    infDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = Int32.Parse(genericoRps.CodigoMunicipio);
                }
                if (!string.IsNullOrEmpty(genericoRps.CodigoPais))
                    infDeclaracaoPrestacaoServico.Servico.CodigoPais = genericoRps.CodigoPais;
                posicaoCodigo = "ExigibilidadeIss";
                // Required, with no emptiness check: null, empty or non-numeric
                // NaturezaOperacaoExigibilidadeIss throws and is reported as "ExigibilidadeIss".
                infDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = sbyte.Parse(genericoRps.NaturezaOperacaoExigibilidadeIss);
                if (!string.IsNullOrWhiteSpace(genericoRps.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência";
                    infDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = Convert.ToInt32(genericoRps.MunicipioIncidencia);
                    infDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                }
                if (!string.IsNullOrEmpty(genericoRps.NumeroProcesso))
                    infDeclaracaoPrestacaoServico.Servico.NumeroProcesso = genericoRps.NumeroProcesso;
                posicaoCodigo = "Dados do prestador";
                infDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador()
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item = loteRps.CpfCnpjRemetente
                    }
                };
                infDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName = (loteRps.CpfCnpjRemetente.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                infDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
                infDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();
                if (!string.IsNullOrEmpty(genericoRps.Tomador.RazaoSocialTomador))
                    infDeclaracaoPrestacaoServico.Tomador.RazaoSocial = genericoRps.Tomador.RazaoSocialTomador;
                if (!(string.IsNullOrEmpty(genericoRps.Tomador.CpfCnpjTomador)) || !string.IsNullOrEmpty(genericoRps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                    if (!string.IsNullOrEmpty(genericoRps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item = genericoRps.Tomador.CpfCnpjTomador;
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                            (infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                    if (!string.IsNullOrEmpty(genericoRps.Tomador.InscricaoMunicipalTomador))
                        infDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = genericoRps.Tomador.InscricaoMunicipalTomador;
                }
                if (!string.IsNullOrEmpty(genericoRps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    infDeclaracaoPrestacaoServico.Tomador.Endereco = new tcEndereco
                    {
                        Endereco = genericoRps.Tomador.EnderecoTomador,
                        Numero = genericoRps.Tomador.NumeroEnderecoTomador
                    };
                    if (!string.IsNullOrEmpty(genericoRps.Tomador.ComplementoTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento = genericoRps.Tomador.ComplementoTomador;
                    if (!string.IsNullOrEmpty(genericoRps.Tomador.BairroTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro = genericoRps.Tomador.BairroTomador;
                    if (!string.IsNullOrEmpty(genericoRps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = int.Parse(genericoRps.Tomador.CodigoMunicipioTomador);
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }
                    infDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = genericoRps.Tomador.UfTomador;
                    if (!string.IsNullOrEmpty(genericoRps.Tomador.CodigoPaisTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais = genericoRps.Tomador.CodigoPaisTomador;
                    if (!string.IsNullOrEmpty(genericoRps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        infDeclaracaoPrestacaoServico.Tomador.Endereco.Cep = genericoRps.Tomador.CepTomador;
                    }
                }
                if (!string.IsNullOrEmpty(genericoRps.Tomador.EmailTomador) || !string.IsNullOrEmpty(genericoRps.Tomador.TelefoneCompletoTomador))
                {
                    infDeclaracaoPrestacaoServico.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(genericoRps.Tomador.EmailTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Contato.Email = genericoRps.Tomador.EmailTomador;
                    if (!string.IsNullOrEmpty(genericoRps.Tomador.TelefoneCompletoTomador))
                        infDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = genericoRps.Tomador.TelefoneCompletoTomador;
                }
                // The condition is true when any of RazaoSocial, Inscricao or CpfCnpj is
                // non-empty. It gives the same result as the three ORed checks in the Abrasf
                // version.
                if ((!(string.IsNullOrEmpty(genericoRps.Intermediario.RazaoSocial) && string.IsNullOrEmpty(genericoRps.Intermediario.Inscricao))) || !string.IsNullOrEmpty(genericoRps.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    infDeclaracaoPrestacaoServico.Intermediario = new tcDadosIntermediario();
                    if (!string.IsNullOrEmpty(genericoRps.Intermediario.RazaoSocial))
                        infDeclaracaoPrestacaoServico.Intermediario.RazaoSocial = genericoRps.Intermediario.RazaoSocial;
                    infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    if (!string.IsNullOrEmpty(genericoRps.Intermediario.Inscricao))
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = genericoRps.Intermediario.Inscricao;
                    if (!string.IsNullOrEmpty(genericoRps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj();
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = genericoRps.Intermediario.CpfCnpj;
                        infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName =
                            (infDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item.Length > 11) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    }
                }
                if (!string.IsNullOrEmpty(genericoRps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    infDeclaracaoPrestacaoServico.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = genericoRps.CcArt,
                        CodigoObra = genericoRps.CcCodigoObra
                    };
                }
                lista[i] = rps;
                i++;
            }
            Log.Debug("Criando registro do lote (RPS's já criados).");
            return lista;
        }

        /// <summary>
        /// Returns object so that one call can hand back three shapes: an error string or one of
        /// the two lote types. The caller tells them apart with "is string" and the "GN" prefix.
        /// The out retNfseEasy argument writes the per-thread static field directly.
        /// </summary>
        private object GerarLoteRps(out string posicaoCodigo, string conteudoLoteTxt)
        {
            var adaptador = conteudoLoteTxt.StartsWith("GN");
            posicaoCodigo = "Iniciando validação de dados.";
            LoteRpsAbrasf loteAbrasfRps;
            if (adaptador)
            { Lote loteGenericoRps; if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteGenericoRps, out retNfseEasy)) { return retNfseEasy.SerializeToXml(); } else { return loteGenericoRps; } }
            if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteAbrasfRps, out retNfseEasy)) { return retNfseEasy.SerializeToXml(); } else { return loteAbrasfRps; }

        }
        /// <summary>
        /// Flushes, then rewinds to position 0 before reading; if the stream were left at its end,
        /// ReadToEnd would return an empty string. Closing the StreamReader also closes the stream,
        /// so the stream cannot be used after this returns.
        /// </summary>
        private string GerarLoteRpsXml(MemoryStream ms)
        {
            ms.Flush();
            ms.Position = 0;
            var sR = new StreamReader(ms);
            var conteudoLoteXml = sR.ReadToEnd();
            sR.Close();
            ms.Close();
            return conteudoLoteXml;
        }

        /// <summary>
        /// The third argument is true whenever the X509KeyStorageFlags app setting has non-blank
        /// text. A null return means success, and the out cert is what callers attach to the client
        /// and pass to the signer.
        /// </summary>
        private static string GetCertificado(out X509Certificate2 cert, string certFileNameOrThumbPrint, string senha)
        {
            SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;

            cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

            // Each named failure state maps to a fixed code: missing chain gives -1058, expired
            // gives -1059, and null or not found gives -1060.
            if (situacaoCertificado != SharedUtils.CertificadoUtils.SituacaoCertificado.Ok)
            {
                switch (situacaoCertificado)
                {
                    case SharedUtils.CertificadoUtils.SituacaoCertificado.CertificadoSemCadeia:
                        return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                    case SharedUtils.CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                        return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                    case SharedUtils.CertificadoUtils.SituacaoCertificado.CertificadoNulo:
                        return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX)," +
                                                       " reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                }
            }
            return null;
        }
        /// <summary>
        /// Besides building the client, this signs the XML at the given root path with the
        /// certificate. The operation name is fixed to "EnviarLoteRpsSincrono", so the returned
        /// client is set up for the batch call. Callers must send xmlAssinado, not their own
        /// unsigned input.
        /// </summary>
        private static NfseServicesService GetWebService(out string xmlAssinado, string conteudoLoteXml, X509Certificate2 cert, string codIbgeMunicipio, string rootLoteRps)
        {
            var ms = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

            Log.Debug("Assinatura dos Rps's terminados.");

            ms = AssinaDocs.AssinaLote(ms, rootLoteRps, cert);

            xmlAssinado = XmlUtils.MsToString(ms);

            Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlAssinado)));

            var ws = WsHelper.GetWebService<NfseServicesService>(codIbgeMunicipio, "EnviarLoteRpsSincrono");
            ws.ClientCertificates.Add(cert);

            EasySslValidator.ShowPropertiesServicePoint(ws.Url);

            return ws;
        }

        #endregion

    }
}
