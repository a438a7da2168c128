/*
 * Serves one municipal NFS-e web service (the Services proxy, schema 2.01) behind the
 * Implementacao contract. Text input is parsed by TabelaDados, mapped onto the generated request
 * classes, serialized, passed through AssinaDocs with an X509 certificate and posted with a
 * cabecalho header string; XML input skips straight to that last stage. Each service call runs
 * between EasySslValidator.OverrideValidation and a RestoreValidation in a finally block. Most
 * failures come back as a serialized RetNfseEasy message, usually also stored in the per-thread
 * RetNfseEasy field, instead of an exception. The constructor sets the culture that later date and
 * number parses on its thread use.
 */
using log4net;
using log4net.Config;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.wsFintelIssV20;
using SharedUtils;
using System;
using System.IO;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;

namespace RenriDex.FintelIssV20
{
    /// <summary>
    /// Holds no instance fields; all shared state lives in the two static fields below. Behaviour
    /// therefore depends on which thread runs a call and on which constructor call most recently
    /// set SetExpect100Continue.
    /// </summary>
    internal class FintelIssV20 : Implementacao
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy, so an error object written by TabelaDados
        /// or by a catch block on one thread is never read by a call on another thread. It holds
        /// the last error built on this thread and is replaced by the next one.
        /// </summary>
        [ThreadStatic]
        internal static FrameWork.RetNfseEasy RetNfseEasy = null;
        /// <summary>
        /// Static but not thread-static, so one value is shared by every thread and instance. Each
        /// constructor call overwrites it, and every OverrideValidation call below reads it, so it
        /// reflects the municipality of the most recently built instance.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        #region Campos constantes

        /// <summary>
        /// Written into both attributes of the header by GerarCabecalho and into tcLoteRps.Versao
        /// of every lot built here, so changing it changes every request at once.
        /// </summary>
        internal static string VersaoSchema
        {
            get { return "2.01"; }
        }

        #endregion Campos constantes

        #region Métodos

        /// <summary>
        /// Reads the per-municipality expect100 flag through MunicipioSettings and fixes the
        /// culture of the calling thread; no other state is initialised.
        /// </summary>
        public FintelIssV20(string codIbgeMunicipio)
        {
            // Pushing onto the log4net NDC stack inside a using block tags every log line of the
            // block with this label. The label is popped when the block ends, even when an
            // exception is thrown. Every method below follows the same pattern.
            using (ThreadContext.Stacks["NDC"].Push("FintelIssV20"))
            {
                // en-US applies only to the thread running the constructor. It makes later
                // decimal.Parse and DateTime.Parse calls on that thread read a dot as the decimal
                // separator and a comma as a group separator: "1500.75" gives 1500.75, but
                // "1500,75" gives 150075.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                ProjetoBase.Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));


                // Verifica o tipo de validação HTTPS deve ser realizada.
                var erro = !bool.TryParse(SharedUtils.MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.ACEITA_INICIAR_OPERACAO_CONTINUE100), out SetExpect100Continue);
                // bool.TryParse accepts only "true" or "false" in any letter case, ignoring
                // surrounding white space. A missing attribute, empty text or a value such as "1"
                // fails, which leaves the flag false and logs the error.
                if (erro)
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        // Método para efetuar o Envio do serviço de Lote Rps pelo Easy NFs-e
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FintelIssV20.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // Lot sending in the generic contract always goes to the text path.
                // conteudoLoteTxt is therefore parsed as a text layout, generic when it starts
                // with "GN", and is never treated as XML here.
                return RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        // Método para efetuar a consulta do serviço de Lote Rps pelo Easy NFs-e
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FintelIssV20.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // The protocol query is passed through unchanged to ConsultarLoteRpsV2, which
                // builds the request, loads the certificate and calls the service.
                return ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
            }
        }

        // Método para cancelar uma NFs-e pelo Easy NFs-e
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FintelIssV20.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // Delegates to CancelarNfseV2. There, codIbgeMunicipio must be numeric, because it
                // is trimmed and converted to the Int32 CodigoMunicipio of the cancellation
                // request.
                return CancelarNfseV2(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }
        }

        // Método para testar entrada e saída de texto no Easy NFs-e
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FintelIssV20.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                // Loads no certificate and makes no service call. It only echoes the municipality
                // code and the text back, so it exercises the dispatch to this class without
                // touching the network.
                return string.Format("Método chamado FintelIssV20.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        // Faz a conversão do artifício XML para o artifício txt
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FintelIssV20.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try
                {
                    // ProtocoloFintelIssV20.GetProtocolo does the whole conversion. Any exception
                    // it raises is caught below and turned into the -1031 message.
                    return ProtocoloFintelIssV20.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error(String.Format("[FintelIssV20] Erro em ws.ConverterXml2Txt().{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}Codigo Municipio: [{1}], {0}XML Recebido: {2}", Environment.NewLine, codIbgeMunicipio, xml), ex);
                    var errDesc = MessageUtils.ExtractMessageAndStackTrace(ex);
                    // Unlike the other failures in this class, this one is returned through
                    // MsgErrToStringTxt, the text form of the message, which matches the text
                    // output of this conversion. The code -1031 travels together with the
                    // extracted exception message and stack trace.
                    RetNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", errDesc);
                    return RetNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        // Método genérico para RecepcionarLoteRps
        internal override string RecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FintelIssV20.RecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // The XML path skips all text parsing and mapping. conteudoLoteXml must already be
                // an EnviarLoteRpsSincronoEnvio document, because InternalRecepcionarLoteRpsV2
                // uses that root name for namespace removal and passes it to the lot-level
                // AssinaDocs step.
                return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        // Método genérico para RecepcionarLoteRps do Easy Nfs-e
        internal override string RecepcionarLoteRpsTxtV2(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FintelIssV20.RecepcionarLoteRpsTxtV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                // posicaoCodigo records the last step reached. It is passed as an out argument
                // through GerarLoteRps and the Inicializar methods. Because out arguments alias
                // this variable, a label written just before an exception can still be read in the
                // catch block.
                var posicaoCodigo = string.Empty;
                try
                {
                    // Verifica se o arquivo é Abrasf ou Generico para gerar o lote. 
                    // Após realiza a desserialização do objeto para montar o arquivo para envio  
                    var aux = GerarLoteRps(out posicaoCodigo, conteudoLoteTxt);
                    // The as-string test tells the two outcomes apart. A string is returned to the
                    // caller unchanged, with no certificate loaded and no service call made.
                    var erroValidacao = aux as string;
                    if (erroValidacao != null)
                        return erroValidacao;
                    // This is the same GN prefix test used inside GerarLoteRps, so the casts below
                    // match the object built there: Lote for generic text and LoteRpsAbrasf
                    // otherwise. An exception from a mismatched cast would be reported as -1037.
                    var isGenerico = conteudoLoteTxt.StartsWith("GN");

                    ProjetoBase.Log.Debug("Inicializando objeto (Sincrono)");
                    // Both branches return an EnviarLoteRpsSincronoEnvio that carries the whole
                    // lot. Its QuantidadeRps equals the number of parsed RPS, and every RPS is
                    // mapped before anything is serialized.
                    var rootLoteRps = isGenerico ? InicializarGenericoSincrono(out posicaoCodigo, (Lote)aux) : InicializarAbrasfSincrono(out posicaoCodigo, (LoteRpsAbrasf)aux);
                    // Utilizando classe XML temporária para gerar XML Serializado no objeto
                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    // SerializeToXmlStream produces a MemoryStream, which GerarLoteRpsXml rewinds,
                    // reads into a string and closes before the string is sent on.
                    var conteudoLoteXml = GerarLoteRpsXml(rootLoteRps.SerializeToXmlStream());
                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    posicaoCodigo = "Executando chamada do método para envio do lote.";
                    // InternalRecepcionarLoteRpsV2 has its own try/catch. Certificate and service
                    // failures therefore come back as its -1015 or certificate messages and never
                    // reach the -1037 handler below.
                    return InternalRecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // The detail text puts the step label first, for example "Erro em
                    // RecepcionarLoteRpsTxtV2: [Valor ISS]. ", followed by the exception message
                    // and stack trace. This points to the field whose parse failed.
                    var posicaoProblematica = string.Format("Erro em RecepcionarLoteRpsTxtV2: [{0}]. ", posicaoCodigo);
                    posicaoProblematica += MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (FintelIssV20) ws.RecepcionarLoteRpsTxtV2().", ex);
                    // -1037 covers parse, mapping and serialization errors on the text path. The
                    // thread's RetNfseEasy is replaced and serialized as XML.
                    RetNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", posicaoProblematica);
                    return RetNfseEasy.SerializeToXml();
                }
            }
        }

        // Método genérico para GerarNfse
        internal override string GerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FintelIssV20.GerarNfseV2(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                // Like RecepcionarLoteRpsV2, this passes the XML on untouched. The document must
                // have GerarNfseEnvio as its root, with the RPS at GerarNfseEnvio/Rps, because
                // that path is given to the AssinaDocs step.
                return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senha);
            }
        }

        // Método genérico para GerarNfse do Easy NFs-e
        internal override string GerarNfseTxtV2(string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("GerarNfseTxtV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FintelIssV20.GerarNfseV2Txt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                var posicaoCodigo = string.Empty;

                try
                {
                    // Only the object matching isGenerico is filled by TabelaDados and used below;
                    // the other stays an empty instance.
                    var loteRpsAbrasf = new LoteRpsAbrasf();
                    var loteRpsGenerico = new Lote();
                    var isGenerico = conteudoRpsTxt.StartsWith("GN");
                    posicaoCodigo = "Iniciando validação de dados.";
                    // Verifica se o arquivo é Abrasf ou Generico para gerar o Rps. 
                    // Após realiza a desserialização do objeto para montar o arquivo para envio
                    if (isGenerico)
                    {
                        // On a validation failure, TabelaDados fills the thread's RetNfseEasy
                        // through its out parameter. That message is returned as XML before any
                        // certificate or service work.
                        if (!TabelaDados.GerarGenerico(conteudoRpsTxt, out loteRpsGenerico, out RetNfseEasy))
                        {
                            return RetNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        if (!TabelaDados.GerarAbrasf(conteudoRpsTxt, out loteRpsAbrasf, out RetNfseEasy))
                        {
                            return RetNfseEasy.SerializeToXml();
                        }
                    }
                    // Reuses the lot builders, so the single-RPS request gets the same field
                    // mapping, the same Id fallback rules and the same exceptions as a lot.
                    var enviarLoteRpsSincronoEnvio = isGenerico ? InicializarGenericoSincrono(out posicaoCodigo, loteRpsGenerico) : InicializarAbrasfSincrono(out posicaoCodigo, loteRpsAbrasf);
                    // Only the first RPS of the parsed text is sent; any further RPS are mapped
                    // and then discarded. A text with no RPS produces an empty array, so
                    // ListaRps[0] throws IndexOutOfRangeException, which is reported as -1053.
                    var gerarNfseEnvio = new GerarNfseEnvio
                    {
                        Rps = enviarLoteRpsSincronoEnvio.LoteRps.ListaRps[0]
                    };

                    // Utilizando classe XML temporária para gerar XML Serializado no objeto
                    ProjetoBase.Log.Debug("Inicia serialização do Rps.");
                    // This is the same rewind-and-read sequence as GerarLoteRpsXml. Position must
                    // go back to 0 before ReadToEnd so the read starts at the first byte. The
                    // reader and stream are closed before the service call.
                    var ms = XmlUtils.SerializeToXmlStream(gerarNfseEnvio);
                    ms.Flush();
                    ms.Position = 0;
                    var sr = new StreamReader(ms);
                    var conteudoRpsxml = sr.ReadToEnd();
                    sr.Close();
                    ms.Close();
                    ProjetoBase.Log.Debug("Executando chamada do método para envio do Rps.");
                    posicaoCodigo = "Executando chamada do método para envio do Rps.";
                    // InternalGerarNfseV2 catches its own failures, so only parsing, mapping and
                    // serialization errors reach the -1053 catch below.
                    return InternalGerarNfseV2(codIbgeMunicipio, conteudoRpsxml, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    var erro = MessageUtils.ExtractMessageAndStackTrace(ex);
                    // Here the step label is appended after the stack trace, the reverse of the
                    // order used in RecepcionarLoteRpsTxtV2.
                    erro += "Erro em GerarNfseTxtV2: " + posicaoCodigo;
                    ProjetoBase.Log.Error("Erro em ws.GerarNfseTxtV2().", ex);
                    RetNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1053|Ocorreu um erro de processamento em: Gerar Nfse.|", erro);
                    return RetNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Builds the header string sent as the first argument of every Services call. Both versao
        /// and versaoDados carry VersaoSchema, so the output is the same on every call and changes
        /// only with that property.
        /// </summary>
        internal static string GerarCabecalho()
        {
            var cabecalho = new cabecalho
            {
                versao = VersaoSchema,
                versaoDados = VersaoSchema
            };

            return cabecalho.Serialize();
        }

        // Método genérico para consulta de Lote-RPS
        internal override string ConsultarLoteRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FintelIssV20.ConsultarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                X509Certificate2 cert;

                try
                {
                    // OverrideValidation receives the shared SetExpect100Continue value. The
                    // matching RestoreValidation sits in finally, so it runs on every exit,
                    // including the early return after a certificate error and the return from the
                    // catch.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // GetCertificado returns null when the certificate is usable. Any other result
                    // is already a serialized error message, which is returned directly before any
                    // request object is built.
                    var retornoCert = GetCertificado(out cert, certFileNameOrThumbPrint, senha); if (retornoCert != null) { return retornoCert; }

                    // Gera o objeto xml de consulta
                    var consultaXml = new ConsultarLoteRpsEnvio();
                    consultaXml.Prestador = new tcIdentificacaoPrestador();
                    consultaXml.Prestador.CpfCnpj = new tcCpfCnpj();

                    consultaXml.Prestador.CpfCnpj.Item = cnpj;
                    // Separators '.', '-' and '/' are stripped before counting:
                    // "12.345.678/0001-90" leaves 14 digits and becomes Cnpj, while
                    // "123.456.789-09" leaves 11 and becomes Cpf. The unstripped text is still
                    // what goes into Item.
                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        consultaXml.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        consultaXml.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                    consultaXml.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    // Protocolo is copied exactly as given; no format or emptiness check is made
                    // before sending.
                    consultaXml.Protocolo = protocolo;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    // The query text is not passed through AssinaDocs. The certificate is used
                    // only by being added to the proxy's ClientCertificates.
                    var consultaLoteRps = consultaXml.Serialize();

                    // GetFormatXml is applied only to the logged copy; the unformatted string is
                    // what is sent.
                    ProjetoBase.Log.Debug(string.Format("Objeto Consulta Serializado, XML:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(consultaLoteRps)));

                    // Pega o objeto do WebService
                    var sr = FrameWork.WsHelper.GetWebService<Services>(codIbgeMunicipio);

                    // Adiciona o certificado na coleção
                    sr.ClientCertificates.Add(cert);
                    // WsHelper.GetWebService<Services> resolves the proxy for this municipality
                    // code. The certificate was added to its ClientCertificates just above, before
                    // the call.
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (FintelIssV20) ws.ConsultarLoteRps().");
                    // Adiciona o cabecalho
                    var cabecalho = GerarCabecalho();
                    // Envia os dados qpara o web Service 
                    var retorno = sr.ConsultarLoteRps(cabecalho, consultaLoteRps);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarLoteRps(): {0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(retorno)));
                    // The service response is returned exactly as received, without parsing, so
                    // any error reported inside it is left for the caller to read.
                    return retorno;
                }
                catch (Exception ex)
                {
                    var erro = MessageUtils.ExtractMessageAndStackTrace(ex);

                    ProjetoBase.Log.Error("Erro em ws.ConsultarLoteRps().", ex);
                    // -1015 is used by every service-calling method in this class; the extracted
                    // exception detail is what tells them apart.
                    RetNfseEasy = new
                        FrameWork.RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", erro);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs after every path through the try block and undoes OverrideValidation
                    // before the NDC label is popped.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Not supported for this provider. It returns the -1038 message at once, without an entry
        /// log, certificate loading or service call, and all of its arguments are ignored.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse,
                                             string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario,
                                             string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                // The detail text points callers to ConsultarLoteRps or ConsultarNfsePorRps. The
                // thread's RetNfseEasy is replaced by this message.
                RetNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1038|Classe não implementada.|", "Caso necessite, acione o suporte da Mivilia, Abrasf V2.XX não possui este método, somente ConsultarLoteRps ou ConsultarNfsePorRps");
                return RetNfseEasy.SerializeToXml();
            }
        }

        // Método genérico para consulta de Rps
        internal override string ConsultarNfsePorRpsV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsV2"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FintelIssV20.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                X509Certificate2 cert;

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var retornoCert = GetCertificado(out cert, certFileNameOrThumbPrint, senha); if (retornoCert != null) { return retornoCert; }

                    // Gera o objeto xml de consulta
                    var consultaXml = new ConsultarNfseRpsEnvio();
                    consultaXml.Prestador = new tcIdentificacaoPrestador();
                    consultaXml.Prestador.CpfCnpj = new tcCpfCnpj();

                    consultaXml.Prestador.CpfCnpj.Item = cnpj;
                    // Uses the same separator-stripping Cpf/Cnpj choice as ConsultarLoteRpsV2,
                    // written as a conditional expression.
                    consultaXml.Prestador.CpfCnpj.ItemElementName = FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                    consultaXml.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    // Numero and Serie are copied as text; only Tipo needs a numeric conversion
                    // below.
                    consultaXml.IdentificacaoRps = new tcIdentificacaoRps
                    {
                        Numero = numRps,
                        Serie = serieRps
                    };

                    try
                    {
                        // Convert.ToSByte accepts whole numbers from -128 to 127, so "1" gives 1.
                        // "abc" and "300" throw, while a null tipoRps converts to 0 without
                        // throwing.
                        consultaXml.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This early return gives a plain sentence rather than the serialized
                        // RetNfseEasy XML used elsewhere. The finally block still restores
                        // validation.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var consultaNfse = consultaXml.Serialize();

                    ProjetoBase.Log.Debug(string.Format("Objeto Consulta Serializado, XML:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(consultaNfse)));

                    // Pega o objeto do WebService
                    var sr = FrameWork.WsHelper.GetWebService<Services>(codIbgeMunicipio);

                    // Adiciona o certificado na coleção
                    sr.ClientCertificates.Add(cert);
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (FintelIssV20) ws.ConsultarNfsePorRpsV2().");
                    // Adiciona o cabecalho
                    var cabecalho = GerarCabecalho();
                    // Envia os dados qpara o web Service 
                    var retorno = sr.ConsultarNfsePorRps(cabecalho, consultaNfse);

                    ProjetoBase.Log.Debug(string.Format("Retorno do ws.ConsultarNfsePorRps(): {0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(retorno)));
                    return retorno;
                }
                catch (Exception ex)
                {
                    var erro = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em ws.ConsultarNfsePorRps().", ex);
                    RetNfseEasy = new
                        FrameWork.RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", erro);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        // Método genérico para cancelar Nfse
        internal override string CancelarNfseV2(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
        {
            // The NDC label names both this method and the remote operation it calls, so every log
            // line of the cancellation carries both.
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseV2 - ws.CancelarNfse()"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FintelIssV20.CancelarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                X509Certificate2 cert;
                try
                {
                    // Validation is overridden before the request is built. Any failure from here
                    // on, such as a non-numeric municipality code, still passes through the
                    // finally block.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    // Cria o objeto para cancelamento
                    var protocolocancelamentos = new CancelarNfseEnvio
                    {
                        Pedido = new tcPedidoCancelamento
                        {
                            InfPedidoCancelamento = new tcInfPedidoCancelamento
                            {
                                IdentificacaoNfse = new tcIdentificacaoNfse
                                {
                                    CpfCnpj = new tcCpfCnpj
                                    {
                                        Item = cnpj
                                    }
                                }
                            }
                        }
                    };
                    // The same stripped-length rule applies: 14 remaining digits select Cnpj and
                    // 11 select Cpf. The formatted text stays in Item.
                    if (FormatarUtils.RemoveFormat(cnpj, ".-/").Length > 11)
                        protocolocancelamentos.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                    else
                        protocolocancelamentos.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

                    protocolocancelamentos.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
                    protocolocancelamentos.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
                    // Trim then Convert.ToInt32, so " 1234567 " gives 1234567. Empty or
                    // non-numeric text throws FormatException and a null code throws
                    // NullReferenceException; both are reported as -1015.
                    protocolocancelamentos.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = Convert.ToInt32(codIbgeMunicipio.Trim());
                    // Preenche valores se o codigo de cancelamento não é nulo nem vazio
                    if (!string.IsNullOrEmpty(codCancelamento))
                    {
                        // The cancellation code is set only when given.
                        // CodigoCancelamentoSpecified tells XmlSerializer to emit the element, so
                        // an empty codCancelamento leaves it out of the request.
                        protocolocancelamentos.Pedido.InfPedidoCancelamento.CodigoCancelamento = ConvertUtils.GetUltimoSbyte(codCancelamento);
                        protocolocancelamentos.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                    }

                    // Preenche o ID Nesse padrão: Canc_(CpfCnpj)(numNFSe)(-hora atual com milissegundos)
                    var id = string.Format("Canc_{0}{1}{2}", cnpj, numNFSe,
                        DateTime.Now.ToString("-HH'h'mm'm's's'fff'ms'"));
                    // The Id joins cnpj, numNFSe and the local time: cnpj "12345678000190" and
                    // number "55" at 14:05:09.123 give "Canc_1234567800019055-14h05m9s123ms". The
                    // single 's' specifier drops the leading zero of the seconds, and the cnpj
                    // keeps any separators it was given with.
                    protocolocancelamentos.Pedido.InfPedidoCancelamento.Id = id;

                    ProjetoBase.Log.Debug("Serializando o objeto para consulta");
                    var protocoloCancelamento = protocolocancelamentos.Serialize();
                    // The root name given to RemoverNamespaceW3C matches the serialized root,
                    // CancelarNfseEnvio. The resulting text is what the AssinaDocs step receives.
                    protocoloCancelamento = protocoloCancelamento.RemoverNamespaceW3C("CancelarNfseEnvio");
                    ProjetoBase.Log.Debug(string.Format("Protocolo de Cancelamento: {0}{1}", Environment.NewLine, protocoloCancelamento));

                    // Unlike the query methods, the certificate is loaded only after the request
                    // text is built. A certificate error still returns before any service call.
                    var retornoCert = GetCertificado(out cert, certFileNameOrThumbPrint, senha); if (retornoCert != null) { return retornoCert; }

                    // The text is converted to UTF-8 bytes in a MemoryStream, because AssinaDocs
                    // takes and returns streams.
                    var cancelamento = new MemoryStream(protocoloCancelamento.StringToUTF8ByteArray());

                    ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
                    // AssinaLote receives the path CancelarNfseEnvio/Pedido and the certificate.
                    // Its returned stream replaces the original one, and MsToString turns it back
                    // into the string that is sent.
                    cancelamento = AssinaDocs.AssinaLote(cancelamento, "CancelarNfseEnvio/Pedido", cert);

                    var cancelamentoTratadoStream = cancelamento.MsToString();

                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(cancelamentoTratadoStream)));

                    // Pega o objeto do WebService
                    var sr = FrameWork.WsHelper.GetWebService<Services>(codIbgeMunicipio);

                    // Adiciona o certificado na coleção
                    sr.ClientCertificates.Add(cert);
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (FintelIssV20) ws.CancelarNfse().");
                    // Chama o processo de pegar cabeçalho
                    var cabecalho = GerarCabecalho();
                    // Envia os dados para o Web Service.
                    var retorno = sr.CancelarNfse(cabecalho, cancelamentoTratadoStream);

                    ProjetoBase.Log.Debug(string.Format("Retorno do CancelarNfse(): {0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(retorno)));

                    // As with the queries, the response is returned as received. Only local
                    // failures become the -1015 message.
                    return retorno;
                }
                catch (Exception ex)
                {
                    var erro = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em ws.CancelarNfseV2().", ex);
                    RetNfseEasy = new
                        FrameWork.RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", erro);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Shared final stage of both lot reception paths. It removes the W3C namespace, loads the
        /// certificate, runs the two AssinaDocs steps through GetWebService and posts the result to
        /// RecepcionarLoteRpsSincrono in one synchronous call.
        /// </summary>
        private static string InternalRecepcionarLoteRpsV2(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRpsV2 - ws.RecepcionarLoteRpsSincrono"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FintelIssV20.InternalRecepcionarLoteRpsV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");

                    // EnviarLoteRpsSincronoEnvio, given here and to GetWebService below, is the
                    // same root type that the text path serializes.
                    conteudoLoteXml = conteudoLoteXml.RemoverNamespaceW3C("EnviarLoteRpsSincronoEnvio");

                    X509Certificate2 cert;
                    // A certificate problem returns its serialized message before any AssinaDocs
                    // work. The finally block still restores validation.
                    var retorno = GetCertificado(out cert, certFileNameOrThumbPrint, senha); if (retorno != null) { return retorno; }
                    ProjetoBase.Log.Debug("Certificado carregado.");
                    string conteudoxmlassinado;
                    // GetWebService returns the proxy and, through its out parameter, the
                    // processed XML; the proxy already holds the certificate.
                    var sr = GetWebService(out conteudoxmlassinado, conteudoLoteXml, cert,
                                           codIbgeMunicipio, "EnviarLoteRpsSincronoEnvio");

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (FintelIssV20) ws.RecepcionarLoteRpsSincrono");
                    var cabecalho = GerarCabecalho();

                    // The header and the processed lot go in one call. The response string is
                    // logged unformatted here, unlike in the other methods, and returned as is.
                    var retex = sr.RecepcionarLoteRpsSincrono(cabecalho, conteudoxmlassinado);
                    ProjetoBase.Log.Debug(
                        string.Format("Retorno do RecepcionarLoteRpsSincrono: {0}{1}", Environment.NewLine, retex));
                    return retex;
                }
                catch (Exception ex)
                {
                    var erro = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em ws.RecepcionarLoteRpsSincrono", ex);
                    RetNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", erro);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Single-RPS counterpart of InternalRecepcionarLoteRpsV2. Only one AssinaDocs step,
        /// AssinaRps on GerarNfseEnvio/Rps, is applied, with no lot-level step.
        /// </summary>
        private static string InternalGerarNfseV2(string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalGerarNfseV2 - ws.GerarNfse"))
            {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FintelIssV20.InternalGerarNfseV2(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));
                try
                {
                    ProjetoBase.Log.Debug("XML recebido foi validado corretamente.");
                    //Validação da Conexão do WebService
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // Namespace removal happens before the AssinaDocs step, so the processed text
                    // is exactly the text that gets sent.
                    conteudoRpsXml = conteudoRpsXml.RemoverNamespaceW3C("GerarNfseEnvio");

                    /* Assina o xml da forma: RPS => <GerarNfseEnvio><Rps> */
                    var retorno = GetCertificado(out var cert, certFileNameOrThumbPrint, senha);
                    // The inline out variable cert is used only when this returns null; otherwise
                    // the serialized certificate message is returned before the stream is built.
                    if (retorno != null) return retorno;

                    // The same string-to-UTF-8 stream conversion as in the cancellation. The
                    // stream returned by AssinaRps replaces it and is read back with MsToString.
                    var rpsAssinado = new MemoryStream(conteudoRpsXml.StringToUTF8ByteArray());
                    rpsAssinado = AssinaDocs.AssinaRps(rpsAssinado, "GerarNfseEnvio/Rps", cert);

                    ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

                    var rpsTratadoStream = rpsAssinado.MsToString();

                    ProjetoBase.Log.Debug(string.Format("Assinatura do RPS terminada. XML assinado:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(rpsTratadoStream)));
                    // Pega o objeto do WebService
                    var sr = FrameWork.WsHelper.GetWebService<Services>(codIbgeMunicipio);

                    // Adiciona o certificado na coleção
                    sr.ClientCertificates.Add(cert);
                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (FintelIssV20) ws.GerarNfse().");
                    // Chama o processo de pegar cabeçalho
                    var cabecalho = GerarCabecalho();
                    // Envia os dados para o Web Service.
                    var retex = sr.GerarNfse(cabecalho, rpsTratadoStream);

                    ProjetoBase.Log.Debug(string.Format("Retorno do sr.GerarNfse(): {0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(retex)));

                    return retex;
                }
                catch (Exception ex)
                {
                    var erro = MessageUtils.ExtractMessageAndStackTrace(ex);
                    ProjetoBase.Log.Error("Erro em (FintelIssV20) ws.GerarNfse().", ex);
                    RetNfseEasy = new FrameWork.RetNfseEasy("MensagemNfseEasy|-1015|Erro: Servidor não pode executar requerimento: |", erro);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Wraps a parsed LoteRpsAbrasf in the synchronous request. The prestador identity, lot
        /// number and Id come from the lot header, and the RPS entries come from InicializarAbrasf.
        /// Each posicaoCodigo assignment writes straight to the caller's variable, so a failure
        /// shows the last header field reached.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarAbrasfSincrono(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            posicaoCodigo = "Informações Prestador";

            var enviarLoteRpsSincronoEnvio = new EnviarLoteRpsSincronoEnvio();
            var tcLoteRps = new tcLoteRps();
            enviarLoteRpsSincronoEnvio.LoteRps = tcLoteRps;
            tcLoteRps.CpfCnpj = new tcCpfCnpj();
            posicaoCodigo = "Informações Prestador: [CPF ou CNPJ]";
            tcLoteRps.CpfCnpj.Item = loteRpsAbrasf.CpfCnpjPrestador;
            // No separators are stripped here; the raw length decides. A 14-character value
            // selects Cnpj and an 11-character value selects Cpf, while text with punctuation
            // counts its punctuation too.
            tcLoteRps.CpfCnpj.ItemElementName = loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
            posicaoCodigo = "Informações Prestador: [Insc. Prestador]";
            tcLoteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
            posicaoCodigo = "Informações Prestador: [Num. Lote]";
            tcLoteRps.NumeroLote = loteRpsAbrasf.NumLote;
            // Without an IdLote, the Id is built from the header fields: prestador
            // "12345678000190", registration "1234" and lot "15" give "Lote12345678000190123415".
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                tcLoteRps.Id = loteRpsAbrasf.IdLote;
            else
                tcLoteRps.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;
            tcLoteRps.Versao = VersaoSchema;
            // QuantidadeRps is the parsed count. InicializarAbrasf creates an array of exactly
            // that length, so the two always agree.
            tcLoteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            // posicaoCodigo is handed on as an out argument, so the RPS loop keeps updating the
            // same caller variable.
            tcLoteRps.ListaRps = InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

            return enviarLoteRpsSincronoEnvio;
        }

        /// <summary>
        /// Maps each parsed RPS onto a tcDeclaracaoPrestacaoServico in list order. Empty optional
        /// fields are skipped, which leaves the generated property at its default and, where a
        /// Specified flag exists, keeps the element out of the XML. Numbers and dates are parsed
        /// with the thread culture, and the first failing parse or missing mandatory field throws,
        /// aborting the whole lot.
        /// </summary>
        private tcDeclaracaoPrestacaoServico[] InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            //Coletando os RPS's para criar

            posicaoCodigo = "Inicia loop";
            // The array is sized from the list count. contador is the write index and also gives
            // the 1-based RPS number shown in the log.
            var listaRps = new tcDeclaracaoPrestacaoServico[loteRpsAbrasf.ListaRps.Count];
            var contador = 0;
            foreach (var rp in loteRpsAbrasf.ListaRps)
            {
                ProjetoBase.Log.Debug(
                    "Criando registro do RPS n. " +
                    (contador + 1) + ".");

                var listaRpsaux = new tcDeclaracaoPrestacaoServico();
                var listaRpsInfDeclaracaoPrestacaoServicoaux = new tcInfDeclaracaoPrestacaoServico();
                var listaRpsInfDeclaracaoPrestacaoServicoRpsaux = new tcInfRps();

                listaRpsaux.InfDeclaracaoPrestacaoServico = listaRpsInfDeclaracaoPrestacaoServicoaux;
                listaRpsInfDeclaracaoPrestacaoServicoaux.Rps = listaRpsInfDeclaracaoPrestacaoServicoRpsaux;
                // Numero and Serie are copied as text, while Tipo goes through
                // ConvertUtils.GetSbyte on the raw value.
                listaRpsInfDeclaracaoPrestacaoServicoRpsaux.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = rp.Num,
                    Serie = rp.Serie,
                    Tipo = ConvertUtils.GetSbyte(rp.Tipo)
                };
                // Without an IdRps, the Id joins the number, series and type text: Num "10", Serie
                // "A" and Tipo "1" give "Rps10A1".
                if (!string.IsNullOrEmpty(rp.IdRps))
                    listaRpsInfDeclaracaoPrestacaoServicoRpsaux.Id = rp.IdRps;
                else
                    listaRpsInfDeclaracaoPrestacaoServicoRpsaux.Id = "Rps" + rp.Num + rp.Serie + rp.Tipo;

                // DateTime.Parse below has no fallback. Null text throws ArgumentNullException and
                // unreadable text throws FormatException, and the caller's catch reports either
                // under this label.
                posicaoCodigo = "Data de Emissão";
                //Data de Emissão
                listaRpsInfDeclaracaoPrestacaoServicoRpsaux.DataEmissao = DateTime.Parse(rp.DataEmissao);

                posicaoCodigo = "Status";
                //Status
                listaRpsInfDeclaracaoPrestacaoServicoRpsaux.Status =
                    ConvertUtils.GetSbyte(rp.Status);

                // Regime de Tributação
                posicaoCodigo = "RegimeEspecialTributacao";
                // The regime is sent only when present and different from "0". "3" becomes 3 with
                // its Specified flag set; "" or "0" leaves the element out; non-numeric text
                // throws from Convert.ToSByte.
                if (!String.IsNullOrEmpty(rp.RegimeEspecialTributacao) && rp.RegimeEspecialTributacao != "0")
                {
                    listaRpsInfDeclaracaoPrestacaoServicoaux.RegimeEspecialTributacao = Convert.ToSByte(rp.RegimeEspecialTributacao);
                    listaRpsInfDeclaracaoPrestacaoServicoaux.RegimeEspecialTributacaoSpecified = true;
                }
                //Optante pelo simples nacional
                var optanteSimplesNacional = rp.OptanteSimplesNacional;
                // Only "S" or "1", with exact case, give 1. Every other value, including "N", "s",
                // empty or null, gives 2.
                listaRpsInfDeclaracaoPrestacaoServicoaux.OptanteSimplesNacional = (sbyte)(optanteSimplesNacional == "S" || optanteSimplesNacional == "1" ? 1 : 2);

                //Incentivador cultural
                var incentivador = rp.IncentivadorCultural;
                // IncentivoFiscal uses the same S-or-1 rule, reading the IncentivadorCultural
                // field.
                listaRpsInfDeclaracaoPrestacaoServicoaux.IncentivoFiscal = (sbyte)(incentivador == "S" || incentivador == "1" ? 1 : 2);


                // Whitespace-only text counts as absent and leaves Competencia at its default; any
                // other text is parsed with the thread culture.
                if (!string.IsNullOrWhiteSpace(rp.CompetenciaV2))
                    listaRpsInfDeclaracaoPrestacaoServicoaux.Competencia = DateTime.Parse(rp.CompetenciaV2);

                // Status do RPS
                listaRpsInfDeclaracaoPrestacaoServicoRpsaux.Status = ConvertUtils.GetSbyte(rp.Status);
                posicaoCodigo = "RpsSubstituida";
                // The substituted RPS is added only when NumSubst has text. Its Serie and Tipo are
                // then copied as given, even if empty.
                if (!String.IsNullOrEmpty(rp.NumSubst))
                {
                    // Rps substituído
                    listaRpsInfDeclaracaoPrestacaoServicoRpsaux.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rp.NumSubst,
                        Serie = rp.SerieSubst,
                        Tipo = ConvertUtils.GetSbyte(rp.TipoSubst)
                    };
                }

                // Each declaration gets exactly one service entry, and every service field below
                // writes into ListaServicos[0], so each RPS of the text layout carries a single
                // service.
                listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos = new tcDadosServico[] { new tcDadosServico { Valores = new tcValoresDeclaracaoServico() } };
                // Each monetary field is parsed with decimal.Parse only when non-empty, using the
                // thread culture. Under en-US, "1500.75" gives 1500.75 and "1500,75" gives 150075.
                posicaoCodigo = "Valor Serviços";
                //Valor Serviços

                if (!string.IsNullOrEmpty(rp.ValorServicos))
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].Valores.ValorServicos = decimal.Parse(rp.ValorServicos);
                //Valor Deduções
                if (!string.IsNullOrEmpty(rp.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].Valores.ValorDeducoes = decimal.Parse(rp.ValorDeducoes);
                }

                //Base de Calculo
                if (!string.IsNullOrEmpty(rp.BaseCalculo))
                {
                    posicaoCodigo = "Base de cálculo";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].Valores.BaseCalculo = decimal.Parse(rp.BaseCalculo);
                }

                // ValoresServico is always created, so the element exists even when none of the
                // tax amounts below is filled.
                listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico = new tcValoresNfse();

                // Each tax amount pairs its value with its Specified flag, so an absent amount is
                // omitted from the XML rather than sent as 0.
                if (!string.IsNullOrEmpty(rp.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorPis = decimal.Parse(rp.ValorPis);
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(rp.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorCofins = decimal.Parse(rp.ValorCofins);
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(rp.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorInss = decimal.Parse(rp.ValorInss);
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rp.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorIr = decimal.Parse(rp.ValorIr);
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rp.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorCsll = decimal.Parse(rp.ValorCsll);
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorCsllSpecified = true;
                }
                //Aliquota
                if (!string.IsNullOrEmpty(rp.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].Valores.Aliquota = decimal.Parse(rp.Aliquota);
                }

                //Valor ISS
                if (!string.IsNullOrEmpty(rp.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorIss = decimal.Parse(rp.ValorIss);
                }
                // Retido
                posicaoCodigo = "Iss Retido";
                sbyte issRetidoNumber;
                // sbyte.TryParse only checks that the text is a whole number from -128 to 127. "1"
                // and "2" pass, and so does any other value in that range; empty, null or
                // non-numeric text fails.
                var parseSucess = sbyte.TryParse(rp.IssRetido, out issRetidoNumber);

                if (!parseSucess)
                {
                    ProjetoBase.Log.Error("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                    // Throwing here aborts the whole lot, not just this RPS, and the caller's
                    // catch reports it under the "Iss Retido" label.
                    throw new Exception("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                }
                else
                {
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].IssRetido = issRetidoNumber;
                }

                //Codigo do serviço conforme a lista
                if (!string.IsNullOrEmpty(rp.ItemListaServico))
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].ItemListaServico =
                        rp.ItemListaServico;

                // Código de Atividade do CNAE
                if (!string.IsNullOrWhiteSpace(rp.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    // Whitespace-only text is skipped. Otherwise Convert.ToInt32 needs plain
                    // digits, and CodigoCnaeSpecified is set so the element is emitted.
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].CodigoCnae = Convert.ToInt32(rp.CodigoCnae);
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].CodigoCnaeSpecified = true;
                }

                // Código de Tributção do Município
                if (!string.IsNullOrEmpty(rp.CodigoTributacaoMunicipio))
                {
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].CodigoTributacaoMunicipio =
                        rp.CodigoTributacaoMunicipio;
                }

                // Discriminação dos serviços
                if (!string.IsNullOrEmpty(rp.Discriminacao))
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].Discriminacao =
                        rp.Discriminacao;

                // Código do Município
                if (!string.IsNullOrWhiteSpace(rp.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // int.Parse uses the thread culture, so a code such as "1234567" parses, while
                    // letters or an empty value made of spaces never reach it because of the
                    // whitespace test above.
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].CodigoMunicipio =
                        int.Parse(rp.CodigoMunicipio);
                }

                // Código do País
                if (!string.IsNullOrEmpty(rp.CodigoPaisV2))
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].CodigoPais =
                        rp.CodigoPaisV2;


                // Exigibilidade Iss
                posicaoCodigo = "ExigibilidadeIss";
                // ExigibilidadeISSV2 is mandatory: sbyte.Parse runs unconditionally. Null throws
                // ArgumentNullException, and empty or out-of-range text throws, all labelled
                // "ExigibilidadeIss".
                listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].ExigibilidadeISS =
                    sbyte.Parse(rp.ExigibilidadeISSV2);

                // Município Incidência
                if (!string.IsNullOrWhiteSpace(rp.MunicipioIncidenciaV2))
                {
                    posicaoCodigo = "Município Incidência";
                    // MunicipioIncidencia is emitted only when it has non-blank text, converted
                    // with Convert.ToInt32 and flagged as specified.
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].MunicipioIncidencia =
                        Convert.ToInt32(rp.MunicipioIncidenciaV2);
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].MunicipioIncidenciaSpecified = true;
                }

                // Número Processo
                if (!string.IsNullOrEmpty(rp.NumeroProcessoV2))
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].NumeroProcesso =
                        rp.NumeroProcessoV2;

                // CPF, CNPJ e Inscrição do município do prestador
                posicaoCodigo = "Dados do prestador";
                // The Prestador of every RPS repeats the lot header's CPF/CNPJ and municipal
                // registration, so all RPS in one lot share one provider.
                listaRpsInfDeclaracaoPrestacaoServicoaux.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item =
                            loteRpsAbrasf.CpfCnpjPrestador
                    }
                };
                // Uses the same raw-length rule as the lot header, so the header and each RPS
                // always choose the same element name.
                listaRpsInfDeclaracaoPrestacaoServicoaux.Prestador.CpfCnpj.ItemElementName =
                    loteRpsAbrasf.CpfCnpjPrestador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
                listaRpsInfDeclaracaoPrestacaoServicoaux.Prestador.InscricaoMunicipal =
                    loteRpsAbrasf.InscriaoPrestador;

                // TomadorServico is always created, even when every tomador field is empty, so
                // each declaration carries the element.
                listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico = new tcDadosTomador();

                // Razão Social do Tomador (quando PF, usar nome completo)
                if (!string.IsNullOrEmpty(rp.RazaoSocialTomador))
                    listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.RazaoSocial =
                        rp.RazaoSocialTomador;

                // CPF ou CNPJ do Tomador
                if (!string.IsNullOrEmpty(rp.CpfCnpjTomador) ||
                    !string.IsNullOrEmpty(rp.InscricaoTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    // IdentificacaoTomador is created when either the document or the registration
                    // is present. Each inner part is then filled only if its own value is present,
                    // so a registration alone gives an identification with no CpfCnpj.
                    listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.IdentificacaoTomador =
                        new tcIdentificacaoTomador();

                    // CPF ou CNPJ do Tomador
                    if (!string.IsNullOrEmpty(rp.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.IdentificacaoTomador.CpfCnpj =
                            new tcCpfCnpj();
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.IdentificacaoTomador.CpfCnpj
                            .Item = rp.CpfCnpjTomador;
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.IdentificacaoTomador.CpfCnpj
                            .ItemElementName =
                            listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.IdentificacaoTomador.CpfCnpj
                                .Item.Length > 11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf;
                    }
                    // Inscrição Municipal do Tomador
                    if (!string.IsNullOrEmpty(rp.InscricaoTomador))
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.IdentificacaoTomador.
                            InscricaoMunicipal = rp.InscricaoTomador;
                }
                //Endereço Tomador
                if (!string.IsNullOrEmpty(rp.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    // The address block depends only on EnderecoTomador. Without it, the number,
                    // district, city, UF, country and CEP are all dropped even if they are filled.
                    listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Endereco =
                        new tcEndereco
                        {
                            Endereco = rp.EnderecoTomador,
                            Numero = rp.NumeroEnderecoTomador
                        };
                    // Complemento
                    if (!string.IsNullOrEmpty(rp.ComplementoTomador))
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Endereco.Complemento =
                            rp.ComplementoTomador;
                    // Bairro
                    if (!string.IsNullOrEmpty(rp.BairroTomador))
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Endereco.Bairro =
                            rp.BairroTomador;

                    // Código do Município
                    if (!string.IsNullOrEmpty(rp.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        // The city code is parsed with int.Parse and flagged as specified. UF is
                        // then copied even when empty, whereas country and CEP are copied only
                        // when present.
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Endereco.CodigoMunicipio =
                            int.Parse(rp.CodigoMunicipioTomador);

                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Endereco.
                            CodigoMunicipioSpecified = true;
                    }
                    // UF obrigatório
                    listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Endereco.Uf = rp.UfTomador;
                    // país do tomador obrigatório
                    if (!string.IsNullOrEmpty(rp.CodigoPaisTomadorV2))
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Endereco.CodigoPais =
                            rp.CodigoPaisTomadorV2;
                    //cep do tomador
                    if (!string.IsNullOrEmpty(rp.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Endereco.Cep =
                            rp.CepTomador;
                    }
                }
                //email e telefone do tomador opcionais
                if (!string.IsNullOrEmpty(rp.EmailTomador) ||
                    !string.IsNullOrEmpty(rp.TelefoneTomador))
                {
                    // Contato is created when either the email or the phone is present, and each
                    // is set only if it has its own value.
                    listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Contato = new tcContato();

                    // e-mail do Tomador
                    if (!string.IsNullOrEmpty(rp.EmailTomador))
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Contato.Email = rp.EmailTomador;
                    // Telefone completo com DDD do Tomador
                    if (!string.IsNullOrEmpty(rp.TelefoneTomador))
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Contato.Telefone = rp.TelefoneTomador;
                }
                // Caso campos do intermediario estejam nulos e cpf esteja preenchido -> estão todos vazios, logo não preenche! sem erro.
                if (!(string.IsNullOrEmpty(rp.RazaoSocialIntermediario) && string.IsNullOrEmpty(rp.InscricaoIntermediario)) || !string.IsNullOrEmpty(rp.CpfCnpjIntermediario))
                {
                    // The intermediary block is built when any of razão social, inscrição or
                    // CPF/CNPJ has text; only when all three are empty is it left out.
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.Intermediario = new tcDadosIntermediario();

                    // Razão Social Intermediário (quando PF, usar nome completo)
                    if (!string.IsNullOrEmpty(rp.RazaoSocialIntermediario))
                        listaRpsInfDeclaracaoPrestacaoServicoaux.Intermediario.RazaoSocial =
                            rp.RazaoSocialIntermediario;

                    //CPF ou CNPJ do intermediario se não 'ta vazio'
                    listaRpsInfDeclaracaoPrestacaoServicoaux.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();

                    // Inscrição Municipal do Intermediário tamanho zero se nao m girar erro no xml
                    if (!string.IsNullOrEmpty(rp.InscricaoIntermediario))
                        listaRpsInfDeclaracaoPrestacaoServicoaux.Intermediario.IdentificacaoIntermediario.
                            InscricaoMunicipal = rp.InscricaoIntermediario;
                    // IdentificacaoIntermediario is always created inside the block, so an
                    // intermediary given only by razão social still gets an empty identification
                    // element.
                    if (!string.IsNullOrEmpty(rp.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        listaRpsInfDeclaracaoPrestacaoServicoaux.Intermediario.IdentificacaoIntermediario.CpfCnpj =
                            new tcCpfCnpj();
                        listaRpsInfDeclaracaoPrestacaoServicoaux.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item =
                            rp.CpfCnpjIntermediario;
                        listaRpsInfDeclaracaoPrestacaoServicoaux.Intermediario.IdentificacaoIntermediario.CpfCnpj
                            .ItemElementName =
                            listaRpsInfDeclaracaoPrestacaoServicoaux.Intermediario.IdentificacaoIntermediario.CpfCnpj
                                .Item.Length > 11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf;
                    }
                }

                // Construção Civil
                if (!string.IsNullOrEmpty(rp.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    // Construction data is added only when the obra code is present, and Art is
                    // then copied as given, even if empty.
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rp.CCArt,
                        CodigoObra = rp.CCCodigoObra
                    };
                }

                // contador advances once per RPS, so each entry lands at its list position and no
                // array slot is left null.
                listaRps[contador] = listaRpsaux;
                contador++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            return listaRps;
        }

        /// <summary>
        /// Does the same lot wrapping as InicializarAbrasfSincrono, reading the generic Lote
        /// instead: CpfCnpjRemetente and InscriaoMunicipalRemetente become the prestador, Numero
        /// becomes the lot number and Id becomes the lot Id.
        /// </summary>
        private EnviarLoteRpsSincronoEnvio InicializarGenericoSincrono(out string posicaoCodigo, Lote loteRps)
        {
            posicaoCodigo = "Informações Prestador";

            var enviarLoteRpsSincronoEnvio = new EnviarLoteRpsSincronoEnvio();
            var tcLoteRps = new tcLoteRps();
            enviarLoteRpsSincronoEnvio.LoteRps = tcLoteRps;
            tcLoteRps.CpfCnpj = new tcCpfCnpj();
            posicaoCodigo = "Informações Prestador: [CPF ou CNPJ]";
            tcLoteRps.CpfCnpj.Item = loteRps.CpfCnpjRemetente;
            // Uses the same raw-length rule, with no separator removal, as the Abrasf builder.
            tcLoteRps.CpfCnpj.ItemElementName = loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;
            posicaoCodigo = "Informações Prestador: [Insc. Prestador]";
            tcLoteRps.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
            posicaoCodigo = "Informações Prestador: [Num. Lote]";
            tcLoteRps.NumeroLote = loteRps.Numero;
            // Same Id fallback: "Lote" followed by the sender document, registration and lot
            // number.
            if (!string.IsNullOrEmpty(loteRps.Id))
                tcLoteRps.Id = loteRps.Id;
            else
                tcLoteRps.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;
            tcLoteRps.Versao = VersaoSchema;
            tcLoteRps.QuantidadeRps = loteRps.ListaRps.Count;
            tcLoteRps.ListaRps = InicializarGenerico(out posicaoCodigo, loteRps);

            return enviarLoteRpsSincronoEnvio;
        }

        /// <summary>
        /// Mirrors InicializarAbrasf field by field for the generic layout, reading values from
        /// rp.Valores, tomador data from rp.Tomador and intermediary data from rp.Intermediario.
        /// These three objects are read without null checks. It also maps ResponsavelRetencao,
        /// which InicializarAbrasf does not set.
        /// </summary>
        private tcDeclaracaoPrestacaoServico[] InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");
            //Coletando os RPS's para criar

            posicaoCodigo = "Inicia loop";
            // The array length equals the list count; contador fills it in list order.
            var listaRps = new tcDeclaracaoPrestacaoServico[loteRps.ListaRps.Count];
            var contador = 0;
            foreach (var rp in loteRps.ListaRps)
            {
                ProjetoBase.Log.Debug(
                    "Criando registro do RPS n. " +
                    (contador + 1) + ".");

                var listaRpsaux = new tcDeclaracaoPrestacaoServico();
                var listaRpsInfDeclaracaoPrestacaoServicoaux = new tcInfDeclaracaoPrestacaoServico();
                var listaRpsInfDeclaracaoPrestacaoServicoRpsaux = new tcInfRps();

                listaRpsaux.InfDeclaracaoPrestacaoServico = listaRpsInfDeclaracaoPrestacaoServicoaux;
                listaRpsInfDeclaracaoPrestacaoServicoaux.Rps = listaRpsInfDeclaracaoPrestacaoServicoRpsaux;
                listaRpsInfDeclaracaoPrestacaoServicoRpsaux.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = rp.Numero,
                    Serie = rp.Serie,
                    Tipo = ConvertUtils.GetSbyte(rp.Tipo)
                };
                // Without an Id, the fallback joins Numero, Serie and Tipo after "Rps", just as
                // the Abrasf mapping does.
                if (!string.IsNullOrEmpty(rp.Id))
                    listaRpsInfDeclaracaoPrestacaoServicoRpsaux.Id = rp.Id;
                else
                    listaRpsInfDeclaracaoPrestacaoServicoRpsaux.Id = "Rps" + rp.Numero + rp.Serie + rp.Tipo;

                posicaoCodigo = "Data de Emissão";
                //Data de Emissão
                listaRpsInfDeclaracaoPrestacaoServicoRpsaux.DataEmissao = DateTime.Parse(rp.DataEmissao);

                posicaoCodigo = "Status";
                //Status
                listaRpsInfDeclaracaoPrestacaoServicoRpsaux.Status =
                    ConvertUtils.GetSbyte(rp.Status);

                // Regime de Tributação
                posicaoCodigo = "RegimeEspecialTributacao";
                // Same regime rule: absent or "0" leaves the element out, and any other value must
                // convert to a signed byte.
                if (!String.IsNullOrEmpty(rp.RegimeEspecialTributacao) && rp.RegimeEspecialTributacao != "0")
                {
                    listaRpsInfDeclaracaoPrestacaoServicoaux.RegimeEspecialTributacao = Convert.ToSByte(rp.RegimeEspecialTributacao);
                    listaRpsInfDeclaracaoPrestacaoServicoaux.RegimeEspecialTributacaoSpecified = true;
                }
                //Optante pelo simples nacional
                var optanteSimplesNacional = rp.OptanteSimplesNacional;
                // Same S-or-1 rule: "S" or "1" give 1, and anything else gives 2.
                listaRpsInfDeclaracaoPrestacaoServicoaux.OptanteSimplesNacional = (sbyte)(optanteSimplesNacional == "S" || optanteSimplesNacional == "1" ? 1 : 2);

                //Incentivador cultural
                var incentivador = rp.IncentivadorCulturalFiscal;
                // The generic layout feeds IncentivoFiscal from IncentivadorCulturalFiscal, using
                // the same S-or-1 rule.
                listaRpsInfDeclaracaoPrestacaoServicoaux.IncentivoFiscal = (sbyte)(incentivador == "S" || incentivador == "1" ? 1 : 2);

                // Competencia is read from DataCompetencia and skipped when blank.
                if (!string.IsNullOrWhiteSpace(rp.DataCompetencia))
                    listaRpsInfDeclaracaoPrestacaoServicoaux.Competencia = DateTime.Parse(rp.DataCompetencia);

                // Status do RPS
                listaRpsInfDeclaracaoPrestacaoServicoRpsaux.Status = ConvertUtils.GetSbyte(rp.Status);
                posicaoCodigo = "RpsSubstituida";
                if (!String.IsNullOrEmpty(rp.NumSubstituido))
                {
                    // Rps substituído
                    listaRpsInfDeclaracaoPrestacaoServicoRpsaux.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rp.NumSubstituido,
                        Serie = rp.SerieSubstituido,
                        Tipo = ConvertUtils.GetSbyte(rp.TipoSubstituido)
                    };
                }

                // As in the Abrasf mapping, there is one service entry per declaration, and all
                // service fields below go into ListaServicos[0].
                listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos = new tcDadosServico[] { new tcDadosServico { Valores = new tcValoresDeclaracaoServico() } };
                posicaoCodigo = "Valor Serviços";
                //Valor Serviços

                if (!string.IsNullOrEmpty(rp.Valores.ValorServicos))
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].Valores.ValorServicos = decimal.Parse(rp.Valores.ValorServicos);
                //Valor Deduções
                if (!string.IsNullOrEmpty(rp.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].Valores.ValorDeducoes = decimal.Parse(rp.Valores.ValorDeducoes);
                }

                //Base de Calculo
                if (!string.IsNullOrEmpty(rp.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base de cálculo";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].Valores.BaseCalculo = decimal.Parse(rp.Valores.BaseCalculo);
                }

                // Always created; each tax amount below is emitted only when its text is non-empty
                // and its Specified flag is set.
                listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico = new tcValoresNfse();

                if (!string.IsNullOrEmpty(rp.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorPis = decimal.Parse(rp.Valores.ValorPis);
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(rp.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorCofins = decimal.Parse(rp.Valores.ValorCofins);
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(rp.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorInss = decimal.Parse(rp.Valores.ValorInss);
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorInssSpecified = true;
                }
                if (!string.IsNullOrEmpty(rp.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorIr = decimal.Parse(rp.Valores.ValorIr);
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorIrSpecified = true;
                }
                if (!string.IsNullOrEmpty(rp.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorCsll = decimal.Parse(rp.Valores.ValorCsll);
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorCsllSpecified = true;
                }
                //Aliquota
                if (!string.IsNullOrEmpty(rp.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].Valores.Aliquota = decimal.Parse(rp.Valores.Aliquota);
                }

                //Valor ISS
                if (!string.IsNullOrEmpty(rp.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ValoresServico.ValorIss = decimal.Parse(rp.Valores.ValorIss);
                }
                // Retido
                posicaoCodigo = "Iss Retido";
                sbyte issRetidoNumber;
                // Same range-only check: any whole number from -128 to 127 passes, while empty or
                // non-numeric text stops the whole lot.
                var parseSucess = sbyte.TryParse(rp.IssRetido, out issRetidoNumber);
                if (!parseSucess)
                {
                    ProjetoBase.Log.Error("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                    // The exception unwinds through InicializarGenericoSincrono to the caller's
                    // catch, which reports it with the "Iss Retido" label already written to
                    // posicaoCodigo.
                    throw new Exception("Campo IssRetido é obrigatório. Deve ter valor Iss retido (1) ou Iss não retido (2).");
                }
                else
                {
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].IssRetido = issRetidoNumber;
                }

                //Codigo do serviço conforme a lista
                if (!string.IsNullOrEmpty(rp.ItemListaServico))
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].ItemListaServico =
                        rp.ItemListaServico;

                //Quem é o responsável pela retenção do ISS
                if (!string.IsNullOrEmpty(rp.ResponsavelRetencao))
                {
                    // ResponsavelRetencao is set only in this mapping. When present it is
                    // converted by ConvertUtils.GetSbyte and flagged as specified; when absent the
                    // element is omitted.
                    posicaoCodigo = "Responsável retenção";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].ResponsavelRetencao =
                        ConvertUtils.GetSbyte(rp.ResponsavelRetencao);
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].ResponsavelRetencaoSpecified = true;
                }

                // Código de Atividade do CNAE
                if (!string.IsNullOrWhiteSpace(rp.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].CodigoCnae = Convert.ToInt32(rp.CodigoCnae);
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].CodigoCnaeSpecified = true;
                }

                // Código de Tributção do Município
                if (!string.IsNullOrEmpty(rp.CodigoTributacaoMunicipio))
                {
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].CodigoTributacaoMunicipio =
                        rp.CodigoTributacaoMunicipio;
                }

                // Discriminação dos serviços
                if (!string.IsNullOrEmpty(rp.Discriminacao))
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].Discriminacao =
                        rp.Discriminacao;

                // Código do Município
                if (!string.IsNullOrWhiteSpace(rp.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].CodigoMunicipio =
                        int.Parse(rp.CodigoMunicipio);
                }

                // Código do País
                if (!string.IsNullOrEmpty(rp.CodigoPais))
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].CodigoPais =
                        rp.CodigoPais;

                // Exigibilidade Iss
                posicaoCodigo = "ExigibilidadeIss";
                // The mandatory ExigibilidadeISS comes from NaturezaOperacaoExigibilidadeIss here,
                // and sbyte.Parse throws on null, empty or out-of-range text.
                listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].ExigibilidadeISS =
                    sbyte.Parse(rp.NaturezaOperacaoExigibilidadeIss);

                // Município Incidência
                if (!string.IsNullOrWhiteSpace(rp.MunicipioIncidencia))
                {
                    posicaoCodigo = "Município Incidência";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].MunicipioIncidencia =
                        Convert.ToInt32(rp.MunicipioIncidencia);
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].MunicipioIncidenciaSpecified = true;
                }

                // Número Processo
                if (!string.IsNullOrEmpty(rp.NumeroProcesso))
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ListaServicos[0].NumeroProcesso =
                        rp.NumeroProcesso;

                // CPF, CNPJ e Inscrição do município do prestador
                posicaoCodigo = "Dados do prestador";
                // Every RPS repeats the lot sender's identity as its Prestador.
                listaRpsInfDeclaracaoPrestacaoServicoaux.Prestador = new tcIdentificacaoPrestador
                {
                    CpfCnpj = new tcCpfCnpj
                    {
                        Item =
                            loteRps.CpfCnpjRemetente
                    }
                };
                listaRpsInfDeclaracaoPrestacaoServicoaux.Prestador.CpfCnpj.ItemElementName =
                    loteRps.CpfCnpjRemetente.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;

                listaRpsInfDeclaracaoPrestacaoServicoaux.Prestador.InscricaoMunicipal =
                    loteRps.InscriaoMunicipalRemetente;

                // Always created, even when rp.Tomador has no filled fields.
                listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico = new tcDadosTomador();

                // Razão Social do Tomador (quando PF, usar nome completo)
                if (!string.IsNullOrEmpty(rp.Tomador.RazaoSocialTomador))
                    listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.RazaoSocial =
                        rp.Tomador.RazaoSocialTomador;

                // CPF ou CNPJ do Tomador
                if (!string.IsNullOrEmpty(rp.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(rp.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CPF/CNPJ tomador";
                    // Created when either the tomador document or the municipal registration is
                    // present; each part is filled independently.
                    listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.IdentificacaoTomador =
                        new tcIdentificacaoTomador();

                    // CPF ou CNPJ do Tomador
                    if (!string.IsNullOrEmpty(rp.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CPF/CNPJ tomador";
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.IdentificacaoTomador.CpfCnpj =
                            new tcCpfCnpj();
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.IdentificacaoTomador.CpfCnpj
                            .Item = rp.Tomador.CpfCnpjTomador;
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.IdentificacaoTomador.CpfCnpj
                            .ItemElementName =
                            listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.IdentificacaoTomador.CpfCnpj
                                .Item.Length > 11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf;
                    }
                    // Inscrição Municipal do Tomador
                    if (!string.IsNullOrEmpty(rp.Tomador.InscricaoMunicipalTomador))
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.IdentificacaoTomador.InscricaoMunicipal = rp.Tomador.InscricaoMunicipalTomador;
                }

                //Endereço Tomador
                if (!string.IsNullOrEmpty(rp.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";
                    // All address parts depend on EnderecoTomador being present; without it, none
                    // of them is sent.
                    listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Endereco =
                        new tcEndereco
                        {
                            Endereco = rp.Tomador.EnderecoTomador,
                            Numero = rp.Tomador.NumeroEnderecoTomador
                        };
                    // Complemento
                    if (!string.IsNullOrEmpty(rp.Tomador.ComplementoTomador))
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Endereco.Complemento =
                            rp.Tomador.ComplementoTomador;
                    // Bairro
                    if (!string.IsNullOrEmpty(rp.Tomador.BairroTomador))
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Endereco.Bairro =
                            rp.Tomador.BairroTomador;

                    // Código do Município
                    if (!string.IsNullOrEmpty(rp.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Endereco.CodigoMunicipio =
                            int.Parse(rp.Tomador.CodigoMunicipioTomador);

                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Endereco.
                            CodigoMunicipioSpecified = true;
                    }
                    // UF obrigatório
                    listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Endereco.Uf = rp.Tomador.UfTomador;
                    // país do tomador obrigatório
                    if (!string.IsNullOrEmpty(rp.Tomador.CodigoPaisTomador))
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Endereco.CodigoPais =
                            rp.Tomador.CodigoPaisTomador;
                    //cep do tomador
                    if (!string.IsNullOrEmpty(rp.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Endereco.Cep =
                            rp.Tomador.CepTomador;
                    }
                }
                //email e telefone do tomador opcionais
                if (!string.IsNullOrEmpty(rp.Tomador.EmailTomador) ||
                    !string.IsNullOrEmpty(rp.Tomador.TelefoneCompletoTomador))
                {
                    listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Contato = new tcContato();

                    // e-mail do Tomador
                    if (!string.IsNullOrEmpty(rp.Tomador.EmailTomador))
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Contato.Email = rp.Tomador.EmailTomador;
                    // Telefone completo com DDD do Tomador
                    if (!string.IsNullOrEmpty(rp.Tomador.TelefoneCompletoTomador))
                        listaRpsInfDeclaracaoPrestacaoServicoaux.TomadorServico.Contato.Telefone = rp.Tomador.TelefoneCompletoTomador;
                }
                // Caso campos do intermediario estejam nulos e cpf esteja preenchido -> estão todos vazios, logo não preenche! sem erro.
                if (!(string.IsNullOrEmpty(rp.Intermediario.RazaoSocial) && 
                    string.IsNullOrEmpty(rp.Intermediario.Inscricao))
                    || !string.IsNullOrEmpty(rp.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "CPF /CNPJ Intermediário";
                    listaRpsInfDeclaracaoPrestacaoServicoaux.Intermediario = new tcDadosIntermediario();

                    // Razão Social Intermediário (quando PF, usar nome completo)
                    if (!string.IsNullOrEmpty(rp.Intermediario.RazaoSocial))
                        listaRpsInfDeclaracaoPrestacaoServicoaux.Intermediario.RazaoSocial = rp.Intermediario.RazaoSocial;

                    //CPF ou CNPJ do intermediario se não 'ta vazio'
                    listaRpsInfDeclaracaoPrestacaoServicoaux.Intermediario.IdentificacaoIntermediario = new tcIdentificacaoIntermediario();
                    // Inscrição Municipal do Intermediário tamanho zero se nao m girar erro no xml
                    if (!string.IsNullOrEmpty(rp.Intermediario.Inscricao))
                        listaRpsInfDeclaracaoPrestacaoServicoaux.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = rp.Intermediario.Inscricao;
                    // The Cpf/Cnpj element name is chosen by the raw length of the value: more
                    // than 11 characters selects Cnpj.
                    if (!string.IsNullOrEmpty(rp.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF /CNPJ Intermediário";
                        listaRpsInfDeclaracaoPrestacaoServicoaux.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj();
                        listaRpsInfDeclaracaoPrestacaoServicoaux.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item =
                            rp.Intermediario.CpfCnpj;
                        listaRpsInfDeclaracaoPrestacaoServicoaux.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName =
                            listaRpsInfDeclaracaoPrestacaoServicoaux.Intermediario.IdentificacaoIntermediario.CpfCnpj
                                .Item.Length > 11
                                ? ItemChoiceType.Cnpj
                                : ItemChoiceType.Cpf;
                    }
                }

                // Construção Civil
                if (!string.IsNullOrEmpty(rp.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";
                    // Added only when CcCodigoObra is present; CcArt is then copied as given.
                    listaRpsInfDeclaracaoPrestacaoServicoaux.ConstrucaoCivil = new tcDadosConstrucaoCivil
                    {
                        Art = rp.CcArt,
                        CodigoObra = rp.CcCodigoObra
                    };
                }

                // One slot is filled per RPS, so the returned array has no null entries.
                listaRps[contador] = listaRpsaux;
                contador++;
            }

            ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

            return listaRps;
        }

        /// <summary>
        /// Chooses the parser by the GN prefix and returns one of three types: Lote, LoteRpsAbrasf,
        /// or the serialized error string when TabelaDados reports failure. posicaoCodigo is set
        /// only once, so an exception inside either parser is reported with the validation-start
        /// label.
        /// </summary>
        private object GerarLoteRps(out string posicaoCodigo, string conteudoLoteTxt)
        {
            var isGenerico = conteudoLoteTxt.StartsWith("GN");

            posicaoCodigo = "Iniciando validação de dados.";

            if (isGenerico)
            {
                Lote retGenerico;
                if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out retGenerico, out RetNfseEasy))
                {
                    // A false result from the parser has already placed its message in the
                    // thread's RetNfseEasy, and the message is returned here as XML text.
                    return RetNfseEasy.SerializeToXml();
                }
                return retGenerico;
            }
            else
            {
                LoteRpsAbrasf retAbrasf;
                if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out retAbrasf, out RetNfseEasy))
                {
                    return RetNfseEasy.SerializeToXml();
                }
                return retAbrasf;
            }
        }

        /// <summary>
        /// Turns a serialized MemoryStream into a string and consumes the stream, which is closed
        /// on return and cannot be reused.
        /// </summary>
        private string GerarLoteRpsXml(MemoryStream ms)
        {
            ms.Flush();
            // Rewinding to 0 makes ReadToEnd start at the first byte, whatever position the
            // serializer left. StreamReader reads it as UTF-8 unless a byte order mark says
            // otherwise.
            ms.Position = 0;
            var sr = new StreamReader(ms);
            var conteudoLoteXml = sr.ReadToEnd();
            sr.Close();
            ms.Close();

            return conteudoLoteXml;
        }

        /// <summary>
        /// Loads the certificate and converts its state into either null, meaning usable, or a
        /// serialized error message that the caller returns as is.
        /// </summary>
        private static string GetCertificado(out X509Certificate2 cert, string certFileNameOrThumbPrint, string senha)
        {
            SharedUtils.CertificadoUtils.SituacaoCertificado situacaoCertificado;

            // The third argument is true whenever the X509KeyStorageFlags app setting has any
            // non-blank value; the setting's text itself is not passed.
            cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,
                                                                       !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacaoCertificado);

            // Ok returns null, SemCadeia gives -1058, Vencido gives -1059 and every other state
            // gives -1060. These messages are new objects that are serialized but not stored in
            // the thread's RetNfseEasy field.
            switch (situacaoCertificado)
            {
                case CertificadoUtils.SituacaoCertificado.Ok:
                    break;

                case CertificadoUtils.SituacaoCertificado.SemCadeia:
                    return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();

                case CertificadoUtils.SituacaoCertificado.Vencido:
                    return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();

                default: /* Certificado não informado */
                    return new FrameWork.RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
            }

            // Reached only through the Ok case. Callers test for null before using cert, so cert
            // is only read when the state was Ok.
            return null;
        }

        /// <summary>
        /// Processes the lot and then builds the proxy. It first runs AssinaDocs.AssinaListaRps
        /// over each Rps under ListaRps, then runs AssinaDocs.AssinaLote on the root element named
        /// by rootLoteRps. The final text comes out through xmlAssinado, and the returned proxy for
        /// the municipality already holds the certificate.
        /// </summary>
        private static Services GetWebService(out string xmlAssinado, string conteudoLoteXml, X509Certificate2 cert, string codIbgeMunicipio, string rootLoteRps)
        {
            //AssinarXml
            //Cria um memory stream com o conteúdo do XmlDocument
            var lotearquivo = new MemoryStream(conteudoLoteXml.StringToUTF8ByteArray());
            //Assina o xml => LoteRps/Lista de Rps na V1. Versão 2 => EnviarLoteRpsEnvio / LoteRps / ListaRps / Rps
            const string poslisttagname = "ListaRps";
            const string posttagname = "Rps";
            // Order matters: the RPS-level step runs first, and the stream it returns is the input
            // of the lot-level step, so both results end up in xmlAssinado.
            lotearquivo = AssinaDocs.AssinaListaRps(lotearquivo, poslisttagname, posttagname, cert);

            ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

            //Assina o resto do Xml
            xmlAssinado = AssinaDocs.AssinaLote(lotearquivo, rootLoteRps, cert).MsToString();

            ProjetoBase.Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine, FormatarUtils.GetFormatXml(xmlAssinado)));

            // The proxy is resolved only after the XML is processed, so an AssinaDocs failure
            // throws before any proxy exists; the caller's catch reports it as -1015.
            var fintelIssV20 = FrameWork.WsHelper.GetWebService<Services>(codIbgeMunicipio);

            fintelIssV20.ClientCertificates.Add(cert);
            // ShowPropertiesServicePoint receives the proxy URL after the certificate is attached.
            // The proxy is then returned for the single RecepcionarLoteRpsSincrono call.
            EasySslValidator.ShowPropertiesServicePoint(fintelIssV20.Url);
            return fintelIssV20;
        }
        #endregion Métodos
    }
}
