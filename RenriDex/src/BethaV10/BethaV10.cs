/*
 * Builds, signs and sends NFS-e requests to a municipality's SOAP web services and returns each
 * answer as a serialized XML string. Each remote operation follows the same path: load the client
 * certificate, stop early for three certificate states, fill the generated request type, log it,
 * get the service proxy for the municipality and method name from WsHelper, attach the certificate
 * and serialize the response part. Text batches enter through RecepcionarLoteRpsTxt. TabelaDados
 * parses them into one of two layouts, InicializarAbrasf or InicializarGenerico maps them to
 * EnviarLoteRpsEnvio, and InternalRecepcionarLoteRps signs and sends them. Most failures are
 * caught and returned as RetNfseEasy messages carrying a negative code, and the last one is also
 * kept in retNfseEasy. The constructor sets the static SetExpect100Continue, which is passed to
 * EasySslValidator around every network call.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using log4net;
using RenriDex.Entidades;
using RenriDex.Entidades.Generico;
using RenriDex.FrameWork;
using RenriDex.wsBethaRecepcionarV10;
using SharedUtils;
using ConsultarLoteRpsEnvio = RenriDex.wsBethaConsultarV10.ConsultarLoteRpsEnvio;
using ConsultarSituacaoLoteRpsEnvio = RenriDex.wsBethaConsultarSituacaoV10.ConsultarSituacaoLoteRpsEnvio;
using ProtocoloBethaV10 = RenriDex.FisslexV100.ProtocoloFisslexV100;

#endregion

namespace RenriDex.BethaV10
{
    /// <summary>
    /// Implements the Implementacao operations for one family of municipal services. Each instance
    /// is built for one municipality code. Every operation also takes that code again as an
    /// argument, and uses it to pick the endpoint and to label log lines.
    /// </summary>
    internal class BethaV10 : Implementacao
    {
        /// <summary>
        /// Holds the last error built by any method of this class. It is static, so every instance
        /// shares it, with one value per thread, and each failure overwrites the previous one.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        /// <summary>
        /// Static, so every constructor call overwrites it for all instances in the process. The
        /// value from the most recently built instance is the one every later call uses, whatever
        /// municipality that call is for. It must be static because InternalRecepcionarLoteRps is a
        /// static method and reads it.
        /// </summary>
        internal static bool SetExpect100Continue = false;

        /// <summary>
        /// Reads the Expect100Continue attribute for this municipality from the municipality
        /// configuration and stores it in the shared static flag. It also fixes the culture of the
        /// calling thread. No other instance state is set here, so all behaviour of the object
        /// comes from that flag, the culture and the arguments of each call.
        /// </summary>
        public BethaV10(string codIbgeMunicipio)
        {
            // Pushes the class name on the log4net NDC stack, so log lines written inside the
            // block carry this context. Disposing the using block pops it again, even when an
            // exception leaves the block.
            using (ThreadContext.Stacks["NDC"].Push("BethaV10"))
            {
                // Decimal.Parse, DateTime.Parse and Int32.Parse in the mapping methods use the
                // current culture. With en-US on this thread, "10.50" parses as ten and a half and
                // a comma acts as a group separator. The setting only affects the thread that runs
                // the constructor, so calls made on other threads parse with their own culture.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

                Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // Boolean.TryParse accepts "true" or "false" in any letter case and ignores
                // surrounding white space. A missing attribute, an empty value, "1" or "sim" all
                // make it return false, and the out field is then false.
                var resultado = Boolean.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Expect100Continue), out SetExpect100Continue);
				if (!resultado)
				{
					SetExpect100Continue = false;
					Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
				}
			}
        }
        #region Overrides of Implementacao

        /// <summary>
        /// Entry point for a batch given as delimited text rather than XML. It only adds a log
        /// context and hands the text on unchanged to RecepcionarLoteRpsTxt, which picks the layout
        /// and does all validation and sending.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt,
                                                    string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {
                Log.Debug(string.Format("Entrando no método BethaV10.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Asks for the batch situation first and only fetches the full batch when the situation
        /// number is above 2. Otherwise it returns the situation response itself. An unreadable
        /// answer gives -1 from ProcessarConsultaSituacao, so the caller then receives the raw
        /// situation response, which may be an error message.
        /// </summary>
        internal override string ConsultarLoteGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                       string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
            {
                Log.Debug(string.Format("Entrando no método BethaV10.ConsultarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                string result = ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha);

                int situacao = ProcessarConsultaSituacao(result);
                // Worked cases: a parsed situation of 3 or 4 triggers a second service call to
                // ConsultarLoteRps with the same credentials and protocol. A situation of 1 or 2,
                // or -1 when no Situacao line was found, returns the first result. The situation
                // numbers are only compared here, and nothing else interprets them.
                return situacao > 2 ? ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senha) : result;
            }
        }

        /// <summary>
        /// Extracts the numeric situation from a serialized situation response. It converts the XML
        /// to the pipe-delimited text form through ConverterXml2Txt, finds the first line that
        /// starts with "Situacao" and parses its third field. It returns -1 when no such line
        /// exists. It throws when that field is missing or is not an integer, and
        /// ConsultarLoteGenerico does not catch that exception.
        /// </summary>
        internal int ProcessarConsultaSituacao(string consulta)
        {
            using (ThreadContext.Stacks["NDC"].Push("ProcessarConsultaSituacao"))
            {
                // The municipality code is passed as an empty string, so only the log line of
                // ConverterXml2Txt shows it empty. On a parse failure the text returned is a
                // MensagemNfseEasy line, which does not start with "Situacao" and leads to the -1
                // path below.
                string objectTxt = ConverterXml2Txt("", consulta);
                // Environment.NewLine.ToCharArray() gives the separate characters of the line
                // break, for example carriage return and line feed on Windows. Splitting on either
                // one leaves empty pieces between them, and RemoveEmptyEntries drops those pieces,
                // so each entry is one non-empty text line.
                var arrayMsgRet = objectTxt.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                // Only the first matching line is used. If several lines start with "Situacao",
                // the rest are ignored.
                var msgRetSituacao =
                    arrayMsgRet.FirstOrDefault(x => x.StartsWith("Situacao"));

                if (msgRetSituacao == null)
                {
                    Log.Debug(String.Format("Erro no ConsultarSituacaoLoteRps {0}", consulta));
                    return -1;
                }

                // Example: for the line "Situacao|A|4|" the split gives "Situacao", "A", "4" and
                // an empty string, so index 2 yields 4. A line with fewer than three fields makes
                // the index throw IndexOutOfRangeException.
                var situacaoSplit = msgRetSituacao.Split("|".ToCharArray());
                return Int32.Parse(situacaoSplit[2]);
            }
        }

        /// <summary>
        /// Thin wrapper that adds a log context and forwards every argument to CancelarNfse without
        /// changing any of them.
        /// </summary>
        internal override string CancelarNfseGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                      string numNfse, string codCancelamento,
                                                      string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
            {
                Log.Debug(string.Format("Entrando no método BethaV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfse, codCancelamento,
                                    certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Echo only formats the municipality code and the given text into a message and returns
        /// it. No certificate is loaded and no service is contacted, so callers can use it to check
        /// that the dispatch to this class works.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {
                Log.Debug(string.Format("Entrando no método BethaV10.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));
                return string.Format("Método chamado BethaV10.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].",
                                            codIbgeMunicipio, texto);
            }
        }

        /// <summary>
        /// Turns a service response in XML into the pipe-delimited text form by passing it to the
        /// protocol helper's GetProtocolo. If parsing fails, the exception is logged together with
        /// the full XML received. The method then returns error -1031 in the same text form, not as
        /// XML, so callers that expect text lines still get text.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {
                Log.Debug(string.Format("Entrando no método BethaV10.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));
                try
                {
                    return ProtocoloBethaV10.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    Log.Error(
                        string.Format(
                            "[BethaV10] Erro em ws.InternalRecepcionarLoteRps()." +
                            "{0}--> Erro na analise do documento XML recebido. Verifique se o documento informado está correto. " +
                            "{0}Codigo Municipio: [{1}], {0}XML Recebido: {2}",
                            Environment.NewLine, codIbgeMunicipio,
                            xml),
                        ex);
                    // The extracted message and stack trace go into the RetNfseEasy as detail. The
                    // result is also stored in the per-thread retNfseEasy, replacing any earlier
                    // error.
                    var msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|",
                            msgErr);
                    return retNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// Path for a batch already given as XML. The XML is deserialized into EnviarLoteRpsEnvio
        /// and then sent like a text batch. LoadObject sits outside any try block here, so
        /// malformed XML raises an exception to the caller instead of returning a RetNfseEasy
        /// message.
        /// </summary>
        internal override string RecepcionarLoteRps(string codIbgeMunicipio, string conteudoLoteXml,
                                                    string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
            {
                Log.Debug(string.Format("Entrando no método BethaV10.RecepcionarLoteRps(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                //Utilizar metodo LoadObject(...) para carregar o LoteRps baseado no parametro passado
                var lote = (EnviarLoteRpsEnvio)ProtocoloBethaV10.LoadObject(conteudoLoteXml, typeof(EnviarLoteRpsEnvio));

                return InternalRecepcionarLoteRps(codIbgeMunicipio, lote, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Parses a text batch, maps it to the request type and sends it. Validation failures from
        /// TabelaDados are returned at once as that RetNfseEasy serialized to XML. Any exception
        /// during parsing or mapping becomes error -1037, with the last reached step appended to
        /// the detail. Errors raised while sending are handled inside InternalRecepcionarLoteRps,
        /// which returns its own message.
        /// </summary>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
			using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
			{
				Log.Debug(string.Format("Entrando no método BethaV10.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));

				Log.Debug("Entrando no método Betha.Echo. Município: " + codIbgeMunicipio);
				Log.Debug("Entrou no método RecepcionarLoteRpsTxt.");
				// Holds a short label of the step being worked on. It is appended to the error
				// detail in the catch block, so a failed parse can be traced to the field that
				// caused it.
				string posicaoCodigo = string.Empty;
				try
				{
					LoteRpsAbrasf loteRpsAbrasf = new LoteRpsAbrasf();
					Lote loteRps = new Lote();

					// A batch whose text begins with "GN" goes through the generic layout and
					// everything else through the other layout. The test is case-sensitive, so
					// "gn" selects the other layout. An empty text also selects the other layout,
					// and a null text throws and ends in the -1037 handler.
					var ehGenerico = conteudoLoteTxt.StartsWith("GN");
					posicaoCodigo = "Iniciando validação de dados.";
					if (ehGenerico)
					{
						// The out argument writes straight into the static per-thread field. When
						// the parser returns false, that same object is serialized and returned.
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

					// posicaoCodigo is passed as out, so the mapping method writes into this same
					// local variable. When the mapping throws partway through, the catch block
					// still sees the last label, for example "Valor PIS" or "Código do município
					// do Tomador". Only the chosen branch runs, so the unused parsed object stays
					// as it was created.
					EnviarLoteRpsEnvio enviarLoteRpsEnvio = ehGenerico ? InicializarGenerico(out posicaoCodigo, loteRps) : InicializarAbrasf(out posicaoCodigo, loteRpsAbrasf);

					Log.Debug("Executando chamada do método para envio do lote.");
					posicaoCodigo = "Executando chamada do método para envio do lote.";
					return InternalRecepcionarLoteRps(codIbgeMunicipio, enviarLoteRpsEnvio, certFileNameOrThumbPrint, senha);
				}
				catch (Exception ex)
				{
					string msgErr = SharedUtils.MessageUtils.ExtractMessageAndStackTrace(ex);
					// The step label is appended after the stack trace. Example: a bad date yields
					// the trace followed by "Erro em RecepcionarLoteRpsTxt: Data de Emissão".
					msgErr = msgErr + "Erro em RecepcionarLoteRpsTxt: " + posicaoCodigo;
					Log.Error(msgErr, ex);
					retNfseEasy =
						new RetNfseEasy(
							"MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|",
							msgErr);
					return retNfseEasy.SerializeToXml();
				}
			}
		}
		#endregion
      
        /// <summary>
        /// Asks the service for the processing situation of a batch by protocol. The prestador CNPJ
        /// and municipal registration go in as given. The result is the serialized
        /// ConsultarSituacaoLoteRpsResposta part of the answer, or a RetNfseEasy error in XML.
        /// </summary>
        internal override string ConsultarSituacaoLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                          string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
            {
                Log.Debug(string.Format("Entrando no método BethaV10.ConsultarSituacaoLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                                        codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    // The override is set before the certificate is loaded, and the finally block
                    // restores it. So it is undone on every exit: the early certificate returns, a
                    // normal return and each catch branch.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    const string metodo = "ConsultarSituacaoLoteRps";

                    CertificadoUtils.SituacaoCertificado situacao;
                    // The third argument is true when the X509KeyStorageFlags application setting
                    // holds any non-blank text. Its content is not examined here. The out value
                    // reports what was loaded, and the switch below checks it.
                    X509Certificate2 cert11 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacao);

                    // Only three states end the call: certificate without its full chain (-1058),
                    // expired (-1059) and null or not found (-1060). Any other state falls through
                    // and the request goes on. These early returns build a new RetNfseEasy and do
                    // not store it in the static field.
                    switch (situacao)
                    {
                        case CertificadoUtils.SituacaoCertificado.CarregadoSemCadeia:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    // Here the protocol is copied into the request as a string without parsing.
                    // ConsultarLoteRps, by contrast, parses the protocol as a long and can fail on
                    // non-digits.
                    var cabec = new ConsultarSituacaoLoteRpsEnvio();
                    cabec.Prestador = new wsBethaConsultarSituacaoV10.tcIdentificacaoPrestador
                    {
                        Cnpj = cnpj,
                        InscricaoMunicipal = inscricaoEmissor
                    };
                    cabec.Protocolo = protocolo;

                    Log.Debug("Serializando o objeto para consulta");
                    // The serialized string only feeds the debug log. The typed object cabec is
                    // what goes to the service, so changes to pXmlString would not reach the
                    // request.
                    string pXmlString = SharedUtils.XmlUtils.Serialize(cabec);
                    Log.Debug(string.Format("Documento XML do pedido de Consulta Situacao Lote sem Assinatura:{0}{1}",
                                            Environment.NewLine, FormatarUtils.GetFormatXml(pXmlString)));

                    // WsHelper resolves the proxy for this municipality and the method name in
                    // metodo. The constant must match the name it looks up, or a different or
                    // missing endpoint results.
                    var ws =
                        WsHelper.
                            GetWebService<RenriDex.wsBethaConsultarSituacaoV10.
                                ConsultarSituacaoLoteRpsService>(codIbgeMunicipio, metodo);

                    // The certificate must be attached before the call, because the client
                    // presents it in the TLS handshake of the request.
                    ws.ClientCertificates.Add(cert11);

                    Log.Debug("Iniciando chamada ao Web Service (BethaV10) ws.ConsultarSituacaoLoteRpsEnvio().");
                    var resposta = ws.ConsultarSituacaoLoteRpsEnvio(cabec);

                    Log.Debug("Retorno do ws.ConsultarSituacaoLoteRps(): " + Environment.NewLine + XmlUtils.Serialize(resposta.ConsultarSituacaoLoteRpsResposta));

                    // Only the inner response part is serialized and returned, not the whole
                    // answer object. The debug line above serializes the same part, so the log
                    // shows exactly what the caller receives.
                    return XmlUtils.Serialize(resposta.ConsultarSituacaoLoteRpsResposta);
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsBethaConsultarSituacaoV10) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsBethaConsultarSituacaoV10) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsBethaConsultarSituacaoV10) ws.ConsultarSituacaoLoteRps().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1032|Ocorreu um erro de processamento em: Consultar Situação do Lote RPS.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    // Runs on every path out of the try block, including the returns inside the
                    // certificate switch, so the validation state set by OverrideValidation is
                    // never left in place after the call.
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Looks up the NFS-e issued for one RPS, identified by number, series and type. It shares
        /// the certificate checks, error codes and cleanup of the other query methods, and has its
        /// own code -1033 for unexpected errors.
        /// </summary>
        internal override string ConsultarNfsePorRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                     string numRps, string serieRps, string tipoRps,
                                                     string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
            {
                Log.Debug(string.Format("Entrando no método BethaV10.ConsultarNfsePorRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                                        codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    const string metodo = "ConsultarNfsePorRps";

                    CertificadoUtils.SituacaoCertificado situacao;
                    X509Certificate2 cert11 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacao);

                    switch (situacao)
                    {
                        case CertificadoUtils.SituacaoCertificado.CarregadoSemCadeia:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    var cabec = new wsBethaConsultarNfsePorRpsV10.ConsultarNfsePorRpsEnvio();
                    cabec.Prestador = new wsBethaConsultarNfsePorRpsV10.tcIdentificacaoPrestador
                    {
                        Cnpj = cnpj,
                        InscricaoMunicipal = inscricaoEmissor
                    };
                    cabec.IdentificacaoRps = new wsBethaConsultarNfsePorRpsV10.tcIdentificacaoRps
                    {
                        Numero = numRps,
                        Serie = serieRps
                    };

                    // Convert.ToSByte accepts decimal text in the range -128 to 127. Example: "1"
                    // gives 1, while "200" or "A" throws and ends here. A null text converts to 0
                    // without an exception.
                    try
                    {
                        cabec.IdentificacaoRps.Tipo = Convert.ToSByte(tipoRps);
                    }
                    catch (Exception)
                    {
                        Log.Error("TipoRps deve ser um tipo SByte (Signed Byte)");
                        // This failure returns plain text, not a serialized RetNfseEasy. The
                        // finally block still runs and restores the validation.
                        return "TipoRps deve ser um tipo SByte (Signed Byte)";
                    }

                    Log.Debug("Serializando o objeto para consulta");
                    string pXmlString = SharedUtils.XmlUtils.Serialize(cabec);
                    Log.Debug(string.Format("Documento XML do pedido de Consulta NFS-e por RPS sem Assinatura:{0}{1}",
                                            Environment.NewLine, FormatarUtils.GetFormatXml(pXmlString)));

                    var ws =
                        WsHelper.
                            GetWebService<RenriDex.wsBethaConsultarNfsePorRpsV10.
                                ConsultarNEPorRpsService>(codIbgeMunicipio, metodo);

                    ws.ClientCertificates.Add(cert11);

                    Log.Debug("Iniciando chamada ao Web Service (BethaV10) ws.ConsultarNfsePorRps().");
                    var resposta = ws.ConsultarNfsePorRpsEnvio(cabec);

                    // The log serializes the whole answer object, while the return value below
                    // holds only its ConsultarNfseRpsResposta part.
                    Log.Debug("Retorno do ws.ConsultarNfsePorRps(): " + Environment.NewLine + SharedUtils.XmlUtils.Serialize(resposta));

                    return SharedUtils.XmlUtils.Serialize(resposta.ConsultarNfseRpsResposta);
	            }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsBethaConsultarNfsePorRpsV10) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsBethaConsultarNfsePorRpsV10) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsBethaConsultarNfsePorRpsV10) ws.ConsultarNfsePorRps().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1033|Ocorreu um erro de processamento em: Consultar NFS-e por RPS.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Fetches the full content of a processed batch by its protocol number.
        /// ConsultarLoteGenerico calls it once the situation number is above 2. Unexpected errors
        /// map to -1034.
        /// </summary>
        internal override string ConsultarLoteRps(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                                  string protocolo, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {
                Log.Debug(string.Format("Entrando no método BethaV10.ConsultarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                                        codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    const string metodo = "ConsultarLoteRps";

                    CertificadoUtils.SituacaoCertificado situacao;
                    X509Certificate2 cert11 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacao);

                    switch (situacao)
                    {
                        case CertificadoUtils.SituacaoCertificado.CarregadoSemCadeia:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    var cabec = new ConsultarLoteRpsEnvio();
                    cabec.Prestador = new wsBethaConsultarV10.tcIdentificacaoPrestador
                    {
                        Cnpj = cnpj,
                        InscricaoMunicipal = inscricaoEmissor
                    };
                    // long.Parse throws for an empty or non-numeric protocol, or one above the
                    // range of long. That exception reaches the general catch and returns -1034.
                    cabec.Protocolo = long.Parse(protocolo);
                    // With the XmlSerializer Specified convention, a value-type element is written
                    // only when its Specified flag is true. Without this line the protocol would
                    // be left out of the request.
                    cabec.ProtocoloSpecified = true;

                    Log.Debug("Serializando o objeto para debug");
                    string pXmlString = SharedUtils.XmlUtils.Serialize(cabec);
                    Log.Debug(string.Format("Documento XML do pedido de Consulta Lote sem Assinatura:{0}{1}",
                                            Environment.NewLine, FormatarUtils.GetFormatXml(pXmlString)));

                    var ws =
                        WsHelper.
                            GetWebService<RenriDex.wsBethaConsultarV10.ConsultarLoteRpsService>
                            (codIbgeMunicipio, metodo);

                    ws.ClientCertificates.Add(cert11);

                    Log.Debug("Iniciando chamada ao Web Service (BethaV10) ws.ConsultarLoteRps().");
                    var resposta = ws.ConsultarLoteRpsEnvio(cabec);

                    Log.Debug("Retorno do ws.ConsultarNfsePorRps(): " + Environment.NewLine + SharedUtils.XmlUtils.Serialize(resposta));

                    return SharedUtils.XmlUtils.Serialize(resposta.ConsultarLoteRpsResposta);
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsBethaConsultarV10) ws.ConsultarLoteRps().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsBethaConsultarV10) ws.ConsultarLoteRps().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsBethaConsultarV10) ws.ConsultarLoteRps().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Queries NFS-e by any mix of filters: invoice number, emission period, tomador and
        /// intermediary. Each filter is added only when its input is non-empty, so with all of them
        /// empty the request carries only the prestador identification. Unexpected errors map to
        /// -1035.
        /// </summary>
        internal override string ConsultarNfse(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfSe, string dataInicial, string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
            {
                Log.Debug(string.Format("Entrando no método BethaV10.ConsultarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                                        codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    const string metodo = "ConsultarNfse";

                    CertificadoUtils.SituacaoCertificado situacao;
                    X509Certificate2 cert11 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacao);

                    switch (situacao)
                    {
                        case CertificadoUtils.SituacaoCertificado.CarregadoSemCadeia:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

					var cabec = new wsBethaConsultarNfseV10.ConsultarNfseEnvio();
					cabec.Prestador = new wsBethaConsultarNfseV10.tcIdentificacaoPrestador();
					cabec.Prestador.Cnpj = cnpjEmissor;
					cabec.Prestador.InscricaoMunicipal = inscricaoEmissor;

					if (!string.IsNullOrEmpty(numNfSe))
					{
						// Int64.Parse throws on a non-numeric number, and the general catch turns
						// that into -1035. NumeroNfseSpecified is what makes the serializer emit
						// the number.
						cabec.NumeroNfse = Int64.Parse(numNfSe);
						cabec.NumeroNfseSpecified = true;
					}

					// The period is added only when both dates are present. A single date on its
					// own is ignored without any message. Both texts are converted by
					// ConvertUtils.StringToDate.
					if (!string.IsNullOrEmpty(dataInicial) && !string.IsNullOrEmpty(dataFinal))
					{
						cabec.PeriodoEmissao = new wsBethaConsultarNfseV10.tcPeriodoEmissao();
						cabec.PeriodoEmissao.DataInicial = ConvertUtils.StringToDate(dataInicial);
						cabec.PeriodoEmissao.DataFinal = ConvertUtils.StringToDate(dataFinal);
					}

					if (!string.IsNullOrEmpty(cnpjTomador))
					{
						cabec.Tomador = new wsBethaConsultarNfseV10.tcIdentificacaoTomador();
						cabec.Tomador.CpfCnpj = new wsBethaConsultarNfseV10.tcCpfCnpj();
						// The dots, hyphens and slashes are removed before the length test, and
						// more than 12 characters counts as a CNPJ. Example: "12.345.678/0001-90"
						// becomes 14 digits and goes to Cnpj. "123.456.789-09" becomes 11 digits
						// and goes to Cpf.
						if (FormatarUtils.RemoveFormat(cnpjTomador, ".-/").Length > 12)
							cabec.Tomador.CpfCnpj.Cnpj = FormatarUtils.RemoveFormat(cnpjTomador, ".-/");
						else
							cabec.Tomador.CpfCnpj.Cpf = FormatarUtils.RemoveFormat(cnpjTomador, ".-/");
						cabec.Tomador.InscricaoMunicipal = inscricaoTomador;
					}

					// The intermediary block only starts when the intermediary CNPJ or CPF is
					// given. The registration and company name are copied only inside it, so they
					// are dropped when no CNPJ or CPF is given.
					if (!string.IsNullOrEmpty(cnpjIntermediario))
					{
						cabec.IntermediarioServico = new wsBethaConsultarNfseV10.tcIdentificacaoIntermediarioServico();
						cabec.IntermediarioServico.CpfCnpj = new wsBethaConsultarNfseV10.tcCpfCnpj();

						if (FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/").Length > 12)
							cabec.IntermediarioServico.CpfCnpj.Cnpj = FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/");
						else
							cabec.IntermediarioServico.CpfCnpj.Cpf = FormatarUtils.RemoveFormat(cnpjIntermediario, ".-/");

						cabec.IntermediarioServico.InscricaoMunicipal = inscricaoIntermediario;
						cabec.IntermediarioServico.RazaoSocial = razaoSocialIntermediario;
					}

					Log.Debug("Serializando o objeto para debug");
					string pXmlString = SharedUtils.XmlUtils.Serialize(cabec);
					Log.Debug(string.Format("Documento XML do pedido de Consulta NFS-e sem Assinatura:{0}{1}",
											Environment.NewLine, FormatarUtils.GetFormatXml(pXmlString)));

                    var ws =
                        WsHelper.
                            GetWebService<RenriDex.wsBethaConsultarNfseV10.ConsultarNEService>
                            (codIbgeMunicipio, metodo);

                    ws.ClientCertificates.Add(cert11);

					Log.Debug("Iniciando chamada ao Web Service (BethaV10) ws.ConsultarNfse().");
					var resposta = ws.ConsultarNfseEnvio(cabec);

					Log.Debug("Retorno do ws.ConsultarNfse(): " + Environment.NewLine + SharedUtils.XmlUtils.Serialize(resposta));

                    return SharedUtils.XmlUtils.Serialize(resposta.ConsultarNfseResposta);
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsBethaConsultarNfseV10) ws.ConsultarNfse().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsBethaConsultarNfseV10) ws.ConsultarNfse().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (wsBethaConsultarNfseV10) ws.ConsultarNfse().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1035|Ocorreu um erro de processamento em: Consultar NFS-e.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Forwards all filters unchanged to ConsultarNfse. Its behaviour and return values are
        /// those of that method.
        /// </summary>
        internal override string ConsultarNfseGenerico(string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor,
                                                       string numNfse, string dataInicial, string dataFinal,
                                                       string cnpjTomador, string inscricaoTomador,
                                                       string cnpjIntermediario, string inscricaoIntermediario,
                                                       string razaoSocialIntermediario, string certFileNameOrThumbPrint,
                                                       string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarNfseGenerico"))
            {
                Log.Debug(string.Format("Entrando no método BethaV10.CancelarNfseGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfse, dataInicial, dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Builds a cancellation request for one NFS-e, signs its Pedido element with the
        /// certificate and sends it. The caller receives the serialized CancelarNfseReposta part or
        /// a RetNfseEasy error in XML, with -1036 for unexpected errors.
        /// </summary>
        internal override string CancelarNfse(string codIbgeMunicipio, string cnpj, string inscricaoEmissor,
                                              string numNFSe, string codCancelamento,
                                              string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
            {
                Log.Debug(string.Format("Entrando no método BethaV10.CancelarNfse(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                                        codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    const string metodo = "CancelarNfse";

                    CertificadoUtils.SituacaoCertificado situacao;
                    X509Certificate2 cert11 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacao);

                    switch (situacao)
                    {
                        case CertificadoUtils.SituacaoCertificado.CarregadoSemCadeia:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

					var cabec = new RenriDex.wsBethaCancelarNfseV10.CancelarNfseEnvio();

					cabec.Pedido = new wsBethaCancelarNfseV10.tcPedidoCancelamento();
					cabec.Pedido.InfPedidoCancelamento = new wsBethaCancelarNfseV10.tcInfPedidoCancelamento();
					cabec.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new wsBethaCancelarNfseV10.tcIdentificacaoNfse();
					cabec.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = cnpj;
					cabec.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = inscricaoEmissor;
					cabec.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numNFSe;
					// The municipality code sent in the request is the same code used to choose
					// the endpoint.
					cabec.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = codIbgeMunicipio;

					cabec.Pedido.InfPedidoCancelamento.CodigoCancelamento = codCancelamento;
					// The Id joins "Canc", the CNPJ and the NFS-e number with no separator.
					// Example: CNPJ "11222333000181" and number "15" give "Canc1122233300018115".
					// The signature step below signs the Pedido element.
					cabec.Pedido.InfPedidoCancelamento.Id = string.Format("Canc{0}{1}", cnpj, numNFSe);
					Log.Debug("Serializando o objeto para consulta");
					string pXmlString = SharedUtils.XmlUtils.Serialize(cabec);
					// The W3C namespace declarations that the serializer adds are removed from the
					// root element before signing. The bytes that get signed are then the ones
					// sent after the request is rebuilt.
					pXmlString = SharedUtils.XmlUtils.RemoverNamespaceW3C(pXmlString, "CancelarNfseEnvio");

					//Assinando XML 
					Log.Debug("Convertendo string para array de bytes");
					// The XML is encoded to UTF-8 bytes so the signing helper can read it as a
					// stream. It returns a new stream with the signature added, which replaces
					// msXml.
					MemoryStream msXml = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(pXmlString));
					Log.Debug("Assinando cancelamento de NFSe");
					// The path "CancelarNfseEnvio/Pedido" names the element that gets signed. If
					// the element names in the request change, this path must change too.
					msXml = AssinaDocs.AssinaLote(msXml, "CancelarNfseEnvio/Pedido", cert11);
					var xml = SharedUtils.XmlUtils.MsToString(msXml);
					Log.Debug(string.Format("Documento XML do pedido de Cancelamento Assinado:{0}{1}",
											Environment.NewLine, FormatarUtils.GetFormatXml(xml)));

                    // The proxy is resolved with the method name "CancelarNfse" for this
                    // municipality, as in the query methods.
                    var ws = WsHelper.GetWebService<RenriDex.wsBethaCancelarNfseV10.CancelarNEV01Service>(codIbgeMunicipio, metodo);

					ws.ClientCertificates.Add(cert11);

					Log.Debug("Iniciando chamada ao Web Service (BethaV10) ws.CancelarNfse().");
					// The request object is rebuilt from the signed string so the signature is
					// carried in the request that is sent.
					var cabecAssinado = (RenriDex.wsBethaCancelarNfseV10.CancelarNfseEnvio)ProtocoloBethaV10.LoadObject(xml, typeof(RenriDex.wsBethaCancelarNfseV10.CancelarNfseEnvio));
					var resposta = ws.CancelarNfseEnvio(cabecAssinado);

					Log.Debug("Retorno do ws.CancelarNfse(): " + Environment.NewLine + SharedUtils.XmlUtils.Serialize(resposta));
					// Only the CancelarNfseReposta part of the answer is returned, and the
					// property name is used as it stands in the generated proxy.
					return SharedUtils.XmlUtils.Serialize(resposta.CancelarNfseReposta);
				}
				catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (BethaV10) ws.CancelarNfse().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (BethaV10) ws.CancelarNfse().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (BethaV10) ws.CancelarNfse().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Static core of both batch paths. It loads and checks the certificate, serializes the
        /// batch, signs each RPS and then the whole batch, rebuilds the typed request from the
        /// signed XML and sends it. The caller receives the serialized EnviarLoteRpsResposta part,
        /// or a RetNfseEasy error with -1028, -1026 or -1037. It reads SetExpect100Continue, which
        /// the most recently built instance set.
        /// </summary>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, EnviarLoteRpsEnvio lote,
                                                         string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {
                Log.Debug(string.Format(
                   "Entrando no método BethaV10.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].",
                   codIbgeMunicipio, certFileNameOrThumbPrint));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);
                    Log.Debug("XML recebido foi validado corretamente.");

                    CertificadoUtils.SituacaoCertificado situacao;
                    X509Certificate2 cert11 = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha, !string.IsNullOrWhiteSpace(Main.DllAppSettings.AppSettings.X509KeyStorageFlags), out situacao);

                    switch (situacao)
                    {
                        case CertificadoUtils.SituacaoCertificado.CarregadoSemCadeia:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|")
                                    .SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Vencido:
                            return
                                new RetNfseEasy(
                                    "MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|")
                                    .SerializeToXml();

                        case CertificadoUtils.SituacaoCertificado.Nulo:
                            return new RetNfseEasy("MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").SerializeToXml();
                    }

                    Log.Debug("Certificado carregado.");

                    Log.Debug("Iniciando assinatura do lote");
                    // The batch is serialized to a string first, because signing works on XML text
                    // and not on the generated objects.
                    var loteXml = GerarLoteRpsXml(lote);
                    
					// Removes the W3C namespace declarations on the EnviarLoteRpsEnvio root before
					// signing, so the signed content matches what is deserialized and sent later.
					loteXml = XmlUtils.RemoverNamespaceW3C(loteXml,"EnviarLoteRpsEnvio");


					MemoryStream msXml = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(loteXml));
					// Each Rps element under ListaRps is signed first. The batch signature comes
					// after that, so it covers the RPS signatures. Signing in the other order
					// would add content after the batch was signed and break the batch signature.
					msXml = AssinaDocs.AssinaListaRps(msXml, "ListaRps", "Rps", cert11);
                    Log.Debug("Assinatura dos Rps's terminados.");
                    // Signs the whole EnviarLoteRpsEnvio element, including the RPS signatures
                    // added in the previous step.
                    msXml = AssinaDocs.AssinaLote(msXml, "EnviarLoteRpsEnvio", cert11);

                    Log.Debug("Assinatura do lote terminada.");

                    // The signed XML is logged twice, once raw and once formatted. The raw copy
                    // shows the exact text that was signed, since formatting changes white space.
                    var xml = XmlUtils.MsToString(msXml);
                    Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada SEM FORMATACAO:{0}{1}",
                                            Environment.NewLine, xml));

                    Log.Debug(string.Format("Assinatura do lote terminada. NFS-e assinada:{0}{1}",
                                                                               Environment.NewLine, FormatarUtils.GetFormatXml(xml)));
                    Log.Debug("Desserializando objeto EnviarLoteRpsEnvio... STRING --> OBJECT");
                    // The signed XML is deserialized back into the request type, so the signature
                    // elements travel in the object that the proxy serializes again for sending.
                    var loteWs = (EnviarLoteRpsEnvio) ProtocoloBethaV10.LoadObject(xml, typeof (EnviarLoteRpsEnvio));

                    const string metodo = "RecepcionarLoteRps";

                    var ws =                            WsHelper.
                            GetWebService<RenriDex.wsBethaRecepcionarV10.
                                RecepcionarLoteRpsService>(codIbgeMunicipio, metodo);

                    ws.ClientCertificates.Add(cert11);

                    Log.Debug("Iniciando chamada ao Web Service (BethaV10) ws.RecepcionarLoteRps().");
                    // The proxy sends the signed object. A transport failure raises a WebException
                    // and returns -1026.
                    var response = ws.EnviarLoteRpsEnvio(loteWs);

                    Log.Debug("Retorno do ws.RecepcionarLoteRps(): " + Environment.NewLine + XmlUtils.Serialize(response.EnviarLoteRpsResposta));
                    return XmlUtils.Serialize(response.EnviarLoteRpsResposta);
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (BethaV10) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (WebException ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (BethaV10) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                catch (Exception ex)
                {
                    var msgErr = MessageUtils.ExtractMessageAndStackTrace(ex);
                    Log.Error("Erro em (BethaV10) ws.InternalRecepcionarLoteRps().", ex);
                    retNfseEasy =
                        new RetNfseEasy(
                            "MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|",
                            msgErr);
                    return retNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Serializes the batch object into a string through a memory stream. The position is reset
        /// to 0 before reading, because after writing it sits at the end and ReadToEnd would return
        /// an empty string. StreamReader uses UTF-8 by default and honours a byte order mark at the
        /// start.
        /// </summary>
        private static string GerarLoteRpsXml(EnviarLoteRpsEnvio lote)
        {
			MemoryStream ms = XmlUtils.SerializeToXmlStream(lote);

            ms.Flush();
            ms.Position = 0;
            var tr = new StreamReader(ms);
            string loteXml = tr.ReadToEnd();

            // fecha objetos da classe stream
            tr.Close();
            // Closing the reader already closes the stream beneath it, so closing the stream again
            // has no further effect.
            ms.Close();

            return loteXml;
        }
        /// <summary>
        /// Maps a parsed batch in the layout chosen when the text does not start with "GN" to the
        /// request type. It fills one tcRps per entry in ListaRps, in list order, and then the
        /// batch header. posicaoCodigo is updated before most parse steps, so a parse error can be
        /// traced to its field. Empty optional fields are left unset, and a Specified flag is set
        /// next to each optional value that is present.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarAbrasf(out string posicaoCodigo, LoteRpsAbrasf loteRpsAbrasf)
        {
            Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";

            // The array size comes from the list count, and count fills it in order. With three
            // RPS entries, indexes 0, 1 and 2 are filled and QuantidadeRps later becomes 3.
            var listaRpsEnvio = new tcRps[loteRpsAbrasf.ListaRps.Count];

            var count = 0;
            foreach (RpsAbrasf rps in loteRpsAbrasf.ListaRps)
            {
                Log.Debug("Criando registro do RPS n. " + (count + 1) + ".");
                tcRps enviarRpsRequestRps = new tcRps();
                tcInfRps enviarRpsRequestRpsinfRps = new tcInfRps();
                enviarRpsRequestRps.InfRps = enviarRpsRequestRpsinfRps;

                //PAGE 22, 2.2.2.1
                enviarRpsRequestRpsinfRps.IdentificacaoRps = new tcIdentificacaoRps
                                                                 {
                                                                     Numero = rps.Num,
                                                                     Serie = rps.Serie,
                                                                     Tipo =
                                                                         ConvertUtils.GetSbyte(rps.Tipo)
                                                                 };

                // When the RPS has no own Id, one is built from its number, series and type with
                // no separator. Example: number "10", series "A" and type "1" give "Rps10A1".
                if (!string.IsNullOrEmpty(rps.IdRps))
                    enviarRpsRequestRpsinfRps.Id = rps.IdRps;
                else
                    enviarRpsRequestRpsinfRps.Id = "Rps" + rps.Num + rps.Serie + rps.Tipo;

                posicaoCodigo = "Data de Emissão";
                // DateTime.Parse uses the culture of the current thread. Under en-US, "03/04/2024"
                // reads as month 3, day 4. Invalid text throws, and the caller reports "Data de
                // Emissão".
                enviarRpsRequestRpsinfRps.DataEmissao = DateTime.Parse(rps.DataEmissao);

                posicaoCodigo = "Natureza Operação";
                // The text is parsed as an int and then narrowed to sbyte. "1" gives 1, a value
                // above 127 throws OverflowException, and a null text gives 0 without an error.
                enviarRpsRequestRpsinfRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacao));

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    enviarRpsRequestRpsinfRps.RegimeEspecialTributacao =
                        Convert.ToSByte(rps.RegimeEspecialTributacao);
                    enviarRpsRequestRpsinfRps.RegimeEspecialTributacaoSpecified = true;
                }

                var optanteSimples = rps.OptanteSimplesNacional;
                // Only "S" or "1" map to 1. Anything else, including "N", "2", lower-case "s", an
                // empty string or null, maps to 2. The next lines apply the same rule to
                // IncentivadorCultural.
                enviarRpsRequestRpsinfRps.OptanteSimplesNacional = (sbyte)((optanteSimples == "S" || optanteSimples == "1") ? 1 : 2);

                var incentivadorCultura = rps.IncentivadorCultural;
                enviarRpsRequestRpsinfRps.IncentivadorCultural = (sbyte)((incentivadorCultura == "S" || incentivadorCultura == "1") ? 1 : 2);
                enviarRpsRequestRpsinfRps.Status = ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RpsSubstituida";
                // The substituted RPS is added only when its number is present. Its series and
                // type are then copied as they are, even when they are empty.
                if (!string.IsNullOrEmpty(rps.NumSubst))
                {
                    enviarRpsRequestRpsinfRps.RpsSubstituido = new tcIdentificacaoRps
                                                                   {
                                                                       Numero = rps.NumSubst,
                                                                       Serie = rps.SerieSubst,
                                                                       Tipo =
                                                                           ConvertUtils.GetSbyte(rps.TipoSubst)
                                                                   };
                }

                //PAGE 26
                enviarRpsRequestRpsinfRps.Servico = new tcDadosServico
                                                        {
                                                            Valores = new tcValores()
                                                        };

                //PAGE 28
              
                    posicaoCodigo = "Valor Serviços";
                    // ValorServicos is parsed only when present, but it has no Specified flag set
                    // here. The label "Valor Serviços" is set before the check, so it also shows
                    // in an error caused by an earlier step of this section.
                    if (!string.IsNullOrEmpty(rps.ValorServicos))
                        enviarRpsRequestRpsinfRps.Servico.Valores.ValorServicos = Decimal.Parse(rps.ValorServicos);

					// Each optional value below follows one pattern: skip when empty, otherwise
					// set the step label, parse with the current culture and set its Specified
					// flag, so the serializer writes the element.
					if (!string.IsNullOrEmpty(rps.ValorDeducoes))
					{
						posicaoCodigo = "Valor deduções";
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorDeducoes = Decimal.Parse(rps.ValorDeducoes);
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorDeducoesSpecified = true;
					}

					if (!string.IsNullOrEmpty(rps.ValorPis))
					{
						posicaoCodigo = "Valor PIS";
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorPis = Decimal.Parse(rps.ValorPis);
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorPisSpecified = true;
					}

					if (!string.IsNullOrEmpty(rps.ValorCofins))
					{
						posicaoCodigo = "Valor Cofins";
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorCofins = Decimal.Parse(rps.ValorCofins);
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorCofinsSpecified = true;
					}

					if (!string.IsNullOrEmpty(rps.ValorInss))
					{
						posicaoCodigo = "Valor INSS";
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorInss = Decimal.Parse(rps.ValorInss);
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorInssSpecified = true;
					}

					if (!string.IsNullOrEmpty(rps.ValorIr))
					{
						posicaoCodigo = "Valor IR";
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorIr = Decimal.Parse(rps.ValorIr);
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorIrSpecified = true;
					}

					if (!string.IsNullOrEmpty(rps.ValorCsll))
					{
						posicaoCodigo = "Valor CSLL";
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorCsll = Decimal.Parse(rps.ValorCsll);
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorCsllSpecified = true;
					}

					if (!string.IsNullOrEmpty(rps.IssRetido))
					{
						string issRetido = rps.IssRetido;

						// IssRetido is parsed as an integer, and the step label is not updated
						// before it. A bad value here is reported with the label of the last field
						// set before it, for example "Valor CSLL".
						enviarRpsRequestRpsinfRps.Servico.Valores.IssRetido = Int32.Parse(issRetido);
						enviarRpsRequestRpsinfRps.Servico.Valores.IssRetidoSpecified = true;
					}

					if (!string.IsNullOrEmpty(rps.OutrasRetencoes))
					{
						posicaoCodigo = "Outras Retenções";
						enviarRpsRequestRpsinfRps.Servico.Valores.OutrasRetencoes = Decimal.Parse(rps.OutrasRetencoes);
						enviarRpsRequestRpsinfRps.Servico.Valores.OutrasRetencoesSpecified = true;
					}

					if (!string.IsNullOrEmpty(rps.BaseCalculo))
					{
						posicaoCodigo = "Base Cálculo";
						// BaseCalculo is set without a Specified flag, so its presence in the XML
						// depends on the generated type alone.
						enviarRpsRequestRpsinfRps.Servico.Valores.BaseCalculo = Decimal.Parse(rps.BaseCalculo);
					}

					if (!string.IsNullOrEmpty(rps.Aliquota))
					{
						posicaoCodigo = "Aliquota";
						// The input is a percentage and is stored as a fraction. Example: "5"
						// becomes 0.05 and "2.5" becomes 0.025.
						enviarRpsRequestRpsinfRps.Servico.Valores.Aliquota = Decimal.Parse(rps.Aliquota) * 0.01m;
						enviarRpsRequestRpsinfRps.Servico.Valores.AliquotaSpecified = true;
					}

					if (!string.IsNullOrEmpty(rps.ValorLiquidoNfse))
					{
						posicaoCodigo = "Valor Líquido NFSe";
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorLiquidoNfse = Decimal.Parse(rps.ValorLiquidoNfse);
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
					}

					if (!string.IsNullOrEmpty(rps.ValorIssRetido))
					{
						posicaoCodigo = "Valor ISS Retido";
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorIssRetido = Decimal.Parse(rps.ValorIssRetido);
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorIssRetidoSpecified = true;
					}

					if (!string.IsNullOrEmpty(rps.ValorIss))
					{
						posicaoCodigo = "Valor ISS";
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorIss = Decimal.Parse(rps.ValorIss);
						enviarRpsRequestRpsinfRps.Servico.Valores.ValorIssSpecified = true;
					}

					if (!string.IsNullOrEmpty(rps.DescontoCondicionado))
					{
						posicaoCodigo = "Desconto Condicionado";
						enviarRpsRequestRpsinfRps.Servico.Valores.DescontoCondicionado = Decimal.Parse(rps.DescontoCondicionado);
						enviarRpsRequestRpsinfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
					}

					if (!string.IsNullOrEmpty(rps.DescontoIncondicionado))
					{
						posicaoCodigo = "Desconto Incondicionado";
						enviarRpsRequestRpsinfRps.Servico.Valores.DescontoIncondicionado = Decimal.Parse(rps.DescontoIncondicionado);
						enviarRpsRequestRpsinfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
					}

                // ItemListaServico and Discriminacao, set below, are copied without any emptiness
                // check. An empty or null source value is passed on as it is.
                enviarRpsRequestRpsinfRps.Servico.ItemListaServico = rps.ItemListaServico;

                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    enviarRpsRequestRpsinfRps.Servico.CodigoCnae = rps.CodigoCnae;
                }

                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    enviarRpsRequestRpsinfRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;

                enviarRpsRequestRpsinfRps.Servico.Discriminacao = rps.Discriminacao;

                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    // The municipality of service must be an integer text when given. int.Parse
                    // throws otherwise, and the caller reports "Código Município".
                    enviarRpsRequestRpsinfRps.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }
                // The prestador of each RPS comes from that RPS record and not from the batch
                // header. The header values are set separately at the end of the method.
                enviarRpsRequestRpsinfRps.Prestador = new tcIdentificacaoPrestador();
                enviarRpsRequestRpsinfRps.Prestador.Cnpj = rps.CpfCnpjPrestador;
                enviarRpsRequestRpsinfRps.Prestador.InscricaoMunicipal = rps.InscricaoPrestador;

                enviarRpsRequestRpsinfRps.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(rps.RazaoSocialTomador))
                    enviarRpsRequestRpsinfRps.Tomador.RazaoSocial = rps.RazaoSocialTomador;

                // The tomador identification is created when either the document number or the
                // registration is present. Each part is then filled only when its own value is
                // present.
                if (!string.IsNullOrEmpty(rps.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.InscricaoTomador))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";

                    enviarRpsRequestRpsinfRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rps.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CNPJ/CPF tomador";

                        enviarRpsRequestRpsinfRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();

                        // The length is taken as given, with no punctuation removed. More than 11
                        // characters counts as a CNPJ, so a plain 14-digit number goes to Cnpj and
                        // an 11-digit number goes to Cpf.
                        if (rps.CpfCnpjTomador.Length > 11)
                            enviarRpsRequestRpsinfRps.Tomador.IdentificacaoTomador.CpfCnpj.Cnpj = rps.CpfCnpjTomador;
                        else
                            enviarRpsRequestRpsinfRps.Tomador.IdentificacaoTomador.CpfCnpj.Cpf = rps.CpfCnpjTomador;
                    }

                    if (!string.IsNullOrEmpty(rps.InscricaoTomador))
                        enviarRpsRequestRpsinfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.InscricaoTomador;
                }

                // The address block depends on the street text alone. Numero and Uf are copied
                // whenever the block exists, while complement, district, municipality and postal
                // code are copied only when present.
                if (!string.IsNullOrEmpty(rps.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";

                    enviarRpsRequestRpsinfRps.Tomador.Endereco = new tcEndereco();
                    enviarRpsRequestRpsinfRps.Tomador.Endereco.Endereco = rps.EnderecoTomador;
                    enviarRpsRequestRpsinfRps.Tomador.Endereco.Numero = rps.NumeroEnderecoTomador;

                    if (!string.IsNullOrEmpty(rps.ComplementoTomador))
                        enviarRpsRequestRpsinfRps.Tomador.Endereco.Complemento = rps.ComplementoTomador;

                    if (!string.IsNullOrEmpty(rps.BairroTomador))
                        enviarRpsRequestRpsinfRps.Tomador.Endereco.Bairro = rps.BairroTomador;

                    if (!string.IsNullOrEmpty(rps.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        enviarRpsRequestRpsinfRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.CodigoMunicipioTomador);
                        enviarRpsRequestRpsinfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    enviarRpsRequestRpsinfRps.Tomador.Endereco.Uf = rps.UfTomador;

                    if (!string.IsNullOrEmpty(rps.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        enviarRpsRequestRpsinfRps.Tomador.Endereco.Cep = rps.CepTomador;
                    }
                }

                // Contact data is added when either the e-mail or the phone is present. Each of
                // the two is then copied only when it is non-empty.
                if (!string.IsNullOrEmpty(rps.EmailTomador) || !string.IsNullOrEmpty(rps.TelefoneTomador))
                {
                    enviarRpsRequestRpsinfRps.Tomador.Contato = new tcContato();

                    if (!string.IsNullOrEmpty(rps.EmailTomador))
                        enviarRpsRequestRpsinfRps.Tomador.Contato.Email = rps.EmailTomador;

                    if (!string.IsNullOrEmpty(rps.TelefoneTomador))
                        enviarRpsRequestRpsinfRps.Tomador.Contato.Telefone = rps.TelefoneTomador;
                }

                // The intermediary is added when any of its three fields is present. Its document
                // number follows the same length rule as the tomador: more than 11 characters
                // counts as a CNPJ.
                if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario) ||
                    !string.IsNullOrEmpty(rps.InscricaoIntermediario) ||
                    !string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                {
                    posicaoCodigo = "Razão Social / Inscrição Intermediário";

                    enviarRpsRequestRpsinfRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();

                    if (!string.IsNullOrEmpty(rps.RazaoSocialIntermediario))
                        enviarRpsRequestRpsinfRps.IntermediarioServico.RazaoSocial = rps.RazaoSocialIntermediario;

                    if (!string.IsNullOrEmpty(rps.InscricaoIntermediario))
                        enviarRpsRequestRpsinfRps.IntermediarioServico.InscricaoMunicipal = rps.InscricaoIntermediario;

                    if (!string.IsNullOrEmpty(rps.CpfCnpjIntermediario))
                    {
                        posicaoCodigo = "CPF / CNPJ Intermediário";

                        enviarRpsRequestRpsinfRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj();

                        if (rps.CpfCnpjIntermediario.Length > 11)
                            enviarRpsRequestRpsinfRps.IntermediarioServico.CpfCnpj.Cnpj = rps.CpfCnpjIntermediario;
                        else
                            enviarRpsRequestRpsinfRps.IntermediarioServico.CpfCnpj.Cpf = rps.CpfCnpjIntermediario;
                    }
                }

                // Construction data depends on the site code alone. The Art value is copied
                // whenever the site code exists, even when Art itself is empty.
                if (!string.IsNullOrEmpty(rps.CCCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";

                    enviarRpsRequestRpsinfRps.ConstrucaoCivil = new tcDadosConstrucaoCivil();
                    enviarRpsRequestRpsinfRps.ConstrucaoCivil.Art = rps.CCArt;
                    enviarRpsRequestRpsinfRps.ConstrucaoCivil.CodigoObra = rps.CCCodigoObra;
                }

                if (!string.IsNullOrEmpty(rps.Condicao))
                {

                    var parcelasC = rps.ListaParcelaRpsAbrasfs;
                    var countParcelas = parcelasC.Count;
                    // The payment condition is always a one-element array. Enum.Parse accepts a
                    // member name, with case counted, or a numeric string. Any other text throws.
                    // ListaParcelaRpsAbrasfs must not be null once Condicao is given.
                    enviarRpsRequestRpsinfRps.CondicaoPagamento = new tcCondicoesPagamentos[1];
                    var condicao = new tcCondicoesPagamentos
                    {
                        Condicao = (Condicao)Enum.Parse(typeof(Condicao), rps.Condicao),
                        QtdParcela = int.Parse(rps.QtdParcelas),
                        QtdParcelaSpecified = true
                    };
                    enviarRpsRequestRpsinfRps.CondicaoPagamento[0] = condicao;
                    // The instalments array is sized from the list of instalments, while
                    // QtdParcela above is parsed from its own text field. Example: QtdParcelas "3"
                    // with two entries in the list sends QtdParcela 3 and two Parcelas.
                    condicao.Parcelas = new tcParcelas[countParcelas];
                    for (int i = 0; i < countParcelas; i++)
                    {
                        var parcela = new tcParcelas
                        {
                            Parcela = int.Parse(parcelasC[i].Parcela),
                            DataVencimento = parcelasC[i].DataVencimento,
                            Valor = decimal.Parse(parcelasC[i].Valor),
                            ValorSpecified = true
                        };
                        condicao.Parcelas[i] = parcela;
                    }

                }

                // The RPS is stored only after all of its fields have been mapped. An exception
                // partway through leaves the array incomplete, but the whole call then fails
                // anyway.
                listaRpsEnvio[count] = enviarRpsRequestRps;
                count++;
            }

            // Inicializando Lote e enviando lista de RPS
            Log.Debug("Criando registro do lote (RPS's já criados).");

            posicaoCodigo = "Informações Prestador";
            var enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();
            var enviarLoteRpsEnvioLoteRps = new tcLoteRps();
            enviarLoteRpsEnvio.LoteRps = enviarLoteRpsEnvioLoteRps;
            // The batch header uses the prestador data of the batch record, with its property
            // names taken as they stand.
            enviarLoteRpsEnvioLoteRps.Cnpj = loteRpsAbrasf.CpfCnpjPrestador;
            enviarLoteRpsEnvioLoteRps.InscricaoMunicipal = loteRpsAbrasf.InscriaoPrestador;

            posicaoCodigo = "Número Lote";
            // NumeroLote is set only when present. long.Parse throws for non-digits, and the
            // caller then reports "Número Lote".
            if (!string.IsNullOrEmpty(loteRpsAbrasf.NumLote))
                enviarLoteRpsEnvioLoteRps.NumeroLote = long.Parse(loteRpsAbrasf.NumLote);

            // Without an Id in the file, one is built from "Lote", the CNPJ, the registration and
            // the batch number. Example: "11222333000181", "12345" and "7" give
            // "Lote11222333000181123457".
            if (!string.IsNullOrEmpty(loteRpsAbrasf.IdLote))
                enviarLoteRpsEnvioLoteRps.Id = loteRpsAbrasf.IdLote;
            else
                enviarLoteRpsEnvioLoteRps.Id = "Lote" + loteRpsAbrasf.CpfCnpjPrestador + loteRpsAbrasf.InscriaoPrestador +
                                               loteRpsAbrasf.NumLote;

            // QuantidadeRps equals the list count, which is also the length of the array filled in
            // the loop.
            enviarLoteRpsEnvioLoteRps.QuantidadeRps = loteRpsAbrasf.ListaRps.Count;
            enviarLoteRpsEnvioLoteRps.ListaRps = listaRpsEnvio;

            return enviarLoteRpsEnvio;
        }

        /// <summary>
        /// Maps a batch in the layout chosen when the text starts with "GN" to the same request
        /// type. Field by field it follows InicializarAbrasf, with the same parsing, defaults, step
        /// labels and Specified flags, but it reads values from nested objects: Valores, Prestador,
        /// Tomador and Intermediario of each RPS. Those nested objects are used without null
        /// checks, so every one of them must be present for each RPS.
        /// </summary>
        private EnviarLoteRpsEnvio InicializarGenerico(out string posicaoCodigo, Lote loteRps)
        {
            Log.Debug("Dados do arquivo copiados para o Objeto.");
            posicaoCodigo = "Inicia loop";

            var listaRpsEnvio = new tcRps[loteRps.ListaRps.Count];

            var count = 0;
            // Same ordering as the other mapping: one tcRps per list entry, stored at index count.
            foreach (Rps rps in loteRps.ListaRps)
            {
                Log.Debug("Criando registro do RPS n. " + (count + 1) + ".");
                tcRps enviarRpsRequestRps = new tcRps();
                tcInfRps enviarRpsRequestRpsinfRps = new tcInfRps();
                enviarRpsRequestRps.InfRps = enviarRpsRequestRpsinfRps;

                //PAGE 22, 2.2.2.1
                enviarRpsRequestRpsinfRps.IdentificacaoRps = new tcIdentificacaoRps
                {
                    Numero = rps.Numero,
                    Serie = rps.Serie,
                    Tipo =
                        ConvertUtils.GetSbyte(rps.Tipo)
                };

                if (!string.IsNullOrEmpty(rps.Id))
                    enviarRpsRequestRpsinfRps.Id = rps.Id;
                else
                    enviarRpsRequestRpsinfRps.Id = "Rps" + rps.Numero + rps.Serie + rps.Tipo;

                posicaoCodigo = "Data de Emissão";
                enviarRpsRequestRpsinfRps.DataEmissao = DateTime.Parse(rps.DataEmissao);

                posicaoCodigo = "Natureza Operação";
                // The nature of operation is read from NaturezaOperacaoExigibilidadeIss and
                // narrowed through int to sbyte, so values above 127 throw.
                enviarRpsRequestRpsinfRps.NaturezaOperacao = Convert.ToSByte(Convert.ToInt32(rps.NaturezaOperacaoExigibilidadeIss));

                posicaoCodigo = "RegimeEspecialTributacao";
                if (!string.IsNullOrEmpty(rps.RegimeEspecialTributacao))
                {
                    enviarRpsRequestRpsinfRps.RegimeEspecialTributacao =
                        Convert.ToSByte(rps.RegimeEspecialTributacao);
                    enviarRpsRequestRpsinfRps.RegimeEspecialTributacaoSpecified = true;
                }

                var optanteSimples = rps.OptanteSimplesNacional;
                enviarRpsRequestRpsinfRps.OptanteSimplesNacional = (sbyte)((optanteSimples == "S" || optanteSimples == "1") ? 1 : 2);

                var incentivadorCultura = rps.IncentivadorCulturalFiscal;
                enviarRpsRequestRpsinfRps.IncentivadorCultural = (sbyte)((incentivadorCultura == "S" || incentivadorCultura == "1") ? 1 : 2);
                enviarRpsRequestRpsinfRps.Status = ConvertUtils.GetSbyte(rps.Status);

                posicaoCodigo = "RpsSubstituida";
                if (!string.IsNullOrEmpty(rps.NumSubstituido))
                {
                    enviarRpsRequestRpsinfRps.RpsSubstituido = new tcIdentificacaoRps
                    {
                        Numero = rps.NumSubstituido,
                        Serie = rps.SerieSubstituido,
                        Tipo =
                            ConvertUtils.GetSbyte(rps.TipoSubstituido)
                    };
                }

                //PAGE 26
                enviarRpsRequestRpsinfRps.Servico = new tcDadosServico
                {
                    Valores = new tcValores()
                };

                //PAGE 28

                posicaoCodigo = "Valor Serviços";
                if (!string.IsNullOrEmpty(rps.Valores.ValorServicos))
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorServicos = Decimal.Parse(rps.Valores.ValorServicos);

                if (!string.IsNullOrEmpty(rps.Valores.ValorDeducoes))
                {
                    posicaoCodigo = "Valor deduções";
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorDeducoes = Decimal.Parse(rps.Valores.ValorDeducoes);
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorDeducoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    posicaoCodigo = "Valor PIS";
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorPis = Decimal.Parse(rps.Valores.ValorPis);
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorPisSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    posicaoCodigo = "Valor Cofins";
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorCofins = Decimal.Parse(rps.Valores.ValorCofins);
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorCofinsSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    posicaoCodigo = "Valor INSS";
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorInss = Decimal.Parse(rps.Valores.ValorInss);
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorInssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    posicaoCodigo = "Valor IR";
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorIr = Decimal.Parse(rps.Valores.ValorIr);
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorIrSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    posicaoCodigo = "Valor CSLL";
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorCsll = Decimal.Parse(rps.Valores.ValorCsll);
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorCsllSpecified = true;
                }

                // IssRetido is read from the RPS itself, not from its Valores object, and it is
                // parsed without updating the step label.
                if (!string.IsNullOrEmpty(rps.IssRetido))
                {
                    string issRetido = rps.IssRetido;

                    enviarRpsRequestRpsinfRps.Servico.Valores.IssRetido = Int32.Parse(issRetido);
                    enviarRpsRequestRpsinfRps.Servico.Valores.IssRetidoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.OutrasRetencoes))
                {
                    posicaoCodigo = "Outras Retenções";
                    enviarRpsRequestRpsinfRps.Servico.Valores.OutrasRetencoes = Decimal.Parse(rps.Valores.OutrasRetencoes);
                    enviarRpsRequestRpsinfRps.Servico.Valores.OutrasRetencoesSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.BaseCalculo))
                {
                    posicaoCodigo = "Base Cálculo";
                    enviarRpsRequestRpsinfRps.Servico.Valores.BaseCalculo = Decimal.Parse(rps.Valores.BaseCalculo);
                }

                if (!string.IsNullOrEmpty(rps.Valores.Aliquota))
                {
                    posicaoCodigo = "Aliquota";
                    // Same percentage rule as the other layout: "5" becomes 0.05.
                    enviarRpsRequestRpsinfRps.Servico.Valores.Aliquota = Decimal.Parse(rps.Valores.Aliquota) * 0.01m;
                    enviarRpsRequestRpsinfRps.Servico.Valores.AliquotaSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorLiquidoNfse))
                {
                    posicaoCodigo = "Valor Líquido NFSe";
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorLiquidoNfse = Decimal.Parse(rps.Valores.ValorLiquidoNfse);
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorLiquidoNfseSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorIssRetido))
                {
                    posicaoCodigo = "Valor ISS Retido";
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorIssRetido = Decimal.Parse(rps.Valores.ValorIssRetido);
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorIssRetidoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.ValorIss))
                {
                    posicaoCodigo = "Valor ISS";
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorIss = Decimal.Parse(rps.Valores.ValorIss);
                    enviarRpsRequestRpsinfRps.Servico.Valores.ValorIssSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.DescontoCondicionado))
                {
                    posicaoCodigo = "Desconto Condicionado";
                    enviarRpsRequestRpsinfRps.Servico.Valores.DescontoCondicionado = Decimal.Parse(rps.Valores.DescontoCondicionado);
                    enviarRpsRequestRpsinfRps.Servico.Valores.DescontoCondicionadoSpecified = true;
                }

                if (!string.IsNullOrEmpty(rps.Valores.DescontoIncondicionado))
                {
                    posicaoCodigo = "Desconto Incondicionado";
                    enviarRpsRequestRpsinfRps.Servico.Valores.DescontoIncondicionado = Decimal.Parse(rps.Valores.DescontoIncondicionado);
                    enviarRpsRequestRpsinfRps.Servico.Valores.DescontoIncondicionadoSpecified = true;
                }

                enviarRpsRequestRpsinfRps.Servico.ItemListaServico = rps.ItemListaServico;

                if (!string.IsNullOrEmpty(rps.CodigoCnae))
                {
                    posicaoCodigo = "Código CNAE";
                    enviarRpsRequestRpsinfRps.Servico.CodigoCnae = rps.CodigoCnae;
                }

                if (!string.IsNullOrEmpty(rps.CodigoTributacaoMunicipio))
                    enviarRpsRequestRpsinfRps.Servico.CodigoTributacaoMunicipio = rps.CodigoTributacaoMunicipio;

                enviarRpsRequestRpsinfRps.Servico.Discriminacao = rps.Discriminacao;

                if (!string.IsNullOrEmpty(rps.CodigoMunicipio))
                {
                    posicaoCodigo = "Código Município";
                    enviarRpsRequestRpsinfRps.Servico.CodigoMunicipio = int.Parse(rps.CodigoMunicipio);
                }
                enviarRpsRequestRpsinfRps.Prestador = new tcIdentificacaoPrestador();
                // The prestador identification comes from the nested Prestador object of each RPS.
                // A null Prestador throws and is reported with the last step label.
                enviarRpsRequestRpsinfRps.Prestador.Cnpj = rps.Prestador.CpfCnpjPrestador;
                enviarRpsRequestRpsinfRps.Prestador.InscricaoMunicipal = rps.Prestador.InscricaoMunicipalPrestador;

                enviarRpsRequestRpsinfRps.Tomador = new tcDadosTomador();

                if (!string.IsNullOrEmpty(rps.Tomador.RazaoSocialTomador))
                    enviarRpsRequestRpsinfRps.Tomador.RazaoSocial = rps.Tomador.RazaoSocialTomador;

                if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador) || !string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                {
                    posicaoCodigo = "CNPJ/CPF tomador";

                    enviarRpsRequestRpsinfRps.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (!string.IsNullOrEmpty(rps.Tomador.CpfCnpjTomador))
                    {
                        posicaoCodigo = "CNPJ/CPF tomador";

                        enviarRpsRequestRpsinfRps.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();

                        // As in the other layout, more than 11 characters, counted as given, goes
                        // to Cnpj and the rest goes to Cpf.
                        if (rps.Tomador.CpfCnpjTomador.Length > 11)
                            enviarRpsRequestRpsinfRps.Tomador.IdentificacaoTomador.CpfCnpj.Cnpj = rps.Tomador.CpfCnpjTomador;
                        else
                            enviarRpsRequestRpsinfRps.Tomador.IdentificacaoTomador.CpfCnpj.Cpf = rps.Tomador.CpfCnpjTomador;
                    }

                    if (!string.IsNullOrEmpty(rps.Tomador.InscricaoMunicipalTomador))
                        enviarRpsRequestRpsinfRps.Tomador.IdentificacaoTomador.InscricaoMunicipal = rps.Tomador.InscricaoMunicipalTomador;
                }

                if (!string.IsNullOrEmpty(rps.Tomador.EnderecoTomador))
                {
                    posicaoCodigo = "Endereço Tomador";

                    enviarRpsRequestRpsinfRps.Tomador.Endereco = new tcEndereco();
                    enviarRpsRequestRpsinfRps.Tomador.Endereco.Endereco = rps.Tomador.EnderecoTomador;
                    enviarRpsRequestRpsinfRps.Tomador.Endereco.Numero = rps.Tomador.NumeroEnderecoTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.ComplementoTomador))
                        enviarRpsRequestRpsinfRps.Tomador.Endereco.Complemento = rps.Tomador.ComplementoTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.BairroTomador))
                        enviarRpsRequestRpsinfRps.Tomador.Endereco.Bairro = rps.Tomador.BairroTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.CodigoMunicipioTomador))
                    {
                        posicaoCodigo = "Código do município do Tomador";
                        enviarRpsRequestRpsinfRps.Tomador.Endereco.CodigoMunicipio = int.Parse(rps.Tomador.CodigoMunicipioTomador);
                        enviarRpsRequestRpsinfRps.Tomador.Endereco.CodigoMunicipioSpecified = true;
                    }

                    enviarRpsRequestRpsinfRps.Tomador.Endereco.Uf = rps.Tomador.UfTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.CepTomador))
                    {
                        posicaoCodigo = "Cep do Tomador";
                        enviarRpsRequestRpsinfRps.Tomador.Endereco.Cep = rps.Tomador.CepTomador;
                    }
                }

                // The phone used here is TelefoneCompletoTomador, and the contact block is added
                // when it or the e-mail is present.
                if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador) || !string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                {
                    enviarRpsRequestRpsinfRps.Tomador.Contato = new tcContato();

                    if (!string.IsNullOrEmpty(rps.Tomador.EmailTomador))
                        enviarRpsRequestRpsinfRps.Tomador.Contato.Email = rps.Tomador.EmailTomador;

                    if (!string.IsNullOrEmpty(rps.Tomador.TelefoneCompletoTomador))
                        enviarRpsRequestRpsinfRps.Tomador.Contato.Telefone = rps.Tomador.TelefoneCompletoTomador;
                }

                // Intermediario is dereferenced without a null check, so every RPS needs the
                // object even when all of its fields are empty.
                if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial) ||
                    !string.IsNullOrEmpty(rps.Intermediario.Inscricao) ||
                    !string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                {
                    posicaoCodigo = "Razão Social / Inscrição Intermediário";

                    enviarRpsRequestRpsinfRps.IntermediarioServico = new tcIdentificacaoIntermediarioServico();

                    if (!string.IsNullOrEmpty(rps.Intermediario.RazaoSocial))
                        enviarRpsRequestRpsinfRps.IntermediarioServico.RazaoSocial = rps.Intermediario.RazaoSocial;

                    if (!string.IsNullOrEmpty(rps.Intermediario.Inscricao))
                        enviarRpsRequestRpsinfRps.IntermediarioServico.InscricaoMunicipal = rps.Intermediario.Inscricao;

                    if (!string.IsNullOrEmpty(rps.Intermediario.CpfCnpj))
                    {
                        posicaoCodigo = "CPF / CNPJ Intermediário";

                        enviarRpsRequestRpsinfRps.IntermediarioServico.CpfCnpj = new tcCpfCnpj();

                        if (rps.Intermediario.CpfCnpj.Length > 11)
                            enviarRpsRequestRpsinfRps.IntermediarioServico.CpfCnpj.Cnpj = rps.Intermediario.CpfCnpj;
                        else
                            enviarRpsRequestRpsinfRps.IntermediarioServico.CpfCnpj.Cpf = rps.Intermediario.CpfCnpj;
                    }
                }

                if (!string.IsNullOrEmpty(rps.CcCodigoObra))
                {
                    posicaoCodigo = "Código de Obra";

                    enviarRpsRequestRpsinfRps.ConstrucaoCivil = new tcDadosConstrucaoCivil();
                    enviarRpsRequestRpsinfRps.ConstrucaoCivil.Art = rps.CcArt;
                    enviarRpsRequestRpsinfRps.ConstrucaoCivil.CodigoObra = rps.CcCodigoObra;
                }

                // Instalments come from rps.Parcelas, which must be non-null when Condicao is
                // given. Their count sizes the array, while QtdParcela comes from QtdeParcelas.
                if (!string.IsNullOrEmpty(rps.Condicao))
                {
                    IList<Parcela> parcelas = rps.Parcelas;
                    var countParcelas = parcelas.Count;
                    enviarRpsRequestRpsinfRps.CondicaoPagamento = new tcCondicoesPagamentos[1];
                    var condicao = new tcCondicoesPagamentos
                    {
                        Condicao = (Condicao)Enum.Parse(typeof(Condicao), rps.Condicao),
                        QtdParcela = int.Parse(rps.QtdeParcelas),
                        QtdParcelaSpecified = true
                    };
                    enviarRpsRequestRpsinfRps.CondicaoPagamento[0] = condicao;
                    condicao.Parcelas = new tcParcelas[countParcelas];
                    for (int i = 0; i < countParcelas; i++)
                    {
                        var parcela = new tcParcelas
                        {
                            Parcela = int.Parse(parcelas[i].NumeroParcela),
                            DataVencimento = parcelas[i].DataVencimento,
                            Valor = decimal.Parse(parcelas[i].Valor),
                            ValorSpecified = true
                        };
                        condicao.Parcelas[i] = parcela;
                    }

                }

                listaRpsEnvio[count] = enviarRpsRequestRps;
                count++;
            }

            // Inicializando Lote e enviando lista de RPS
            Log.Debug("Criando registro do lote (RPS's já criados).");

            posicaoCodigo = "Informações Prestador";
            var enviarLoteRpsEnvio = new EnviarLoteRpsEnvio();
            var enviarLoteRpsEnvioLoteRps = new tcLoteRps();
            enviarLoteRpsEnvio.LoteRps = enviarLoteRpsEnvioLoteRps;
            // The batch header uses the sender CNPJ and registration of the batch record, with the
            // property names as they stand.
            enviarLoteRpsEnvioLoteRps.Cnpj = loteRps.CpfCnpjRemetente;
            enviarLoteRpsEnvioLoteRps.InscricaoMunicipal = loteRps.InscriaoMunicipalRemetente;

            posicaoCodigo = "Número Lote";
            if (!string.IsNullOrEmpty(loteRps.Numero))
                enviarLoteRpsEnvioLoteRps.NumeroLote = long.Parse(loteRps.Numero);

            // The same Id rule as the other layout: the file's Id when present, otherwise "Lote"
            // followed by CNPJ, registration and batch number.
            if (!string.IsNullOrEmpty(loteRps.Id))
                enviarLoteRpsEnvioLoteRps.Id = loteRps.Id;
            else
                enviarLoteRpsEnvioLoteRps.Id = "Lote" + loteRps.CpfCnpjRemetente + loteRps.InscriaoMunicipalRemetente +
                                               loteRps.Numero;

            enviarLoteRpsEnvioLoteRps.QuantidadeRps = loteRps.ListaRps.Count;
            enviarLoteRpsEnvioLoteRps.ListaRps = listaRpsEnvio;

            return enviarLoteRpsEnvio;
        }
    }
}
