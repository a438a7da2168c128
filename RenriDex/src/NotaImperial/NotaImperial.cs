/*
 * Adapts one municipal NFS-e web service (the ws_nfe proxy) to the Implementacao contract by
 * sending RPS batches, querying a batch by protocol and cancelling a note. A batch arrives as text
 * that must start with "GN". TabelaDados.GerarGenerico parses it into a Generico.Lote.
 * InicializarGenerico maps that into a Sdt_ProcessarpsIn request with one Reg20 per RPS, optional
 * Reg30 tribute items and a Reg90 totals block, and InternalRecepcionarLoteRps posts it. Each
 * web-service call runs between EasySslValidator.OverrideValidation and RestoreValidation, and
 * failures are caught and returned as RetNfseEasy error text instead of being thrown. The
 * constructor should run first: it loads the static SetExpect100Continue flag from the
 * municipality config and sets the current thread's culture to en-US, which the decimal handling
 * below relies on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using log4net;
using RenriDex.FrameWork;
using RenriDex.wsNotaImperial;
using SharedUtils;

namespace RenriDex.NotaImperial
{
    internal class NotaImperial : Implementacao
    {
        /// <summary>
        /// Holds the last error message built on the current thread; each thread sees its own copy.
        /// GerarGenerico writes into it through its out parameter, so a failed parse in
        /// RecepcionarLoteRpsTxt returns this thread's value.
        /// </summary>
        [ThreadStatic]
        internal static RetNfseEasy RetNfseEasy;
        /// <summary>
        /// Shared by every instance and thread, because it is static but not ThreadStatic. Each
        /// constructor call overwrites it with the flag of the municipality it was built for, and
        /// every web-service method passes it to OverrideValidation.
        /// </summary>
        internal static bool SetExpect100Continue;

        /// <summary>
        /// Reads the municipality's SetExpect100Continue attribute and parses it as a boolean. A
        /// missing or non-boolean value ("sim", an empty string) makes TryParse fail, so the flag
        /// becomes false and an error is logged without stopping construction.
        /// </summary>
        public NotaImperial(string codIbgeMunicipio)
        {
            using (ThreadContext.Stacks["NDC"].Push("NotaImperial"))
            {
                // The en-US culture makes "." the decimal separator for the culture-dependent
                // decimal.Parse, decimal.ToString and double.TryParse calls later in this class.
                // This applies only to the thread that runs the constructor.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US"); // Formatar CurrentCulture para o formato americano

                Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                var tryParseResult = bool.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.SetExpect100Continue), out SetExpect100Continue);
                if (!tryParseResult)
                {
                    SetExpect100Continue = false;
                    Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        /// <summary>
        /// Echoes the municipality code and text back in a formatted string, with no web-service
        /// call. Callers can use it to check that dispatch reaches this implementation.
        /// </summary>
        internal override string Echo(string codIbgeMunicipio, string texto)
        {
            using (ThreadContext.Stacks["NDC"].Push("Echo"))
            {

                Log.Debug(string.Format("Entrando no método NotaImperial.Echo(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                return string.Format("Método chamado NotaImperial.Echo(). Código IBGE:[{0}]. Texto ECHO[{1}].", codIbgeMunicipio, texto);
            }
        }

        /// <summary>
        /// Delegates the conversion to ProtocoloNotaImperial.GetProtocolo. Any exception, such as
        /// malformed XML, is logged together with the full XML received.
        /// </summary>
        internal override string ConverterXml2Txt(string codIbgeMunicipio, string xml)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
            {

                Log.Debug(string.Format("Entrando no método NotaImperial.ConverterXml2Txt(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                try
                {
                    return ProtocoloNotaImperial.GetProtocolo(xml);
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("[NotaImperial] Erro em ConverterXml2Txt(). (1.) Erro na analise do documento XML recebido. Verifique se o documento informado está correto. Codigo Municipio: [{0}], XML Recebido: {1}", codIbgeMunicipio, xml), ex);

                    // Unlike the other methods, this error path returns MsgErrToStringTxt (the
                    // text form) rather than SerializeToXml, so callers of this conversion receive
                    // errors in the same text format as a successful result.
                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", ex.Message);
                    return RetNfseEasy.MsgErrToStringTxt();
                }
            }
        }

        /// <summary>
        /// Only forwards to RecepcionarLoteRpsTxt with the same arguments, so generic-batch
        /// submission and text-batch reception share one path.
        /// </summary>
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
            {

                Log.Debug(string.Format("Entrando no método NotaImperial.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                return RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
            }
        }

        /// <summary>
        /// Builds a protocol query from the contributor and user codes plus the protocol, calls
        /// CONSULTANOTASPROTOCOLO and returns the service's reply serialized as XML. The cnpj
        /// argument is not placed in the request.
        /// </summary>
        internal override string ConsultarLoteNotaImperial(string codIbgeMunicipio, string cnpj, string codigoContribuinte, string codigoUsuario, string protocolo)
        {
            using (ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
            {

                Log.Debug(string.Format("Entrando no método NotaImperial.ConsultarLoteNotaImperial(). codIbgeMunicípio:[{0}], protocolo[{1}].", codIbgeMunicipio, protocolo));

                try
                {
                    // The finally block below calls RestoreValidation whether the call succeeds,
                    // throws or fails inside OverrideValidation itself, so each override is paired
                    // with a restore.
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var consultLoteRpsInfo = new SDT_ConsultaProtocoloIn
                    {
                        Login = new SDT_ConsultaProtocoloInLogin
                        {
                            CodigoContribuinte = codigoContribuinte,
                            CodigoUsuario = codigoUsuario,
                        },
                        Protocolo = protocolo
                    };

                    // The proxy is resolved per municipality code, so the endpoint depends on the
                    // codIbgeMunicipio passed in, not on the one given to the constructor.
                    var ws = WsHelper.GetWebService<ws_nfe>(codIbgeMunicipio);

                    Log.Debug("Iniciando chamada ao Web Service (NotaImperial) ws.ConsultarLoteRps().");
                    Log.Debug(string.Format("Xml de consulta ws.ConsultarLoteRps(): {0}{1}", Environment.NewLine, consultLoteRpsInfo.Serialize()));
                    var retornoWsInfo = ws.CONSULTANOTASPROTOCOLO(consultLoteRpsInfo);
                    Log.Debug(string.Format("Retorno do ws.ConsultarLoteRps(): {0}{1}", Environment.NewLine, retornoWsInfo.Serialize()));

                    // The reply is serialized a second time for the return value, separately from
                    // the logged copy.
                    return retornoWsInfo.Serialize();
                }
                catch (System.Security.Cryptography.CryptographicException exception)
                {
                    // The catch clauses run from most specific to most general: cryptographic
                    // errors give -1028, network errors -1026, and anything else -1034. Each
                    // builds the message from the exception's text and stack trace and keeps it in
                    // the thread-static RetNfseEasy before serializing.
                    var erroInfo = exception.ExtractMessageAndStackTrace();
                    Log.Error("Erro em (NotaImperial) ws.ConsultarLoteRps().", exception);

                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroInfo);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException exception)
                {
                    var message = exception.ExtractMessageAndStackTrace();
                    Log.Error("Erro em (NotaImperial) ws.ConsultarLoteRps().", exception);

                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", message);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception exception)
                {
                    var erroInfo = exception.ExtractMessageAndStackTrace();
                    Log.Error("Erro em (NotaImperial) ws.ConsultarLoteRps().", exception);

                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1034|Ocorreu um erro de processamento em: Consultar Lote por RPS.|", erroInfo);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Converts the numeric arguments, builds a Sdt_CancelaNFE request from the login and note
        /// data, calls CANCELANOTAELETRONICA and returns the serialized reply. Conversion failures
        /// are thrown inside the try, so they surface as a -1036 message and validation is still
        /// restored.
        /// </summary>
        internal override string CancelarNfseNotaImperial(string codIbgeMunicipio, string cnpj, string codigoContribuinte, string codigoUsuario, string serieNota, string numeroNota, string serieRps, string numeroRps, string valorNota, string motivoCancelamento, string podeCancelarGuia)
        {
            using (ThreadContext.Stacks["NDC"].Push("CancelarNfseNotaImperial"))
            {

                Log.Debug(string.Format("Entrando no método NotaImperial.CancelarNfseNotaImperial(). codIbgeMunicípio:[{0}], cnpj[{1}].", codIbgeMunicipio, cnpj));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    // An empty or null note number becomes 0 rather than an error. Text that is
                    // not an integer ("12a") throws, while "0012" parses to 12.
                    int intNumeroNota = 0;
                    if (!string.IsNullOrEmpty(numeroNota))
                    {
                        if (!int.TryParse(numeroNota, out intNumeroNota))
                        {
                            throw new Exception("O número da nota deve ser um número inteiro.");
                        }
                    }

                    int intNumeroRps = 0;
                    if (!string.IsNullOrEmpty(numeroRps))
                    {
                        if (!int.TryParse(numeroRps, out intNumeroRps))
                        {
                            throw new Exception("O número do rps deve ser um número inteiro.");
                        }
                    }

                    // Parsed with the current culture. Under the en-US culture set by the
                    // constructor, "150.75" yields 150.75; an empty value becomes 0.
                    double doubleValorNota = 0;
                    if (!string.IsNullOrEmpty(valorNota))
                    {
                        if (!double.TryParse(valorNota, out doubleValorNota))
                        {
                            throw new Exception("O valor da nota deve ser double (0.00).");
                        }
                    }
                    var cancelarNfseEnvioInfo = new Sdt_CancelaNFE
                    {
                        Login = new Sdt_CancelaNFELogin
                        {
                            CodigoContribuinte = codigoContribuinte,
                            CodigoUsuario = codigoUsuario,
                        },
                        Nota = new Sdt_CancelaNFENota
                        {
                            SerieNota = serieNota,
                            NumeroNota = intNumeroNota,
                            SerieRPS = serieRps,
                            NumeroRps = intNumeroRps,
                            ValorNota = doubleValorNota,
                            MotivoCancelamento = motivoCancelamento,
                            PodeCancelarGuia = podeCancelarGuia

                        }
                    };

                    // All fields are in place before the proxy is created, so a conversion error
                    // never opens a service connection.
                    var ws = WsHelper.GetWebService<ws_nfe>(codIbgeMunicipio);

                    Log.Debug("Iniciando chamada ao Web Service (NotaImperial) ws.CancelarNfseNotaImperial().");
                    Log.Debug(string.Format("Xml de cancelamento em ws.CancelarNfseNotaImperial(): {0}{1}", Environment.NewLine, cancelarNfseEnvioInfo.Serialize()));
                    var retornoWsInfo = ws.CANCELANOTAELETRONICA(cancelarNfseEnvioInfo);
                    Log.Debug(string.Format("Retorno do ws.CancelarNfseNotaImperial(): {0}{1}", Environment.NewLine, retornoWsInfo.Serialize()));

                    return retornoWsInfo.Serialize();
                }
                catch (System.Security.Cryptography.CryptographicException exception)
                {
                    var erroInfo = exception.ExtractMessageAndStackTrace();
                    Log.Error("Erro em (NotaImperial) ws.CancelarNfseNotaImperial().", exception);

                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroInfo);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException exception)
                {
                    var erroInfo = exception.ExtractMessageAndStackTrace();
                    Log.Error("Erro em (NotaImperial) ws.CancelarNfseNotaImperial().", exception);

                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erroInfo);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception exception)
                {
                    var erroInfo = exception.ExtractMessageAndStackTrace();
                    Log.Error("Erro em (NotaImperial) ws.CancelarNfseNotaImperial().", exception);

                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1036|Ocorreu um erro de processamento em: Cancelamento da NFS-e.|", erroInfo);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Accepts only the generic layout. It parses the text into a Lote, maps it to the service
        /// request and sends it. currentPos records the step reached, so any exception is reported
        /// as a -1020 message that names that step.
        /// </summary>
        internal override string RecepcionarLoteRpsTxt(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
            {

                Log.Debug(string.Format("Entrando no método NotaImperial.RecepcionarLoteRpsTxt(). codIbgeMunicípio:[{0}], certFileNameOrThumbPrint[{1}].", codIbgeMunicipio, certFileNameOrThumbPrint));


                // Kept outside the try so the catch block can read it. It is set to empty first in
                // case the exception happens before any step is recorded.
                var currentPos = string.Empty;

                try
                {

                    // A null conteudoLoteTxt throws here and is reported through the catch below
                    // as -1020. Any text that does not begin with "GN" reaches the "generic model
                    // only" exception.
                    var ehLayoutGenerico = conteudoLoteTxt.StartsWith("GN");
                    /*
                     * Inicializa e valida dados
                    */
                    currentPos = "Iniciando validação de dados.";

                    Entidades.Generico.Lote lote;

                    if ((ehLayoutGenerico))
                    {
                        // On failure GerarGenerico has already filled the thread-static
                        // RetNfseEasy, and that message is returned as-is, without the -1020
                        // wrapper.
                        if (!TabelaDados.GerarGenerico(conteudoLoteTxt, out lote, out RetNfseEasy))
                        {
                            return RetNfseEasy.SerializeToXml();
                        }
                    }
                    else
                    {
                        throw new Exception("Somente modelo genérico para esse município.");
                    }

                    // currentPos is passed as an out argument, so each position
                    // InicializarGenerico assigns is visible here at once. If the mapping throws
                    // midway, currentPos still holds the last section reached, such as "Reg30".
                    var sdtProcessaRpsLoteIn = InicializarGenerico(out currentPos, lote);

                    /*
                    * Envia Lote
                    */
                    Log.Debug("Executando chamada do método para envio do lote.");
                    currentPos = "Executando chamada do método para envio do lote.";
                    // Errors from the web-service call itself come back as serialized messages
                    // from InternalRecepcionarLoteRps, so this catch only sees failures that
                    // happen before that call.
                    return InternalRecepcionarLoteRps(codIbgeMunicipio, sdtProcessaRpsLoteIn);
                }
                catch (Exception exception)
                {
                    // The message combines the last recorded step and the exception text, for
                    // example "Erro em ReceptionarLoteRpsTxt: Reg90. Erro: ..." when a total fails
                    // to parse.
                    var mensagemErro = "Erro em ReceptionarLoteRpsTxt: " + currentPos + ". Erro: " + exception.Message;
                    Log.Error(string.Format("(NotaImperial) Erro em RecepcionarLoteRpsTxt:[{0}]", currentPos), exception);

                    var erro = new RetNfseEasy("MensagemNfseEasy|-1020|Erro na analise do documento TXT recebido. Verifique se o documento informado está correto.|", mensagemErro);
                    return erro.SerializeToXml();
                }
            }
        }

        /// <summary>
        /// Posts the prepared request through PROCESSARPS and returns the reply as XML. It uses the
        /// same validation override/restore pairing and the same -1028/-1026 catch pattern as the
        /// query and cancel methods, with -1037 as its general error code.
        /// </summary>
        private static string InternalRecepcionarLoteRps(string codIbgeMunicipio, Sdt_ProcessarpsIn sdtProcessaRpsIn)
        {
            using (ThreadContext.Stacks["NDC"].Push("InternalRecepcionarLoteRps"))
            {

                Log.Debug(string.Format("Entrando no método NotaImperial.InternalRecepcionarLoteRps(). codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                try
                {
                    EasySslValidator.OverrideValidation(SetExpect100Continue);

                    var ws = WsHelper.GetWebService<ws_nfe>(codIbgeMunicipio);

                    Log.Debug("Iniciando chamada ao Web Service (NotaImperial) ws.RecepcionarLoteRps().");
                    Log.Debug(string.Format("XML envio em ws.RecepcionarLoteRps(): {0}{1}", Environment.NewLine, sdtProcessaRpsIn.Serialize()));
                    var retornoWsInfo = ws.PROCESSARPS(sdtProcessaRpsIn);
                    Log.Debug(string.Format("Retorno do ws.RecepcionarLoteRps(): {0}{1}", Environment.NewLine, retornoWsInfo.Serialize()));

                    return retornoWsInfo.Serialize();
                }
                catch (System.Security.Cryptography.CryptographicException exception)
                {
                    var erroInfo = exception.ExtractMessageAndStackTrace();
                    Log.Error("Erro em (NotaImperial) ws.InternalRecepcionarLoteRps().", exception);

                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", erroInfo);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (System.Net.WebException exception)
                {
                    var erroInfo = exception.ExtractMessageAndStackTrace();
                    Log.Error("Erro em (NotaImperial) ws.InternalRecepcionarLoteRps().", exception);

                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", erroInfo);
                    return RetNfseEasy.SerializeToXml();
                }
                catch (Exception exception)
                {
                    var erroInfo = exception.ExtractMessageAndStackTrace();
                    Log.Error("Erro em (NotaImperial) ws.InternalRecepcionarLoteRps().", exception);

                    RetNfseEasy = new RetNfseEasy("MensagemNfseEasy|-1037|Ocorreu um erro de processamento em: Recepcionar Lotes.|", erroInfo);
                    return RetNfseEasy.SerializeToXml();
                }
                finally
                {
                    EasySslValidator.RestoreValidation();
                }
            }
        }

        /// <summary>
        /// Maps a parsed generic Lote onto the service request in four stages: login, batch header,
        /// one Reg20 per RPS with its Reg30 tributes, and the Reg90 totals computed from the Reg20
        /// entries. Before each stage it assigns posicaoCodigo, so the caller can tell where a
        /// failure happened. Numeric text moves from "." to "," separators on the way out.
        /// </summary>
        private static Sdt_ProcessarpsIn InicializarGenerico(out string posicaoCodigo, RenriDex.Entidades.Generico.Lote loteRps)
        {
            Log.Debug("Dados do arquivo copiados para o Objeto.");

            // Null Autenticacao, or any other null object reached below, raises a
            // NullReferenceException that the caller reports under the current posicaoCodigo.
            posicaoCodigo = "Objeto de autenticação";
            var sdtProcessaRpsInfo =
            new Sdt_ProcessarpsIn
            {
                Login = new Sdt_ProcessarpsInLogin
                {
                    CodigoUsuario = loteRps.Autenticacao.Usuario, // NOT NULL
                    CodigoContribuinte = loteRps.Autenticacao.CodigoContribuinte // NOT NULL
                }
            };

            // Definir dados Gerais do lote
            var sdtRpsIn = new Sdt_ProcessarpsInSDTRPS();

            // Emitente
            posicaoCodigo = "Dados do Emitente";
            // The substring positions expect DtInicio to start with a yyyy-MM-dd date. For
            // "2015-10-01", Ano is "2015" and Mes is "10", and the lines below turn DTIni into
            // "01/10/2015".
            sdtRpsIn.Ano = loteRps.DtInicio.Substring(0, 4);
            sdtRpsIn.Mes = loteRps.DtInicio.Substring(5, 2);
            sdtRpsIn.CPFCNPJ = loteRps.CpfCnpjRemetente; // NOT NULL - Apenas dígitos
            // InvariantCulture parses the incoming ISO-style date regardless of the thread
            // culture, and the output always uses the day/month/year form.
            sdtRpsIn.DTIni = Convert.ToDateTime(loteRps.DtInicio, CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
            sdtRpsIn.DTFin = Convert.ToDateTime(loteRps.DtFim, CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");

            posicaoCodigo = "Tipo tributação Prestador";
            // An empty or null value passes this check and is sent unchanged. Any other value
            // outside "1" to "6" (such as "7" or " 1") throws with the list of accepted codes.
            if (!string.IsNullOrEmpty(loteRps.TipoTributacaoPrestador)
                && loteRps.TipoTributacaoPrestador != "1"
                && loteRps.TipoTributacaoPrestador != "2"
                && loteRps.TipoTributacaoPrestador != "3"
                && loteRps.TipoTributacaoPrestador != "4"
                && loteRps.TipoTributacaoPrestador != "5"
                && loteRps.TipoTributacaoPrestador != "6")
            {
                var msgErro = "Tipo de tributação do prestador deve ser (Manual Nota Imperial):" + Environment.NewLine;
                msgErro += "1 – Tributado" + Environment.NewLine;
                msgErro += "2 – Isenção/ Imunidade" + Environment.NewLine;
                msgErro += "3 – Suspensão" + Environment.NewLine;
                msgErro += "4 – Simples Nacional" + Environment.NewLine;
                msgErro += "5 – ISS Fixo" + Environment.NewLine;
                msgErro += "6 – Isenção Parcial" + Environment.NewLine;
                throw new Exception(msgErro);
            }

            sdtRpsIn.TipoTrib = loteRps.TipoTributacaoPrestador; //NOT NULL - Valores 1..6

            // The Simples Nacional adhesion date is sent only when present. Otherwise DtAdeSN is
            // left unset.
            if (!string.IsNullOrWhiteSpace(loteRps.DtAdesaoSimplesNacional))
            {
                sdtRpsIn.DtAdeSN = Convert.ToDateTime(loteRps.DtAdesaoSimplesNacional, CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
            }

            // A rate such as "2.5" is sent as "2,5". A null AliquotaIssIp throws here, inside the
            // "Tipo tributação Prestador" step.
            sdtRpsIn.AlqIssSN_IP = loteRps.AliquotaIssIp.Replace(".", ",");
            sdtRpsIn.Versao = "2.00"; // NOT NULL

            // The array has one slot per RPS in the list, and the loop below fills every slot by
            // index.
            sdtRpsIn.Reg20 = new Sdt_ProcessarpsInSDTRPSReg20Item[loteRps.ListaRps.Count];
            sdtProcessaRpsInfo.SDTRPS = sdtRpsIn;


            /*
            * LOOP NF (loteRps.ListaRps.Count)
            */

            posicaoCodigo = "Inicia loop de notas";

            // For each RPS, copies the note, taker and provider data into a Reg20 item, adds the
            // provider location only when it is given, and collects the withheld tributes as Reg30
            // items.
            for (var i = 0; i < loteRps.ListaRps.Count; i++)
            {
                var rps = loteRps.ListaRps[i];

                var sdtProcessaRpsReg20Info = new Sdt_ProcessarpsInSDTRPSReg20Item();

                /*
                 * Reg20 – informações da NFS-e
                 */
                posicaoCodigo = "Reg20";
                sdtProcessaRpsReg20Info.TipoNFS = rps.Tipo; // NOT NULL - Ref. [5] Tipo de RPS
                sdtProcessaRpsReg20Info.NumRps = rps.Numero; // NOT NULL - Do - ate
                sdtProcessaRpsReg20Info.SerRps = rps.Serie;
                sdtProcessaRpsReg20Info.DtEmi = Convert.ToDateTime(rps.DataEmissao, CultureInfo.InvariantCulture).ToString("dd/MM/yyyy"); // NOT NULL
                // Only "SIM" or "1" mark the ISS as withheld. Any other value, including null, "S"
                // or "sim", becomes "NAO". That choice then decides whether VlIss or VlIssRet
                // carries the amount and which one is "0,00".
                sdtProcessaRpsReg20Info.RetFonte = (rps.IssRetido == "SIM" || rps.IssRetido == "1") ? "SIM" : "NAO"; // NOT NULL (valores:"SIM"/"NAO")
                sdtProcessaRpsReg20Info.CodSrv = rps.ItemListaServico; // NOT NULL -- com dois digitos cod lista serviço
                sdtProcessaRpsReg20Info.DiscrSrv = rps.Discriminacao; // NOT NULL
                // Each monetary string is copied with "," as the decimal mark, for example
                // "1500.00" becomes "1500,00". A null value in any of these fields throws.
                sdtProcessaRpsReg20Info.VlNFS = rps.Valores.ValorServicos.Replace(".", ","); // NOT NULL   -- maior que zero
                sdtProcessaRpsReg20Info.VlDed = rps.Valores.ValorDeducoes.Replace(".", ","); // NOT NULL
                sdtProcessaRpsReg20Info.DiscrDed = rps.DiscriminacaoDeducao;
                sdtProcessaRpsReg20Info.VlBasCalc = rps.Valores.BaseCalculo.Replace(".", ","); // NOT NULL -- se não tiver coloco o valor total do serviço
                sdtProcessaRpsReg20Info.AlqIss = rps.Valores.Aliquota.Replace(".", ","); // NOT NULL -- integer
                // if retido = NAO then iss valor
                // if retido = Sim then 0
                // Colocar o valor do ISS se a RetFonte for igual a "NAO" (Após 23/10/2015 - O envio deste tag na XML será padrão 0,00 caso RetFonte = SIM)
                sdtProcessaRpsReg20Info.VlIss = sdtProcessaRpsReg20Info.RetFonte == "NAO" ? rps.Valores.ValorIss.Replace(".", ",") : "0,00";
                // Colocar o valor da retenção do ISS se a RetFonte for igual a "SIM"
                sdtProcessaRpsReg20Info.VlIssRet = sdtProcessaRpsReg20Info.RetFonte == "SIM" ? rps.Valores.ValorIssRetido.Replace(".", ",") : "0,00";
                sdtProcessaRpsReg20Info.CpfCnpTom = rps.Tomador.CpfCnpjTomador; // NOT NULL - de acordo com Nota Imparial
                sdtProcessaRpsReg20Info.RazSocTom = rps.Tomador.RazaoSocialTomador;
                sdtProcessaRpsReg20Info.TipoLogtom = rps.Tomador.TipoLogradouroTomador;
                sdtProcessaRpsReg20Info.LogTom = rps.Tomador.EnderecoTomador;
                sdtProcessaRpsReg20Info.NumEndTom = rps.Tomador.NumeroEnderecoTomador;
                sdtProcessaRpsReg20Info.ComplEndTom = rps.Tomador.ComplementoTomador;
                sdtProcessaRpsReg20Info.BairroTom = rps.Tomador.BairroTomador;
                sdtProcessaRpsReg20Info.MunTom = rps.Tomador.NomeMunicipioTomador;
                sdtProcessaRpsReg20Info.SiglaUFTom = rps.Tomador.UfTomador;
                sdtProcessaRpsReg20Info.CepTom = rps.Tomador.CepTomador;
                sdtProcessaRpsReg20Info.Telefone = rps.Tomador.TelefoneCompletoTomador;
                sdtProcessaRpsReg20Info.InscricaoMunicipal = rps.Prestador.InscricaoMunicipalPrestador; // NOT NULL

                // The location-of-service fields are copied only when Prestacao exists and has a
                // street type. Otherwise they stay unset, even if the other Prestacao fields
                // contain data.
                if (rps.Prestacao != null && !string.IsNullOrEmpty(rps.Prestacao.TipoLogradouroPrestacao))
                {
                    /*
                     * Endereco prestação
                     */
                    sdtProcessaRpsReg20Info.TipoLogLocPre = rps.Prestacao.TipoLogradouroPrestacao;
                    sdtProcessaRpsReg20Info.LogLocPre = rps.Prestacao.EnderecoPrestacao;
                    sdtProcessaRpsReg20Info.NumEndLocPre = rps.Prestacao.NumeroEnderecoPrestacao;
                    sdtProcessaRpsReg20Info.ComplEndLocPre = rps.Prestacao.ComplementoPrestacao;
                    sdtProcessaRpsReg20Info.BairroLocPre = rps.Prestacao.BairroPrestacao;
                    sdtProcessaRpsReg20Info.MunLocPre = rps.Prestacao.NomeMunicipioPrestacao;
                    sdtProcessaRpsReg20Info.SiglaUFLocpre = rps.Prestacao.UfPrestacao;
                    sdtProcessaRpsReg20Info.CepLocPre = rps.Prestacao.CepPrestacao;
                }

                sdtProcessaRpsReg20Info.Email1 = rps.Tomador.EmailTomador;

                // Collects this RPS's tribute items in the fixed order COFINS, CSLL, INSS, IR,
                // PIS, which becomes their order in Reg30.
                var sdtProcessaRpsReg30Info = new List<Sdt_ProcessarpsInSDTRPSReg20ItemReg30Item>();

                /*
                 * Insere Retenções COFINS, CSLL, INSS, IR, PIS
                 */
                posicaoCodigo = "Reg30";

                // A tribute is added only when its value is non-empty, and its rate is then
                // converted too, so a present value with a null rate throws. For example,
                // ValorCofins "30.00" with AliquotaCofins "3" gives a COFINS item with "30,00" and
                // "3".
                if (!String.IsNullOrEmpty(rps.Valores.ValorCofins))
                {
                    var cofinsInfo = new Sdt_ProcessarpsInSDTRPSReg20ItemReg30Item
                    {
                        TributoSigla = "COFINS",
                        TributoValor = rps.Valores.ValorCofins.Replace(".", ","),
                        TributoAliquota = rps.Valores.AliquotaCofins.Replace(".", ","),
                    };
                    sdtProcessaRpsReg30Info.Add(cofinsInfo);
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorCsll))
                {
                    var csll = new Sdt_ProcessarpsInSDTRPSReg20ItemReg30Item
                    {
                        TributoSigla = "CSLL",
                        TributoValor = rps.Valores.ValorCsll.Replace(".", ","),
                        TributoAliquota = rps.Valores.AliquotaCsll.Replace(".", ","),
                    };
                    sdtProcessaRpsReg30Info.Add(csll);
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorInss))
                {
                    var inss = new Sdt_ProcessarpsInSDTRPSReg20ItemReg30Item
                    {
                        TributoSigla = "INSS",
                        TributoValor = rps.Valores.ValorInss.Replace(".", ","),
                        TributoAliquota = rps.Valores.AliquotaInss.Replace(".", ","),
                    };
                    sdtProcessaRpsReg30Info.Add(inss);
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorIr))
                {
                    var ir = new Sdt_ProcessarpsInSDTRPSReg20ItemReg30Item
                    {
                        TributoSigla = "IR",
                        TributoValor = rps.Valores.ValorIr.Replace(".", ","),
                        TributoAliquota = rps.Valores.AliquotaIr.Replace(".", ","),
                    };
                    sdtProcessaRpsReg30Info.Add(ir);
                }

                if (!String.IsNullOrEmpty(rps.Valores.ValorPis))
                {
                    var pis = new Sdt_ProcessarpsInSDTRPSReg20ItemReg30Item
                    {
                        TributoSigla = "PIS",
                        TributoValor = rps.Valores.ValorPis.Replace(".", ","),
                        TributoAliquota = rps.Valores.AliquotaPis.Replace(".", ","),
                    };
                    sdtProcessaRpsReg30Info.Add(pis);
                }

                // When no tribute applies, Reg30 is left null rather than an empty array. The
                // Reg90 totals below test for that null.
                sdtProcessaRpsReg20Info.Reg30 = sdtProcessaRpsReg30Info.Count > 0 ? sdtProcessaRpsReg30Info.ToArray() : null;

                sdtRpsIn.Reg20[i] = sdtProcessaRpsReg20Info;

            }

            /*
            * FIM LOOP NF
            */


            /*
            * Totalizador Reg90
            */
            var rps90 = new Sdt_ProcessarpsInSDTRPSReg90();

            /*
            * Totalizador e calculo do Reg90
            */
            posicaoCodigo = "Reg90";

            // The normal-record count comes from the batch's own QuantidadeRps field, not from
            // counting the Reg20 items. The service total ValorNFS on the next line is likewise
            // taken from the batch rather than summed.
            rps90.QtdRegNormal = loteRps.QuantidadeRps; // NOT NULL
            rps90.ValorNFS = loteRps.ValorTotalServicos.Replace(".", ",");

            decimal totValorIss = 0;
            decimal totValorIssRet = 0;
            decimal totValorTributos = 0;
            // Sums the ISS, withheld ISS and tribute values that were already written with ","
            // separators. Each value is turned back to "." before decimal.Parse, which uses the
            // current culture and so depends on "." being its decimal separator.
            foreach (var reg20 in sdtRpsIn.Reg20)
            {
                // For two RPS, one not withheld with VlIss "12,50" and one withheld with VlIss
                // "0,00" and VlIssRet "7,50", totValorIss is 12.50 and totValorIssRet is 7.50.
                totValorIss += decimal.Parse(reg20.VlIss.Replace(",", "."));
                totValorIssRet += decimal.Parse(reg20.VlIssRet.Replace(",", "."));
                if (reg20.Reg30 != null)
                {
                    foreach (var reg30 in reg20.Reg30)
                    {
                        totValorTributos += decimal.Parse(reg30.TributoValor.Replace(",", "."));
                    }
                }
            }

            // decimal.ToString keeps the scale of its operands, so 12.50 prints as "12.50" under
            // en-US and is sent as "12,50".
            rps90.ValorISS = totValorIss.ToString().Replace(".", ",");
            rps90.ValorDed = loteRps.ValorTotalDeducoes.Replace(".", ",");
            rps90.ValorIssRetTom = totValorIssRet.ToString().Replace(".", ",");
            // Counts every Reg30 item across all Reg20 entries, treating a null Reg30 as empty.
            // One RPS with COFINS and PIS plus one with no tributes gives "2".
            rps90.QtdReg30 = sdtRpsIn.Reg20.SelectMany(reg20 => reg20.Reg30 ?? Enumerable.Empty<Sdt_ProcessarpsInSDTRPSReg20ItemReg30Item>()).Count().ToString();
            rps90.ValorTributos = totValorTributos.ToString().Replace(".", ",");


            // Atualizar Reg90
            sdtRpsIn.Reg90 = rps90;

            // The returned request holds the login, the filled SDTRPS header, all Reg20 items and
            // Reg90. InternalRecepcionarLoteRps sends it without changing it further.
            return sdtProcessaRpsInfo;
        }
    }
}
