/*
 * Sends NFS-e requests to a municipal SOAP service in its version 3 layout and returns either the
 * service's raw reply or a serialized RetNfseEasy error. TXT lots are parsed by TabelaDados
 * (generic when the text begins with "GN", Abrasf otherwise), mapped into nsGinfes30 request
 * objects, serialized, stripped of accents and passed to InternalRecepcionarLoteRps. Each web call
 * runs one sequence: override SSL validation, load and check the certificate, serialize and sign,
 * pick the production or homologation proxy from WsHelper.GetAmbiente, call it, then restore
 * validation in finally. The constructor fills the static SetExpect100Continue that every call
 * reads.
 */
using System;
using System.Linq;
using System.Threading;
using System.ServiceModel;
using System.Net;
using System.IO;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Globalization;
using nsGinfes30;
using RenriDex.Entidades.Generico;
using RenriDex.Entidades;
using SharedUtils;
using RenriDex.FrameWork;

namespace RenriDex.GinfesV30
{
	/// <summary>
	/// Implementacao variant for one service layout. The public entry points are thin wrappers that
	/// push a log4net context and delegate; the real work sits in the methods that sign and send,
	/// and in the two Inicializar methods that build the lot object from parsed TXT data.
	/// </summary>
	internal class GinfesV30 : Implementacao
	{
        /// <summary>
        /// Shared static error holder, with one value per thread. Every method overwrites it before
        /// returning an error. Use the returned string, not this field, as the result of a call.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy;

        /// <summary>
        /// Static, so one value is shared by every instance and thread. Each constructor call
        /// overwrites it with the current municipality's setting, and each web-calling method
        /// passes it to EasySslValidator.OverrideValidation. With instances for different
        /// municipalities, the last one constructed decides the value all of them use.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <summary>
        /// Reads the expect100continue attribute for the given municipality from the municipality
        /// config and stores it in the static SetExpect100Continue. It also switches the
        /// constructing thread's culture to en-US, which later culture-sensitive parsing on that
        /// same thread relies on.
        /// </summary>
        public GinfesV30(string codIbgeMunicipio)
        {

            // Push returns an IDisposable that pops the entry when the using block ends, so
            // "GinfesV30" appears in log lines only while this block runs. The same pattern wraps
            // every method in the class.
            using (log4net.ThreadContext.Stacks["NDC"].Push("GinfesV30"))
            {
                // Affects only the thread running the constructor. DateTime.Parse in
                // InicializarAbrasf and InicializarGenerico uses the current culture, so on this
                // thread dates are read in month-first en-US order; on another thread whatever
                // culture that thread has applies.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                ProjetoBase.Log.Debug("Entrando no contrutor da classe, codIbgeMunicípio:[" + codIbgeMunicipio + "].");

                // The value comes back as text; a missing attribute reaches TryParse as whatever
                // GetAtributoXmConfig returns, and TryParse treats null or empty as a failure.
                string parametro = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.expect100continue);

                bool convValue = false;
                // TryParse writes straight into the static field through the out parameter. It
                // accepts "true" or "false" in any letter case with surrounding whitespace; "1",
                // "yes" or an empty value fail and leave the field false.
                convValue = Boolean.TryParse(parametro, out SetExpect100Continue);

                // TryParse already leaves false on failure; the explicit assignment plus the error
                // log make the fallback visible in the logs.
                if (!convValue)
                {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        /// <summary>
        /// The generic send takes TXT content, so it goes through RecepcionarLoteRpsTxt, which
        /// decides between the generic and Abrasf layouts by the "GN" prefix.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
		{
			using (log4net.ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
			{
				ProjetoBase.Log.Debug("Entrando no método GinfesV30.EnviarLoteGenerico(). codIbgeMunicípio:[" + codIbgeMunicipio + "] ");
				return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
			}
		}

		/// <summary>
		/// Makes up to two web calls. First it asks for the lot's situation; if the reply carries
		/// no MensagemRetorno text, the numeric situation decides whether a second, full lot query
		/// is worth making. The certificate is loaded again for that second call.
		/// </summary>
		internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
		{
			using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
			{
				ProjetoBase.Log.Debug("Entrando no método GinfesV30.ConsultarLoteGenerico(). codIbgeMunicípio:[" + codIbgeMunicipio + "] ");
                string consulta = ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);
                // Any reply containing the text MensagemRetorno is handed back unchanged, without
                // reading a situation code from it.
                if (consulta.Contains("MensagemRetorno"))
                {
                    return consulta;
                }
                else
                {
                    // ProcessarConsultaSituacao returns -1 when no Situacao line exists. Only
                    // values above 2 trigger ConsultarLoteRps: a situation of 3 or 4 leads to the
                    // full lot query with the same arguments, while 1, 2 or -1 return the
                    // situation reply itself.
                    int resposta = ProcessarConsultaSituacao(consulta);
                    if (resposta > 2)
                    {
                        return ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);

                    }
                    // Reached for situations 2 and below, including the -1 "no Situacao line"
                    // result, so the caller sees the situation reply rather than lot details.
                    return consulta;
                }
			}
		}
        /// <summary>
        /// Reads the numeric situation from a situation-query reply by converting the XML to
        /// pipe-separated text lines and taking the third field of the first line that starts with
        /// "Situacao". It has no try block, so a non-numeric third field (FormatException) or a
        /// line with fewer than three fields (IndexOutOfRangeException) propagates to the caller.
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                // The municipality code passed to ConverterXml2Txt is only used in its logging and
                // error text, so an empty string is enough here.
                string consultaStr = ConverterXml2Txt("", consulta);
                // Splitting on both '\r' and '\n' with RemoveEmptyEntries handles CRLF and LF
                // endings alike; the empty piece between '\r' and '\n' is dropped.
                string[] linhas = consultaStr.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // Case-sensitive, first match only. A line such as "SituacaoLote|..." would also
                // match, since only the prefix is checked.
                string linhaSituacao = linhas.FirstOrDefault(x => x.StartsWith("Situacao"));
                // No matching line yields -1, which the caller treats the same as a low situation
                // and returns the reply as is.
                if (linhaSituacao == null)
                {
                    ProjetoBase.Log.Debug("Erro no ConsultarSituacaoLoteRps " + consulta);
                    return -1;
                }
                else
                {
                    // Fields are split on '|' and index 2 is parsed. For a line shaped
                    // "Situacao|A|4", campos is ["Situacao", "A", "4"] and 4 is returned; parsing
                    // uses the current thread culture.
                    string[] campos = linhaSituacao.Split("|".ToCharArray());
                    return int.Parse(campos[2]);
                }
            }
        }

		/// <summary>
		/// Generic cancellation maps directly onto CancelarNfse with the same arguments in the same
		/// order.
		/// </summary>
		internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfse, string codCancelamento, string certFileNameOrThumbPrint, string senha)
		{
			using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
			{
				ProjetoBase.Log.Debug("Entrando no método GinfesV30.CancelarNfseGenerico(). codIbgeMunicípio:[" + codIbgeMunicipio + "] ");
				return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento, certFileNameOrThumbPrint, senha);
			}
		}

		/// <summary>
		/// Makes no web call and touches no certificate; it only echoes the municipality code and
		/// text back in a fixed message, which lets a caller check that this implementation was
		/// selected.
		/// </summary>
		internal override string Echo(string codIbgeMunicipio, string texto)
		{
			using (log4net.ThreadContext.Stacks["NDC"].Push("Echo"))
			{
				ProjetoBase.Log.Debug("Entrando no método GinfesV30.Echo(). codIbgeMunicípio:[" + codIbgeMunicipio + "].");
				return "Método chamado GinfesV30.Echo(). Código IBGE:[" + codIbgeMunicipio + "]. Texto ECHO[" + texto + "].";
			}
		}

        /// <summary>
        /// Turns a service reply into the pipe-separated text form produced by
        /// ProtocoloGinfesV30.GetProtocolo. On any exception it logs the whole XML received and
        /// returns a -1031 message in text form rather than XML, matching the text output the
        /// caller expects.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                ProjetoBase.Log.Debug("Entrando no método GinfesV30.ConverterXml2Txt(). codIbgeMunicípio:[" + codIbgeMunicipio + "].");
                try
                {
                    // All parsing happens inside GetProtocolo; malformed XML or invalid characters
                    // surface here as an exception and fall into the catch below.
                    return ProtocoloGinfesV30.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    ProjetoBase.Log.Error("[GinfesV30] Erro em ws.InternalRecepcionarLoteRps()." + Environment.NewLine
                                            + "--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. " + Environment.NewLine
                                            + "Codigo Municipio: [" + codIbgeMunicipio + "], " + Environment.NewLine
                                            + "XML Recebido: " + xml
                                            , ex);
                    // The extracted message and stack trace become the detail part of the
                    // RetNfseEasy; the fixed -1031 text is the part meant for the user.
                    string erro = ex.ExtractMessageAndStackTrace();
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|"
                                                    , erro);
                    // MsgErrToStringTxt gives the error in the same text style as a successful
                    // conversion, unlike the other methods, which return SerializeToXml.
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// Entry point for an XML lot that is already built; it skips TXT parsing and the
        /// Inicializar mapping and goes straight to signing and sending.
        /// </summary>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
		{
			using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
			{
				ProjetoBase.Log.Debug("Entrando no método GinfesV30.RecepcionarLoteRps(). codIbgeMunicípio:[" + codIbgeMunicipio + "] ");
				return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
			}
		}

		/// <summary>
		/// Converts a TXT lot into a signed XML submission. The text is parsed by TabelaDados into
		/// either a generic Lote or a LoteRpsAbrasf, mapped into an EnviarLoteRpsEnvio, serialized
		/// and passed to InternalRecepcionarLoteRps. Parser rejections come back as serialized
		/// RetNfseEasy XML; any exception thrown during mapping becomes a -1037 error whose detail
		/// ends with the last step recorded in posicaoCodigo.
		/// </summary>
		internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
		{
			using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
			{
				ProjetoBase.Log.Debug("Entrando no método GinfesV30.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[" + codIbgeMunicipio + "], certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");
				// Holds the name of the step in progress so the catch can say where a failure
				// happened, for example "DataEmissao" when a date could not be parsed.
				string posicaoCodigo = "";
				try
				{
					LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
					Lote loteRps = new Lote();
					// Only an exact, case-sensitive "GN" at the very start selects the generic
					// layout; anything else, including a lowercase prefix, goes to the Abrasf
					// parser. A null conteudoLoteTxt throws here and is reported as -1037.
					bool ehGenerico = (conteudoLoteTxt.StartsWith("GN"));

					// The Inicializar methods receive posicaoCodigo as an out parameter, which
					// aliases this local. Each step name they write is therefore visible in the
					// catch even when they throw midway, so the error names the exact field that
					// failed.
					posicaoCodigo = "Iniciando validação de dados.";
					//Carrega registros do arquivo TXT na classe.
					if (ehGenerico)
					{
						// On failure the parser supplies the error through its out argument, which
						// writes the thread-static retNfseEasy field, and that object is returned
						// as XML.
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

					// inicia o objeto que será serializado para a string do xml
					EnviarLoteRpsEnvio loteRpsEnvio = ehGenerico ? InicializarGenerico(out posicaoCodigo, loteRps) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);
					// At this point the lot object holds every RPS mapped from the TXT data, built
					// by InicializarGenerico or InicializarAbrasf according to ehGenerico.
					ProjetoBase.Log.Debug("Inicia serialização do lote.");
					// Position must be reset to 0 after writing, or the StreamReader would start
					// at the end of the stream and read an empty string.
					MemoryStream memStreamLoteXml = loteRpsEnvio.SerializeToXmlStream();
					memStreamLoteXml.Flush();
					memStreamLoteXml.Position = 0;
					StreamReader readerLoteXml = new StreamReader(memStreamLoteXml);
					// Accents are removed from the whole serialized XML before it is signed, so
					// the signature covers the text actually sent.
					string conteudoLoteXml = readerLoteXml.ReadToEnd().RemoverAcentuacaoByEncode();
					readerLoteXml.Close();
					ProjetoBase.Log.Debug("Executando chamada do método para envio do lote.");
					posicaoCodigo = "Chamada do método para envio do lote";
					// Signing, certificate checks and the web call all happen in
					// InternalRecepcionarLoteRps, which has its own error handling; its result is
					// returned unchanged.
					return InternalRecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
				}
				catch (Exception excErroGeral)
				{
					// posicaoCodigo is appended after the stack trace so the logged and returned
					// detail both name the last step reached.
					string erro = excErroGeral.ExtractMessageAndStackTrace();
					erro += "Erro em RecepcionarLoteRpsTxt: " + posicaoCodigo;
					ProjetoBase.Log.Error(erro, excErroGeral);
	                retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|"
	                                                   , erro);
					return retNfseEasy.SerializeToXml();
				}
			}
		}

		/// <summary>
		/// Queries the processing situation of a submitted lot by protocol number. It builds a
		/// ConsultarSituacaoLoteRpsEnvio with the provider's CNPJ and municipal registration, signs
		/// it with the loaded certificate and sends it with a version 3 header. The raw reply is
		/// returned unchanged; ConsultarLoteGenerico reads the situation from it through
		/// ProcessarConsultaSituacao.
		/// </summary>
		internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
		{
			using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
			{
				ProjetoBase.Log.Debug("Entrando no método GinfesV30.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[" + codIbgeMunicipio + "], certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");
			    try
			    {
			        // Called before anything else inside try, so the finally block's
			        // RestoreValidation runs on every exit, including the early certificate
			        // returns and the environment error.
			        EasySslValidator.OverrideValidation(SetExpect100Continue);
			        
                    string servico = "ConsultarSituacaoLoteRpsEnvio";
                    CertificadoUtils.SituacaoCertificado situacao;
                    // The third argument is true whenever the X509KeyStorageFlags app setting has
                    // any non-blank text and false when it is empty or whitespace. The certificate
                    // status comes back through situacao.
                    X509Certificate2 cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacao);
                    // Three statuses stop the call with their own codes: -1058 missing chain,
                    // -1059 expired, -1060 not loaded. Any other status continues. These returns
                    // build a RetNfseEasy in place and do not assign the retNfseEasy field.
                    switch (situacao)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoSemCadeiaCompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

				    // The query object carries only the provider identity and the protocol; empty
				    // strings are passed through as they are.
				    ConsultarSituacaoLoteRpsEnvio consultarSituacaoLoteRps = new ConsultarSituacaoLoteRpsEnvio();
					consultarSituacaoLoteRps.Prestador = new tcIdentificacaoPrestador();
					consultarSituacaoLoteRps.Prestador.Cnpj = cnpj;
					consultarSituacaoLoteRps.Prestador.InscricaoMunicipal = inscricaoEmissor;
					consultarSituacaoLoteRps.Protocolo = protocolo;
					ProjetoBase.Log.Debug("Serializando o objeto para consulta");
					// Serialized to a string, converted to UTF-8 bytes and wrapped in a stream
					// because AssinaLote takes a MemoryStream. The service name matches the root
					// type being signed.
					string xmlConsultarSituacaoLoteRps = consultarSituacaoLoteRps.Serialize();
					MemoryStream memoryStreamConsultarSituacaoLoteRps = new MemoryStream(xmlConsultarSituacaoLoteRps.StringToUTF8ByteArray());
					ProjetoBase.Log.Debug("Assinando XML consulta situação");
					string bodyXml = AssinaDocs.AssinaLote(memoryStreamConsultarSituacaoLoteRps, servico, cert).MsToString();

					string retornoWebservice;
					// The environment text is trimmed and upper-cased and only its first letter
					// counts: " producao" and "PRODUCAO" take this branch, "homologacao" the next,
					// and anything else, including an empty string, returns -1030. A null value
					// would throw on Trim and be reported through the general catch.
					if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("P"))
					{
                        RenriDex.wsGinfesV30Prod.ServiceGinfesImplService ws = WsHelper.GetWebService<RenriDex.wsGinfesV30Prod.ServiceGinfesImplService>(codIbgeMunicipio);
                        ws.ClientCertificates.Add(cert);
                        // Both proxies get the same header built by GetCabec("3"); the signed body
                        // is passed separately as a string.
                        string cabecalho = GetCabec("3");
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GinfesV30Prod) ws.ConsultarSituacaoLoteRpsV3().");
                        retornoWebservice = ws.ConsultarSituacaoLoteRpsV3(cabecalho, bodyXml);
					}
					else if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("H"))
					{
                        RenriDex.wsGinfesV30.ServiceGinfesImplService ws = WsHelper.GetWebService<RenriDex.wsGinfesV30.ServiceGinfesImplService>(codIbgeMunicipio);
                        ws.ClientCertificates.Add(cert);
                        string cabecalho = GetCabec("3");
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GinfesV30) ws.ConsultarSituacaoLoteRpsV3().");
                        retornoWebservice = ws.ConsultarSituacaoLoteRpsV3(cabecalho, bodyXml);
					}
					else
					{
						// Neither branch matched, so no web call is made and the configuration
						// error -1030 is returned as XML and also kept in retNfseEasy.
						ProjetoBase.Log.Error("Erro em (wsGinfesV30) ws.ConsultarSituacaoLoteRps()." + "MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
						retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|"
														   , "Verifique o parâmetro informado, erro em (wsGinfesV30) ws.ConsultarSituacaoLoteRps().");
						return retNfseEasy.SerializeToXml();
					}
					ProjetoBase.Log.Debug("Retorno do ws.ConsultarSituacaoLoteRpsV3(): " + Environment.NewLine + retornoWebservice);
					// The reply is not parsed or validated here; the service's own XML goes back
					// to the caller.
					return retornoWebservice;
				}
				catch (CryptographicException excCrypt)
				{
					// C# requires these handlers to appear from most to least specific.
					// CryptographicException (signing or key access) maps to -1028, WebException
					// (network) to -1026, and everything else to -1032.
					ProjetoBase.Log.Error("Erro em (wsGinfesV30) ws.ConsultarSituacaoLoteRps().", excCrypt);
					string erro = excCrypt.ExtractMessageAndStackTrace();
					retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|" + "Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|"
													   , erro);
					return retNfseEasy.SerializeToXml();
				}
				catch (WebException excWeb)
				{
					// WebException covers transport failures during the proxy call; the message
					// asks the user to check network connections.
					ProjetoBase.Log.Error("Erro em (wsGinfesV30) ws.ConsultarSituacaoLoteRps().", excWeb);
					string erro = excWeb.ExtractMessageAndStackTrace();
					retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|" + "Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|"
													   , erro);
					return retNfseEasy.SerializeToXml();
				}
				catch (Exception excErroGeral)
				{
					// Catches whatever the two handlers above did not, such as serialization
					// failures or a null environment value.
					ProjetoBase.Log.Error("Erro em (wsGinfesV30) ws.ConsultarSituacaoLoteRps().", excErroGeral);
					string erro = excErroGeral.ExtractMessageAndStackTrace();
					retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|"
													   , erro);
					return retNfseEasy.SerializeToXml();
				}
			    finally
			    {
                    // Undoes OverrideValidation on every exit path from the try block.
                    EasySslValidator.RestoreValidation();
			    }
			}
		}

		/// <summary>
		/// Builds the XML header sent alongside each version 3 call, with versao and versaoDados
		/// both set to the given value. Every caller in this class passes "3". CancelarNfse sends
		/// no header.
		/// </summary>
		public static string GetCabec(string versao)
		{
			// Cria e serializa cabeçalho
			cabecalho cabec = new cabecalho();
			cabec.versao = versao;
			cabec.versaoDados = versao;
			string cabecalho = cabec.Serialize();
			return cabecalho;
		}

		/// <summary>
		/// Looks up an NFS-e by its RPS number, series and type for the given provider. Steps match
		/// ConsultarSituacaoLoteRps: certificate check, build ConsultarNfseRpsEnvio, serialize,
		/// sign, pick the environment and call ConsultarNfsePorRpsV3. Failures map to -1028, -1026
		/// or -1033.
		/// </summary>
		internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps, string certFileNameOrThumbPrint, string senha)
		{
			using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
			{
				ProjetoBase.Log.Debug("Entrando no método GinfesV30.ConsultarNfsePorRps(). codIbgeMunicípio:[" + codIbgeMunicipio + "], certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");

			    try
			    {
			        EasySslValidator.OverrideValidation(SetExpect100Continue);
			        
                    string servico = "ConsultarNfseRpsEnvio";
                    CertificadoUtils.SituacaoCertificado situacao;
                    X509Certificate2 cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacao);
                    switch (situacao)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoSemCadeiaCompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

			        
					ConsultarNfseRpsEnvio consultarNfseRpsEnvio = new ConsultarNfseRpsEnvio();
					consultarNfseRpsEnvio.Prestador = new tcIdentificacaoPrestador();
					consultarNfseRpsEnvio.Prestador.Cnpj = cnpj;
					consultarNfseRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
					consultarNfseRpsEnvio.IdentificacaoRps = new tcIdentificacaoRps();
					consultarNfseRpsEnvio.IdentificacaoRps.Numero = numRps;
					consultarNfseRpsEnvio.IdentificacaoRps.Serie = serieRps;
					try
					{
						// Convert.ToSByte accepts integer text from -128 to 127; null gives 0.
						// Text such as "A" or "200" throws and is caught just below.
						consultarNfseRpsEnvio.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
					}
					catch (Exception)
					{
						// This path returns a plain message rather than a serialized RetNfseEasy,
						// and retNfseEasy is left as it was.
						ProjetoBase.Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
						return ("TipoRps deve ser um tipo SByte (Signed Byte)");
					}
					ProjetoBase.Log.Debug("Serializando o objeto para consulta");
					string xmlConsultarNfseRpsEnvio = consultarNfseRpsEnvio.Serialize();
					MemoryStream memoryStreamConsultarNfseRpsEnvio = new MemoryStream(xmlConsultarNfseRpsEnvio.StringToUTF8ByteArray());
					ProjetoBase.Log.Debug("Assinando XML consulta nfse");
					// The signed stream is turned back into a string because the proxy takes the
					// body as text.
					string bodyXml = AssinaDocs.AssinaLote(memoryStreamConsultarNfseRpsEnvio, servico, cert).MsToString();

					string retornoWebservice;
					// Same environment rule as the other calls: first letter "P" selects
					// production, "H" homologation, anything else returns -1030.
					if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("P"))
					{
                        RenriDex.wsGinfesV30Prod.ServiceGinfesImplService ws = WsHelper.GetWebService<RenriDex.wsGinfesV30Prod.ServiceGinfesImplService>(codIbgeMunicipio);
                        ws.ClientCertificates.Add(cert);
                        string cabecalho = GetCabec("3");
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GinfesV30Prod) ws.ConsultarNfsePorRps().");
                        retornoWebservice = ws.ConsultarNfsePorRpsV3(cabecalho, bodyXml);
                    }
					else if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("H"))
					{
                        RenriDex.wsGinfesV30.ServiceGinfesImplService ws = WsHelper.GetWebService<RenriDex.wsGinfesV30.ServiceGinfesImplService>(codIbgeMunicipio);
                        ws.ClientCertificates.Add(cert);
                        string cabecalho = GetCabec("3");
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GinfesV30) ws.ConsultarNfsePorRps().");
                        retornoWebservice = ws.ConsultarNfsePorRpsV3(cabecalho, bodyXml);
					}
					else
					{
						ProjetoBase.Log.Error("Erro em (wsGinfesV30) ws.ConsultarSituacaoLoteRps()." + "MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
						retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|"
														   , "Verifique o parâmetro informado, erro em (wsGinfesV30) ws.ConsultarSituacaoLoteRps().");
						return retNfseEasy.SerializeToXml();
					}
					ProjetoBase.Log.Debug("Retorno do ws.ConsultarNfsePorRps(): " + Environment.NewLine + retornoWebservice);
					return retornoWebservice;
                }
                catch (CryptographicException excCrypt)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.ConsultarNfsePorRps().", excCrypt);
                    string erro = excCrypt.ExtractMessageAndStackTrace();
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|" + "Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|"
                                                       , erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException excWeb)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.ConsultarNfsePorRps().", excWeb);
                    string erro = excWeb.ExtractMessageAndStackTrace();
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|" + "Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|"
                                                       , erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception excErroGeral)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.ConsultarNfsePorRps().", excErroGeral);
					string erro = excErroGeral.ExtractMessageAndStackTrace();
					retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|"
													   , erro);
					return retNfseEasy.SerializeToXml();
                }
                finally
			    {
                    EasySslValidator.RestoreValidation();
			    }
			}
		}

		/// <summary>
		/// Fetches the full result of a lot by protocol number, with the same flow as
		/// ConsultarSituacaoLoteRps but using ConsultarLoteRpsEnvio and ConsultarLoteRpsV3.
		/// ConsultarLoteGenerico calls it when the situation is above 2. Its general failure code
		/// is -1034.
		/// </summary>
		internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo, string certFileNameOrThumbPrint, string senha)
		{
			using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
			{
				ProjetoBase.Log.Debug("Entrando no método GinfesV30.ConsultarLoteRps(). codIbgeMunicípio:[" + codIbgeMunicipio + "], certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");
                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    string servico = "ConsultarLoteRpsEnvio";
                    CertificadoUtils.SituacaoCertificado situacao;
                    X509Certificate2 cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacao);
                    switch (situacao)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoSemCadeiaCompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    
					ConsultarLoteRpsEnvio consultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
					consultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
					consultarLoteRpsEnvio.Prestador.Cnpj = cnpj;
					consultarLoteRpsEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;
					// Only provider identity and protocol are sent; the reply returns whatever lot
					// details the service holds for that protocol.
					consultarLoteRpsEnvio.Protocolo = protocolo;
					ProjetoBase.Log.Debug("Serializando o objeto para consulta");
					string xmlConsultarLoteRpsEnvio = consultarLoteRpsEnvio.Serialize();
					MemoryStream memoryStreamConsultarLoteRpsEnvio = new MemoryStream(xmlConsultarLoteRpsEnvio.StringToUTF8ByteArray());
					ProjetoBase.Log.Debug("Assinando XML consulta lote");
					string bodyXml = AssinaDocs.AssinaLote(memoryStreamConsultarLoteRpsEnvio, servico, cert).MsToString();

					string retornoWebservice;
					// First letter "P" selects the production proxy, "H" the homologation proxy;
					// any other value ends in -1030.
					if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("P"))
					{
                        RenriDex.wsGinfesV30Prod.ServiceGinfesImplService ws = WsHelper.GetWebService<RenriDex.wsGinfesV30Prod.ServiceGinfesImplService>(codIbgeMunicipio);
                        ws.ClientCertificates.Add(cert);
                        string cabecalho = GetCabec("3");
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GinfesV30Prod) ws.ConsultarLoteRpsV3().");
                        retornoWebservice = ws.ConsultarLoteRpsV3(cabecalho, bodyXml);
					}
					else if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("H"))
					{
                        RenriDex.wsGinfesV30.ServiceGinfesImplService ws = WsHelper.GetWebService<RenriDex.wsGinfesV30.ServiceGinfesImplService>(codIbgeMunicipio);
                        ws.ClientCertificates.Add(cert);
                        string cabecalho = GetCabec("3");
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GinfesV30) ws.ConsultarLoteRpsV3().");
                        retornoWebservice = ws.ConsultarLoteRpsV3(cabecalho, bodyXml);
					}
					else
					{
						ProjetoBase.Log.Error("Erro em (wsGinfesV30) ws.ConsultarSituacaoLoteRps()." + "MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
						retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|"
														   , "Verifique o parâmetro informado, erro em (wsGinfesV30) ws.ConsultarSituacaoLoteRps().");
						return retNfseEasy.SerializeToXml();
					}
					ProjetoBase.Log.Debug("Retorno do ws.ConsultarNfsePorRps(): " + Environment.NewLine + retornoWebservice);
					return retornoWebservice;
                }
                catch (CryptographicException excCrypt)
                {
                    ProjetoBase.Log.Error("Erro em (GinfesV30) ws.ConsultarLoteRps().", excCrypt);
                    string erro = excCrypt.ExtractMessageAndStackTrace();
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|" + "Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|"
                                                       , erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException excWeb)
                {
                    ProjetoBase.Log.Error("Erro em (GinfesV30) ws.ConsultarLoteRps().", excWeb);
                    string erro = excWeb.ExtractMessageAndStackTrace();
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|" + "Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|"
                                                       , erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception excErroGeral)
                {
                    ProjetoBase.Log.Error("Erro em (GinfesV30) ws.ConsultarLoteRps().", excErroGeral);
					string erro = excErroGeral.ExtractMessageAndStackTrace();
					retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|"
													   , erro);
					return retNfseEasy.SerializeToXml();
				}
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
			}
		}

		/// <summary>
		/// Generic NFS-e query that forwards every filter unchanged to ConsultarNfse.
		/// </summary>
		internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfse, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
		{
			using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
			{
				ProjetoBase.Log.Debug("Entrando no método GinfesV30.CancelarNfseGenerico(). codIbgeMunicípio:[" + codIbgeMunicipio + "] ");
				return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
			}
		}

        /// <summary>
        /// Queries issued NFS-e using optional filters: NFS-e number, issue period, customer and
        /// intermediary. Each filter is added only when its key argument is non-empty, so unset
        /// filters are left out of the request. The request is then signed and sent like the other
        /// queries, with -1035 as its general failure code.
        /// </summary>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor,
            string numNfSe, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador,
            string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario,
            string certFileNameOrThumbPrint, string senha)
		{
			using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
			{
				ProjetoBase.Log.Debug("Entrando no método GinfesV30.ConsultarNfse(). codIbgeMunicípio:[" + codIbgeMunicipio + "], certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");

			    try
			    {
			        EasySslValidator.OverrideValidation(SetExpect100Continue);

                    string servico = "ConsultarNfseEnvio";
                    CertificadoUtils.SituacaoCertificado situacao;
                    X509Certificate2 cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacao);
                    switch (situacao)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoSemCadeiaCompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

			        
					ConsultarNfseEnvio consultarNfseEnvio = new ConsultarNfseEnvio();
					consultarNfseEnvio.Prestador = new tcIdentificacaoPrestador();
					consultarNfseEnvio.Prestador.Cnpj = cnpjEmissor;
					consultarNfseEnvio.Prestador.InscricaoMunicipal = inscricaoEmissor;

					// A null or empty number leaves NumeroNfse unset, so the query is not
					// restricted to one note.
					if (!string.IsNullOrEmpty(numNfSe))
						consultarNfseEnvio.NumeroNfse = numNfSe;

					// The period is sent only when both dates are given; a start date without an
					// end date, or the reverse, is ignored.
					if (!string.IsNullOrEmpty(dataInicial) && !string.IsNullOrEmpty(dataFinal))
					{
						consultarNfseEnvio.PeriodoEmissao = new ConsultarNfseEnvioPeriodoEmissao();
						consultarNfseEnvio.PeriodoEmissao.DataInicial = dataInicial.StringToDate();
						consultarNfseEnvio.PeriodoEmissao.DataFinal = dataFinal.StringToDate();
					}

					// The customer block depends only on cnpjTomador; an inscricaoTomador given
					// without a CPF/CNPJ is dropped.
					if (!string.IsNullOrEmpty(cnpjTomador))
					{
						consultarNfseEnvio.Tomador = new tcIdentificacaoTomador();
						consultarNfseEnvio.Tomador.CpfCnpj = new tcCpfCnpj();
						consultarNfseEnvio.Tomador.CpfCnpj.Item = cnpjTomador;
						// The choice uses the length after RemoveFormat(".-/"): above 12
						// characters becomes Cnpj, 12 or fewer Cpf. An 11-digit CPF therefore maps
						// to Cpf and a 14-digit CNPJ to Cnpj. The Inicializar methods use a raw
						// length above 11 instead.
						if (cnpjTomador.RemoveFormat(".-/").Length > 12)
							consultarNfseEnvio.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
						else
							consultarNfseEnvio.Tomador.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;
						consultarNfseEnvio.Tomador.InscricaoMunicipal = inscricaoTomador;
					}

					// The intermediary block depends only on cnpjIntermediario; its registration
					// and company name are sent only together with it.
					if (!string.IsNullOrEmpty(cnpjIntermediario))
					{
						consultarNfseEnvio.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
						consultarNfseEnvio.IntermediarioServico.CpfCnpj = new tcCpfCnpj();
						consultarNfseEnvio.IntermediarioServico.CpfCnpj.Item = cnpjIntermediario;

						// Same rule as for the customer: more than 12 characters after
						// RemoveFormat(".-/") selects Cnpj, otherwise Cpf.
						if (cnpjIntermediario.RemoveFormat(".-/").Length > 12)
							consultarNfseEnvio.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
						else
							consultarNfseEnvio.IntermediarioServico.CpfCnpj.ItemElementName = ItemChoiceType.Cpf;

						consultarNfseEnvio.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
						consultarNfseEnvio.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
					}

					ProjetoBase.Log.Debug("Serializando o objeto para consulta");
					string xmlConsultarNfseEnvio = consultarNfseEnvio.Serialize();
					MemoryStream memoryStreamConsultarNfseEnvio = new MemoryStream(xmlConsultarNfseEnvio.StringToUTF8ByteArray());
					ProjetoBase.Log.Debug("Assinando XML Consultar Nfse ");
					string bodyXml = AssinaDocs.AssinaLote(memoryStreamConsultarNfseEnvio, servico, cert).MsToString();
					// Logged after signing but from the unsigned string, so the log shows the
					// request before the signature was added.
					ProjetoBase.Log.Debug("Documento XML do pedido de Consulta NFS-e sem Assinatura:" + Environment.NewLine + xmlConsultarNfseEnvio.GetFormatXml());

					string retornoWebservice;
					// First letter "P" selects production, "H" homologation; any other value
					// returns -1030 without a call.
					if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("P"))
					{
                        RenriDex.wsGinfesV30Prod.ServiceGinfesImplService ws = WsHelper.GetWebService<RenriDex.wsGinfesV30Prod.ServiceGinfesImplService>(codIbgeMunicipio);
                        ws.ClientCertificates.Add(cert);
                        string cabecalho = GetCabec("3");
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GinfesV30Prod) ws.ConsultarNfseV3().");
                        retornoWebservice = ws.ConsultarNfseV3(cabecalho, bodyXml);
                    }
					else if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("H"))
					{
                        RenriDex.wsGinfesV30.ServiceGinfesImplService ws = WsHelper.GetWebService<RenriDex.wsGinfesV30.ServiceGinfesImplService>(codIbgeMunicipio);
                        ws.ClientCertificates.Add(cert);
                        string cabecalho = GetCabec("3");
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GinfesV30) ws.ConsultarNfseV3().");
                        retornoWebservice = ws.ConsultarNfseV3(cabecalho, bodyXml);
					}
					else
					{
						ProjetoBase.Log.Error("Erro em (wsGinfesV30) ws.ConsultarSituacaoLoteRps()." + "MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
						retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|"
														   , "Verifique o parâmetro informado, erro em (wsGinfesV30) ws.ConsultarSituacaoLoteRps().");
						return retNfseEasy.SerializeToXml();
					}
					ProjetoBase.Log.Debug("Retorno do ws.ConsultarNfseV3(): " + Environment.NewLine + retornoWebservice);
					return retornoWebservice;
                }
                catch (CryptographicException excCrypt)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.ConsultarNfse().", excCrypt);
                    string erro = excCrypt.ExtractMessageAndStackTrace();
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|" + "Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|"
                                                       , erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException excWeb)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.ConsultarNfse().", excWeb);
                    string erro = excWeb.ExtractMessageAndStackTrace();
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|" + "Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|"
                                                       , erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception excErroGeral)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.ConsultarNfse().", excErroGeral);
					string erro = excErroGeral.ExtractMessageAndStackTrace();
					retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|"
													   , erro);
					return retNfseEasy.SerializeToXml();
				}
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
			}
		}

		/// <summary>
		/// Cancels one NFS-e by number. It builds a CancelarNfseEnvio from the nsGinfes20 namespace
		/// rather than nsGinfes30, signs it and calls the proxy's CancelarNfse, which takes only
		/// the signed body with no version header. The codCancelamento argument is not placed in
		/// the request. Failures map to -1028, -1026 or -1036.
		/// </summary>
		internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
		{
			using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
			{
				ProjetoBase.Log.Debug("Entrando no método GinfesV30.CancelarNfse(). codIbgeMunicípio:[" + codIbgeMunicipio + "], certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");
			    try
			    {
			        EasySslValidator.OverrideValidation(SetExpect100Continue);
                    CertificadoUtils.SituacaoCertificado situacao;
                    X509Certificate2 cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacao);
                    switch (situacao)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoSemCadeiaCompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

			        
					nsGinfes20.CancelarNfseEnvio CancelarNfse = new nsGinfes20.CancelarNfseEnvio();
					// Convert.ToInt64 turns null into 0 and throws on non-numeric text such as
					// "12A"; that FormatException falls into the general catch and yields -1036.
					CancelarNfse.NumeroNfse = Convert.ToInt64(numNFSe);
					CancelarNfse.Prestador = new nsGinfes20.tcIdentificacaoPrestador();
					CancelarNfse.Prestador.Cnpj = cnpj;
					CancelarNfse.Prestador.InscricaoMunicipal = inscricaoEmissor;

					ProjetoBase.Log.Debug("Serializando o objeto para consulta");
					string strCancelarNfse = CancelarNfse.Serialize();

					string str = String.Empty;

					ProjetoBase.Log.Debug("Convertendo string para array de bytes");
					MemoryStream xmldoc = new MemoryStream(strCancelarNfse.StringToUTF8ByteArray());
					ProjetoBase.Log.Debug("Assinando cancelamento de NFSe");
					// The service name is a literal here; the signed stream replaces the unsigned
					// one before conversion to a string.
					xmldoc = AssinaDocs.AssinaLote(xmldoc, "CancelarNfseEnvio", cert);
					str = xmldoc.MsToString();

					// The signed request is logged formatted, which helps compare it with what the
					// service rejects.
					ProjetoBase.Log.Debug("Documento XML de pedido de Cancelamento Assinado:" + Environment.NewLine + str.GetFormatXml());

					string strRetorno;
					// First letter "P" selects production, "H" homologation; anything else returns
					// -1030.
					if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("P"))
					{
                        RenriDex.wsGinfesV30Prod.ServiceGinfesImplService ws = WsHelper.GetWebService<RenriDex.wsGinfesV30Prod.ServiceGinfesImplService>(codIbgeMunicipio);
                        ws.ClientCertificates.Add(cert);
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GinfesV30Prod) ws.CancelarNfse().");
                        strRetorno = ws.CancelarNfse(str);
					}
					else if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("H"))
					{
                        RenriDex.wsGinfesV30.ServiceGinfesImplService ws = WsHelper.GetWebService<RenriDex.wsGinfesV30.ServiceGinfesImplService>(codIbgeMunicipio);
                        ws.ClientCertificates.Add(cert);
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GinfesV30) ws.CancelarNfse().");
                        strRetorno = ws.CancelarNfse(str);
					}
					else
					{
						ProjetoBase.Log.Error("Erro em (wsGinfesV30) ws.ConsultarSituacaoLoteRps()." + "MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
						retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|"
														   , "Verifique o parâmetro informado, erro em (wsGinfesV30) ws.ConsultarSituacaoLoteRps().");
						return retNfseEasy.SerializeToXml();
					}
					ProjetoBase.Log.Debug("Retorno do ws.CancelarNfse(): " + Environment.NewLine + strRetorno);
					return strRetorno;
                }
                catch (CryptographicException excCrypt)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.CancelarNfse().", excCrypt);
                    string erro = excCrypt.ExtractMessageAndStackTrace();
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|" + "Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|"
                                                       , erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException excWeb)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.CancelarNfse().", excWeb);
                    string erro = excWeb.ExtractMessageAndStackTrace();
                    retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|" + "Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|"
                                                       , erro);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception excErroGeral)
                {
                    ProjetoBase.Log.Error("Erro em (WebissV10) ws.CancelarNfse().", excErroGeral);
					string erro = excErroGeral.ExtractMessageAndStackTrace();
					retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|"
													   , erro);
					return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
			}
		}
		#region Métodos de Serviço

		/// <summary>
		/// Shared sender for lots: loads and checks the certificate, signs the lot XML under the
		/// EnviarLoteRpsEnvio service name, builds the version 3 header and calls
		/// RecepcionarLoteRpsV3 on the proxy chosen by environment. Both RecepcionarLoteRps and
		/// RecepcionarLoteRpsTxt end here. Its single catch reports every exception, cryptographic
		/// and network ones included, as -1037; the finally restores SSL validation.
		/// </summary>
		private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
		{
			using (log4net.ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
			{
				ProjetoBase.Log.Debug("Entrando no método GinfesV30.InternalRecepcionarLoteRps(). codIbgeMunicípio:[" + codIbgeMunicipio + "], certFileNameOrThumbPrint[" + certFileNameOrThumbPrint + "].");
				try
				{
                    // Kept inside try so the finally's RestoreValidation also runs on the early
                    // certificate returns below.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    string servico = "EnviarLoteRpsEnvio";
                    CertificadoUtils.SituacaoCertificado situacao;
                    // True is passed when the X509KeyStorageFlags app setting is non-blank; the
                    // status returned decides whether sending continues.
                    X509Certificate2 cert = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacao);
                    // Missing chain, expired or not loaded stop the send with -1058, -1059 or
                    // -1060; any other status continues.
                    switch (situacao)
                    {
                        case CertificadoUtils.SituacaoCertificado.CertificadoSemCadeiaCompleta:
                            return new RetNfseEasy("MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                            return new RetNfseEasy("MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").SerializeToXml();
                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    ProjetoBase.Log.Debug("Certificado carregado.");
					// The lot XML is encoded as UTF-8 bytes for AssinaLote; the encoding of the
					// signed stream is decided there.
					MemoryStream xmldoc = new MemoryStream(conteudoLoteXml.StringToUTF8ByteArray());
					ProjetoBase.Log.Debug("Assinatura dos Rps's terminados.");

					// The signed lot is logged unformatted so the exact text sent can be
					// inspected.
					string conteudoAssinado = AssinaDocs.AssinaLote(xmldoc, servico, cert).MsToString();
					ProjetoBase.Log.Debug("Assinatura do lote terminada. NFS-e assinada SEM FORMATAÇÃO:" + Environment.NewLine + conteudoAssinado);
			
					// Built before the environment check, so it is created even when the
					// environment turns out to be invalid.
					string cabecalho = GetCabec("3");
			
					string retornoWebservice;
					// First letter "P" selects production, "H" homologation; any other value
					// returns -1030 without calling the service.
					if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("P"))
					{
                        RenriDex.wsGinfesV30Prod.ServiceGinfesImplService ws = WsHelper.GetWebService<RenriDex.wsGinfesV30Prod.ServiceGinfesImplService>(codIbgeMunicipio);
                        ws.ClientCertificates.Add(cert);
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GinfesV30Prod) ws.RecepcionarLoteRpsV3().");
                        retornoWebservice = ws.RecepcionarLoteRpsV3(cabecalho, conteudoAssinado);
                    }
					else if (WsHelper.GetAmbiente().Trim().ToUpper().StartsWith("H"))
					{
                        RenriDex.wsGinfesV30.ServiceGinfesImplService ws = WsHelper.GetWebService<RenriDex.wsGinfesV30.ServiceGinfesImplService>(codIbgeMunicipio);
                        ws.ClientCertificates.Add(cert);
                        ProjetoBase.Log.Debug("Iniciando chamada ao Web Service (GinfesV30) ws.RecepcionarLoteRpsV3().");
                        retornoWebservice = ws.RecepcionarLoteRpsV3(cabecalho, conteudoAssinado);
					}
					else
					{
						ProjetoBase.Log.Error("Erro em (wsGinfesV30) ws.ConsultarSituacaoLoteRps()." + "MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|");
						retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1030|Erro de configuração no XML, tag 'Ambiente' deve ser [Homologacao] ou [Producao].|"
														   , "Verifique o parâmetro informado, erro em (wsGinfesV30) ws.ConsultarSituacaoLoteRps().");
						return retNfseEasy.SerializeToXml();
					}
					ProjetoBase.Log.Debug("Retorno do ws.RecepcionarLoteRpsV3(): " + Environment.NewLine + retornoWebservice);
					return retornoWebservice;
				}
				catch (Exception excErroGeral)
				{
					// Unlike the query methods there is no separate handling for cryptographic or
					// network errors; all of them share code -1037.
					string erro = excErroGeral.ExtractMessageAndStackTrace();
					retNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|"
													   , erro);
					return retNfseEasy.SerializeToXml();
				}
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
			}
		}

		#endregion

		#region Métodos de Dados

		/// <summary>
		/// Maps a parsed Abrasf TXT lot onto the EnviarLoteRpsEnvio request. Each RpsAbrasf becomes
		/// one tcRps with identification, dates, flags, service values, customer, intermediary and
		/// construction data; text fields are parsed into numbers and dates, and optional ones are
		/// set only when non-empty. Before each risky parse it writes a step name into
		/// posicaoCodigo, which the caller reads on failure. Parse errors are not caught here.
		/// </summary>
		private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
		{
			ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

			posicaoCodigo = "Inicia loop";
			// The array is sized from the list count, and cont fills each slot in order, so after
			// the loop every slot holds one RPS and QuantidadeRps equals the array length.
			tcRps[] rpss = new tcRps[loteRpsAbrasf.ListaRps.Count];
			int cont = 0;
			foreach (RpsAbrasf rps in loteRpsAbrasf.ListaRps)
			{
				ProjetoBase.Log.Debug("Criando registro do RPS n. " + (cont + 1) + ".");
				tcRps rpsXml = new tcRps();

				tcInfRps infRpsXml = new tcInfRps();
				rpsXml.InfRps = infRpsXml;

				infRpsXml.IdentificacaoRps = new tcIdentificacaoRps()
				{
					Numero = rps.Num,
					Serie = rps.Serie,
					Tipo = rps.Tipo.GetSbyte()
				};
				// Without an explicit IdRps the Id is built by concatenation: Num "10", Serie "A",
				// Tipo "1" give "Rps10A1".
				if (!string.IsNullOrEmpty(rps.IdRps))
					infRpsXml.Id = rps.IdRps;
				else
					infRpsXml.Id = string.Format("Rps{0}{1}{2}", rps.Num, rps.Serie, rps.Tipo);

				posicaoCodigo = "DataEmissao";
				// DateTime.Parse uses the current thread culture. An empty date throws
				// FormatException and null throws ArgumentNullException; either way the caller
				// reports step "DataEmissao".
				infRpsXml.DataEmissao = DateTime.Parse(rps.DataEmissao);
				posicaoCodigo = "NaturezaOperacao";
				// sbyte.Parse accepts -128 to 127 and throws on empty text, so this field is
				// required.
				infRpsXml.NaturezaOperacao = sbyte.Parse(rps.NaturezaOperacao);

				posicaoCodigo = "RegimeEspecialTributacao";
				// The Specified flag tells XmlSerializer to write the value; while it stays false
				// the element is omitted from the XML.
				if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
				{
					infRpsXml.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
					infRpsXml.RegimeEspecialTributacaoSpecified = true;
				}

				// Only an exact "S" or "1" gives 1; every other value, including "N", lowercase
				// "s", empty and null, gives 2. IncentivadorCultural and IssRetido follow the same
				// rule.
				string optanteSimplesNacionalAux = rps.OptanteSimplesNacional;
				infRpsXml.OptanteSimplesNacional = (sbyte)((optanteSimplesNacionalAux == "S" || optanteSimplesNacionalAux == "1")
															? 1
															: 2);

				string incentivadorCulturalAux = rps.IncentivadorCultural;
				infRpsXml.IncentivadorCultural = (sbyte)((incentivadorCulturalAux == "S" || incentivadorCulturalAux == "1")
															? 1
															: 2);

				posicaoCodigo = "Status";
				infRpsXml.Status = ConvertUtils.GetSbyte(rps.Status);

				posicaoCodigo = "RpsSubstituida";
				// The replaced RPS block is built only when the substitute number is present;
				// series and type are copied as they come.
				if (!string.IsNullOrEmpty(rps.NumSubst))
				{
					infRpsXml.RpsSubstituido = new tcIdentificacaoRps()
					{
						Numero = rps.NumSubst,
						Serie = rps.SerieSubst,
						Tipo = ConvertUtils.GetSbyte(rps.TipoSubst)
					};
				}

				// Money values are parsed with en-US rules regardless of the thread culture:
				// "1500.75" reads as 1500.75, while "1500,75" reads as 150075 because the comma is
				// taken as a thousands separator.
				CultureInfo culturalInfo = new CultureInfo("en-US");
				infRpsXml.Servico = new tcDadosServico();
				infRpsXml.Servico.Valores = new tcValores();

				posicaoCodigo = "Valor Serviços";
				// ValorServicos has no Specified flag here and is assigned only when present.
				if (!string.IsNullOrEmpty(rps.ValorServicos))
					infRpsXml.Servico.Valores.ValorServicos = decimal.Parse(rps.ValorServicos, culturalInfo);

				// Each optional amount sets its posicaoCodigo step, parses with en-US rules and
				// raises its Specified flag so the element is serialized.
				if (!string.IsNullOrEmpty(rps.ValorDeducoes))
				{
					posicaoCodigo = "Valor deduções";
					infRpsXml.Servico.Valores.ValorDeducoes = decimal.Parse(rps.ValorDeducoes, culturalInfo);
					infRpsXml.Servico.Valores.ValorDeducoesSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.ValorPis))
				{
					posicaoCodigo = "Valor PIS";
					infRpsXml.Servico.Valores.ValorPis = decimal.Parse(rps.ValorPis, culturalInfo);
					infRpsXml.Servico.Valores.ValorPisSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.ValorCofins))
				{
					posicaoCodigo = "Valor Cofins";
					infRpsXml.Servico.Valores.ValorCofins = decimal.Parse(rps.ValorCofins, culturalInfo);
					infRpsXml.Servico.Valores.ValorCofinsSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.ValorInss))
				{
					posicaoCodigo = "Valor INSS";
					infRpsXml.Servico.Valores.ValorInss = decimal.Parse(rps.ValorInss, culturalInfo);
					infRpsXml.Servico.Valores.ValorInssSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.ValorIr))
				{
					posicaoCodigo = "Valor IR";
					infRpsXml.Servico.Valores.ValorIr = decimal.Parse(rps.ValorIr, culturalInfo);
					infRpsXml.Servico.Valores.ValorIrSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.ValorCsll))
				{
					posicaoCodigo = "Valor CSLL";
					infRpsXml.Servico.Valores.ValorCsll = decimal.Parse(rps.ValorCsll, culturalInfo);
					infRpsXml.Servico.Valores.ValorCsllSpecified = true;
				}

				posicaoCodigo = "IssRetido";
				string issRetidoAux = rps.IssRetido;
				// Uses the same "S" or "1" rule as the other yes/no flags: 1 for retained, 2
				// otherwise.
				infRpsXml.Servico.Valores.IssRetido = (sbyte)((issRetidoAux == "S" || issRetidoAux == "1") ? 1 : 2);

				if (!string.IsNullOrEmpty(rps.OutrasRetencoes))
				{
					posicaoCodigo = "Outras Retenções";
					infRpsXml.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.OutrasRetencoes, culturalInfo);
					infRpsXml.Servico.Valores.OutrasRetencoesSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.BaseCalculo))
				{
					posicaoCodigo = "Base Cálculo";
					infRpsXml.Servico.Valores.BaseCalculo = decimal.Parse(rps.BaseCalculo, culturalInfo);
					infRpsXml.Servico.Valores.BaseCalculoSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.Aliquota))
				{
					posicaoCodigo = "Aliquota";
					// The TXT carries the rate as a percentage and the request expects a fraction:
					// "5" becomes 0.05 and "2.5" becomes 0.025.
					infRpsXml.Servico.Valores.Aliquota = decimal.Parse(rps.Aliquota, culturalInfo) * 0.01M;
					infRpsXml.Servico.Valores.AliquotaSpecified = true;
				}
				if (!string.IsNullOrEmpty(rps.ValorLiquidoNfse))
				{
					posicaoCodigo = "Valor Líquido NFSe";
					infRpsXml.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rps.ValorLiquidoNfse, culturalInfo);
					infRpsXml.Servico.Valores.ValorLiquidoNfseSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.ValorIssRetido))
				{
					posicaoCodigo = "Valor ISS Retido";
					infRpsXml.Servico.Valores.ValorIssRetido = decimal.Parse(rps.ValorIssRetido, culturalInfo);
					infRpsXml.Servico.Valores.ValorIssRetidoSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.ValorIss))
				{
					posicaoCodigo = "Valor ISS";
					infRpsXml.Servico.Valores.ValorIss = decimal.Parse(rps.ValorIss, culturalInfo);
					infRpsXml.Servico.Valores.ValorIssSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.DescontoCondicionado))
				{
					posicaoCodigo = "Desconto Condicionado";
					infRpsXml.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.DescontoCondicionado, culturalInfo);
					infRpsXml.Servico.Valores.DescontoCondicionadoSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.DescontoIncondicionado))
				{
					posicaoCodigo = "Desconto Incondicionado";
					infRpsXml.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.DescontoIncondicionado, culturalInfo);
					infRpsXml.Servico.Valores.DescontoIncondicionadoSpecified = true;
				}

				// Copied without checks, so an empty value reaches the XML as given.
				infRpsXml.Servico.ItemListaServico = rps.ItemListaServico;

				if (!string.IsNullOrEmpty(rps.CodigoCnae))
				{
					posicaoCodigo = "Código CNAE";
					// Convert.ToInt32 throws on non-numeric text, reported with step "Código
					// CNAE".
					infRpsXml.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
					infRpsXml.Servico.CodigoCnaeSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
					infRpsXml.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;

				infRpsXml.Servico.Discriminacao = rps.Discriminacao;

				// int.Parse throws on text that is not a whole number; no Specified flag is set
				// for this field.
				if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
				{
					posicaoCodigo = "Código Município";
					infRpsXml.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
				}

				// The provider block per RPS comes from the RPS line itself, not from the lot
				// header.
				infRpsXml.Prestador = new tcIdentificacaoPrestador()
				{
					Cnpj = rps.CpfCnpjPrestador,
					InscricaoMunicipal = rps.InscricaoPrestador,
				};

				// The customer block is always created, even when every customer field is empty.
				infRpsXml.Tomador = new tcDadosTomador();

				if (!string.IsNullOrEmpty(rps.RazaoSocialTomador))
					infRpsXml.Tomador.RazaoSocial = rps.RazaoSocialTomador;

				// The identification block is created when either CPF/CNPJ or registration is
				// present, and each is filled only if it has a value.
				if (!string.IsNullOrEmpty(rps.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.InscricaoTomador))
				{
					posicaoCodigo = "CPF/CNPJ tomador";
					infRpsXml.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
					if (!string.IsNullOrEmpty(rps.CpfCnpjTomador))
					{
						posicaoCodigo = "CPF/CNPJ tomador";
						// The type is chosen by raw length: more than 11 characters becomes Cnpj.
						// A formatted CPF such as "123.456.789-09" has 14 characters and would
						// therefore be tagged Cnpj.
						infRpsXml.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj()
						{
							Item = rps.CpfCnpjTomador,
							ItemElementName = rps.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
						};
					}

					if (!string.IsNullOrEmpty(rps.InscricaoTomador))
						infRpsXml.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.InscricaoTomador;
				}

				// The whole address depends on the street field: with an empty street, number,
				// district, city and CEP are all ignored.
				if (!string.IsNullOrEmpty(rps.EnderecoTomador))
				{
					posicaoCodigo = "Endereço Tomador";
					infRpsXml.Tomador.Endereco = new tcEndereco();
					if (!string.IsNullOrEmpty(rps.EnderecoTomador))
						infRpsXml.Tomador.Endereco.Endereco = rps.EnderecoTomador;

					if (!string.IsNullOrEmpty(rps.NumeroEnderecoTomador))
						infRpsXml.Tomador.Endereco.Numero = rps.NumeroEnderecoTomador;

					if (!string.IsNullOrEmpty(rps.ComplementoTomador))
						infRpsXml.Tomador.Endereco.Complemento = rps.ComplementoTomador;

					if (!string.IsNullOrEmpty(rps.BairroTomador))
						infRpsXml.Tomador.Endereco.Bairro = rps.BairroTomador;

					// int.Parse requires plain digits; the Specified flag is raised only when a
					// city code was parsed.
					if (!string.IsNullOrEmpty(rps.CodigoMunicipioTomador))
					{
						posicaoCodigo = "Código do município do Tomador";
						infRpsXml.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.CodigoMunicipioTomador);
						infRpsXml.Tomador.Endereco.CodigoMunicipioSpecified = true;
					}

					// UF is copied whenever the address block exists, even if empty.
					infRpsXml.Tomador.Endereco.Uf = rps.UfTomador;

					if (!string.IsNullOrEmpty(rps.CepTomador))
					{
						posicaoCodigo = "Cep do Tomador";
						// int.Parse rejects a hyphen, so "01310-100" throws and is reported as
						// "Cep do Tomador"; "01310100" becomes the int 1310100, with the leading
						// zero not kept in the number.
						infRpsXml.Tomador.Endereco.Cep = int.Parse(rps.CepTomador);
						infRpsXml.Tomador.Endereco.CepSpecified = true;
					}
				}

				// The contact block appears when either e-mail or phone is present; the missing
				// one stays unset.
				if (!string.IsNullOrEmpty(rps.EmailTomador) || !string.IsNullOrEmpty(rps.TelefoneTomador))
				{
					infRpsXml.Tomador.Contato = new tcContato();
                    if (!string.IsNullOrEmpty(rps.EmailTomador))
                        infRpsXml.Tomador.Contato.Email = rps.EmailTomador;

					if (!string.IsNullOrEmpty(rps.TelefoneTomador))
						infRpsXml.Tomador.Contato.Telefone = rps.TelefoneTomador;
				}
                // The intermediary block is built when any one of company name, registration or
                // CPF/CNPJ is non-empty.
                if (!(string.IsNullOrEmpty(rps.RazaoSocialIntermediario) && string.IsNullOrEmpty(rps.InscricaoIntermediario)) || !string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
				{
					posicaoCodigo = "CPF /CNPJ Intermediário";
					infRpsXml.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
					if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario))
						infRpsXml.IntermediarioServico.RazaoSocial = rps.RazaoSocialIntermediario;

					if (!string.IsNullOrEmpty(rps.InscricaoIntermediario))
						infRpsXml.IntermediarioServico.InscricaoMunicipal = rps.InscricaoIntermediario;

					if (!string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
					{
						posicaoCodigo = "CPF /CNPJ Intermediário";
						infRpsXml.IntermediarioServico.CpfCnpj = new tcCpfCnpj()
						{
							Item = rps.CpfCnpjIntermediario,
							ItemElementName = rps.CpfCnpjIntermediario.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf

						};
					}
				}

				// Construction data depends on the project code only; the ART value is copied
				// alongside it and may be empty.
				if (!string.IsNullOrEmpty(rps.CCCodigoObra))
				{
					posicaoCodigo = "Código de Obra";
					infRpsXml.ConstrucaoCivil = new tcDadosConstrucaoCivil()
					{
						Art = rps.CCArt,
						CodigoObra = rps.CCCodigoObra
					};
				}

				// cont advances only after the slot is filled, so its value in the log message is
				// the 1-based position of the RPS being built.
				rpss[cont] = rpsXml;
				cont++;
			}

			ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

			// Cria LoteRps
			posicaoCodigo = "Informações Prestador";
			// The lot header comes from the lot-level fields of the TXT, separate from each RPS's
			// provider data.
			EnviarLoteRpsEnvio EnviarLoteRpsRequest = new EnviarLoteRpsEnvio();
			tcLoteRps loteRps = new tcLoteRps();
			EnviarLoteRpsRequest.LoteRps = loteRps;
			loteRps.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
			loteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;
			loteRps.NumeroLote = loteRpsAbrasf.NumLote;
			// Without an IdLote the Id is built by concatenating CNPJ, registration and lot
			// number: "111", "22" and "7" give "Lote111227".
			if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
				loteRps.Id = loteRpsAbrasf.IdLote;
			else
				loteRps.Id = string.Format("Lote{0}{1}{2}", loteRpsAbrasf.CpfCnpjPrestador, loteRpsAbrasf.InscriaoPrestador, loteRpsAbrasf.NumLote);

			// Taken from the same list that sized the array, so the count always matches the
			// number of RPS elements sent.
			loteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
			loteRps.ListaRps = rpss;

			return EnviarLoteRpsRequest;
		}

		/// <summary>
		/// Same mapping as InicializarAbrasf, but the generic Lote groups data in nested objects:
		/// Valores, Prestador, Tomador and Intermediario. These nested objects are dereferenced
		/// without null checks, so a missing group throws NullReferenceException, reported by the
		/// caller with the last step set in posicaoCodigo.
		/// </summary>
		private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
		{
			ProjetoBase.Log.Debug("Dados do arquivo copiados para o Objeto.");

			posicaoCodigo = "Inicia loop";
			// Array sized to the list count and filled in order through cont, as in the Abrasf
			// mapping.
			tcRps[] rpss = new tcRps[loteRps.ListaRps.Count];
			int cont = 0;
			foreach (Rps rps in loteRps.ListaRps)
			{
				ProjetoBase.Log.Debug("Criando registro do RPS n. " + (cont + 1) + ".");
				tcRps rpsXml = new tcRps();

				tcInfRps infRpsXml = new tcInfRps();
				rpsXml.InfRps = infRpsXml;

				infRpsXml.IdentificacaoRps = new tcIdentificacaoRps()
				{
					Numero = rps.Numero,
					Serie = rps.Serie,
					Tipo = rps.Tipo.GetSbyte()
				};
				// Fallback Id concatenates number, series and type, e.g. "10", "A", "1" give
				// "Rps10A1".
				if (!string.IsNullOrEmpty(rps.Id))
					infRpsXml.Id = rps.Id;
				else
					infRpsXml.Id = string.Format("Rps{0}{1}{2}", rps.Numero, rps.Serie, rps.Tipo);

				posicaoCodigo = "DataEmissao";
				// DateTime.Parse depends on the current thread culture; a failure is reported with
				// step "DataEmissao".
				infRpsXml.DataEmissao = DateTime.Parse(rps.DataEmissao);
				posicaoCodigo = "NaturezaOperacao";
				// The generic layout's NaturezaOperacaoExigibilidadeIss field feeds
				// NaturezaOperacao; it must be integer text between -128 and 127.
				infRpsXml.NaturezaOperacao = sbyte.Parse(rps.NaturezaOperacaoExigibilidadeIss);

				posicaoCodigo = "RegimeEspecialTributacao";
				if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
				{
					infRpsXml.RegimeEspecialTributacao = Convert.ToSByte(rps.RegimeEspecialTributacao);
					infRpsXml.RegimeEspecialTributacaoSpecified = true;
				}

				string optanteSimplesNacionalAux = rps.OptanteSimplesNacional;
				// Exact "S" or "1" gives 1; any other value, including null, gives 2.
				infRpsXml.OptanteSimplesNacional = (sbyte)((optanteSimplesNacionalAux == "S" || optanteSimplesNacionalAux == "1")
															? 1
															: 2);

				// The generic field IncentivadorCulturalFiscal feeds IncentivadorCultural with the
				// same "S"/"1" rule.
				string incentivadorCulturalAux = rps.IncentivadorCulturalFiscal;
				infRpsXml.IncentivadorCultural = (sbyte)((incentivadorCulturalAux == "S" || incentivadorCulturalAux == "1")
															? 1
															: 2);

				posicaoCodigo = "Status";
				infRpsXml.Status = ConvertUtils.GetSbyte(rps.Status);

				posicaoCodigo = "RpsSubstituida";
				// The replaced RPS block is built only when NumSubstituido is present.
				if (!string.IsNullOrEmpty(rps.NumSubstituido))
				{
					infRpsXml.RpsSubstituido = new tcIdentificacaoRps()
					{
						Numero = rps.NumSubstituido,
						Serie = rps.SerieSubstituido,
						Tipo = ConvertUtils.GetSbyte(rps.TipoSubstituido)
					};
				}

				// Amounts are read with en-US rules: "99.90" gives 99.90, while "99,90" gives
				// 9990.
				CultureInfo culturalInfo = new CultureInfo("en-US");
				infRpsXml.Servico = new tcDadosServico();
				infRpsXml.Servico.Valores = new tcValores();

				posicaoCodigo = "Valor Serviços";
				// rps.Valores is read without a null check; if the group is missing, the
				// NullReferenceException is reported with step "Valor Serviços".
				if (!string.IsNullOrEmpty(rps.Valores.ValorServicos))
					infRpsXml.Servico.Valores.ValorServicos = decimal.Parse(rps.Valores.ValorServicos, culturalInfo);

				if (!string.IsNullOrEmpty(rps.Valores.ValorDeducoes))
				{
					posicaoCodigo = "Valor deduções";
					infRpsXml.Servico.Valores.ValorDeducoes = decimal.Parse(rps.Valores.ValorDeducoes, culturalInfo);
					infRpsXml.Servico.Valores.ValorDeducoesSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.Valores.ValorPis))
				{
					posicaoCodigo = "Valor PIS";
					infRpsXml.Servico.Valores.ValorPis = decimal.Parse(rps.Valores.ValorPis, culturalInfo);
					infRpsXml.Servico.Valores.ValorPisSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.Valores.ValorCofins))
				{
					posicaoCodigo = "Valor Cofins";
					infRpsXml.Servico.Valores.ValorCofins = decimal.Parse(rps.Valores.ValorCofins, culturalInfo);
					infRpsXml.Servico.Valores.ValorCofinsSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.Valores.ValorInss))
				{
					posicaoCodigo = "Valor INSS";
					infRpsXml.Servico.Valores.ValorInss = decimal.Parse(rps.Valores.ValorInss, culturalInfo);
					infRpsXml.Servico.Valores.ValorInssSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.Valores.ValorIr))
				{
					posicaoCodigo = "Valor IR";
					infRpsXml.Servico.Valores.ValorIr = decimal.Parse(rps.Valores.ValorIr, culturalInfo);
					infRpsXml.Servico.Valores.ValorIrSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.Valores.ValorCsll))
				{
					posicaoCodigo = "Valor CSLL";
					infRpsXml.Servico.Valores.ValorCsll = decimal.Parse(rps.Valores.ValorCsll, culturalInfo);
					infRpsXml.Servico.Valores.ValorCsllSpecified = true;
				}

				posicaoCodigo = "IssRetido";
				string issRetidoAux = rps.IssRetido;
				// Same yes/no rule: "S" or "1" marks ISS as retained (1), anything else 2.
				infRpsXml.Servico.Valores.IssRetido = (sbyte)((issRetidoAux == "S" || issRetidoAux == "1") ? 1 : 2);

				if (!string.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
				{
					posicaoCodigo = "Outras Retenções";
					infRpsXml.Servico.Valores.OutrasRetencoes = decimal.Parse(rps.Valores.OutrasRetencoes, culturalInfo);
					infRpsXml.Servico.Valores.OutrasRetencoesSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.Valores.BaseCalculo))
				{
					posicaoCodigo = "Base Cálculo";
					infRpsXml.Servico.Valores.BaseCalculo = decimal.Parse(rps.Valores.BaseCalculo, culturalInfo);
					infRpsXml.Servico.Valores.BaseCalculoSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.Valores.Aliquota))
				{
					posicaoCodigo = "Aliquota";
					// A percentage becomes a fraction: "3" gives 0.03.
					infRpsXml.Servico.Valores.Aliquota = decimal.Parse(rps.Valores.Aliquota, culturalInfo) * 0.01M;
					infRpsXml.Servico.Valores.AliquotaSpecified = true;
				}
				if (!string.IsNullOrEmpty(rps.Valores.ValorLiquidoNfse))
				{
					posicaoCodigo = "Valor Líquido NFSe";
					infRpsXml.Servico.Valores.ValorLiquidoNfse = decimal.Parse(rps.Valores.ValorLiquidoNfse, culturalInfo);
					infRpsXml.Servico.Valores.ValorLiquidoNfseSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.Valores.ValorIssRetido))
				{
					posicaoCodigo = "Valor ISS Retido";
					infRpsXml.Servico.Valores.ValorIssRetido = decimal.Parse(rps.Valores.ValorIssRetido, culturalInfo);
					infRpsXml.Servico.Valores.ValorIssRetidoSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.Valores.ValorIss))
				{
					posicaoCodigo = "Valor ISS";
					infRpsXml.Servico.Valores.ValorIss = decimal.Parse(rps.Valores.ValorIss, culturalInfo);
					infRpsXml.Servico.Valores.ValorIssSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
				{
					posicaoCodigo = "Desconto Condicionado";
					infRpsXml.Servico.Valores.DescontoCondicionado = decimal.Parse(rps.Valores.DescontoCondicionado, culturalInfo);
					infRpsXml.Servico.Valores.DescontoCondicionadoSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
				{
					posicaoCodigo = "Desconto Incondicionado";
					infRpsXml.Servico.Valores.DescontoIncondicionado = decimal.Parse(rps.Valores.DescontoIncondicionado, culturalInfo);
					infRpsXml.Servico.Valores.DescontoIncondicionadoSpecified = true;
				}

				infRpsXml.Servico.ItemListaServico = rps.ItemListaServico;

				if (!string.IsNullOrEmpty(rps.CodigoCnae))
				{
					posicaoCodigo = "Código CNAE";
					// Convert.ToInt32 throws on non-numeric CNAE text, reported as "Código CNAE".
					infRpsXml.Servico.CodigoCnae = Convert.ToInt32(rps.CodigoCnae);
					infRpsXml.Servico.CodigoCnaeSpecified = true;
				}

				if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
					infRpsXml.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;

				infRpsXml.Servico.Discriminacao = rps.Discriminacao;

				if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
				{
					posicaoCodigo = "Código Município";
					// Plain int.Parse with no Specified flag; non-numeric text throws under step
					// "Código Município".
					infRpsXml.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
				}

				// Reads rps.Prestador without a null check; identity comes from each RPS, not from
				// the lot.
				infRpsXml.Prestador = new tcIdentificacaoPrestador()
				{
					Cnpj = rps.Prestador.CpfCnpjPrestador,
					InscricaoMunicipal = rps.Prestador.InscricaoMunicipalPrestador,
				};

				infRpsXml.Tomador = new tcDadosTomador();

				if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
					infRpsXml.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;

				// Either CPF/CNPJ or registration is enough to create the identification block.
				if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
				{
					posicaoCodigo = "CPF/CNPJ tomador";
					infRpsXml.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
					if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
					{
						posicaoCodigo = "CPF/CNPJ tomador";
						// More than 11 raw characters selects Cnpj; formatting characters count
						// toward the length.
						infRpsXml.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj()
						{
							Item = rps.Tomador.CpfCnpjTomador,
                            ItemElementName = rps.Tomador.CpfCnpjTomador.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf
						};
					}

					if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
						infRpsXml.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
				}

				// Address fields are used only when the street is present; otherwise the block is
				// left out entirely.
				if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
				{
					posicaoCodigo = "Endereço Tomador";
					infRpsXml.Tomador.Endereco = new tcEndereco();
					if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
						infRpsXml.Tomador.Endereco.Endereco = rps.Tomador.EnderecoTomador;

					if (!string.IsNullOrEmpty(rps.Tomador.NumeroEnderecoTomador))
						infRpsXml.Tomador.Endereco.Numero = rps.Tomador.NumeroEnderecoTomador;

					if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
						infRpsXml.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;

					if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador))
						infRpsXml.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;

					if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
					{
						posicaoCodigo = "Código do município do Tomador";
						infRpsXml.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.Tomador.CodigoMunicipioTomador);
						infRpsXml.Tomador.Endereco.CodigoMunicipioSpecified = true;
					}
					infRpsXml.Tomador.Endereco.Uf = rps.Tomador.UfTomador;

					if (!string.IsNullOrEmpty(rps.Tomador.CepTomador))
					{
						posicaoCodigo = "Cep do Tomador";
						// Plain digits only: a hyphenated CEP throws under step "Cep do Tomador",
						// and leading zeros are not kept in the int.
						infRpsXml.Tomador.Endereco.Cep = int.Parse(rps.Tomador.CepTomador);
						infRpsXml.Tomador.Endereco.CepSpecified = true;
					}
				}

				// TelefoneCompletoTomador is the generic field that fills the contact phone.
				if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) || !string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
				{
					infRpsXml.Tomador.Contato = new tcContato();
					if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador))
						infRpsXml.Tomador.Contato.Email = rps.Tomador.EmailTomador;

					if (!string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
						infRpsXml.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
				}

				// Built when any of the intermediary's name, registration or CPF/CNPJ is given;
				// rps.Intermediario itself must not be null.
				if (!(string.IsNullOrEmpty(rps.Intermediario.RazaoSocial) && string.IsNullOrEmpty(rps.Intermediario.Inscricao)) || !string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
				{
					posicaoCodigo = "CPF /CNPJ Intermediário";
					infRpsXml.IntermediarioServico = new tcIdentificacaoIntermediarioServico();
					if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
						infRpsXml.IntermediarioServico.RazaoSocial = rps.Intermediario.RazaoSocial;

					if (!string.IsNullOrEmpty(rps.Intermediario.Inscricao))
						infRpsXml.IntermediarioServico.InscricaoMunicipal = rps.Intermediario.Inscricao;

					if (!string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
					{
						posicaoCodigo = "CPF /CNPJ Intermediário";
						infRpsXml.IntermediarioServico.CpfCnpj = new tcCpfCnpj()
						{
							Item = rps.Intermediario.CpfCnpj,
							ItemElementName = rps.Intermediario.CpfCnpj.Length > 11 ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf

						};
					}
				}

				// Construction data depends only on CcCodigoObra; CcArt is copied with it.
				if (!string.IsNullOrEmpty(rps.CcCodigoObra))
				{
					posicaoCodigo = "Código de Obra";
					infRpsXml.ConstrucaoCivil = new tcDadosConstrucaoCivil()
					{
						Art = rps.CcArt,
						CodigoObra = rps.CcCodigoObra
					};
				}

				rpss[cont] = rpsXml;
				cont++;
			}

			ProjetoBase.Log.Debug("Criando registro do lote (RPS's já criados).");

			// Cria LoteRps
			posicaoCodigo = "Informações Prestador";
			EnviarLoteRpsEnvio EnviarLoteRpsRequest = new EnviarLoteRpsEnvio();
			tcLoteRps loteRpsXml = new tcLoteRps();
			EnviarLoteRpsRequest.LoteRps = loteRpsXml;
			// Lot header fields come from the remitter data of the generic lot, not from any RPS.
			loteRpsXml.Cnpj = loteRps.CpfCnpjRemetente;
			loteRpsXml.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;
			loteRpsXml.NumeroLote = loteRps.Numero;
			// Fallback Id concatenates remitter CNPJ, registration and lot number, e.g. "111",
			// "22", "7" give "Lote111227".
			if (!string.IsNullOrEmpty(loteRps.Id))
				loteRpsXml.Id = loteRps.Id;
			else
				loteRpsXml.Id = string.Format("Lote{0}{1}{2}", loteRps.CpfCnpjRemetente, loteRps.InscriaoMunicipalRemetente, loteRps.Numero);

			// Equals the array length, since every slot was filled once in the loop.
			loteRpsXml.QuantidadeRps = loteRps.ListaRps.Count;
			loteRpsXml.ListaRps = rpss;

			return EnviarLoteRpsRequest;
		}
     
        #endregion
    }
}
