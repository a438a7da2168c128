/*
 * Implements the NFS-e operations of Implementacao against the ServiceGinfesImplServiceService
 * proxy. Each operation builds a request object, serializes it and signs it with the caller's
 * certificate. It then sends it, usually with a version-3 header, to the proxy that WsHelper
 * returns for the IBGE code. Text batches pass through TabelaDados and one of two mappers before
 * InternalRecepcionarLoteRps signs and sends them. ConsultarLoteGenerico chains a status query,
 * ProcessarConsultaSituacao and, for statuses above 2, a full batch query. Failures come back as
 * coded RetNfseEasy messages, and each network operation runs between OverrideValidation and
 * RestoreValidation.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO;
using System.Xml.Serialization;
using System.Globalization;

using log4net;
using RenriDex.FrameWork;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using SharedUtils;
using nsGinfes30;

using System.Security.Cryptography.X509Certificates;

namespace RenriDex.FortalezaIssV100 {
    /// <summary>
    /// Each operation pushes its own name on the log4net NDC stack inside a using block. The name
    /// is popped when the method leaves, even through an exception or an early return, and log
    /// lines written in between carry that context.
    /// </summary>
    class FortalezaIssV100 : Implementacao {
		/// <summary>
		/// Reads the expect100 attribute for the given municipality from Municipio.config into the
		/// static SetExpect100Continue. Because the field is static, building an instance for
		/// another municipality replaces the value for all instances and threads. The last
		/// constructor to run decides what each later OverrideValidation call receives.
		/// </summary>
		public FortalezaIssV100(string codIbgeMunicipio)
		{
			using (ThreadContext.Stacks["NDC"].Push("FortalezaIssV100")) {
				// Sets the culture of the constructing thread only, and the using block does not
				// restore it. The DateTime.Parse and decimal.Parse calls in the mappers use the
				// calling thread's culture, so "12.50" reads as 12.50 only on a thread set this
				// way.
				Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

				ProjetoBase.Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));	

				// bool.TryParse accepts only "true" or "false" in any letter case, with
				// surrounding whitespace ignored. Anything else, including a missing attribute,
				// takes the branch below and leaves the flag false.
				bool parseResult = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100), out SetExpect100Continue);
				if (!parseResult) {
					SetExpect100Continue = false;
					ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
				}
			}
		}
		
		/// <summary>
		/// This field is static, so every instance shares it, with one value per thread. Each error path
		/// overwrites it with the latest RetNfseEasy just before serializing it.
		/// </summary>
		[ThreadStatic]
		internal static RetNfseEasy retNfseEasy = null;
		
		/// <summary>
		/// Static but not thread-static, unlike retNfseEasy: one value is shared by every instance
		/// and thread. The constructor writes it, and each network method reads it before calling
		/// EasySslValidator.OverrideValidation.
		/// </summary>
		internal static bool SetExpect100Continue = false;
		
        /// <summary>
        /// The generic send takes the text form of the batch, so it goes through
        /// RecepcionarLoteRpsTxt with its parsing and mapping rather than through the XML entry
        /// point RecepcionarLoteRps.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha) {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico")) {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FortalezaIssV100.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));																																																			
				return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Runs a status query first, and the status read from its answer decides whether a second
        /// call fetches the full batch result.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo,
                                                        string certFileNameOrThumbPrint, string senha) {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico")) {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FortalezaIssV100.ConsultarLoteGenerico().[ConsultarSituacaoLoteRpsV3 || ConsultarLoteRpsV3]. CodIbgeMunicípio:[{0}] ", codIbgeMunicipio));

				int tsSituacaoLoteRps;
				string resultadoConsulta;

				resultadoConsulta = ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);

				// Returns -1 when the converted answer has no line starting with "Situacao". Since
				// -1 passes the check below, such a reply goes back to the caller unchanged.
				tsSituacaoLoteRps = ProcessarConsultaSituacao(resultadoConsulta);
				
				ProjetoBase.Log.Debug(string.Format("FortalezaIssV100.ConsultarLoteGenerico::ConsultarSituacaoLoteRpsV3(). Protocolo:[{0}] tsSituacaoLoteRps:[{1}].", protocolo, tsSituacaoLoteRps));

				// Any status of 2 or less, including -1, ends here with the raw status reply. A
				// status of 3 or more calls ConsultarLoteRps with the same protocol and
				// certificate, which loads the certificate and applies the validation override a
				// second time.
				if (tsSituacaoLoteRps <= 2) 
					return resultadoConsulta;

				ProjetoBase.Log.Debug(string.Format("Processado com sucesso! Chamando: FortalezaIssV100.ConsultarLoteGenerico::ConsultarLoteRpsV3(). Protocolo:[{0}]", protocolo));

		        return ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);			
            }
        }

        /// <summary>
        /// Extracts the integer status from a status reply. It converts the reply to the text
        /// layout with ConverterXml2Txt and reads the third '|'-separated field of the first line
        /// that starts with "Situacao". For the line "Situacao|a|3", the split gives ["Situacao",
        /// "a", "3"] and the result is 3.
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta) {
            using (ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao")) {
				// The municipality code is passed empty, so it only shows up blank in the log
				// lines ConverterXml2Txt writes.
				string consulta2 = ConverterXml2Txt("", consulta);
				// Splitting on each character of Environment.NewLine, with empty entries removed,
				// treats a lone '\r' or '\n' as a break. Where NewLine is "\r\n", "a\r\nb" yields
				// ["a", "b"] with no empty string between them.
				string[] split = consulta2.Split(Environment.NewLine.ToCharArray(),StringSplitOptions.RemoveEmptyEntries);

				string first = split.FirstOrDefault(x => x.StartsWith("Situacao"));
				if (first == null)
				{
					ProjetoBase.Log.Debug(string.Format("Erro no ConsultarSituacaoLoteRps {0}", consulta));
					return -1;
				}


				// Throws IndexOutOfRangeException when the line has fewer than three fields, and
				// FormatException when the third field is not an integer. Neither is caught here,
				// so the exception propagates out of ConsultarLoteGenerico to its caller.
				string[] strings = first.Split("|".ToCharArray());
				return int.Parse(strings[2]);
            }
        }

        /// <summary>
        /// Forwards every argument to CancelarNfse unchanged inside its own NDC entry, so the
        /// cancellation's log lines show both method names.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                        string numNfse, string codCancelamento,
                                                        string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico")) {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FortalezaIssV100.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
				return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
            }                                                
        }

        /// <summary>
        /// Makes no network call and loads no certificate. It only formats the IBGE code and the
        /// given text into a fixed message.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto) {
            using (ThreadContext.Stacks["NDC"].Push("Echo")) {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FortalezaIssV100.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                return string.Format("Método chamado FortalezaIssV100.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        /// <summary>
        /// Turns a service reply into the text layout through
        /// ProtocoloFortalezaIssV100.GetProtocolo. On any exception it returns the -1031 error
        /// through MsgErrToStringTxt, so the error comes back as text. The other methods here
        /// return their errors through SerializeToXml.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml) {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt")) {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FortalezaIssV100.ConverterXml2Txt(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                try
                {
                    return ProtocoloFortalezaIssV100.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error(string.Format("[FortalezaIssV100] Erro em ws.InternalRecepcionarLoteRps()."
                     + "{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. {0}Codigo Municipio: [{1}], {0}XML Recebido: {2}",
                     Environment.NewLine, codIbgeMunicipio, xml), ex);

                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);

                    // The error also stays in the thread-static retNfseEasy, replacing whatever an
                    // earlier call on this thread stored there.
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", msg);

                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// Entry point for a batch that is already XML. It skips the TabelaDados parsing, the
        /// mappers and the accent removal of RecepcionarLoteRpsTxt, and goes straight to signing
        /// and sending.
        /// </summary>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps")) {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FortalezaIssV100.RecepcionarLoteRps(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
				return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Parses a text batch, maps it to an EnviarLoteRpsEnvio, serializes it and strips accents,
        /// then signs and sends it through InternalRecepcionarLoteRps. verificarPasso names the
        /// stage reached. The catch appends that name to the logged and returned message, so a
        /// -1037 reply from this method says where processing stopped.
        /// </summary>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt")) {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FortalezaIssV100.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                // Starts empty. An exception before validation begins, such as a null
                // conteudoLoteTxt failing at StartsWith, therefore reports an empty step.
                string verificarPasso = "";
                try
                {
                    LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
                    Lote loteRps = new Lote();
                    // Input starting with "GN" takes the generic layout
                    // (GerarGenerico/InicializarGenerico). Anything else is parsed as the Abrasf
                    // layout.
                    bool ehGenerico = conteudoLoteTxt.StartsWith("GN");

                    verificarPasso = "Iniciando validação de dados.";
                    if (ehGenerico)
                    {
                        // Both parsers report failure by returning false, and they fill the
                        // thread-static retNfseEasy directly through the out argument. That
                        // message is returned as XML and nothing is sent.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out loteRps, out retNfseEasy)) 
                            return retNfseEasy.SerializeToXml();
                    }
                    else
                    {
                            if (!TabelaDados.GerarAbrasf(conteudoLoteTxt, out loteRpsAbrasf, out retNfseEasy)) 
                                return retNfseEasy.SerializeToXml();
                    }

                    // posicaoCodigo is an out parameter, which C# passes by reference, so every
                    // assignment inside the mapper reaches verificarPasso at once. If a parse
                    // throws midway, verificarPasso still holds the label of the field being read,
                    // such as "Aliquota", when the catch below reads it.
                    EnviarLoteRpsEnvio enviarLoteRpsEnvio = ehGenerico ? InicializarGenerico(out verificarPasso, loteRps) : InicializarAbrasf(out verificarPasso, loteRpsAbrasf);

                    ProjetoBase.Log.Debug("Inicia serialização do lote.");
                    // Flushing and resetting Position to 0 make the reader start at the first
                    // byte, wherever serialization left the stream; reading from the end would
                    // give an empty string.
                    MemoryStream memoryStreamXmlEnvio = XmlUtils.SerializeToXmlStream(enviarLoteRpsEnvio);

                    memoryStreamXmlEnvio.Flush();
                    memoryStreamXmlEnvio.Position = 0;

                    StreamReader arquivo = new StreamReader(memoryStreamXmlEnvio);
                    // Accents are removed from the whole serialized document before it is signed,
                    // so the signature covers the stripped text.
                    string strXmlEnvio = arquivo.ReadToEnd().RemoverAcentuacaoByEncode();
                    arquivo.Close();

                    ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
                    verificarPasso = "Chamada do método para envio do lote";

                    // From here on, a -1037 reply comes from InternalRecepcionarLoteRps's own
                    // catch and not from the one below, because that method catches every
                    // exception itself.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, strXmlEnvio, certFileNameOrThumbPrint, senha);
                }
                catch (Exception ex)
                {
                    // -1037 Ocorreu um erro de processamento em: Recepcionar Lotes.|
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    // The step label goes after the extracted message and stack trace. A date that
                    // fails to parse, for example, makes the message end in "Erro em
                    // RecepcionarLoteRpsTxt: DataEmissao".
                    msg += ("Erro em RecepcionarLoteRpsTxt: " + verificarPasso);

                    ProjetoBase.Log.Error(msg, ex);

                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msg);

                    return retNfseEasy.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Builds a status request from CNPJ, municipal registration and protocol, signs it, and
        /// sends it with GetCabec("3") to ConsultarSituacaoLoteRpsV3. The reply string is returned
        /// as received, and ConsultarLoteGenerico reads its status through
        /// ProcessarConsultaSituacao.
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                            string protocolo, string certFileNameOrThumbPrint,
                                                            string senha) {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps")) {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FortalezaIssV100.ConsultarSituacaoLoteRpsV3(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
					// OverrideValidation runs first, inside the try, so the finally below pairs it
					// with RestoreValidation on every exit. That covers a normal return, a
					// rejected certificate, a missing proxy and an exception.
					EasySslValidator.OverrideValidation(SetExpect100Continue);

					const string tagAssinatura = "ConsultarSituacaoLoteRpsEnvio";
					CertificadoUtils.SituacaoCertificado situacaoCertificado;
					// The third argument is true only when AppSettings.X509KeyStorageFlags holds
					// non-whitespace text; the setting's content is not otherwise read here.
					// situacaoCertificado carries the state the switch below checks.
					X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    // Only three states end the call, with codes -1058, -1059 and -1060 built on
                    // fresh RetNfseEasy objects that leave the thread-static field alone. Every
                    // other state falls out of the switch and the request goes ahead.
                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CERTIFICADO_INCOMPLETO:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.VENCIDO:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.NULO:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    ConsultarSituacaoLoteRpsEnvio consultarSituacaoLoteRps = new ConsultarSituacaoLoteRpsEnvio();
                    consultarSituacaoLoteRps.Prestador = new tcIdentificacaoPrestador();
                    consultarSituacaoLoteRps.Prestador.Cnpj = cnpj;
                    consultarSituacaoLoteRps.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarSituacaoLoteRps.Protocolo = protocolo;

					ProjetoBase.Log.Debug("Serializando o objeto para consulta");
					// The request is serialized to a string and then to UTF-8 bytes because
					// AssinaLote takes a stream. MsToString reads the signed stream back into a
					// string.
					string strXmlEnvio = XmlUtils.Serialize(consultarSituacaoLoteRps);
                    MemoryStream xmlStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(strXmlEnvio));

                    ProjetoBase.Log.Debug("Assinando XML consulta situação");
            
					// tagAssinatura goes to AssinaLote with the stream; its value equals the name
					// of the request type, ConsultarSituacaoLoteRpsEnvio.
					string xmlAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(xmlStream, tagAssinatura, certificado));

                    wsFortalezaIssV100.ServiceGinfesImplServiceService wsConsultarLote = WsHelper.GetWebService<wsFortalezaIssV100.ServiceGinfesImplServiceService>(codIbgeMunicipio);
                    // A null proxy, which the log line ties to a missing service URL, is not
                    // treated as an error. The signed request is returned in place of a service
                    // reply.
                    if (wsConsultarLote == null)
                    {
                        ProjetoBase.Log.Debug("URL do Web Service não informada. Retornando XML assinado do ws.ConsultarSituacaoLoteRps()");
                        return xmlAssinado;
                    }

                    // The certificate used for signing is also attached as the client certificate
                    // of the web service call.
                    wsConsultarLote.ClientCertificates.Add(certificado);

                    string cabec = GetCabec("3");

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (FortalezaIssV100Prod) ws.ConsultarSituacaoLoteRpsV3().");

					// The serialized header goes as the first argument and the signed body as the
					// second.
					string aux = wsConsultarLote.ConsultarSituacaoLoteRpsV3(cabec, xmlAssinado);

                    ProjetoBase.Log.Debug("Retorno do ws.ConsultarSituacaoLoteRpsV3(): " + Environment.NewLine + aux);

                    return aux;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    // Catch order is required: CryptographicException and WebException both derive
                    // from Exception, so they must come before the general catch, which maps
                    // everything else to -1032. Each query method here maps crypto failures to
                    // -1028 and network failures to -1026.
                    ProjetoBase.Log.Error("Erro em (wsFortalezaIssV100) ws.ConsultarSituacaoLoteRpsV3().", ex);
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (wsFortalezaIssV100) ws.ConsultarSituacaoLoteRpsV3().", ex);
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (wsFortalezaIssV100) ws.ConsultarSituacaoLoteRpsV3().", ex);
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally {
                    // Also runs after the early returns inside the switch and the null-proxy
                    // branch.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Serializes an nsGinfes30 header with versao and versaoDados both set to the given
        /// string. Every V3 call here passes "3", so both version fields read 3. CancelarNfse sends
        /// no header.
        /// </summary>
        public static string GetCabec(string versao)
        {
            nsGinfes30.cabecalho cabec = new nsGinfes30.cabecalho();
            cabec.versao = versao;
            cabec.versaoDados = versao;
            return XmlUtils.Serialize(cabec);
        }

        /// <summary>
        /// Looks up the NFS-e for one RPS identified by number, series and type. It uses the same
        /// certificate check, signing, proxy lookup and error codes as the status query, with -1033
        /// for unexpected failures.
        /// </summary>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                        string numRps, string serieRps, string tipoRps,
                                                        string certFileNameOrThumbPrint, string senha) {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps")) {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FortalezaIssV100.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
					EasySslValidator.OverrideValidation(SetExpect100Continue);

					const string tagAssinatura = "ConsultarNfseRpsEnvio";
					CertificadoUtils.SituacaoCertificado situacaoCertificado;
					X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CERTIFICADO_INCOMPLETO:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.VENCIDO:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.NULO:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    ConsultarNfseRpsEnvio consultarNfseRps = new ConsultarNfseRpsEnvio();
                    consultarNfseRps.Prestador = new tcIdentificacaoPrestador();
                    consultarNfseRps.Prestador.Cnpj = cnpj;
                    consultarNfseRps.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarNfseRps.IdentificacaoRps = new tcIdentificacaoRps();
                    consultarNfseRps.IdentificacaoRps.Numero = numRps;
                    consultarNfseRps.IdentificacaoRps.Serie = serieRps;
                    try
                    {
                        // Convert.ToSByte accepts integer text from -128 to 127 and returns 0 for
                        // a null string. "1" gives 1, while "abc" or "200" throws and goes to the
                        // catch below.
                        consultarNfseRps.IdentificacaoRps.Tipo = System.Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This rejection returns a plain text message rather than a serialized
                        // RetNfseEasy, and it leaves retNfseEasy untouched. The outer finally
                        // still restores validation.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

					ProjetoBase.Log.Debug("Serializando o objeto para consulta");
					string strXmlEnvio = XmlUtils.Serialize(consultarNfseRps);
                    MemoryStream xmlStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(strXmlEnvio));

           			ProjetoBase.Log.Debug("Assinando XML consulta nfse");

					string xmlAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(xmlStream, tagAssinatura, certificado));

                    wsFortalezaIssV100.ServiceGinfesImplServiceService wsConsultarRps = WsHelper.GetWebService<wsFortalezaIssV100.ServiceGinfesImplServiceService>(codIbgeMunicipio);
                    if (wsConsultarRps == null)
                    {
                        ProjetoBase.Log.Debug("URL do Web Service não informada. Retornando XML assinado do ws.ConsultarNfsePorRps()");
                        return xmlAssinado;
                    }

                    wsConsultarRps.ClientCertificates.Add(certificado);

                    string cabec = GetCabec("3");

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (FortalezaIssV100Prod) ws.ConsultarNfsePorRps().");

					string aux = wsConsultarRps.ConsultarNfsePorRpsV3(cabec, xmlAssinado);

                    ProjetoBase.Log.Debug("Retorno do ws.ConsultarNfsePorRps(): " + Environment.NewLine + aux);

                    return aux;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.ConsultarNfsePorRps().", ex);
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.ConsultarNfsePorRps().", ex);
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.ConsultarNfsePorRps().", ex);
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Fetches the full result of a batch by protocol. ConsultarLoteGenerico calls it only
        /// after the status check returns more than 2. Unexpected failures map to -1034.
        /// </summary>
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                    string protocolo, string certFileNameOrThumbPrint, string senha) {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps")) {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FortalezaIssV100.ConsultarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
					EasySslValidator.OverrideValidation(SetExpect100Continue);

					const string tagAssinatura = "ConsultarLoteRpsEnvio";
					CertificadoUtils.SituacaoCertificado situacaoCertificado;
					X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CERTIFICADO_INCOMPLETO:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.VENCIDO:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.NULO:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    ConsultarLoteRpsEnvio consultarLoteRps = new ConsultarLoteRpsEnvio();
                    consultarLoteRps.Prestador = new tcIdentificacaoPrestador();
                    consultarLoteRps.Prestador.Cnpj = cnpj;
                    consultarLoteRps.Prestador.InscricaoMunicipal = inscricaoEmissor;
                    consultarLoteRps.Protocolo = protocolo;

					ProjetoBase.Log.Debug("Serializando o objeto para consulta");
					string strXmlEnvio = XmlUtils.Serialize(consultarLoteRps);
                    MemoryStream xmlStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(strXmlEnvio));

					ProjetoBase.Log.Debug("Assinando XML consulta lote");

					string xmlAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(xmlStream, tagAssinatura, certificado));

                    wsFortalezaIssV100.ServiceGinfesImplServiceService wsConsultarLote = WsHelper.GetWebService<wsFortalezaIssV100.ServiceGinfesImplServiceService>(codIbgeMunicipio);
                    if (wsConsultarLote == null)
                    {
                        ProjetoBase.Log.Debug("URL do Web Service não informada. Retornando XML assinado do ws.ConsultarLoteRps()");
                        return xmlAssinado;
                    }

                    wsConsultarLote.ClientCertificates.Add(certificado);

                    string cabec = GetCabec("3");

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (FortalezaIssV100Prod) ws.ConsultarLoteRps().");

					string aux = wsConsultarLote.ConsultarLoteRpsV3(cabec, xmlAssinado);

                    ProjetoBase.Log.Debug("Retorno do ws.ConsultarLoteRps(): " + Environment.NewLine + aux);

                    return aux;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    ProjetoBase.Log.Error("Erro em (FortalezaIssV100) ws.ConsultarLoteRps().", ex);
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (FortalezaIssV100) ws.ConsultarLoteRps().", ex);
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (FortalezaIssV100) ws.ConsultarLoteRps().", ex);
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Passes all thirteen arguments to ConsultarNfse in the same order.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor,
                                                        string numNfse, string dataInicial, string dataFinal,
                                                        string cnpjTomador, string inscricaoTomador,
                                                        string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario,
                                                        string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico")) {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FortalezaIssV100.ConsultarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
				return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }                                                
        }

        /// <summary>
        /// Builds a query whose optional filters are added only when their key input is non-empty:
        /// the NFS-e number, an emission period, the service taker and the intermediary. Unexpected
        /// failures map to -1035.
        /// </summary>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor,
                                                string numNfSe, string dataInicial, string dataFinal,
                                                string cnpjTomador, string inscricaoTomador,
                                                string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario,
                                                string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfse")) {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FortalezaIssV100.ConsultarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
					EasySslValidator.OverrideValidation(SetExpect100Continue);

					const string tagAssinatura = "ConsultarNfseEnvio";
					CertificadoUtils.SituacaoCertificado situacaoCertificado;
					X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CERTIFICADO_INCOMPLETO:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.VENCIDO:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.NULO:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    ConsultarNfseEnvio consultarNfse = new ConsultarNfseEnvio();

                    consultarNfse.Prestador = new tcIdentificacaoPrestador();
                    consultarNfse.Prestador.Cnpj = cnpjEmissor;
                    consultarNfse.Prestador.InscricaoMunicipal = inscricaoEmissor;

                    if (!string.IsNullOrEmpty(numNfSe))
                        consultarNfse.NumeroNfse = numNfSe;

                    // The period is set only when both dates are present. A start date without an
                    // end date, or the reverse, is dropped, and no period filter is sent.
                    if (!string.IsNullOrEmpty(dataInicial) && !string.IsNullOrEmpty(dataFinal))
                    {
                        consultarNfse.PeriodoEmissao = new ConsultarNfseEnvioPeriodoEmissao();
                        consultarNfse.PeriodoEmissao.DataInicial = ConvertUtils.StringToDate(dataInicial);
                        consultarNfse.PeriodoEmissao.DataFinal = ConvertUtils.StringToDate(dataFinal);
                    }

                    // The taker block depends on cnpjTomador alone, so an inscricaoTomador given
                    // without a CPF/CNPJ is ignored.
                    if (!string.IsNullOrEmpty(cnpjTomador))
                    {
                        consultarNfse.Tomador = new tcIdentificacaoTomador();
                        consultarNfse.Tomador.CpfCnpj = new tcCpfCnpj();
                        consultarNfse.Tomador.CpfCnpj.Item = cnpjTomador;
                        // Separators '.', '-' and '/' are removed before counting. A formatted
                        // value with 14 digits becomes Cnpj, and an 11-digit CPF, with or without
                        // dots and dash, becomes Cpf. Item keeps the text as given, separators
                        // included.
                        if (cnpjTomador.RemoveFormat(".-/").Length > 12)
                            consultarNfse.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            consultarNfse.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                        consultarNfse.Tomador.InscricaoMunicipal = inscricaoTomador;
                    }

                    // As with the taker, the intermediary block depends on cnpjIntermediario
                    // alone. A registration or company name given without it is not sent.
                    if (!string.IsNullOrEmpty(cnpjIntermediario))
                    {
                        consultarNfse.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                        consultarNfse.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
                        consultarNfse.IntermediarioServico.CpfCnpj.Item = cnpjIntermediario;
                        if (cnpjIntermediario.RemoveFormat(".-/").Length > 12)
                            consultarNfse.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                        else
                            consultarNfse.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
                        consultarNfse.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
                        consultarNfse.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
                    }

					ProjetoBase.Log.Debug("Serializando o objeto para consulta");
					string strXmlEnvio = XmlUtils.Serialize(consultarNfse);
                    MemoryStream xmlStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(strXmlEnvio));
           			ProjetoBase.Log.Debug("Assinando XML Consultar Nfse ");
					string xmlAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(xmlStream, tagAssinatura, certificado));
                    // The log shows the request before signing, while the signed form is what gets
                    // sent.
                    ProjetoBase.Log.Debug(string.Format("Documento XML do pedido de Consulta NFS-e sem Assinatura:{0}{1}", Environment.NewLine, strXmlEnvio.GetFormatXml()));

                    wsFortalezaIssV100.ServiceGinfesImplServiceService wsConsultarNfse = WsHelper.GetWebService<wsFortalezaIssV100.ServiceGinfesImplServiceService>(codIbgeMunicipio);
                    if (wsConsultarNfse == null)
                    {
                        ProjetoBase.Log.Debug("URL do Web Service não informada. Retornando XML assinado do ws.ConsultarNfse()");
                        return xmlAssinado;
                    }

                    wsConsultarNfse.ClientCertificates.Add(certificado);

                    string cabec = GetCabec("3");

                    ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (FortalezaIssV100Prod) ws.ConsultarNfse().");
					string aux = wsConsultarNfse.ConsultarNfseV3(cabec, xmlAssinado);


                    ProjetoBase.Log.Debug("Retorno do ws.ConsultarNfse(): " + Environment.NewLine + aux);

                    return aux;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.ConsultarNfse().", ex);
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.ConsultarNfse().", ex);
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.ConsultarNfse().", ex);
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                string numNFSe, string codCancelamento,
                                                string certFileNameOrThumbPrint, string senha) {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfse")) {
                ProjetoBase.Log.Debug(string.Format("Entrando no método FortalezaIssV100.CancelarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
					EasySslValidator.OverrideValidation(SetExpect100Continue);

					CertificadoUtils.SituacaoCertificado situacaoCertificado;
					X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacaoCertificado);

                    switch (situacaoCertificado)
                    {
                        case CertificadoUtils.SituacaoCertificado.CERTIFICADO_INCOMPLETO:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.VENCIDO:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.NULO:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }
                                
                    nsGinfes20.CancelarNfseEnvio cancelarNfseEnvio = new nsGinfes20.CancelarNfseEnvio();
                    // Convert.ToInt64 turns null into 0 and turns "123" into 123. Non-numeric text
                    // throws FormatException, which the general catch maps to -1036.
                    cancelarNfseEnvio.NumeroNfse = Convert.ToInt64(numNFSe);
                    cancelarNfseEnvio.Prestador = new nsGinfes20.tcIdentificacaoPrestador();
                    cancelarNfseEnvio.Prestador.Cnpj = cnpj;
                    cancelarNfseEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;

					ProjetoBase.Log.Debug("Serializando o objeto para consulta");
					string strXmlCancelar = XmlUtils.Serialize(cancelarNfseEnvio);
                    string xmlAssinado = string.Empty;

					ProjetoBase.Log.Debug("Convertendo string para array de bytes");
					MemoryStream xmlStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(strXmlCancelar));

					ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
					// The signature tag is written inline here rather than in a constant. It
					// matches the request type's name, CancelarNfseEnvio.
					xmlStream = AssinaDocs.AssinaLote(xmlStream, "CancelarNfseEnvio", certificado);
					xmlAssinado = XmlUtils.MsToString(xmlStream);

					// This is the only operation that logs its request XML after signing.
					ProjetoBase.Log.Debug(string.Format("Documento XML de pedido de Cancelamento Assinado:{0}{1}", Environment.NewLine, xmlAssinado.GetFormatXml()));

					wsFortalezaIssV100.ServiceGinfesImplServiceService wsCancelarNfse = WsHelper.GetWebService<wsFortalezaIssV100.ServiceGinfesImplServiceService>(codIbgeMunicipio);
                    if (wsCancelarNfse == null)
                    {
                        ProjetoBase.Log.Debug("URL do Web Service não informada. Retornando XML assinado do ws.CancelarNfse()");
                        return xmlAssinado;
                    }

					wsCancelarNfse.ClientCertificates.Add(certificado);

					ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (FortalezaIssV100Prod) ws.CancelarNfse().");
					string aux = wsCancelarNfse.CancelarNfse(xmlAssinado);

                    ProjetoBase.Log.Debug("Retorno do ws.CancelarNfse(): " + Environment.NewLine + aux);

                    return aux;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.CancelarNfse().", ex);
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException ex)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.CancelarNfse().", ex);
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.CancelarNfse().", ex);
                    string msg = MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", msg);
                    return retNfseEasy.SerializeToXml();
                }
                finally {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

		#region "Metodos AUX"
		/// <summary>
		/// Static, so it reads only static state: SetExpect100Continue and the thread-static
		/// retNfseEasy. It signs the given batch XML under the EnviarLoteRpsEnvio tag and posts it
		/// with the version-3 header to RecepcionarLoteRpsV3. A single catch maps every exception
		/// to -1037, crypto and network included, whereas the query methods tell those two apart.
		/// </summary>
		static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha) {

			using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps")) {
				ProjetoBase.Log.Debug(string.Format("Entrando no método FortalezaIssV100.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

				try {
					EasySslValidator.OverrideValidation(SetExpect100Continue);

					const string tagAssinatura = "EnviarLoteRpsEnvio";
					CertificadoUtils.SituacaoCertificado situacaoCertificado;
					X509Certificate2 certificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(AppSettings.X509KeyStorageFlags), out situacaoCertificado);
				
					switch (situacaoCertificado) {
						case CertificadoUtils.SituacaoCertificado.CERTIFICADO_INCOMPLETO:
							return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
						case CertificadoUtils.SituacaoCertificado.VENCIDO:
							return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
						case CertificadoUtils.SituacaoCertificado.NULO:
							return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
					}

					ProjetoBase.Log.Debug("Certificado carregado.");

					// The XML is taken as given, with no deserialization or check of its content
					// before signing.
					MemoryStream xmlStream = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(conteudoLoteXml));

					ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

					string xmlAssinado = XmlUtils.MsToString(AssinaDocs.AssinaLote(xmlStream, tagAssinatura, certificado));
					ProjetoBase.Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}", Environment.NewLine, xmlAssinado.GetFormatXml()));
					// The header is built before the proxy lookup, so it is produced even when the
					// method returns the signed XML without sending it.
					string cabec = GetCabec("3");

					wsFortalezaIssV100.ServiceGinfesImplServiceService wsRecepcionarLote = WsHelper.GetWebService<wsFortalezaIssV100.ServiceGinfesImplServiceService>(codIbgeMunicipio);
					if (wsRecepcionarLote == null)
					{
						ProjetoBase.Log.Debug("URL do Web Service não informada. Retornando XML assinado do ws.RecepcionarLoteRps()");
						return xmlAssinado;
					}

					wsRecepcionarLote.ClientCertificates.Add(certificado);

					ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (FortalezaIssV100Prod) ws.RecepcionarLoteRps().");

					string aux = wsRecepcionarLote.RecepcionarLoteRpsV3(cabec, xmlAssinado);

					ProjetoBase.Log.Debug("Retorno do ws.RecepcionarLoteRps(): " + Environment.NewLine + aux);

					return aux;
				}
				catch (Exception ex) {
					string msg = MessageUtils.ExtractMessageAndStackTrace(ex);                        
					// -1037 Ocorreu um erro de processamento em: Recepcionar Lotes.|
					retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", msg);
					return retNfseEasy.SerializeToXml();
				}
				finally {
					EasySslValidator.RestoreValidation();
				}
			}
		}

		/// <summary>
		/// Maps each RpsAbrasf of the parsed batch to a tcRps in input order, then wraps the array
		/// in a tcLoteRps. Before each conversion that can throw, posicaoCodigo gets that field's
		/// label. Optional numeric fields are copied only when non-empty. Where a Specified flag
		/// exists it is set to true, which XmlSerializer uses to decide whether to write the
		/// element.
		/// </summary>
		private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf) {
			ProjetoBase.Log.Debug("Dados do arquivo copiados para o Hashtable.");

			posicaoCodigo = "Inicia loop";
			// The array length equals ListaRps.Count and cont indexes it, so the loop fills each
			// slot in order. QuantidadeRps below uses the same count.
			tcRps[] listaRps = new tcRps[loteRpsAbrasf.ListaRps.Count];

			int cont = 0;

			foreach (RpsAbrasf rps in loteRpsAbrasf.ListaRps) {
				ProjetoBase.Log.Debug("Criando registro do RPS n. " + (cont + 1).ToString() + ".");

				tcRps tcRps = new tcRps();
				tcInfRps infRps = new tcInfRps();
				tcRps.InfRps = infRps;

				infRps.IdentificacaoRps = new tcIdentificacaoRps { Numero = rps.Num, Serie = rps.Serie};

				posicaoCodigo = "TipoRps";

				infRps.IdentificacaoRps.Tipo = ConvertUtils.GetSbyte(rps.Tipo);

				// Without an explicit Id, one is composed from number, series and type: number
				// "15", series "A" and type "1" give "Rps15A1".
				if (!string.IsNullOrEmpty(rps.IdRps))
					infRps.Id = rps.IdRps;
				else
					infRps.Id = "Rps" + rps.Num + rps.Serie + rps.Tipo;
 
				posicaoCodigo = "DataEmissao";

				// DateTime.Parse follows the calling thread's culture, so the accepted date
				// formats depend on it. An unparsable date throws with posicaoCodigo at
				// "DataEmissao".
				infRps.DataEmissao = DateTime.Parse(rps.DataEmissao);

				posicaoCodigo = "NaturezaOperacao";

				// Parsed first as int and then narrowed: "1" gives 1, and null gives 0. A value
				// outside -128..127 throws OverflowException at the second conversion.
				infRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacao));

				posicaoCodigo = "RegimeEspecialTributacao";

				if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao)) {
					// Parsed straight from the string and only when present. Otherwise the
					// Specified flag stays false and the element is left out.
					infRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
					infRps.RegimeEspecialTributacaoSpecified = true;
				}

				string optanteSimplesNacional = rps.OptanteSimplesNacional;
				// "S" or "1" map to 1. Any other value, including null, empty or "N", maps to 2.
				infRps.OptanteSimplesNacional = (sbyte)((optanteSimplesNacional == "S" || optanteSimplesNacional == "1") ? 1 : 2);

				string incentivadorCultural = rps.IncentivadorCultural;
				infRps.IncentivadorCultural = (sbyte)((incentivadorCultural == "S" || incentivadorCultural == "1") ? 1 : 2);

				infRps.Status = ConvertUtils.GetSbyte(rps.Status);

				posicaoCodigo = "RpsSubstituida";

				// A substituted RPS is recorded only when its number is present. Its series and
				// type are copied from their own fields even if empty.
				if (!string.IsNullOrEmpty(rps.NumSubst)) {
					infRps.RpsSubstituido = new tcIdentificacaoRps {Numero = rps.NumSubst, Serie = rps.SerieSubst, Tipo = ConvertUtils.GetSbyte(rps.TipoSubst)};
				}

				// Service and its Valores are always created, so the field assignments below need
				// no null checks even when every value is empty.
				infRps.Servico = new tcDadosServico {Valores = new tcValores()};

				posicaoCodigo = "Valor Serviços";

				// ValorServicos has no Specified flag. When the input is empty it is simply not
				// assigned, and no flag governs whether it is written.
				if (!string.IsNullOrEmpty(rps.ValorServicos))
					infRps.Servico.Valores.ValorServicos = decimal.Parse(rps.ValorServicos);

				if (!string.IsNullOrEmpty(rps.ValorDeducoes)) {
					posicaoCodigo = "Valor deduções";

					infRps.Servico.Valores.ValorDeducoes = decimal.Parse(rps.ValorDeducoes);
					infRps.Servico.Valores.ValorDeducoesSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.ValorPis)) {
					posicaoCodigo = "Valor PIS";

					infRps.Servico.Valores.ValorPis = decimal.Parse(rps.ValorPis);
					infRps.Servico.Valores.ValorPisSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.ValorCofins)) {
					posicaoCodigo = "Valor Cofins";

					infRps.Servico.Valores.ValorCofins = decimal.Parse(rps.ValorCofins);
					infRps.Servico.Valores.ValorCofinsSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.ValorInss)) {
					posicaoCodigo = "Valor INSS";

					infRps.Servico.Valores.ValorInss = decimal.Parse(rps.ValorInss);
					infRps.Servico.Valores.ValorInssSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.ValorIr)) {
					posicaoCodigo = "Valor IR";

					infRps.Servico.Valores.ValorIr = decimal.Parse(rps.ValorIr);
					infRps.Servico.Valores.ValorIrSpecified = true;
				}
				
				if (!string.IsNullOrEmpty(rps.ValorCsll)) {
					posicaoCodigo = "Valor CSLL";

					infRps.Servico.Valores.ValorCsll = decimal.Parse(rps.ValorCsll);
					infRps.Servico.Valores.ValorCsllSpecified = true;
				}

				string issRetido = rps.IssRetido;
				// IssRetido is always written: 1 for "S" or "1", and 2 for anything else,
				// including an empty field.
				infRps.Servico.Valores.IssRetido = (sbyte)((issRetido == "S" || issRetido == "1") ? 1 : 2);
				
				if (!string.IsNullOrEmpty(rps.OutrasRetencoes)) {
					posicaoCodigo = "Outras Retenções";

					infRps.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.OutrasRetencoes);
					infRps.Servico.Valores.OutrasRetencoesSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.BaseCalculo)) {
					posicaoCodigo = "Base Cálculo";

					infRps.Servico.Valores.BaseCalculo = decimal.Parse(rps.BaseCalculo);
					infRps.Servico.Valores.BaseCalculoSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.Aliquota)) {
					posicaoCodigo = "Aliquota";

					// The parsed value is scaled by 0.01, so "5" becomes 0.05 and "2.5" becomes
					// 0.025. new decimal(0.01) turns the double into exactly 0.01, so the scaling
					// adds no binary rounding.
					infRps.Servico.Valores.Aliquota = decimal.Parse(rps.Aliquota) * new decimal(0.01);
					infRps.Servico.Valores.AliquotaSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.ValorLiquidoNfse)) {
					posicaoCodigo = "Valor Líquido NFSe";

					infRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rps.ValorLiquidoNfse);
					infRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.ValorIssRetido)) {
					posicaoCodigo = "Valor ISS Retido";

					infRps.Servico.Valores.ValorIssRetido = decimal.Parse(rps.ValorIssRetido);
					infRps.Servico.Valores.ValorIssRetidoSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.ValorIss)) {
					posicaoCodigo = "Valor ISS";

					infRps.Servico.Valores.ValorIss = decimal.Parse(rps.ValorIss);
					infRps.Servico.Valores.ValorIssSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.DescontoCondicionado)) {
					posicaoCodigo = "Desconto Condicionado";

					infRps.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.DescontoCondicionado);
					infRps.Servico.Valores.DescontoCondicionadoSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.DescontoIncondicionado)) {
					posicaoCodigo = "Desconto Incondicionado";

					infRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.DescontoIncondicionado);
					infRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
				}
				
				// ItemListaServico and Discriminacao are copied unconditionally, so null or empty
				// input reaches the request as it is.
				infRps.Servico.ItemListaServico = rps.ItemListaServico;
						
				if (!string.IsNullOrEmpty(rps.CodigoCnae)) {
					posicaoCodigo = "Código CNAE";

					infRps.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
					infRps.Servico.CodigoCnaeSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
					infRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;

				infRps.Servico.Discriminacao = rps.Discriminacao;
				
				if (!string.IsNullOrEmpty(rps.CodigoMunicipio)) {
					posicaoCodigo = "Código Município";
					// int.Parse with no Specified flag: an empty code is skipped, and a
					// non-numeric one throws with posicaoCodigo at "Código Município".
					infRps.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
				}
				
				infRps.Prestador = new tcIdentificacaoPrestador {Cnpj = rps.CpfCnpjPrestador, InscricaoMunicipal=rps.InscricaoPrestador};
				
				// Tomador is always created, so the RPS carries a taker object even when the input
				// has no taker data.
				infRps.Tomador = new tcDadosTomador();

				if (!string.IsNullOrEmpty(rps.RazaoSocialTomador))
					infRps.Tomador.RazaoSocial = rps.RazaoSocialTomador;

				if (!string.IsNullOrEmpty(rps.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.InscricaoTomador)) {
					posicaoCodigo = "CPF/CNPJ tomador";

					infRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

					if (!string.IsNullOrEmpty(rps.CpfCnpjTomador)) {
						posicaoCodigo = "CPF/CNPJ tomador";

						// The CPF/CNPJ choice counts the raw length, separators included, with a
						// threshold of 11. An unformatted 11-digit value becomes Cpf, and anything
						// longer becomes Cnpj. ConsultarNfse instead strips '.', '-' and '/' and
						// uses a threshold of 12.
						infRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj {Item = rps.CpfCnpjTomador, ItemElementName = (rps.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)};
					}

					if (!string.IsNullOrEmpty(rps.InscricaoTomador))
						infRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.InscricaoTomador;
				}

				// The address block exists only when the street is given. Number, complement,
				// district, city code and CEP are read only inside it, so they are dropped when
				// the street is empty.
				if (!string.IsNullOrEmpty(rps.EnderecoTomador)) {
					posicaoCodigo = "Endereço Tomador";

					infRps.Tomador.Endereco = new tcEndereco {Endereco = rps.EnderecoTomador};

				    if (!string.IsNullOrWhiteSpace(rps.NumeroEnderecoTomador))
				    {
				        infRps.Tomador.Endereco.Numero = rps.NumeroEnderecoTomador;
				    }

                    if (!string.IsNullOrEmpty(rps.ComplementoTomador))
						infRps.Tomador.Endereco.Complemento = rps.ComplementoTomador;

					if (!string.IsNullOrEmpty(rps.BairroTomador))
						infRps.Tomador.Endereco.Bairro = rps.BairroTomador;

					if (!string.IsNullOrEmpty(rps.CodigoMunicipioTomador))
					{
						posicaoCodigo = "Código do município do Tomador";
						infRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.CodigoMunicipioTomador);
						infRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
					}

					// Uf is copied whenever the address block exists, even if empty.
					infRps.Tomador.Endereco.Uf = rps.UfTomador;
			
					if (!string.IsNullOrEmpty(rps.CepTomador)) {
						posicaoCodigo = "Cep do Tomador";

						// The CEP must be digits only; a value containing a hyphen or dot throws
						// FormatException from int.Parse, with posicaoCodigo at "Cep do Tomador".
						infRps.Tomador.Endereco.Cep = int.Parse(rps.CepTomador);
						infRps.Tomador.Endereco.CepSpecified = true;
					}
				}

				// Contact is created when either email or phone is present, and each is set only
				// when non-empty.
				if (!string.IsNullOrEmpty(rps.EmailTomador) || !string.IsNullOrEmpty(rps.TelefoneTomador)) {
                    infRps.Tomador.Contato = new tcContato();

				    if (!string.IsNullOrEmpty(rps.EmailTomador))
				        infRps.Tomador.Contato.Email = rps.EmailTomador;

				    if (!string.IsNullOrEmpty(rps.TelefoneTomador))
				        infRps.Tomador.Contato.Telefone = rps.TelefoneTomador;
				}

				// The intermediary block is created when any of name, registration or CPF/CNPJ is
				// present. Its CPF/CNPJ follows the same raw-length rule as the taker's.
				if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario) || !string.IsNullOrEmpty(rps.InscricaoIntermediario) 
                    || !string.IsNullOrEmpty(rps.CpfCnpjIntermediario)) {
					posicaoCodigo = "CPF /CNPJ Intermediário";

					infRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
                
                    if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario))
						infRps.IntermediarioServico.RazaoSocial = rps.RazaoSocialIntermediario;
                
                    if (!string.IsNullOrEmpty(rps.InscricaoIntermediario))
						infRps.IntermediarioServico.InscricaoMunicipal = rps.InscricaoIntermediario;

					if (!string.IsNullOrEmpty(rps.CpfCnpjIntermediario)) {
						posicaoCodigo = "CPF /CNPJ Intermediário";
                        
						infRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj {Item = rps.CpfCnpjIntermediario, ItemElementName = (rps.CpfCnpjIntermediario.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)};
					}
				}

				// Construction data is sent only when the work code is present; the ART is copied
				// with it even if empty.
				if (!string.IsNullOrEmpty(rps.CCCodigoObra)) {
					posicaoCodigo = "Código de Obra";

					infRps.ConstrucaoCivil = new tcDadosConstrucaoCivil {
							Art = rps.CCArt, 
							CodigoObra = rps.CCCodigoObra};
				}

				// cont advances only after an RPS is fully mapped. If a field throws, the method
				// exits at once, and the partly filled array goes nowhere.
				listaRps[cont] = tcRps;
				cont++;
			}

			ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
			posicaoCodigo = "Informações Prestador";

			EnviarLoteRpsEnvio enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();
			tcLoteRps tcLoteRps = new tcLoteRps();
			enviarLoteRpsEnvio.LoteRps = tcLoteRps;

			tcLoteRps.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
			tcLoteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
			tcLoteRps.NumeroLote = loteRpsAbrasf.NumLote;
		
			// The fallback batch Id joins "Lote", provider CPF/CNPJ, municipal registration and
			// batch number with no separator, so empty parts simply vanish from the result.
			if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
				tcLoteRps.Id = loteRpsAbrasf.IdLote;
			else
				tcLoteRps.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador + loteRpsAbrasf.NumLote;

			tcLoteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
			tcLoteRps.ListaRps = listaRps;

			return enviarLoteRpsEnvio;
		}
	
		/// <summary>
		/// Does the same mapping as InicializarAbrasf for the generic Lote model, whose RPS keeps
		/// values, provider, taker and intermediary in sub-objects. Those sub-objects are read
		/// without null checks, so each Rps must carry non-null Valores, Prestador, Tomador and
		/// Intermediario. Otherwise a NullReferenceException escapes with posicaoCodigo at the last
		/// label set.
		/// </summary>
		private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps) {
			ProjetoBase.Log.Debug("Dados do arquivo copiados para o Hashtable.");

			posicaoCodigo = "Inicia loop";
			tcRps[] listaRps = new tcRps[loteRps.ListaRps.Count];
            			
			int cont = 0;

			foreach (Rps rps in loteRps.ListaRps) {
				ProjetoBase.Log.Debug("Criando registro do RPS n. " + (cont + 1).ToString() + ".");

				tcRps tcRps = new tcRps();
				tcInfRps infRps = new tcInfRps();
				tcRps.InfRps = infRps;

				infRps.IdentificacaoRps = new tcIdentificacaoRps { Numero = rps.Numero, Serie = rps.Serie};

				posicaoCodigo = "TipoRps";

				infRps.IdentificacaoRps.Tipo = ConvertUtils.GetSbyte(rps.Tipo);

				if (!string.IsNullOrEmpty(rps.Id))
					infRps.Id = rps.Id;
				else
					infRps.Id = "Rps" + rps.Numero + rps.Serie + rps.Tipo;
 
				posicaoCodigo = "DataEmissao";

				infRps.DataEmissao = DateTime.Parse(rps.DataEmissao);

				posicaoCodigo = "NaturezaOperacao";

				// NaturezaOperacaoExigibilidadeIss feeds NaturezaOperacao, with the same
				// int-then-sbyte conversion and overflow rule as the Abrasf mapper.
				infRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacaoExigibilidadeIss));

				posicaoCodigo = "RegimeEspecialTributacao";

				if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao)) {
					infRps.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
					infRps.RegimeEspecialTributacaoSpecified = true;
				}

				string optanteSimplesNacional = rps.OptanteSimplesNacional;
				infRps.OptanteSimplesNacional = (sbyte)((optanteSimplesNacional == "S" || optanteSimplesNacional == "1") ? 1 : 2);

				// IncentivadorCulturalFiscal feeds IncentivadorCultural, with the same rule: "S"
				// or "1" give 1, anything else gives 2.
				string incentivadorCultural = rps.IncentivadorCulturalFiscal;
				infRps.IncentivadorCultural = (sbyte)((incentivadorCultural == "S" || incentivadorCultural == "1") ? 1 : 2);

				infRps.Status = ConvertUtils.GetSbyte(rps.Status);

				posicaoCodigo = "RpsSubstituida";

				if (!string.IsNullOrEmpty(rps.NumSubstituido)) {
					infRps.RpsSubstituido = new tcIdentificacaoRps {
							Numero = rps.NumSubstituido,
							Serie = rps.SerieSubstituido,
							Tipo = ConvertUtils.GetSbyte(rps.TipoSubstituido)
					};
				}

				infRps.Servico = new tcDadosServico {Valores = new tcValores()};

				// Every value field below is read from this sub-object, while IssRetido still
				// comes from the Rps itself.
				Valores valoresOrigem = rps.Valores;

				posicaoCodigo = "Valor Serviços";

				if (!string.IsNullOrEmpty(valoresOrigem.ValorServicos))
					infRps.Servico.Valores.ValorServicos = decimal.Parse(valoresOrigem.ValorServicos);

				if (!string.IsNullOrEmpty(valoresOrigem.ValorDeducoes)) {
					posicaoCodigo = "Valor deduções";

					infRps.Servico.Valores.ValorDeducoes = decimal.Parse(valoresOrigem.ValorDeducoes);
					infRps.Servico.Valores.ValorDeducoesSpecified = true;
				}

				if (!string.IsNullOrEmpty(valoresOrigem.ValorPis)) {
					posicaoCodigo = "Valor PIS";

					infRps.Servico.Valores.ValorPis = decimal.Parse(valoresOrigem.ValorPis);
					infRps.Servico.Valores.ValorPisSpecified = true;
				}

				if (!string.IsNullOrEmpty(valoresOrigem.ValorCofins)) {
					posicaoCodigo = "Valor Cofins";

					infRps.Servico.Valores.ValorCofins = decimal.Parse(valoresOrigem.ValorCofins);
					infRps.Servico.Valores.ValorCofinsSpecified = true;
				}

				if (!string.IsNullOrEmpty(valoresOrigem.ValorInss)) {
					posicaoCodigo = "Valor INSS";

					infRps.Servico.Valores.ValorInss = decimal.Parse(valoresOrigem.ValorInss);
					infRps.Servico.Valores.ValorInssSpecified = true;
				}

				if (!string.IsNullOrEmpty(valoresOrigem.ValorIr)) {
					posicaoCodigo = "Valor IR";

					infRps.Servico.Valores.ValorIr = decimal.Parse(valoresOrigem.ValorIr);
					infRps.Servico.Valores.ValorIrSpecified = true;
				}

				if (!string.IsNullOrEmpty(valoresOrigem.ValorCsll)) {
					posicaoCodigo = "Valor CSLL";

					infRps.Servico.Valores.ValorCsll = decimal.Parse(valoresOrigem.ValorCsll);
					infRps.Servico.Valores.ValorCsllSpecified = true;
				}

				string issRetido = rps.IssRetido;
				infRps.Servico.Valores.IssRetido = (sbyte)((issRetido == "S" || issRetido == "1") ? 1 : 2);

				if (!string.IsNullOrEmpty(valoresOrigem.OutrasRetencoes)) {
					posicaoCodigo = "Outras Retenções";

					infRps.Servico.Valores.OutrasRetencoes = decimal.Parse(valoresOrigem.OutrasRetencoes);
					infRps.Servico.Valores.OutrasRetencoesSpecified = true;
				}

				if (!string.IsNullOrEmpty(valoresOrigem.BaseCalculo)) {
					posicaoCodigo = "Base Cálculo";

					infRps.Servico.Valores.BaseCalculo = decimal.Parse(valoresOrigem.BaseCalculo);
					infRps.Servico.Valores.BaseCalculoSpecified = true;
				}

				if (!string.IsNullOrEmpty(valoresOrigem.Aliquota)) {
					posicaoCodigo = "Aliquota";

					// Same 0.01 scaling as the Abrasf mapper: "3" becomes 0.03.
					infRps.Servico.Valores.Aliquota = decimal.Parse(valoresOrigem.Aliquota) * new decimal(0.01);
					infRps.Servico.Valores.AliquotaSpecified = true;
				}

				if (!string.IsNullOrEmpty(valoresOrigem.ValorLiquidoNfse)) {
					posicaoCodigo = "Valor Líquido NFSe";

					infRps.Servico.Valores.ValorLiquidoNfse = decimal.Parse(valoresOrigem.ValorLiquidoNfse);
					infRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
				}

				if (!string.IsNullOrEmpty(valoresOrigem.ValorIssRetido)) {
					posicaoCodigo = "Valor ISS Retido";

					infRps.Servico.Valores.ValorIssRetido = decimal.Parse(valoresOrigem.ValorIssRetido);
					infRps.Servico.Valores.ValorIssRetidoSpecified = true;
				}

				if (!string.IsNullOrEmpty(valoresOrigem.ValorIss)) {
					posicaoCodigo = "Valor ISS";

					infRps.Servico.Valores.ValorIss = decimal.Parse(valoresOrigem.ValorIss);
					infRps.Servico.Valores.ValorIssSpecified = true;
				}

				if (!string.IsNullOrEmpty(valoresOrigem.DescontoCondicionado)) {
					posicaoCodigo = "Desconto Condicionado";

					infRps.Servico.Valores.DescontoCondicionado = decimal.Parse(valoresOrigem.DescontoCondicionado);
					infRps.Servico.Valores.DescontoCondicionadoSpecified = true;
				}

				if (!string.IsNullOrEmpty(valoresOrigem.DescontoIncondicionado)) {
					posicaoCodigo = "Desconto Incondicionado";

					infRps.Servico.Valores.DescontoIncondicionado = decimal.Parse(valoresOrigem.DescontoIncondicionado);
					infRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
				}

				infRps.Servico.ItemListaServico = rps.ItemListaServico;

				if (!string.IsNullOrEmpty(rps.CodigoCnae)) {
					posicaoCodigo = "Código CNAE";

					infRps.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
					infRps.Servico.CodigoCnaeSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
					infRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;

				infRps.Servico.Discriminacao = rps.Discriminacao;

				if (!string.IsNullOrEmpty(rps.CodigoMunicipio)) {
					posicaoCodigo = "Código Município";
					infRps.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
				}

				// Provider data here comes from rps.Prestador. The tcLoteRps below takes its CNPJ
				// and registration from the batch's remitter fields instead.
				infRps.Prestador = new tcIdentificacaoPrestador {
						Cnpj = rps.Prestador.CpfCnpjPrestador,
						InscricaoMunicipal=rps.Prestador.InscricaoMunicipalPrestador
				};

				infRps.Tomador = new tcDadosTomador();

				if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
					infRps.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;

				if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador)) {
					posicaoCodigo = "CPF/CNPJ tomador";

					infRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

					if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador)) {
						posicaoCodigo = "CPF/CNPJ tomador";

						infRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj {Item = rps.Tomador.CpfCnpjTomador, ItemElementName = (rps.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)};
					}

					if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
						infRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
				}

				if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador)) {
					posicaoCodigo = "Endereço Tomador";

					infRps.Tomador.Endereco = new tcEndereco {Endereco = rps.Tomador.EnderecoTomador};

					if (!string.IsNullOrWhiteSpace(rps.Tomador.NumeroEnderecoTomador))
					{
						infRps.Tomador.Endereco.Numero = rps.Tomador.NumeroEnderecoTomador;
					}

					if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
						infRps.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;

					if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador))
						infRps.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;

					if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
					{
						posicaoCodigo = "Código do município do Tomador";
						infRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.Tomador.CodigoMunicipioTomador);
						infRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
					}

					infRps.Tomador.Endereco.Uf = rps.Tomador.UfTomador;

					if (!string.IsNullOrEmpty(rps.Tomador.CepTomador)) {
						posicaoCodigo = "Cep do Tomador";

						infRps.Tomador.Endereco.Cep = int.Parse(rps.Tomador.CepTomador);
						infRps.Tomador.Endereco.CepSpecified = true;
					}
				}

				// The phone comes from TelefoneCompletoTomador, and contact is created when it or
				// the email is non-empty.
				if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) || !string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador)) {
					infRps.Tomador.Contato = new tcContato();

					if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador))
						infRps.Tomador.Contato.Email = rps.Tomador.EmailTomador;

					if (!string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
						infRps.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
				}

				// Intermediario is dereferenced in the check right after this line, so a null one
				// throws a NullReferenceException there.
				Intermediario intermediario = rps.Intermediario;
				if (!string.IsNullOrEmpty(intermediario.RazaoSocial) || !string.IsNullOrEmpty(intermediario.Inscricao) 
                            || !string.IsNullOrEmpty(intermediario.CpfCnpj)) {
					posicaoCodigo = "CPF /CNPJ Intermediário";

					infRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();

					if (!string.IsNullOrEmpty(intermediario.RazaoSocial))
						infRps.IntermediarioServico.RazaoSocial = intermediario.RazaoSocial;

					if (!string.IsNullOrEmpty(intermediario.Inscricao))
						infRps.IntermediarioServico.InscricaoMunicipal = intermediario.Inscricao;

					if (!string.IsNullOrEmpty(intermediario.CpfCnpj)) {
						posicaoCodigo = "CPF /CNPJ Intermediário";

						infRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj {Item = intermediario.CpfCnpj, ItemElementName = (intermediario.CpfCnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf)};
					}
				}

				if (!string.IsNullOrEmpty(rps.CcCodigoObra)) {
					posicaoCodigo = "Código de Obra";

					infRps.ConstrucaoCivil = new tcDadosConstrucaoCivil {
							Art = rps.CcArt, 
							CodigoObra = rps.CcCodigoObra};
				}

				listaRps[cont] = tcRps;
				cont++;
			}

			ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");
			posicaoCodigo = "Informações Prestador";

			EnviarLoteRpsEnvio enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();
			tcLoteRps tcLoteRps = new tcLoteRps();
			enviarLoteRpsEnvio.LoteRps = tcLoteRps;

			// The batch header takes the remitter's CPF/CNPJ and registration. The fallback Id
			// below joins them with "Lote" and the batch number, with no separator.
			tcLoteRps.Cnpj = loteRps.CpfCnpjRemetente;
			tcLoteRps.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
			tcLoteRps.NumeroLote = loteRps.Numero;
		
			if (!string.IsNullOrEmpty(loteRps.Id))
				tcLoteRps.Id = loteRps.Id;
			else
				tcLoteRps.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente + loteRps.Numero;

			// QuantidadeRps equals the array length, because both come from the same
			// ListaRps.Count.
			tcLoteRps.QuantidadeRps = loteRps.ListaRps.Count;
			tcLoteRps.ListaRps = listaRps;

			return enviarLoteRpsEnvio;
		}
	
		#endregion	
    }
}
