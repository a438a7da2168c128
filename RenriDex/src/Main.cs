/*
 * Exposes static operations that issue, submit, query, cancel and substitute service invoices
 * (NFS-e) for many municipalities, choosing the behaviour per call from the municipality's IBGE
 * code. The static constructor runs once, before any member is used. It finds the folder the
 * library runs from, configures log4net from an XML file there, records the assembly version, and
 * loads the user configuration into DllAppSettings. It throws if the required configuration pair
 * is missing. Most operations then follow one path: push a log4net context label, log the
 * arguments, store the caller's environment in the shared static Ambiente, call
 * WsHelper.SetAmbiente(), resolve Implementacao.GetImplementacao(codIbgeMunicipio) and return that
 * implementation's string. Batch and invoice submission calls also pass a licence check unless the
 * environment starts with H. Failures are normally caught and returned as a serialized RetNfseEasy
 * message, with the departures from that noted on each method.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Hosting;
using log4net;
using log4net.Config;
using RenriDex.FrameWork;
using RenriDex.HandlersXmlFiles;
using RenriDex.SaatriV21;
using SharedUtils;

namespace RenriDex
{
    /// <summary>
    /// Every operation is static and returns a string. The state the operations share lives in
    /// static members, so it is common to every caller in the AppDomain: DllPath, DllPathWeb,
    /// Ambiente, X509KeyStorageFlags and _versaoDll. The licence checks below read the Ambiente
    /// field rather than their own parameter. If two threads run operations for different
    /// environments at the same moment, each one may therefore see the value the other wrote last.
    /// </summary>
    public class Main : ProjetoBase
    {
      /// <summary>
      /// Has no body. Every operation is static, so an instance adds no state. Creating one still
      /// runs the static constructor first, and fails the same way as any static call if that
      /// constructor threw.
      /// </summary>
      public Main()
      {
      }

      /// <summary>
      /// A bare file name, combined with DllPath to build the path given to XmlConfigurator. The
      /// folder chosen in the static constructor therefore decides which logger file is read.
      /// </summary>
      private const string LoggerFileName = @"LoggerRenriDexDll.xml";
      /// <summary>
      /// Only its existence is tested, and it must sit in the same folder as UserRenriDex.config.
      /// The static constructor never parses it, yet initialization fails when it is absent from
      /// both candidate folders.
      /// </summary>
      private const string RenriDexConfigFileName = @"RenriDex.dll.config";
      /// <summary>
      /// Used to find the assembly on disk so its version can be read. If the file is in neither
      /// folder, only a log error results and _versaoDll stays empty.
      /// </summary>
      private const string AssemblyRenriDexFileName = @"RenriDex.dll";
      /// <summary>
      /// The configuration that is actually parsed. HandlerXmlSerializerConfigXml reads it, and its
      /// XmlConfig becomes DllAppSettings.
      /// </summary>
      private const string UserRenriDexConfigFileName = @"UserRenriDex.config";

      /// <summary>
      /// The first folder searched for the DLL and both configuration files. Under a web host it is
      /// the AppDomain base directory; otherwise it is the directory of the executing assembly.
      /// Only the static constructor assigns it.
      /// </summary>
      public static string DllPath { get; set; }
      /// <summary>
      /// The second candidate folder: the base directory's bin subfolder when hosted, and an empty
      /// string otherwise. Each fallback branch below tests HostingEnvironment.IsHosted before
      /// probing it, so the empty value is never combined into a path outside a web host.
      /// </summary>
      public static string DllPathWeb { get; set; }
        /// <summary>
        /// Holds the environment string from the most recent caller. Operations assign it right
        /// before WsHelper.SetAmbiente(), which takes no argument, so keep that order when adding
        /// new entry points. Submission methods skip the licence check when this value, trimmed and
        /// upper-cased, starts with H.
        /// </summary>
        public static string Ambiente; 
        /// <summary>
        /// Copied from AppSettings.X509KeyStorageFlags in the user configuration when present, and
        /// left null otherwise. TestarComunicacaoWS reads the DllAppSettings value directly rather
        /// than this field.
        /// </summary>
        public static string X509KeyStorageFlags;
      /// <summary>
      /// The version text of the DLL located on disk, set once by the static constructor. It stays
      /// empty when the file is in neither folder or reading it throws, and GetVersaoDll then
      /// returns the empty string.
      /// </summary>
      private static string _versaoDll = String.Empty;

      /// <summary>
      /// Runs once per AppDomain, before the first access to Main. If it throws, the runtime wraps
      /// the error in TypeInitializationException, and every later access to Main in that AppDomain
      /// fails the same way. The step order matters. Paths come first because logging needs
      /// DllPath. Logging comes next because the version and configuration steps report through it.
      /// Configuration comes last and is the only step whose failure is fatal.
      /// </summary>
      static Main()
      {
        // Pushes a label onto log4net's per-thread NDC stack. The using pops it on every exit,
        // including the rethrow at the end of the outer catch, so messages logged during
        // initialization carry the label.
        using(log4net.ThreadContext.Stacks["NDC"].Push("Main Constructor"))
        {
        // Sets the culture only on the thread that happens to trigger type initialization. Threads
        // that call operations later keep whatever culture they already had.
        Thread.CurrentThread.CurrentCulture = new CultureInfo(@"en-US");
        // position is overwritten before each step so the outer catch can report how far
        // initialization got. For example, an exception inside XmlConfigurator.Configure is
        // reported with the text holding the logger path, which was assigned just before that
        // call.
        var position = "Carregando LoggerRenriDexDll.Xml";
        try
        {
          // Chooses the folder layout. A hosted web application keeps assemblies under bin below
          // the site's base directory, so both locations become candidates. A desktop process uses
          // only the assembly's own directory.
          if (HostingEnvironment.IsHosted)
          {
            position = "Ambiente é Hosted (Web).";
            // Under a web host the base directory is the site root, not the folder of the DLL.
            // That is why the bin child is also recorded for the fallbacks below.
            DllPath = AppDomain.CurrentDomain.BaseDirectory;
            DllPathWeb = Path.Combine(DllPath, @"bin");
          }
          else
          {
            position = "Ambiente é Windows.";
            // Outside a web host the logger file, the DLL and both configuration files are
            // expected next to the assembly itself.
            DllPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            DllPathWeb = string.Empty;
          }

          // Path.GetDirectoryName returns null for a root path or a null location. Stopping here
          // gives a clear message instead of an ArgumentNullException from Path.Combine a few
          // lines later.
          if(DllPath == null)
            throw new Exception(@"Impossivel obter caminho do Assembly : [Assembly.GetExecutingAssembly().Location].");

          position = string.Format(@"Path definido e DllPath:[{0}]", DllPath);
          var loggerFileNameWithPath = Path.Combine(DllPath, LoggerFileName);
          position = string.Format(@"Path definido para Logger:[{0}]", loggerFileNameWithPath);
          // Configures logging from the file in DllPath before any Log call in this constructor,
          // so every message below uses that configuration. When hosted, only DllPath is tried for
          // this file, never the bin folder.
          XmlConfigurator.Configure(new FileInfo(loggerFileNameWithPath));
          
          Log.Info(@"------- Application Main Easy Start -------- ");
          Log.Info(string.Format("Versão Log4Net: {0}", "2.0.7"));
          Log.Info(string.Format("Arquivo 'LoggerRenriDexDll.xml' deverá estar no PATH: {0}", loggerFileNameWithPath));
          Log.Info(string.Format(@"DLL Path: {0}",
                                        HostingEnvironment.IsHosted
                                          ? string.Format(@"INICIADO EM AMBIENTE WEB, PATH: {0}", DllPath)
                                          : string.Format(@"INICIADO EM AMBIENTE WINDOWS, PATH: {0}", DllPath)));
          position = "Iniciando carga do Assemby para obter a versão, validar em ambiente Web";
          Log.Info("********** Registro de Path e Versão de Assembly para suporte *************");
          // Version probing has its own try. A load or read failure is logged as Fatal with the
          // current position, but initialization continues with _versaoDll left empty.
          try
          {
            Assembly objDll = null;
            var tmpDllPath = string.Empty;

            // Tries the current folder first and falls back to bin only when hosted. Example:
            // hosted, with RenriDex.dll only under bin. The first test fails, the second succeeds,
            // and tmpDllPath becomes DllPathWeb.
            if (File.Exists(Path.Combine(DllPath, AssemblyRenriDexFileName)))
            {
              // Assembly.LoadFrom loads the file from the full path just tested. The returned
              // assembly is used only to read its version below.
              objDll = Assembly.LoadFrom(Path.Combine(DllPath, AssemblyRenriDexFileName));
              tmpDllPath = DllPath;
            }
            else if (HostingEnvironment.IsHosted && File.Exists(Path.Combine(DllPathWeb, AssemblyRenriDexFileName)))
            {
              // Same load as above, from the bin folder. tmpDllPath records which folder won so
              // the log line reports the path actually used.
              objDll = Assembly.LoadFrom(Path.Combine(DllPathWeb, AssemblyRenriDexFileName));
              tmpDllPath = DllPathWeb;
            }
            else
            {
              // The DLL is in neither folder. This is only logged: objDll stays null, the version
              // block is skipped, and loading carries on.
              Log.Error(
                string.Format(@" --> Não encontrado a DLL nos caminhos [{0}] ou [{1}]", DllPath, DllPathWeb));
            }

            if (objDll != null)
            {
              // Version.ToString() yields all four components, for example 1.2.3.4. This string is
              // what GetVersaoDll and the per-operation Debug headers report.
              _versaoDll = objDll.GetName().Version.ToString();
              Log.Info(string.Format(
                                            @" Coletando Dados para incialização...{0} --> Versão RenriDex.dll: {1}{0} --> Caminho Assembly (DLL): {2}{0} --> Certifique-se de que os arquivos de configuração estejam presentes: {0} --> {3} e {0} --> {4}",
                                            Environment.NewLine, _versaoDll, tmpDllPath,
                                            UserRenriDexConfigFileName, RenriDexConfigFileName));
            }
          }
          catch (Exception ex)
          {
            // Builds one message from the exception's text and stack trace, then appends position
            // and DllPath so the log shows which path was being probed.
            var msg = MessageUtils.ExtractMessageAndStackTrace(ex);
            msg += string.Format(@"{0} Processamento na Posição:{1}{0} -->dllpath:[{2}].", Environment.NewLine,
                                        position, DllPath);
            Log.Fatal(msg, ex);
          }

          position = "Gerando paths para Registrar no LOG.";
          // Logs three candidate locations side by side for support staff: base directory,
          // base\bin and the executing assembly's directory. They are computed independently of
          // the folder chosen above.
          var appPath1 = AppDomain.CurrentDomain.BaseDirectory;
          var appPath2 = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
          var appPath3 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,@"bin");
          Log.Info(string.Format("<CurrentDomain.BaseDirectory (AppPath .exe)> --> [{0}]", appPath1));
          Log.Info(string.Format(@"<CurrentDomain.BaseDirectory\bin> --> [{0}]", appPath3));
          Log.Info(string.Format("<GetExecutingAssembly().Location (.dll)> --> [{0}]", appPath2));
          Log.Info("********** FIM do Registro de Path e Versão de Assembly para suporte *************");
          position = "Iniciando carga dos arquivos de Configuração XML (handler): RenriDex.dll e UserRenriDex.config";
          HandlerXmlSerializerConfigXml handlerXmlSerializerConfigXml;
          // Both configuration files must be found in the same folder. Example:
          // RenriDex.dll.config in DllPath and UserRenriDex.config only in bin. The first test
          // fails, and the second fails because bin lacks the .dll.config, so initialization ends
          // with the fatal error below.
          if (File.Exists(Path.Combine(DllPath, RenriDexConfigFileName))
              &&
              File.Exists(Path.Combine(DllPath, UserRenriDexConfigFileName)))
          {
            // Only the user configuration is parsed. Its XmlConfig object becomes DllAppSettings,
            // which TestarComunicacaoWS and the X509KeyStorageFlags check below read.
            handlerXmlSerializerConfigXml =
              new HandlerXmlSerializerConfigXml(Path.Combine(DllPath, UserRenriDexConfigFileName));
            DllAppSettings = handlerXmlSerializerConfigXml.XmlConfig;
          }
          else
          {
            // This fallback is taken only under a web host, where both files sit in the bin
            // folder.
            if (HostingEnvironment.IsHosted 
            && 
                File.Exists(Path.Combine(DllPathWeb, RenriDexConfigFileName))
            && 
                File.Exists(Path.Combine(DllPathWeb, UserRenriDexConfigFileName)))
            {
              handlerXmlSerializerConfigXml =
                new HandlerXmlSerializerConfigXml(Path.Combine(DllPathWeb, UserRenriDexConfigFileName));
              DllAppSettings = handlerXmlSerializerConfigXml.XmlConfig;
            }
            else
            {
              // The message lists both required file names and both folders searched, with {0} as
              // the line break. Outside a web host the second path prints as empty because
              // DllPathWeb is empty there.
              var txtExcept = string.Format(@"ERRO, ENCERRANDO APP: Não encontrou um dos arquivos XML obrigatórios (2 xml), ou ambos, nos locais onde está a executando a aplicação corrente: {0}" +
                                            "\t --> Dll CONFIG:[{1}] e {0}"                                                                +
                                            "\t --> User CONFIG[{2}] {0}"                                     +
                                            " \t --> Path:[{3}] ou {0}"                                           +
                                            "\t --> Path:[{4}]{0}",
                                            Environment.NewLine                                                   , //{0} 
                                            RenriDexConfigFileName                                             , //{1}
                                            UserRenriDexConfigFileName                                         , //{2}
                                            DllPath                                                               , //{3}
                                            DllPathWeb                                                              //{4}
                      );

              // The text goes to the plain file before log4net. It then survives even if the
              // logger configuration produced no usable appender.
              position = txtExcept;
                            WriteToFile(position);
                            Log.Fatal(txtExcept);
              // The outer catch below catches this exception too. The same text is therefore
              // written to the file and logged a second time, wrapped with position and a stack
              // trace, before the final throw.
              throw new Exception(txtExcept);
            }
          }

          // Reached only after one of the two branches assigned handlerXmlSerializerConfigXml. The
          // remaining path always throws, which is what lets the compiler accept this use of the
          // variable.
          Log.Info(HelperImprimirParametrosSvc.ImprimirParametros(handlerXmlSerializerConfigXml.XmlConfig, AssemblyRenriDexFileName));

          position = "Carregando AppSettings Hosted (WebApp).";
          // A missing flag setting is not an error. The static field stays null, and
          // TestarComunicacaoWS will pass false as its third certificate-loading argument.
          if (DllAppSettings.AppSettings.X509KeyStorageFlags != null)
            X509KeyStorageFlags = DllAppSettings.AppSettings.X509KeyStorageFlags;
          else
          {
            Log.Info("****** ATENÇAO: X509KeyStorageFlags não existe no arquvivo <UserRenriDex.config> *******");
          }
        }
        catch (Exception ex)
        {
          // In this format {0} is the line break, {1} is position and {2} is DllPath. The
          // exception text and stack trace are appended afterwards.
          var logMessage = string.Format(@"[Forçando EXCEÇÃO e saindo da DLL] Processamento na Posição:{1}{0} -->dllpath:[{2}].", Environment.NewLine, position, DllPath);
          logMessage += MessageUtils.ExtractMessageAndStackTrace(ex);
          // Written to the text file first, so the failure is recorded even if logging was never
          // configured. If this write itself fails, its exception escapes instead and the next two
          // lines do not run.
          WriteToFile(logMessage);
          Log.Fatal(logMessage, ex);
          // Throws a new plain Exception whose message already contains the original text and
          // stack trace. The original exception is not attached as InnerException, so callers see
          // it only through this message inside the TypeInitializationException.
          throw new Exception(logMessage);
        }
      }
    }

        /// <summary>
        /// Appends one line to RenriDexMain_Exception.txt in the AppDomain base directory, which is
        /// not necessarily DllPath. If the append fails, the error is printed to the console and
        /// rethrown. In the static constructor, that rethrown error replaces the one being
        /// reported.
        /// </summary>
        private static void WriteToFile(string logMessage)
        {
            try
            {
                // The path is built from AppDomain.CurrentDomain.BaseDirectory rather than
                // DllPath, so it is valid even when DllPath was never determined.
                var txtPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenriDexMain_Exception.txt");
                File.AppendAllText(txtPath, logMessage + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // Console output is the last resort when the file cannot be written. throw keeps
                // the original stack of the IO failure.
                Console.Write(ex.Message);
                throw;
            }
        }
    /// <summary>
    /// Round-trip test for one municipality's implementation. The implementation's Echo result is
    /// wrapped in a pipe-separated success message and returned as XML. Unlike the service calls
    /// further down, this method neither stores ambiente in the static field nor calls
    /// WsHelper.SetAmbiente; ambiente only appears in the echoed text.
    /// </summary>
    public static string Echo(string ambiente, string codIbgeMunicipio, string texto)
    {
      // Most operations push their own name here. Lines logged further down the call chain then
      // carry the label, and the using pops it on both return and exception.
      using(log4net.ThreadContext.Stacks["NDC"].Push("Echo"))
      {
      Log.Debug(string.Format(@"Entrando no método Main.Echo() {0}---> Ambiente:[{1}] {0}---> CodIbge:[{2}] {0}---> Texto:[{3}] {0}", Environment.NewLine, ambiente, codIbgeMunicipio, texto));
      try
      {
        // The success prefix is completed with the implementation's data and a closing pipe before
        // RetNfseEasy parses it. Example: data "OK" gives a string ending in "ECHO: OK|".
        var sSerialize = @"MensagemNfseEasyWs|1|Processado com Sucesso. ECHO: ";
        // The implementation is chosen by the IBGE code. A code with no implementation makes this
        // throw, which lands in the catch below.
        var implementacao = Implementacao.GetImplementacao(codIbgeMunicipio);
        // The text sent down combines the caller's text, ambiente and the municipality's
        // configuration element. The reply therefore shows which settings were resolved for that
        // code.
        var sData = implementacao.Echo(codIbgeMunicipio, string.Format(@"{0} AMBIENTE:{1} SETTINGS:{2}", texto, ambiente, MunicipioSettings.GetElementoMunicipioConfig(codIbgeMunicipio)));
        sSerialize += sData + @"|";
        // RetNfseEasy receives the whole pipe-separated string and SerializeToXml turns it into
        // the XML returned to the caller.
        var nfse = new RetNfseEasy(sSerialize);
        return nfse.SerializeToXml();
      }
      catch (Exception ex)
      {
                Log.Error(ex);
        // The failure path returns MsgErrToStringTxt(), a text form, while success returns
        // SerializeToXml(). Callers must therefore handle both result shapes from this method.
        var echo = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
        return echo.MsgErrToStringTxt();
      }
      }
    }

    /// <summary>
    /// Converts an XML document to the municipality's text layout through its implementation. No
    /// Ambiente, WsHelper, licence or certificate step is involved. Both the incoming XML and the
    /// converted text are logged at Debug level, so large documents enlarge the log.
    /// </summary>
    public static string ConverterXml2Txt(string codIbgeMunicipio, string xml)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("ConverterXml2Txt"))
      {
      Log.Debug(string.Format(@"Entrando no método Main.ConverterXml2Txt(): [Dll Versao:{2}] {3} Parâmetros RECEBIDOS: {3}---> CodIbge:[{0}] {3}---> Xml: {1}{3}", codIbgeMunicipio, xml, _versaoDll, Environment.NewLine));
      try
      {
        // GetImplementacao and the conversion share one try. An unknown municipality code
        // therefore produces the same -1031 parsing message as malformed XML.
        var txt = Implementacao.GetImplementacao(codIbgeMunicipio).ConverterXml2Txt(codIbgeMunicipio, xml);
        Log.Debug(string.Format(@"RESULTADO Xml Convertido :{0} --> {1}",
                                  Environment.NewLine, txt));
        return txt;

      }
      catch (Exception ex)
      {
        // The received XML is repeated in the error log together with the exception, so the
        // failing input can be reproduced from the log alone.
        Log.Error(@"Erro em ConverterXml2Txt(). (1.) Erro na analise do documento XML recebido." +
                  string.Format(@" Verifique se o documento informado está correto. Codigo Municipio: [{0}], XML Recebido: {1}", codIbgeMunicipio, xml), ex);
        // Returns the text form via MsgErrToStringTxt(), matching Echo's failure path rather than
        // the XML returned by the query methods.
        var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1031| Falha na conversão do XML. O documento pode conter erros na sua formatação ou caracteres inválidos (parsing EntityName Error). Acione seu suporte caso persista a condição de erro.|", ex.Message);
        return retNfse.MsgErrToStringTxt();
      }
      }
    }

    /// <summary>
    /// Overload without a logo. It forwards null as logoBase64, and the renderer chosen in Rps2Pdf
    /// receives that null.
    /// </summary>
    public static string ConverterRps2Pdf(string codIbgeMunicipio, string conteudoLoteTxt, string caminhoPdf)
    {
        return Rps2Pdf(codIbgeMunicipio, conteudoLoteTxt,caminhoPdf, null);
    }
        /// <summary>
        /// Overload with a Base64 logo, forwarded unchanged to Rps2Pdf. Both overloads share its
        /// error rule: an exception yields an empty string, not XML.
        /// </summary>
        public static string ConverterRps2Pdf(string codIbgeMunicipio, string conteudoLoteTxt, string caminhoPdf, string logoBase64)
        {
            return Rps2Pdf(codIbgeMunicipio, conteudoLoteTxt, caminhoPdf, logoBase64);
        }

    /// <summary>
    /// Only reformats XML text. codIbgeMunicipio is logged but plays no part in the formatting.
    /// </summary>
    public static string FormatarXml(string codIbgeMunicipio, string xml)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("FormatarXml"))
      {
      Log.Debug(
        string.Format(
                      @"Entrando no método Main.FormatarXml(). Parâmetros RECEBIDOS: " + Environment.NewLine +
                      @"---> CodIbge:[{0}] " + Environment.NewLine +
                      "---> Xml:\n{1}",
                      codIbgeMunicipio,
                      xml
                    )
                  );
      // There is no try here, so an exception from FormatarUtils.GetFormatXml reaches the caller
      // unconverted, unlike most operations in this class.
      return FormatarUtils.GetFormatXml(xml);
      }
    }

        /// <summary>
        /// Checks that the municipality's endpoint can be reached with a client certificate. It
        /// loads the certificate, checks its status, sends one request with the certificate
        /// attached, and returns success with the URL as detail. The response body is only logged,
        /// so any reply for which GetResponse does not throw counts as success.
        /// </summary>
        public static string TestarComunicacaoWS(string ambiente, string codIbgeMunicipio,
      string certFileNameOrThumbPrint, string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("TestarComunicacaoWS"))
      {
            // These two lines are outside the try. An exception from WsHelper.SetAmbiente
            // therefore reaches the caller, and RestoreValidation in the finally does not run for
            // it.
            Ambiente = ambiente;
            WsHelper.SetAmbiente();

        // senha ?? string.Empty keeps ABXmlUtils.AXml from receiving null. The value logged is
        // AXml's output.
        Log.Debug(
          string.Format(
                        @"Entrando no método Main.TestarComunicacaoWS(): " + Environment.NewLine +
                        @"---> Ambiente:[{0}] " + Environment.NewLine +
                        @"---> CodIbge:[{1}] " + Environment.NewLine +
                        @"---> CertFileNameOrThumbPrint:[{2}] " + Environment.NewLine +
                        @"---> Senha:[{3}] " + Environment.NewLine,
                        ambiente,
                        codIbgeMunicipio,
                        certFileNameOrThumbPrint,
                        ABXmlUtils.AXml(senha??string.Empty)
                      )
                    );

        // Stays null when the certificate comes back null together with a status that has no case
        // below. The final return then substitutes a generic -1999 message without detail.
        RetNfseEasy retNfse = null;
        try
        {
          X509Certificate2 oCertificado = null;

          CertificadoUtils.SituacaoCertificado oSituacao;

          // The third argument is true only when X509KeyStorageFlags in the user configuration is
          // non-blank. It is read from DllAppSettings on every call, not from the static field.
          oCertificado = CertificadoUtils.GetCertificate(certFileNameOrThumbPrint, senha,! string.IsNullOrWhiteSpace(DllAppSettings.AppSettings.X509KeyStorageFlags),  out oSituacao);

          // Three statuses map to their own codes: -1058 incomplete chain, -1059 expired, -1060
          // not loaded. Any other non-Normal status falls out of the switch and continues to the
          // null check below.
          if (oSituacao != CertificadoUtils.SituacaoCertificado.Normal)
          {
            switch (oSituacao)
            {
              case CertificadoUtils.SituacaoCertificado.CadeiaNaoCompleta:
                return new RetNfseEasy(@"MensagemNfseEasy|-1058|Certificado não possui a cadeia completa, exporte com toda a cadeia para processar corretamente.|").
                          SerializeToXml();
              case CertificadoUtils.SituacaoCertificado.CertificadoVencido:
                return
                  new RetNfseEasy(@"MensagemNfseEasy|-1059|Certificado Vencido, atualize seu certificado antes de emitir NFS-e.|").
                    SerializeToXml();
              case CertificadoUtils.SituacaoCertificado.NaoCarregadoProblemaNaInstalacao:
                return
                  new RetNfseEasy(@"MensagemNfseEasy|-1060|Certificado Nulo ou inexistente. Erro ao tentar carregar certificado de um arquivo (PFX), reposutório (ThumbPrint) ou formato Base64.|").
                    SerializeToXml();

            }
          }

          // Without a certificate no request is sent, and retNfse stays null for the generic reply
          // at the end.
          if (oCertificado != null)
          {
            var setExpect100 = false;
            // bool.TryParse accepts only "true" or "false", ignoring case and surrounding
            // whitespace. A value such as "sim", or a null attribute, fails, and the flag is
            // forced to false with an error logged.
            var isOk = Boolean.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.SetExpect100Continue), out setExpect100);
            if (!isOk)
            {
              setExpect100 = false;
              Log.Error(@" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
            }
            // Changes certificate validation for the request below. The finally block restores it
            // on every exit from the try, including the early status returns that occur before
            // this call.
            EasySslValidator.OverrideValidation(setExpect100);
            // The URL comes from the municipality's configuration for the environment set above,
            // so the same code can hit different hosts depending on ambiente.
            var url = WsHelper.GetUrl(codIbgeMunicipio);
            var request = (HttpWebRequest)WebRequest.Create(url);
            // The client certificate is presented in the TLS handshake. Without it, an endpoint
            // that requires mutual TLS rejects the connection with a WebException.
            request.ClientCertificates.Add(oCertificado);
            // KeepAlive false asks for the connection to close after this single request, so
            // repeated tests open fresh connections.
            request.KeepAlive = false;
            // GetResponse throws WebException for connection failures and for error status codes.
            // Reaching the next line means the server answered with a success status.
            var response = (HttpWebResponse)request.GetResponse();
            // The body is decoded as ISO-8859-1 whatever charset the response declares. It only
            // feeds the Debug log, so the decoding does not affect the result.
            var stream = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(@"ISO-8859-1"));
            var txt = stream.ReadToEnd();
            Log.Debug(string.Format(
                              @"STATUSCODE: {0}" + Environment.NewLine +
                              @"STATUSDESCRIPTION: {1}" + Environment.NewLine +
                              @"RESPONSESTREAM: {2}" + Environment.NewLine,
                              response.StatusCode.ToString(),
                              response.StatusDescription,
                              txt
                            ));
            // Closing the response also closes its stream and releases the connection before the
            // success message is built.
            response.Close();
            // Success carries the URL as detail, showing which endpoint answered for this
            // municipality and environment.
            retNfse = new RetNfseEasy(@"MensagemNfseEasy|1|Processado com Sucesso.|", url);
          }
        }
            catch (CryptographicException cex)
            {
                // The catches run from most specific to general. CryptographicException, raised
                // while loading or using the certificate, maps to -1028 with the exception message
                // as detail.
                Log.Error(@"Erro em Main.TestarComunicacaoWS().", cex);
                retNfse =
                  new RetNfseEasy(@"MensagemNfseEasy|-1028|Ocorreu um erro em uma operação criptográfica, consulte o log para maiores detalhes.|", cex.Message);
            }
            catch (WebException wex)
            {
                // Network failures and HTTP error statuses both arrive here. An endpoint answering
                // 404 or 500 is therefore reported as -1026, not as success.
                Log.Error(@"Erro em Main.TestarComunicacaoWS().", wex);
                retNfse =
                  new RetNfseEasy(@"MensagemNfseEasy|-1026|Erro ao acessar a rede com um protocolo conectável (Request/Response), verifique as conexões de Rede.|", wex.Message);
            }
            catch (Exception ex)
            {
                // Anything else, including an unknown municipality in GetAtributoXmConfig or
                // WsHelper.GetUrl, becomes -1999 with the exception message.
                Log.Error(@"Erro em Main.TestarComunicacaoWS()", ex);
                retNfse =
                  new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
            }
            finally
            {
                // Runs on every exit from the try, including the certificate-status returns, so
                // validation is restored even when OverrideValidation was never reached.
                EasySslValidator.RestoreValidation();
            }
        // Any path that neither returned early nor assigned retNfse ends with the generic -1999
        // message, so the method never returns null.
        return retNfse != null ? retNfse.SerializeToXml()
            : new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|").SerializeToXml();
      }
    }


    /// <summary>
    /// Returns the Versao attribute configured for the municipality, or "-1" when the lookup
    /// throws. Rps2Pdf switches on this value, so "-1" there leads to the -1050 reply.
    /// </summary>
    public static string GetVersao(string codIbgeMunicipio)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("GetVersao"))
      {
      try
      {
        // Recupera a propriedade Versao do arquivo Municipio.config
        return MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Versao);
      }
      catch (Exception ex)
      {
        Log.Error(ex);
        // "-1" is returned as a string with only an error logged. Callers cannot tell it from a
        // configured value except by comparing with "-1".
        return "-1";
      }
      }
    }

    /// <summary>
    /// Returns the Classe attribute of the municipality's configuration entry, or "-1" if the
    /// lookup throws.
    /// </summary>
    public static string GetClasse(string codIbgeMunicipio)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("GetClasse"))
      {
        try
        {
          // Recupera a propriedade Classe do arquivo Municipio.config
          return MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Classe);
        }
        catch (Exception ex)
        {
          Log.Error(ex);
          return "-1";
        }
      }
    }

    /// <summary>
    /// Returns the Tag attribute of the municipality's configuration entry, or "-1" if the lookup
    /// throws.
    /// </summary>
    public static string GetTag(string codIbgeMunicipio)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("GetTag"))
      {
        try
        {
          // Recupera a propriedade Tag do arquivo Municipio.config
          return MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Tag);
        }
        catch (Exception ex)
        {
          Log.Error(ex);
          return "-1";
        }
      }
    }

    /// <summary>
    /// Reads MunicipioKeyValues.Versao, the same key as GetVersao, so for any given code the two
    /// methods return the same string.
    /// </summary>
    public static string GetModelo(string codIbgeMunicipio)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("GetModelo"))
      {
        try
        {
          // Recupera a propriedade Versao do arquivo Municipio.config
          return MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Versao);
        }
        catch (Exception ex)
        {
          Log.Error(ex);
          return "-1";
        }
      }
    }

        /// <summary>
        /// Reads the licence file, transforms its text with ABXmlUtils.BXml, and expects exactly
        /// one hyphen-separated pair. The second part is returned as the success detail. Any
        /// failure becomes -1001 with the exception message: missing file, null path, transform
        /// error or wrong part count.
        /// </summary>
        public static string ValidarLicenca(string licensePath)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ValidarLicenca"))
            {
                RetNfseEasy retNfse = null;
                Log.Debug(string.Format(@"Caminho do arquivo de licença: [{0}]", licensePath));

                try
                {
                    // File.ReadAllText throws for a null, empty or missing path. Each of these
                    // ends in the catch with -1001.
                    var sLic = System.IO.File.ReadAllText(licensePath);

                    retNfse = null;
                    
                    // The split below works on the transformed text, not on the raw file content.
                    var sLicA = ABXmlUtils.BXml(sLic);

                    // StringSplitOptions.None keeps empty parts. "A-B" gives two parts and passes;
                    // "A-B-C" gives three and "AB" gives one, and both are rejected by the length
                    // test. "A-" gives two parts with an empty second.
                    var arLicA = sLicA.Split(new string[] { "-" }, StringSplitOptions.None);
                    // Wrong part counts are turned into an exception so they share the catch, and
                    // the -1001 reply, with read and transform errors.
                    if (arLicA.Length != 2) throw new Exception("Licença formato inválido");

                    Log.Debug(string.Format(@"CNPJ: [{0}]; Data de validade: [{1}]", arLicA[0], arLicA[1]));

                    // Only the second part is returned. The first part appears only in the Debug
                    // log above.
                    var dias = arLicA[1];

                    retNfse = new RetNfseEasy(@"MensagemNfseEasy|1|Processado com Sucesso.|", dias);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    // Every failure shares code -1001. The exception message passed as detail is
                    // what distinguishes them.
                    retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1001|Licença não pode ser validade. Verifique os parâmetos e se ainda persistir, acione o suporte.|", ex.Message);
                }

                // retNfse is non-null here on both paths: the try either assigns it or fails into
                // the catch, which assigns it.
                Log.Debug(string.Format(@"Retorno d método: [{0}]", retNfse.SerializeToXml()));

                return retNfse.SerializeToXml();
            }
        }

    /// <summary>
    /// Returns the version recorded by the static constructor, or an empty string if the assembly
    /// file was not found there. The try cannot fail on a field read, so "-1" is not expected in
    /// practice.
    /// </summary>
    public static string GetVersaoDll()
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("GetVersaoDll"))
      {
        try
        {
          return _versaoDll;
        }
        catch (Exception ex)
        {
          Log.Error(ex);
          return "-1";
        }
      }
    }




    #region Metódos Genéricos Rps v1.0 e v1.1

    /// <summary>
    /// Submits an XML RPS batch through the municipality's implementation after the licence gate.
    /// The implementation's reply is returned as-is. Only failures, including licence refusal, are
    /// shaped here.
    /// </summary>
    public static string RecepcionarLoteRps(string ambiente, string codIbgeMunicipio, string conteudoLoteXml,
      string certFileNameOrThumbPrint, string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRps"))
      {
            // Outside the try, so an exception from WsHelper.SetAmbiente propagates to the caller
            // instead of becoming -1999.
            Ambiente = ambiente;
            WsHelper.SetAmbiente();

        Log.Debug(string.Format(
          @"Entrando no método Main.RecepcionarLoteRps(): [Dll Versao:{4}] {5}---> CodIbge:[{0}] {5}---> certFileNameOrThumbPrintOrCNPJ:[{1}] {5}---> Senha criptografada:[{2}]{5}---> conteudoLoteXml:{5}{3}{5}",
          codIbgeMunicipio, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty), conteudoLoteXml, _versaoDll, Environment.NewLine));

        // Assigned only by ValidarLicenciamento's out parameter or by the catch. No default is
        // needed because each path that reads it has assigned it first.
        RetNfseEasy retNfse;

        try
        {
          // || short-circuits. For ambiente " homologacao", the trimmed upper form "HOMOLOGACAO"
          // starts with H, so ValidarLicenciamento is never called. For "P" it is called with the
          // batch content. A null ambiente throws NullReferenceException on Trim, which the catch
          // turns into -1999.
          if (Ambiente.Trim().ToUpper().StartsWith("H") || ProcessarLicencaEasy.ValidarLicenciamento(conteudoLoteXml, codIbgeMunicipio, out retNfse))
          {
                        // The municipality's implementation receives the certificate name or
                        // thumbprint and the password unchanged. It also builds the reply.
                        return Implementacao.GetImplementacao(codIbgeMunicipio).RecepcionarLoteRps(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
          }

          // Reached only when the licence check returned false. The out parameter is then
          // definitely assigned and carries the refusal message.
          return retNfse.SerializeToXml();

        }
        catch (Exception ex)
        {
          // ex.Message is passed as the detail argument, so the caller sees the cause inside the
          // -1999 message.
          retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          var retorno = retNfse.SerializeToXml();
          // Only the serialized XML is logged here, not the exception object, so the stack trace
          // does not reach the log for these submission methods.
          Log.Error(retorno);
          return retorno;
        }
      }
    }

    #region Metódos Genéricos Rps v1.0 e v1.1 em TXT SISARP SOFTWARES
    /// <summary>
    /// Método para Recepcionar o Lote do Rps em TXT no padrão SISARP
    /// </summary>
    /// <param name="ambiente">Indica se o lote de Rps deve ser direcionado para o ambiente de Homologação ("H"+qualquer string) ou Produção ("P"+qualquer string)</param>
    /// <param name="codIbgeMunicipio">Código do IBGE de 7 digitos do município, exemplo: 5300108 - Município de Brasília para padrão Sisarp</param>
    /// <param name="conteudoLoteTxt">Layout padrão SISARP de RPS onde a 1º linha é o cabecalho, N itens Rps(s) e a última linha é o Total</param>
    /// <param name="certFileNameOrThumbPrint">Path + nome do arquivo PFX ou nada (caso existe somente um certificado instalado) ou 40 posiçoes do hash do certificado cadastrado</param>
    /// <param name="senha">
    ///Deve ser uma launch passando o seguinte parãmetro: <criptografa rootPathEasyWS="C:\MeuPath\Easy V21.3.0.0\" texto="SUA SENHA" />
    ///launch.exe util: Criptografa alguns dos parâmetros trafegados por interfaceamento com a DLL. São eles: Senha Certificado e Senha WebService Fiorilli
    ///</param>
    /// <returns>Retorna em XML (sintaxe) o protocolo gerado após recepcionar o lote</returns>
    public static string RecepcionarLoteRpsTxt(string ambiente, string codIbgeMunicipio, string conteudoLoteTxt,
      string certFileNameOrThumbPrint, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxt"))
      {
        // Logs before anything else. Ambiente is not yet updated at this point, so the log line
        // does not show the environment.
        Log.Debug(string.Format(
          @"Entrando no método Main.RecepcionarLoteRpsTxt(): [Dll Versao:{4}] {5}---> CodIbge:[{0}] {5}---> certFileNameOrThumbPrintOrCNPJ:[{1}] {5}---> Senha criptografada:[{2}] {5}---> conteudoLoteTxt:{5}{3}{5}",
          codIbgeMunicipio, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty), conteudoLoteTxt, _versaoDll, Environment.NewLine));

        RetNfseEasy retNfse;

        try
        {
          // Here Ambiente is assigned inside the try. Unlike RecepcionarLoteRps, a failure in
          // WsHelper.SetAmbiente is returned as -1999 instead of propagating.
          Ambiente = ambiente;
          WsHelper.SetAmbiente();

          // Same licence gate as above. The text batch is what ValidarLicenciamento inspects.
          if (Ambiente.Trim().ToUpper().StartsWith("H") || ProcessarLicencaEasy.ValidarLicenciamento(conteudoLoteTxt, codIbgeMunicipio, out retNfse))
          {
            return Implementacao.GetImplementacao(codIbgeMunicipio).RecepcionarLoteRpsTxt(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
          }

          // Returns the refusal message produced by the licence check.
          return retNfse.SerializeToXml();
        }
        catch (Exception ex)
        {
          retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          var retorno = retNfse.SerializeToXml();
          Log.Error(retorno);
          return retorno;
        }
      }
    }
    #endregion


    /// <summary>
    /// V2 XML batch submission, with the same gate and error shape as RecepcionarLoteRps,
    /// delegating to the implementation's RecepcionarLoteRpsV2.
    /// </summary>
    public static string RecepcionarLoteRpsV2(string ambiente, string codIbgeMunicipio, string conteudoLoteXml, string certFileNameOrThumbPrint, string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsV2"))
      {
            // This first pair sits outside the try, so an exception here reaches the caller. The
            // pair is repeated inside the try, where the same exception would instead be returned
            // as -1999.
            Ambiente = ambiente;
            WsHelper.SetAmbiente();

        Log.Debug(string.Format(
          @"Entrando no método Main.RecepcionarLoteRpsV2(): [Dll Versao:{4}] {5}---> CodIbge:[{0}] {5}---> certFileNameOrThumbPrintOrCNPJ:[{1}] {5}---> Senha criptografada:[{2}] {5}---> conteudoLoteXml:{5}{3}{5}",
          codIbgeMunicipio, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty), conteudoLoteXml, _versaoDll, Environment.NewLine));

        RetNfseEasy retNfse;
        try
        {
          Ambiente = ambiente;
          WsHelper.SetAmbiente();

          // Homologation values skip the check. Otherwise the V2 XML batch goes to
          // ValidarLicenciamento.
          if (Ambiente.Trim().ToUpper().StartsWith("H") || ProcessarLicencaEasy.ValidarLicenciamento(conteudoLoteXml, codIbgeMunicipio, out retNfse))
          {
                        return Implementacao.GetImplementacao(codIbgeMunicipio).RecepcionarLoteRpsV2(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senha);
          }
          
          return retNfse.SerializeToXml();
        }
        catch(Exception ex)
        {
          retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          var retorno = retNfse.SerializeToXml();
          Log.Error(retorno);
          return retorno;
        }
      }
    }

    /// <summary>
    /// Text-layout V2 batch submission, delegating to the implementation's RecepcionarLoteRpsTxtV2.
    /// Ambiente is set only inside the try, so every failure after the log line becomes -1999.
    /// </summary>
    public static string RecepcionarLoteRpsTxtV2(string ambiente, string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtV2"))
      {
        Log.Debug(string.Format(
          @"Entrando no método Main.RecepcionarLoteRpsTxtV2() [Dll Versao:{4}] {5}---> CodIbge:[{0}] {5}---> certFileNameOrThumbPrintOrCNPJ:[{1}] {5}---> Senha criptografada:[{2}] {5}---> conteudoLoteTxt:{5}{3}{5}",
          codIbgeMunicipio, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty), conteudoLoteTxt, _versaoDll, Environment.NewLine));

        RetNfseEasy retNfse;
        try
        {
          // Setting the environment inside the try makes a SetAmbiente failure a -1999 reply
          // rather than an exception.
          Ambiente = ambiente;
          WsHelper.SetAmbiente();

          if (Ambiente.Trim().ToUpper().StartsWith("H") || ProcessarLicencaEasy.ValidarLicenciamento(conteudoLoteTxt, codIbgeMunicipio, out retNfse))
          {
            return Implementacao.GetImplementacao(codIbgeMunicipio).RecepcionarLoteRpsTxtV2(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
          }
          
          return retNfse.SerializeToXml();
        }
        catch(Exception ex)
        {
          retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          var retorno = retNfse.SerializeToXml();
          Log.Error(retorno);
          return retorno;
        }
      }
    }

    /// <summary>
    /// Generates one NFS-e from an RPS XML document rather than a batch, with the same licence
    /// gate. ValidarLicenciamento receives the RPS XML.
    /// </summary>
    public static string GerarNfseV2(string ambiente, string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint, string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("GerarNfseV2"))
      {
            Ambiente = ambiente;
            WsHelper.SetAmbiente();

        Log.Debug(string.Format(@"Entrando no método Main.GerarNfseV2(): [Dll Versao:{4}]{5}---> CodIbge:[{0}] {5}---> certFileNameOrThumbPrintOrCNPJ:[{1}] {5}---> Senha criptografada:[{2}]{5}---> conteudoRpsXml:{5}{3}{5}",
          codIbgeMunicipio, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty), conteudoRpsXml, _versaoDll, Environment.NewLine));

        RetNfseEasy retNfse;
        try
        {
          Ambiente = ambiente;
          WsHelper.SetAmbiente();

          // The same H-prefix rule decides whether the licence is checked. The refusal message is
          // returned in the line after the if.
          if (Ambiente.Trim().ToUpper().StartsWith("H") || ProcessarLicencaEasy.ValidarLicenciamento(conteudoRpsXml, codIbgeMunicipio, out retNfse)) 
          {
            return Implementacao.GetImplementacao(codIbgeMunicipio).GerarNfseV2(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senha);
          }

          return retNfse.SerializeToXml();
        }
        catch (Exception ex)
        {
          retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          var retorno = retNfse.SerializeToXml();
          Log.Error(retorno);
          return retorno;
        }
      }
    }

    /// <summary>
    /// Text-layout counterpart of GerarNfseV2. The environment is set only inside the try, and the
    /// RPS text is what the licence check sees.
    /// </summary>
    public static string GerarNfseTxtV2(string ambiente, string codIbgeMunicipio, string conteudoRpsTxt, string certFileNameOrThumbPrint, string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("GerarNfseTxtV2"))
      {
        Log.Debug(string.Format(@"Entrando no método Main.GerarNfseTxtV2(): [Dll Versao:{4}]{5}---> CodIbge:[{0}] {5}---> certFileNameOrThumbPrintOrCNPJ:[{1}] {5}---> Senha criptografada:[{2}] {5}---> conteudoRpsTxt:{5}{3}{5}",
          codIbgeMunicipio, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty), conteudoRpsTxt, _versaoDll, Environment.NewLine));

        RetNfseEasy retNfse;
        try
        {
          Ambiente = ambiente;
          WsHelper.SetAmbiente();

          // A null ambiente fails here on Trim and is returned as -1999, because the assignment
          // above left the field null.
          if(Ambiente.Trim().ToUpper().StartsWith("H") || ProcessarLicencaEasy.ValidarLicenciamento(conteudoRpsTxt, codIbgeMunicipio, out retNfse))
          {
            return Implementacao.GetImplementacao(codIbgeMunicipio).GerarNfseTxtV2(codIbgeMunicipio, conteudoRpsTxt, certFileNameOrThumbPrint, senha);
          }
          return retNfse.SerializeToXml();
        }
        catch (Exception ex)
        {
          retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          var retorno = retNfse.SerializeToXml();
          Log.Error(retorno);
          return retorno;
        }
      }
    }

    /// <summary>
    /// Queries a batch's processing status by protocol. Like the other queries and cancellations
    /// below, it has no licence check and puts the whole body, logging included, inside the try.
    /// Any exception is logged with its stack trace and returned as -1999 XML.
    /// </summary>
    public static string ConsultarSituacaoLoteRps(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo,
      string certFileNameOrThumbPrint, string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("ConsultarSituacaoLoteRps"))
      {
      try
      {
        Log.Debug(string.Format(
          @"Entrando no método Main.ConsultarSituacaoLoteRps(): [Dll Versao:{6}]{7}---> CodIbge:[{0}] {7}---> CNPJ:[{1}] {7}---> InscricaoEmissor:[{2}] {7}---> Protocolo:[{3}] {7}---> certFileNameOrThumbPrintOrCNPJ:[{4}] {7}--->  Senha criptografada:[{5}]{7}--->  Ambiente:[{8}]{7}",
          codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty), _versaoDll, Environment.NewLine, ambiente));

        // The environment is set after logging but before the implementation is resolved, so the
        // query goes to the endpoint for this call's ambiente.
        Ambiente = ambiente;
        WsHelper.SetAmbiente();

        // The implementation builds and sends the request and formats the reply, which is returned
        // unchanged.
        return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarSituacaoLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissor,
                                                                  protocolo, certFileNameOrThumbPrint, senha);
      }
      catch (Exception ex)
      {
        // Log.Error(ex) records the exception object, so, unlike the submission methods, the stack
        // trace reaches the log.
        Log.Error(ex);
        var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
        return retNfse.SerializeToXml();
      }
      }
    }

    /// <summary>
    /// Looks up an NFS-e by its RPS number, series and type. The three values are passed through as
    /// strings with no validation here.
    /// </summary>
    public static string ConsultarNfsePorRps(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps,
      string tipoRps, string certFileNameOrThumbPrint, string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRps"))
      {
      try
      {
        Log.Debug(
          string.Format(
            @"Entrando no método Main.ConsultarNfsePorRps() " + Environment.NewLine +
            @"---> CodIbge:[{0}] " + Environment.NewLine +
            @"---> CNPJ:[{1}] " + Environment.NewLine +
            @"---> InscricaoEmissor:[{2}]  " + Environment.NewLine +
            @"---> numRps:[{3}] " + Environment.NewLine +
            @"---> serieRps:[{4}] " + Environment.NewLine +
            @"---> tipoRps:[{5}] " + Environment.NewLine +
            @"---> certFileNameOrThumbPrint:[{6}] " + Environment.NewLine +
            @"---> Senha criptografada:[{7}].",
            codIbgeMunicipio, cnpj, inscricaoEmissor, numRps, serieRps, tipoRps, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty)));

        // Set inside the try, so a null or unknown environment is returned as -1999 rather than
        // thrown.
        Ambiente = ambiente;
        WsHelper.SetAmbiente();

        return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarNfsePorRps(codIbgeMunicipio, cnpj, inscricaoEmissor,
                                                              numRps, serieRps, tipoRps,
                                                              certFileNameOrThumbPrint, senha);
      }
      catch (Exception ex)
      {
        Log.Error(ex);
        var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
        return retNfse.SerializeToXml();
      }
      }
    }

    /// <summary>
    /// V2 counterpart of ConsultarNfsePorRps, with the same arguments and error shape, calling the
    /// implementation's ConsultarNfsePorRpsV2.
    /// </summary>
    public static string ConsultarNfsePorRpsV2(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps,
      string tipoRps, string certFileNameOrThumbPrint, string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsV2"))
      {
      try
      {
        Log.Debug(
          string.Format(
            @"Entrando no método Main.ConsultarNfsePorRpsV2() " + Environment.NewLine +
            @"---> CodIbge:[{0}] " + Environment.NewLine +
            @"---> CNPJ:[{1}] " + Environment.NewLine +
            @"---> InscricaoEmissor:[{2}]  " + Environment.NewLine +
            @"---> numRps:[{3}] " + Environment.NewLine +
            @"---> serieRps:[{4}] " + Environment.NewLine +
            @"---> tipoRps:[{5}] " + Environment.NewLine +
            @"---> certFileNameOrThumbPrint:[{6}] " + Environment.NewLine +
            @"---> Senha criptografada:[{7}].",
            codIbgeMunicipio, cnpj, inscricaoEmissor, numRps, serieRps, tipoRps, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty)));

        Ambiente = ambiente;
        WsHelper.SetAmbiente();
        return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarNfsePorRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissor,
                                                              numRps, serieRps, tipoRps,
                                                              certFileNameOrThumbPrint, senha);
      }
      catch (Exception ex)
      {
        Log.Error(ex);
        var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
        return retNfse.SerializeToXml();
      }
      }
    }

    /// <summary>
    /// Fetches the result of a processed batch by protocol. inscricaoEmissorMunicipal is passed
    /// through unchanged.
    /// </summary>
    public static string ConsultarLoteRps(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoEmissorMunicipal, string protocolo,
      string certFileNameOrThumbPrint, string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteRps"))
      {
      try
      {
        Log.Debug(
          string.Format(
                        @"Entrando no método Main.ConsultarLoteRps(): [Dll Versao:{6}]{7}---> CodIbge:[{0}] {7}---> CNPJ:[{1}] {7}---> InscricaoEmissor:[{2}] {7}---> protocolo:[{3}] {7}---> certFileNameOrThumbPrint:[{4}] {7}---> Senha criptografada:[{5}].{7}",
            codIbgeMunicipio, cnpj, inscricaoEmissorMunicipal, protocolo, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty), _versaoDll, Environment.NewLine));

        Ambiente = ambiente;
        WsHelper.SetAmbiente();
        return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarLoteRps(codIbgeMunicipio, cnpj, inscricaoEmissorMunicipal, protocolo,
                                                  certFileNameOrThumbPrint, senha);
      }
      catch (Exception ex)
      {
        Log.Error(ex);
        var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
        return retNfse.SerializeToXml();
      }
      }
    }

    /// <summary>
    /// V2 counterpart of ConsultarLoteRps, with the same arguments, delegating to
    /// ConsultarLoteRpsV2.
    /// </summary>
    public static string ConsultarLoteRpsV2(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoEmissorMunicipal, string protocolo,
      string certFileNameOrThumbPrint, string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsV2"))
      {
      try
      {
        Log.Debug(
          string.Format(
                        @"Entrando no método Main.ConsultarLoteRpsV2(): [Dll Versao:{6}]{7}---> CodIbge:[{0}] {7}---> CNPJ:[{1}] {7}---> InscricaoEmissor:[{2}]{7}---> protocolo:[{3}] {7}---> certFileNameOrThumbPrint:[{4}] {7}---> Senha criptografada:[{5}].{7}",
            codIbgeMunicipio, cnpj, inscricaoEmissorMunicipal, protocolo, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty), _versaoDll, Environment.NewLine));

        Ambiente = ambiente;
        WsHelper.SetAmbiente();
        return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarLoteRpsV2(codIbgeMunicipio, cnpj, inscricaoEmissorMunicipal, protocolo,
                                                  certFileNameOrThumbPrint, senha);
      }
      catch (Exception ex)
      {
        Log.Error(ex);
        var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
        return retNfse.SerializeToXml();
      }
      }
    }

    /// <summary>
    /// Searches NFS-e by number or date range and by taker or intermediary. Empty filters are
    /// passed through as given, and the implementation decides how they combine. The dates are
    /// strings, so their format is whatever the implementation expects.
    /// </summary>
    public static string ConsultarNfse(string ambiente, string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNFSe, string dataInicial,
      string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario,
      string certFileNameOrThumbPrint, string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfse"))
      {
      try
      {
        Log.Debug(string.Format(
          @"Entrando no método Main.ConsultarNfse() " + Environment.NewLine +
          @"---> CodIbge:[{0}] " + Environment.NewLine +
          @"---> CNPJ Emissor:[{1}] " + Environment.NewLine +
          @"---> InscricaoEmissor:[{2}]  " + Environment.NewLine +
          @"---> numNFSe:[{3}] " + Environment.NewLine +
          @"---> dataInicial:[{4}] " + Environment.NewLine +
          @"---> dataFinal:[{5}] " + Environment.NewLine +
          @"---> cnpjTomador:[{6}] " + Environment.NewLine +
          @"---> inscricaoTomador:[{7}] " + Environment.NewLine +
          @"---> cnpjIntermediario:[{8}] " + Environment.NewLine +
          @"---> inscricaoIntermediario:[{9}] " + Environment.NewLine +
          @"---> razaoSocialIntermediario:[{10}] " + Environment.NewLine +
          @"---> certFileNameOrThumbPrint:[{11}] " + Environment.NewLine +
          @"---> Senha criptografada:[{12}].",
          codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNFSe, dataInicial, dataFinal, cnpjTomador, inscricaoTomador,
          cnpjIntermediario, inscricaoIntermediario, razaoSocialIntermediario, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty)));
        Ambiente = ambiente;
        WsHelper.SetAmbiente();
        return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarNfse(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNFSe, dataInicial, dataFinal,
                                                    cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario,
                                                    razaoSocialIntermediario, certFileNameOrThumbPrint, senha);
      }
      catch (Exception ex)
      {
        Log.Error(ex);
        var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
        return retNfse.SerializeToXml();
      }
      }
    }

    /// <summary>
    /// Paged V2 search of services provided, with separate issue-date and competence-date ranges.
    /// pagina is passed through as text for the implementation to place in the request.
    /// </summary>
    public static string ConsultarNfseServicoPrestadoV2(string ambiente, string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNFSe, string dataInicialEmissao,
string dataFinalEmissao, string dataInicialCompetencia, string dataFinalCompetencia, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string pagina,
string certFileNameOrThumbPrint, string senha)
    {
        using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfseServicoPrestadoV2"))
        {
            try
            {
                Log.Debug(string.Format(
                  @"Entrando no método Main.ConsultarNfseServicoPrestadoV2() " + Environment.NewLine +
                  @"---> CodIbge:[{0}] " + Environment.NewLine +
                  @"---> CNPJ Emissor:[{1}] " + Environment.NewLine +
                  @"---> InscricaoEmissor:[{2}]  " + Environment.NewLine +
                  @"---> numNFSe:[{3}] " + Environment.NewLine +
                  @"---> dataInicialEmissao:[{4}] " + Environment.NewLine +
                  @"---> dataFinalEmissao:[{5}] " + Environment.NewLine +
                  @"---> dataInicialCompetencia:[{6}] " + Environment.NewLine +
                  @"---> dataFinalCompetencia:[{7}] " + Environment.NewLine +
                  @"---> cnpjTomador:[{8}] " + Environment.NewLine +
                  @"---> inscricaoTomador:[{9}] " + Environment.NewLine +
                  @"---> cnpjIntermediario:[{10}] " + Environment.NewLine +
                  @"---> inscricaoIntermediario:[{11}] " + Environment.NewLine +
                  @"---> pagina:[{12}] " + Environment.NewLine +
                  @"---> certFileNameOrThumbPrint:[{13}] " + Environment.NewLine +
                  @"---> Senha criptografada:[{14}].",
                  codIbgeMunicipio,
                  cnpjEmissor,
                  inscricaoEmissor,
                  numNFSe,
                  dataInicialEmissao,
                  dataFinalEmissao,
                  dataInicialCompetencia,
                  dataFinalCompetencia,
                  cnpjTomador,
                  inscricaoTomador,
                  cnpjIntermediario,
                  inscricaoIntermediario,
                  pagina,
                  certFileNameOrThumbPrint,
                  ABXmlUtils.AXml(senha??string.Empty)
                ));
                Ambiente = ambiente;
                WsHelper.SetAmbiente();
                // Every filter, the page and the credentials go to the implementation in the
                // declared order. Reordering parameters here would silently swap filters, since
                // all of them are strings.
                return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarNfseServicoPrestadoV2(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNFSe, dataInicialEmissao, dataFinalEmissao,
                                                            dataInicialCompetencia, dataFinalCompetencia, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, pagina,
          certFileNameOrThumbPrint, senha);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
                return retNfse.SerializeToXml();
            }
        }
    }

    /// <summary>
    /// V2 search of services taken. The consulting party's CNPJ and registration come before the
    /// issuer's, and all seventeen values are strings passed through in order.
    /// </summary>
    public static string ConsultarNfseServicoTomadoV2(string ambiente, string codIbgeMunicipio, string cnpjConsulente, string inscricaoConsulente, string cnpjEmissor, string inscricaoEmissor, string numNFSe, string dataInicialEmissao,
         string dataFinalEmissao, string dataInicialCompetencia, string dataFinalCompetencia, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string pagina,
              string certFileNameOrThumbPrint, string senha)
    {
        using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfseServicoTomadoV2"))
        {
            try
            {
                Log.Debug(string.Format(
                  @"Entrando no método Main.ConsultarNfseServicoTomadoV2() " + Environment.NewLine +
                  @"---> CodIbge:[{0}] " + Environment.NewLine +
                  @"---> CNPJ Consulente:[{1}] " + Environment.NewLine +
                  @"---> InscricaoConsulente:[{2}]  " + Environment.NewLine +
                  @"---> CNPJ Emissor:[{3}] " + Environment.NewLine +
                  @"---> InscricaoEmissor:[{4}]  " + Environment.NewLine +
                  @"---> numNFSe:[{5}] " + Environment.NewLine +
                  @"---> dataInicialEmissao:[{6}] " + Environment.NewLine +
                  @"---> dataFinalEmissao:[{7}] " + Environment.NewLine +
                  @"---> dataInicialCompetencia:[{8}] " + Environment.NewLine +
                  @"---> dataFinalCompetencia:[{9}] " + Environment.NewLine +
                  @"---> cnpjTomador:[{10}] " + Environment.NewLine +
                  @"---> inscricaoTomador:[{11}] " + Environment.NewLine +
                  @"---> cnpjIntermediario:[{12}] " + Environment.NewLine +
                  @"---> inscricaoIntermediario:[{13}] " + Environment.NewLine +
                  @"---> pagina:[{14}] " + Environment.NewLine +
                  @"---> certFileNameOrThumbPrint:[{15}] " + Environment.NewLine +
                  @"---> Senha criptografada:[{16}].",
                  codIbgeMunicipio,
                  cnpjConsulente,
                  inscricaoConsulente,
                  cnpjEmissor,
                  inscricaoEmissor,
                  numNFSe,
                  dataInicialEmissao,
                  dataFinalEmissao,
                  dataInicialCompetencia,
                  dataFinalCompetencia,
                  cnpjTomador,
                  inscricaoTomador,
                  cnpjIntermediario,
                  inscricaoIntermediario,
                  pagina,
                  certFileNameOrThumbPrint,
                  ABXmlUtils.AXml(senha??string.Empty)
                ));
                Ambiente = ambiente;
                WsHelper.SetAmbiente();
                return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarNfseServicoTomadoV2(codIbgeMunicipio, cnpjConsulente, inscricaoConsulente, cnpjEmissor, inscricaoEmissor, numNFSe, dataInicialEmissao,
                                                   dataFinalEmissao, dataInicialCompetencia, dataFinalCompetencia, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario, pagina,
                     certFileNameOrThumbPrint, senha);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
                return retNfse.SerializeToXml();
            }
        }
    }

    /// <summary>
    /// Cancels one NFS-e by number with a cancellation code. No licence check is applied to
    /// cancellations.
    /// </summary>
    public static string CancelarNfse(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento,
      string certFileNameOrThumbPrint, string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
      {
      try
      {
        Log.Debug(string.Format(
          @"Entrando no método Main.CancelarNfse(): [Dll Versao:{7}]{8}---> CodIbge:[{0}] {8}---> CNPJ:[{1}] {8}---> InscricaoEmissor:[{2}] {8}---> numNFSe:[{3}] {8}---> codCancelamento:[{4}] {8}---> certFileNameOrThumbPrint:[{5}] {8}---> Senha criptografada:[{6}].{8}",
          codIbgeMunicipio, cnpj, inscricaoEmissor, numNFSe, codCancelamento, certFileNameOrThumbPrint,ABXmlUtils.AXml(senha??string.Empty),
          _versaoDll, Environment.NewLine));

        Ambiente = ambiente;
        WsHelper.SetAmbiente();

        return Implementacao.GetImplementacao(codIbgeMunicipio).CancelarNfse(codIbgeMunicipio, cnpj, inscricaoEmissor, numNFSe, codCancelamento,
                                              certFileNameOrThumbPrint, senha);
      }
      catch (Exception ex)
      {
        Log.Error(ex);
        var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
        return retNfse.SerializeToXml();
      }
      }
    }

    /// <summary>
    /// V2 counterpart of CancelarNfse, with the same arguments, delegating to the implementation's
    /// CancelarNfseV2.
    /// </summary>
    public static string CancelarNfseV2(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento,
      string certFileNameOrThumbPrint, string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseV2"))
      {
      try
      {
        Log.Debug(string.Format(
          @"Entrando no método Main.CancelarNfseV2(): [Dll Versao:{7}]{8}---> CodIbge:[{0}] {8}---> CNPJ:[{1}] {8}---> InscricaoEmissor:[{2}] {8}---> numNFSe:[{3}] {8}---> codCancelamento:[{4}] {8}---> certFileNameOrThumbPrint:[{5}] {8}---> Senha criptografada:[{6}].{8}",
          codIbgeMunicipio, cnpj, inscricaoEmissor, numNFSe, codCancelamento, certFileNameOrThumbPrint,ABXmlUtils.AXml(senha??string.Empty),
          _versaoDll, Environment.NewLine));

        Ambiente = ambiente;
        WsHelper.SetAmbiente();

        return Implementacao.GetImplementacao(codIbgeMunicipio).CancelarNfseV2(codIbgeMunicipio, cnpj, inscricaoEmissor, numNFSe, codCancelamento,
                                              certFileNameOrThumbPrint, senha);
      }
      catch (Exception ex)
      {
        Log.Error(ex);
        var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
        return retNfse.SerializeToXml();
      }
      }
    }

    /// <summary>
    /// V2 substitution from an XML document that carries both the replacement RPS and the reference
    /// to the NFS-e being replaced. Only that XML and the credentials are passed on.
    /// </summary>
    public static string SubstituirNfseV2(string ambiente, string codIbgeMunicipio, string conteudoSubstitutoXml, string certFileNameOrThumbPrint,
      string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("SubstituirNfseV2"))
      {
      try
      {
        Log.Debug(
          string.Format(
            @"Entrando no método Main.SubstituirNfseV2(): [Dll Versao:{4}]{5}---> CodIbge:[{0}]{5}---> certFileNameOrThumbPrint:[{1}] {5}---> Senha criptografada:[{2}] {5}---> Conteudo Rps Substituto Xml:[{3}].{5}",
            codIbgeMunicipio, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty), conteudoSubstitutoXml, _versaoDll, Environment.NewLine));

        Ambiente = ambiente;
        WsHelper.SetAmbiente();

        return Implementacao.GetImplementacao(codIbgeMunicipio).SubstituirNfseV2(codIbgeMunicipio, conteudoSubstitutoXml,
                                                 certFileNameOrThumbPrint, senha);
      }
      catch (Exception ex)
      {
        Log.Error(ex);
        var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
        return retNfse.SerializeToXml();
      }
      }
    }

    /// <summary>
    /// Text-layout substitution. Unlike the XML form, the NFS-e being replaced is identified by
    /// separate arguments: cnpj, inscricaoEmissor, numNFSe and codCancelamento.
    /// </summary>
    public static string SubstituirNfseTxtV2(string ambiente, string codIbgeMunicipio, string conteudoRpsTxt, string cnpj, string inscricaoEmissor,
      string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("SubstituirNfseTxtV2"))
      {
      try
      {
        Log.Debug(
          string.Format(
            @"Entrando no método Main.SubstituirNfseTxtV2(): [Dll Versao:{8}]{9}---> CodIbge:[{0}] {9}---> CNPJ:[{1}] {9}---> InscricaoEmissor:[{2}] {9}---> numNFSe:[{3}] {9}---> codCancelamento:[{4}] {9}---> certFileNameOrThumbPrint:[{5}] {9}---> Senha criptografada:[{6}] {9}---> Conteudo Rps Txt:[{7}].{9}",
            codIbgeMunicipio, cnpj, inscricaoEmissor, numNFSe, codCancelamento, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty),
            conteudoRpsTxt, _versaoDll, Environment.NewLine));

        Ambiente = ambiente;
        WsHelper.SetAmbiente();

        return Implementacao.GetImplementacao(codIbgeMunicipio).SubstituirNfseTxtV2(codIbgeMunicipio, conteudoRpsTxt, cnpj, inscricaoEmissor, numNFSe, codCancelamento,
                                                    certFileNameOrThumbPrint, senha);
      }
      catch (Exception ex)
      {
        Log.Error(ex);
        var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
        return retNfse.SerializeToXml();
      }
      }
    }

    #region Métodos Genéricos Rps v1.1
    
    /// <summary>
    /// Submits a batch in the generic text layout, with the licence gate. The environment is set
    /// before logging and outside the try.
    /// </summary>
    public static string EnviarLoteGenerico(string ambiente, string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico"))
      {
            Ambiente = ambiente;
            WsHelper.SetAmbiente();

        Log.Debug(string.Format(
          @"Entrando no método Main.EnviarLoteGenerico(): [Dll Versao:{5}]{6} ---> Ambiente:[{0}] {6} ---> CodIbge:[{1}] {6} ---> certFileNameOrThumbPrintOrCNPJ:[{2}] {6} ---> Senha criptografada:[{3}] {6} ---> conteudoLoteTxt:{6}{4}{6}",
          ambiente, codIbgeMunicipio, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty), conteudoLoteTxt,_versaoDll, Environment.NewLine));

        RetNfseEasy retNfse;

        try
        {
          // The licence check receives the generic text batch. An H-prefixed environment skips it
          // exactly as in the other submission methods.
          if (Ambiente.Trim().ToUpper().StartsWith("H") || ProcessarLicencaEasy.ValidarLicenciamento(conteudoLoteTxt, codIbgeMunicipio, out retNfse))
          {
            return Implementacao.GetImplementacao(codIbgeMunicipio).EnviarLoteGenerico(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
          }

          return retNfse.SerializeToXml();

        }
        catch (Exception ex)
        {
          retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          var retorno = retNfse.SerializeToXml();
          Log.Error(retorno);
          return retorno;
        }
      }
    }


    /// <summary>
    /// Queries a generic batch by protocol. Its Debug header reads Main.ConsultarSituacaoLoteRps,
    /// so look for that text in logs.
    /// </summary>
    public static string ConsultarLoteGenerico(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo,
      string certFileNameOrThumbPrint, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteGenerico"))
      {
        try
        {
          // Logs ambiente as {8}, after the version {6} and line break {7}.
          Log.Debug(string.Format(
            @"Entrando no método Main.ConsultarSituacaoLoteRps(): [Dll Versao:{6}]{7}---> CodIbge:[{0}] {7}---> CNPJ:[{1}] {7}---> InscricaoEmissor:[{2}] {7}---> Protocolo:[{3}] {7}---> certFileNameOrThumbPrintOrCNPJ:[{4}] {7}--->  Senha criptografada:[{5}] {7}--->  Ambiente:[{8}] {7}",
            codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha ?? string.Empty),
            _versaoDll, Environment.NewLine, ambiente));

          Ambiente = ambiente;
          WsHelper.SetAmbiente();

          return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarLoteGenerico(codIbgeMunicipio, cnpj, inscricaoEmissor,
            protocolo, certFileNameOrThumbPrint, senha);
        }
        catch (Exception ex)
        {
          Log.Error(ex);
          var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          return retNfse.SerializeToXml();
        }
      }
    }

    /// <summary>
    /// Cancels through the generic path. Its Debug header reads Main.CancelarNfse, so look for that
    /// text in logs.
    /// </summary>
    public static string CancelarNfseGenerico(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNfSe, string codCancelamento,
      string certFileNameOrThumbPrint, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
      {
        try
        {
          // GetVersao traps its own errors and returns "-1", so this call never throws into the
          // catch below.
          var version = GetVersao(codIbgeMunicipio);

          Log.Debug(string.Format(
            @"Entrando no método Main.CancelarNfse(): [Dll Versao:{7}]{8}---> CodIbge:[{0}] {8}---> CNPJ:[{1}] {8}---> InscricaoEmissor:[{2}] {8}---> numNFSe:[{3}] {8}---> codCancelamento:[{4}] {8}---> certFileNameOrThumbPrint:[{5}] {8}---> Senha criptografada:[{6}] {8}---> Ambiente: [{9}].{8}",
            codIbgeMunicipio, cnpj, inscricaoEmissor, numNfSe, codCancelamento, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha ?? string.Empty),
            _versaoDll, Environment.NewLine, ambiente));

          Ambiente = ambiente;
          WsHelper.SetAmbiente();

          return Implementacao.GetImplementacao(codIbgeMunicipio).CancelarNfseGenerico(codIbgeMunicipio, cnpj, inscricaoEmissor, numNfSe, codCancelamento,
            certFileNameOrThumbPrint, senha);

        }
        catch (Exception ex)
        {
          Log.Error(ex);
          var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          return retNfse.SerializeToXml();
        }
      }
    }

    /// <summary>
    /// Generic NFS-e search. Its NDC label is CancelarNfseGenerico and its Debug header reads
    /// Main.CancelarNfse, so search the logs under those names.
    /// </summary>
    public static string ConsultarNfseGenerico(string ambiente, string codIbgeMunicipio, string cnpjEmissor, string inscricaoEmissor, string numNfSe, string dataInicial,
      string dataFinal, string cnpjTomador, string inscricaoTomador, string cnpjIntermediario, string inscricaoIntermediario, string razaoSocialIntermediario,
      string certFileNameOrThumbPrint, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseGenerico"))
      {
        try
        {
          var version = GetVersao(codIbgeMunicipio);

          // The Debug line leaves out the taker and intermediary arguments. They are still passed
          // to the implementation below.
          Log.Debug(string.Format(
            @"Entrando no método Main.CancelarNfse(): [Dll Versao:{8}]{9}---> CodIbge:[{0}] {9}---> CNPJ:[{1}] {9}---> InscricaoEmissor:[{2}] {9}---> numNFSe:[{3}] {9}---> dataInicial:[{4}] {9}---> dataFinal:[{5}] (Não impresso dados do Tomador e Intermediário...) {9}---> certFileNameOrThumbPrint:[{6}] {9}---> Senha criptografada:[{7}] {9}---> Senha criptografada:[{10}].{9}",
            codIbgeMunicipio, cnpjEmissor, inscricaoEmissor, numNfSe, dataInicial, dataFinal, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha ?? string.Empty),
            _versaoDll, Environment.NewLine, ambiente));

          Ambiente = ambiente;
          WsHelper.SetAmbiente();

          return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarNfseGenerico(codIbgeMunicipio, cnpjEmissor, inscricaoEmissor,
            numNfSe, dataInicial, dataFinal, cnpjTomador, inscricaoTomador, cnpjIntermediario, inscricaoIntermediario,
            razaoSocialIntermediario, certFileNameOrThumbPrint, senha);

        }
        catch (Exception ex)
        {
          Log.Error(ex);
          var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          return retNfse.SerializeToXml();
        }
      }
    }
    
    /// <summary>
    /// Resolves no implementation. Every call returns the -1038 not-implemented reply, and its NDC
    /// label is SubstituirNfseTxtGenerico.
    /// </summary>
    public static string SubstituirNfseGenerico(string ambiente, string codIbgeMunicipio, string conteudoRpsTxt, string cnpj, string inscricaoEmissor,
      string numNfSe, string codCancelamento, string certFileNameOrThumbPrint, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("SubstituirNfseTxtGenerico"))
      {
        Log.Debug(string.Format(@"Entrando no método Main.SubstituirNfseGenerico(): [Dll Versao:{0}]{2}--> Mensagem: {1} {2}--> Ambiente: {3} {2}", _versaoDll, "MensagemNfseEasy|-1038|Classe não implementada.|", Environment.NewLine, ambiente));
            // Ambiente is still updated, so calling this method changes the shared environment
            // that later calls on other threads may read.
            Ambiente = ambiente;
            WsHelper.SetAmbiente();

        var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1038|Classe não implementada.|", "Caso necessite, acione o suporte da Mivilia.");
        return retNfse.SerializeToXml();
      }
    }

    /// <summary>
    /// Takes no ambiente and leaves Ambiente untouched. It always returns -1038 and logs at Fatal
    /// level.
    /// </summary>
    public static string ConsultarNfsePorRpsGenerico(string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps, string tipoRps,
      string certFileNameOrThumbPrint, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsGenerico"))
      {
        var msgNotOk = "Entrando no método Main.ConsultarNfsePorRpsGenerico: não implementado para esta classe.";
        var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1038|Classe não implementada.|", msgNotOk);
        Log.Fatal(msgNotOk);
        return retNfse.SerializeToXml();
      }
    }

    #endregion
    #endregion




    /// <summary>
    /// Builds the submission XML from batch text without sending it. No environment, licence or
    /// certificate is involved. codIbgeMunicipio selects the implementation but does not appear in
    /// the Debug line.
    /// </summary>
    public static string CriarXmlEnvio(string codIbgeMunicipio, string conteudoLoteTxt)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("CriarXmlEnvio"))
      {
        Log.Debug(string.Format(@"Entrando no método Main.CriarXmlEnvio(): [Dll Versao:{1}]{2} ---> conteudoLoteTxt:{2}{0}{2}", conteudoLoteTxt,_versaoDll, Environment.NewLine));
        try
        {
          return Implementacao.GetImplementacao(codIbgeMunicipio).CriarXmlEnvio(conteudoLoteTxt);
        }
        catch (Exception ex)
        {
          var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          var msg = retNfse.SerializeToXml();
          Log.Error(msg);
          return msg;
        }
      }
    }


    /// <summary>
    /// Text batch submission with the licence gate. It delegates to the implementation's
    /// EnviarLoteGenerico, the same target as the EnviarLoteGenerico entry point above.
    /// </summary>
    public static string EnviarLoteRpsDsf(string ambiente, string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("EnviarLoteRpsDsf"))
      {
            Ambiente = ambiente;
            WsHelper.SetAmbiente();
        Log.Debug(string.Format(
          @"Entrando no método Main.EnviarLoteRpsDsf(): " + Environment.NewLine +
          @"---> CodIbge:[{0}] " + Environment.NewLine +
          @"---> certFileNameOrThumbPrintOrCNPJ:[{1}] " + Environment.NewLine +
          @"---> Senha criptografada:[{2}]" + Environment.NewLine +
          "---> conteudoLoteTxt:\n{3}",
          codIbgeMunicipio, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty), conteudoLoteTxt));

        RetNfseEasy retNfse = null;

        try
        {
          if (Ambiente.Trim().ToUpper().StartsWith("H") || ProcessarLicencaEasy.ValidarLicenciamento(conteudoLoteTxt, codIbgeMunicipio, out retNfse))
          {
            // Only the implementation method name fixes what is sent. Changing this call changes
            // behaviour for every municipality routed through this entry point.
            return Implementacao.GetImplementacao(codIbgeMunicipio).EnviarLoteGenerico(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha);
          }

                    return retNfse.SerializeToXml();

        }
        catch (Exception ex)
        {
          retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          var retorno = retNfse.SerializeToXml();
          Log.Error(retorno);
          return retorno;
        }
      }
    }

    /// <summary>
    /// Batch query that takes a city code separate from the IBGE code and a batch number instead of
    /// a protocol. Both codes go to the implementation.
    /// </summary>
    public static string ConsultarLoteRpsDsf(string ambiente, string codIbgeMunicipio, string codCidade, string cnpjRemetente, string numLote,
      string certFileNameOrThumbPrint, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsDsf"))
      {
        try
        {
          Log.Debug(string.Format(
            @"Entrando no método Main.ConsultarLoteRpsDsf() " + Environment.NewLine +
            @"---> CodIbge:[{0}] " + Environment.NewLine +
            @"---> CodCidade:[{1}] " + Environment.NewLine +
            @"---> CNPJ:[{2}] " + Environment.NewLine +
            @"---> numLote:[{3}] " + Environment.NewLine +
            @"---> certFileNameOrThumbPrint:[{4}] " + Environment.NewLine +
            @"---> Senha criptografada:[{5}].",
            codIbgeMunicipio, codCidade, cnpjRemetente, numLote, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty)));
            Ambiente = ambiente;
            WsHelper.SetAmbiente();

          return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarLoteRpsDsf(codIbgeMunicipio, codCidade, cnpjRemetente, numLote,
                                                           certFileNameOrThumbPrint, senha);
        }
        catch (Exception ex)
        {
          Log.Error(ex);
          var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          return retNfse.SerializeToXml();
        }
      }
    }



    /// <summary>
    /// Asks the implementation for the RPS sequence for a registration and service series,
    /// identified by the city code and the sender's CNPJ.
    /// </summary>
    public static string ConsultarSequencialRpsDsf(string ambiente, string codIbgeMunicipio, string codCidade, string cnpjRemetente, 
      string inscricao, string seriePrestacao, 
      string certFileNameOrThumbPrint, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarSequencialRpsDsf"))
      {
        try
        {
          Log.Debug(string.Format(
            @"Entrando no método Main.ConsultarSequencialRpsDsf() " + Environment.NewLine +
            @"---> CodIbge:[{0}] " + Environment.NewLine +
            @"---> CodCidade:[{1}] " + Environment.NewLine +
            @"---> CNPJ:[{2}] " + Environment.NewLine +
            @"---> inscricao:[{3}] " + Environment.NewLine +
            @"---> seriePrestacao:[{4}] " + Environment.NewLine +
            @"---> certFileNameOrThumbPrint:[{5}] " + Environment.NewLine +
            @"---> Senha criptografada:[{6}].",
            codIbgeMunicipio, codCidade, cnpjRemetente, inscricao, seriePrestacao, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty)));
            Ambiente = ambiente;
            WsHelper.SetAmbiente();

          return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarSequencialRpsDsf(codIbgeMunicipio, codCidade, cnpjRemetente, inscricao, seriePrestacao,
                                            certFileNameOrThumbPrint, senha);
        }
        catch (Exception ex)
        {
          Log.Error(ex);
          var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          return retNfse.SerializeToXml();
        }
      }
    }

    /// <summary>
    /// Cancellation that needs a verification code and a reason besides the NFS-e number. Its Debug
    /// header reads Main.CancelarNfse.
    /// </summary>
    public static string CancelarNfseDsf(string ambiente, string codIbgeMunicipio, string codCidade, string cnpjRemetente, 
      string inscricao, string numNFSe, 
      string codVerificacao,
      string motCancelamento,
      string certFileNameOrThumbPrint, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseDsf"))
      {
        try
        {
          Log.Debug(string.Format(
            @"Entrando no método Main.CancelarNfse() " + Environment.NewLine +
            @"---> CodIbge:[{0}] " + Environment.NewLine +
            @"---> CodCidade:[{1}] " + Environment.NewLine +
            @"---> CNPJ:[{2}] " + Environment.NewLine +
            @"---> InscricaoEmissor:[{3}]  " + Environment.NewLine +
            @"---> numNFSe:[{4}] " + Environment.NewLine +
            @"---> codVerificacao:[{5}] " + Environment.NewLine +
            @"---> motCancelamento:[{6}] " + Environment.NewLine +
            @"---> certFileNameOrThumbPrint:[{7}] " + Environment.NewLine +
            @"---> Senha criptografada:[{8}].",
            codIbgeMunicipio, codCidade, cnpjRemetente, inscricao, numNFSe, codVerificacao, motCancelamento, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty)));
            Ambiente = ambiente;
            WsHelper.SetAmbiente();

          return Implementacao.GetImplementacao(codIbgeMunicipio).CancelarNfseDsf(codIbgeMunicipio, codCidade, cnpjRemetente,
            inscricao, numNFSe, 
            codVerificacao,
            motCancelamento,
            certFileNameOrThumbPrint, senha);
        }
        catch (Exception ex)
        {
          Log.Error(ex);
          var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          return retNfse.SerializeToXml();
        }
      }
    }

    /// <summary>
    /// Cancellation that also takes an RPS number, an operation value and a token, all passed
    /// through unchanged. Its NDC label and Debug header both read CancelarNfse. The token is
    /// logged as given.
    /// </summary>
    public static string CancelarNfseGiap(string ambiente, string codIbgeMunicipio, string cnpj, string inscricao, string numRps, string numNFSe,
      string codCancelamento, string operacao, string token, string certFileNameOrThumbPrint, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfse"))
      {
        try
        {
          Log.Debug(string.Format(
            @"Entrando no método Main.CancelarNfse() " + Environment.NewLine +
            @"---> CodIbge:[{0}] " + Environment.NewLine +
            @"---> CNPJ:[{1}] " + Environment.NewLine +
            @"---> InscricaoEmissor:[{2}]  " + Environment.NewLine +
            @"---> numRps:[{3}] " + Environment.NewLine +
            @"---> numNFSe:[{4}] " + Environment.NewLine +
            @"---> codCancelamento:[{5}] " + Environment.NewLine +
            @"---> operacao:[{6}] " + Environment.NewLine +
            @"---> token:[{7}] " + Environment.NewLine +
            @"---> certFileNameOrThumbPrint:[{8}] " + Environment.NewLine +
            @"---> Senha criptografada:[{9}].",
            codIbgeMunicipio, cnpj, inscricao, numRps, numNFSe, codCancelamento, operacao, token, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty)));
            Ambiente = ambiente;
            WsHelper.SetAmbiente();
            return Implementacao.GetImplementacao(codIbgeMunicipio).CancelarNfseGiap(codIbgeMunicipio, cnpj, inscricao, numRps, numNFSe,
                                         codCancelamento, operacao, token, certFileNameOrThumbPrint, senha);
        }
        catch (Exception ex)
        {
          Log.Error(ex);
          var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          return retNfse.SerializeToXml();
        }
      }
    }


    #region Métodos Fiorilli
    /// <summary>
    /// Batch submission whose web service needs a login as well as a certificate: senhaCert is the
    /// certificate password, usuario and senha the service credentials. Both passwords go through
    /// ABXmlUtils.AXml before logging; the user name is logged as given.
    /// </summary>
    public static string RecepcionarLoteRpsFiorilli(string ambiente, string codIbgeMunicipio, string conteudoLoteXml,
          string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsFiorilli"))
      {
            // This pair runs before logging and outside the try, so failures here propagate. It
            // repeats inside the try before the licence gate.
            Ambiente = ambiente;
            WsHelper.SetAmbiente();
        Log.Debug(string.Format(
          @"Entrando no método Main.RecepcionarLoteRpsFiorilli(): " + Environment.NewLine +
          @"---> CodIbge:[{0}] " + Environment.NewLine +
          @"---> certFileNameOrThumbPrintOrCNPJ:[{1}] " + Environment.NewLine +
          @"---> SenhaCert criptografada:[{2}]" + Environment.NewLine +
          "---> conteudoLoteXml:\n{3}" + Environment.NewLine +
          @"---> usuario:[{4}]" + Environment.NewLine +
          @"---> senha:[{5}]" + Environment.NewLine,
          codIbgeMunicipio, certFileNameOrThumbPrint, ABXmlUtils.AXml(senhaCert??string.Empty), conteudoLoteXml, usuario, ABXmlUtils.AXml(senha??string.Empty)));

        RetNfseEasy retNfse;

        try
        {
          Ambiente = ambiente;
          WsHelper.SetAmbiente();
          // The gate uses the XML batch. The certificate password and the service credentials
          // reach the implementation separately.
          if (Ambiente.Trim().ToUpper().StartsWith("H") || ProcessarLicencaEasy.ValidarLicenciamento(conteudoLoteXml, codIbgeMunicipio, out retNfse))
          {
            return Implementacao.GetImplementacao(codIbgeMunicipio).RecepcionarLoteRpsFiorilli(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senhaCert, usuario, senha);
          }

          return retNfse.SerializeToXml();

        }
        catch (Exception ex)
        {
          retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          var retorno = retNfse.SerializeToXml();
          Log.Error(retorno);
          return retorno;
        }
      }
    }

    /// <summary>
    /// Método para Recepcionar o Lote do Rps em TXT no padrão Fiorilli SISPMWeb
    /// </summary>
    /// <param name="ambiente">Indica se o lote de Rps deve ser direcionado para o ambiente de Homologação ("H"+qualquer string) ou Produção ("P"+qualquer string)</param>
    /// <param name="codIbgeMunicipio">Código do IBGE de 7 digitos do município, exemplo: 3106200 - padrão Fiorilli SISPMWeb</param>
    /// <param name="conteudoLoteTxt">Layout padrão Fiorilli de RPS onde a 1º linha é o cabecalho, N itens Rps(s) e a última linha é o Total</param>
    /// <param name="certFileNameOrThumbPrint">Path + nome do arquivo PFX ou nada (caso existe somente um certificado instalado) ou 40 posiçoes do hash do certificado cadastrado</param>
    /// <param name="senhaCert">
    ///Deve ser uma launch passando o seguinte parãmetro: <criptografa rootPathEasyWS="C:\MeuPath\Easy V21.3.0.0\" texto="SUA SENHA" />
    ///launch.exe util: Criptografa alguns dos parâmetros trafegados por interfaceamento com a DLL.
    ///</param>
    /// <returns>Retorna em XML (sintaxe) o protocolo gerado após recepcionar o lote</returns>
    public static string RecepcionarLoteRpsTxtFiorilli(string ambiente, string codIbgeMunicipio, string conteudoLoteTxt,
      string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtFiorilli"))
      {
        Log.Debug(string.Format(
          @"Entrando no método Main.RecepcionarLoteRpsTxtFiorilli() " + Environment.NewLine +
          @"---> CodIbge:[{0}] " + Environment.NewLine +
          @"---> certFileNameOrThumbPrintOrCNPJ:[{1}] " + Environment.NewLine +
          @"---> SenhaCert criptografada:[{2}] " + Environment.NewLine +
          "---> conteudoLoteTxt:\n{3}" + Environment.NewLine +
          @"---> usuario:[{4}]" + Environment.NewLine +
          @"---> senha:[{5}]" + Environment.NewLine,
          codIbgeMunicipio, certFileNameOrThumbPrint, ABXmlUtils.AXml(senhaCert??string.Empty), conteudoLoteTxt, usuario, ABXmlUtils.AXml(senha??string.Empty)));

        RetNfseEasy retNfse;

        try
        {
          // Set only inside the try for this text submission, so every failure after logging
          // becomes -1999.
          Ambiente = ambiente;
          WsHelper.SetAmbiente();

          if (Ambiente.Trim().ToUpper().StartsWith("H") || ProcessarLicencaEasy.ValidarLicenciamento(conteudoLoteTxt, codIbgeMunicipio, out retNfse))
          {
            return Implementacao.GetImplementacao(codIbgeMunicipio).RecepcionarLoteRpsTxtFiorilli(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senhaCert, usuario, senha);
          }
      
          return retNfse.SerializeToXml();
        }
        catch (Exception ex)
        {
          retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          var retorno = retNfse.SerializeToXml();
          Log.Error(retorno);
          return retorno;
        }
      }
    }

    /// <summary>
    /// Generates one NFS-e from RPS XML with both certificate and service-login credentials, behind
    /// the same licence gate.
    /// </summary>
    public static string GerarNfseFiorilli(string ambiente, string codIbgeMunicipio, string conteudoRpsXml, string certFileNameOrThumbPrint,
    string senhaCert, string usuario, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("GerarNfseFiorilli"))
      {
            Ambiente = ambiente;
            WsHelper.SetAmbiente();
        Log.Debug(string.Format(
          @"Entrando no método Main.GerarNfseFiorilli(): " + Environment.NewLine +
          @"---> CodIbge:[{0}] " + Environment.NewLine +
          @"---> certFileNameOrThumbPrintOrCNPJ:[{1}] " + Environment.NewLine +
          @"---> SenhaCert criptografada:[{2}]" + Environment.NewLine +
          "---> conteudoRpsXml:\n{3}" + Environment.NewLine +
          @"---> usuario:[{4}]" + Environment.NewLine +
          @"---> senha:[{5}]" + Environment.NewLine,
          codIbgeMunicipio, certFileNameOrThumbPrint, ABXmlUtils.AXml(senhaCert??string.Empty), conteudoRpsXml, usuario, ABXmlUtils.AXml(senha??string.Empty)));

        RetNfseEasy retNfse;

        try
        {
            Ambiente = ambiente;
            WsHelper.SetAmbiente();
            if (Ambiente.Trim().ToUpper().StartsWith("H") || ProcessarLicencaEasy.ValidarLicenciamento(conteudoRpsXml, codIbgeMunicipio, out retNfse))
            {
                return Implementacao.GetImplementacao(codIbgeMunicipio).GerarNfseFiorilli(codIbgeMunicipio, conteudoRpsXml, certFileNameOrThumbPrint, senhaCert, usuario, senha);
            }
      
            return retNfse.SerializeToXml();

        }
        catch (Exception ex)
        {
          retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          var retorno = retNfse.SerializeToXml();
          Log.Error(retorno);
          return retorno;
        }
      }
    }

    /// <summary>
    /// Método para gerar a NFS-e a partir do Rps em TXT no padrão Fiorilli SISPMWeb
    /// </summary>
    /// <param name="ambiente">Indica se o lote de Rps deve ser direcionado para o ambiente de Homologação ("H"+qualquer string) ou Produção ("P"+qualquer string)</param>
    /// <param name="codIbgeMunicipio">Código do IBGE de 7 digitos do município, exemplo: 3106200 - padrão Fiorilli SISPMWeb </param>
    /// <param name="conteudoRpsTxt">Layout padrão Fiorilli de RPS onde a 1º linha é o cabecalho, N itens Rps(s) e a última linha é o Total</param>
    /// <param name="certFileNameOrThumbPrint">Path + nome do arquivo PFX ou nada (caso existe somente um certificado instalado) ou 40 posiçoes do hash do certificado cadastrado</param>
    /// <param name="senhaCert">
    ///Deve ser uma launch passando o seguinte parãmetro: <criptografa rootPathEasyWS="C:\MeuPath\Easy V21.3.0.0\" texto="SUA SENHA" />
    ///launch.exe util: Criptografa alguns dos parâmetros trafegados por interfaceamento com a DLL.
    ///</param>
    /// <returns>Retorna em XML (sintaxe) o resultado do processamento</returns>
    public static string GerarNfseTxtFiorilli(string ambiente, string codIbgeMunicipio, string conteudoRpsTxt,
      string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("GerarNfseTxtFiorilli"))
      {

        Log.Debug(string.Format(
          @"Entrando no método Main.GerarNfseTxtFiorilli() " + Environment.NewLine +
          @"---> CodIbge:[{0}] " + Environment.NewLine +
          @"---> certFileNameOrThumbPrintOrCNPJ:[{1}] " + Environment.NewLine +
          @"---> SenhaCert criptografada:[{2}] " + Environment.NewLine +
          "---> conteudoRpsTxt:\n{3}" + Environment.NewLine +
          @"---> usuario:[{4}]" + Environment.NewLine +
          @"---> senha:[{5}]" + Environment.NewLine,
          codIbgeMunicipio, certFileNameOrThumbPrint, ABXmlUtils.AXml(senhaCert??string.Empty), conteudoRpsTxt, usuario, ABXmlUtils.AXml(senha??string.Empty)));

        RetNfseEasy retNfse;
        try
        {
            // Environment set inside the try; the text RPS is what the licence check inspects.
            Ambiente = ambiente;
            WsHelper.SetAmbiente();

        if(Ambiente.Trim().ToUpper().StartsWith("H") || ProcessarLicencaEasy.ValidarLicenciamento(conteudoRpsTxt, codIbgeMunicipio, out retNfse))
        {
            return Implementacao.GetImplementacao(codIbgeMunicipio).GerarNfseTxtFiorilli(codIbgeMunicipio, conteudoRpsTxt, certFileNameOrThumbPrint, senhaCert, usuario, senha);
        }

        return retNfse.SerializeToXml();


        }
        catch (Exception ex)
        {
          retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          var retorno = retNfse.SerializeToXml();
          Log.Error(retorno);
          return retorno;
        }
      }
    }

    /// <summary>
    /// Batch query by protocol with both credential sets. Both passwords are logged through
    /// ABXmlUtils.AXml.
    /// </summary>
    public static string ConsultarLoteRpsFiorilli(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo,
      string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsFiorilli"))
      {
        try
        {
          Log.Debug(string.Format(
            @"Entrando no método Main.ConsultarLoteRpsFiorilli() " + Environment.NewLine +
            @"---> CodIbge:[{0}] " + Environment.NewLine +
            @"---> CNPJ:[{1}] " + Environment.NewLine +
            @"---> InscricaoEmissor:[{2}]  " + Environment.NewLine +
            @"---> protocolo:[{3}] " + Environment.NewLine +
            @"---> certFileNameOrThumbPrint:[{4}] " + Environment.NewLine +
            @"---> SenhaCert criptografada:[{5}]." + Environment.NewLine +
            @"---> usuario:[{6}]" + Environment.NewLine +
            @"---> senha:[{7}]" + Environment.NewLine,
            codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, ABXmlUtils.AXml(senhaCert??string.Empty), usuario, ABXmlUtils.AXml(senha??string.Empty)));
            Ambiente = ambiente;
            WsHelper.SetAmbiente();

          return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarLoteRpsFiorilli(codIbgeMunicipio,cnpj, inscricaoEmissor, protocolo,
                                                               certFileNameOrThumbPrint, senhaCert, usuario, senha);
        }
        catch (Exception ex)
        {
          Log.Error(ex);
          var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          return retNfse.SerializeToXml();
        }
      }
    }

    /// <summary>
    /// NFS-e lookup by RPS number, series and type with both credential sets passed through.
    /// </summary>
    public static string ConsultarNfsePorRpsFiorilli(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps,
      string tipoRps, string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsFiorilli"))
      {
        try
        {
          Log.Debug(string.Format(
            @"Entrando no método Main.ConsultarNfsePorRpsFiorilli() " + Environment.NewLine +
            @"---> CodIbge:[{0}] " + Environment.NewLine +
            @"---> CNPJ:[{1}] " + Environment.NewLine +
            @"---> InscricaoEmissor:[{2}]  " + Environment.NewLine +
            @"---> numRps:[{3}] " + Environment.NewLine +
            @"---> serieRps:[{4}] " + Environment.NewLine +
            @"---> tipoRps:[{5}] " + Environment.NewLine +
            @"---> certFileNameOrThumbPrint:[{6}] " + Environment.NewLine +
            @"---> SenhaCert criptografada:[{7}]." + Environment.NewLine +
            @"---> usuario:[{8}]" + Environment.NewLine +
            @"---> senha:[{9}]" + Environment.NewLine,
            codIbgeMunicipio, cnpj, inscricaoEmissor, numRps, serieRps, tipoRps, certFileNameOrThumbPrint, ABXmlUtils.AXml(senhaCert??string.Empty), usuario, ABXmlUtils.AXml(senha??string.Empty)));
            Ambiente = ambiente;
            WsHelper.SetAmbiente();

          return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarNfsePorRpsFiorilli(codIbgeMunicipio, cnpj, inscricaoEmissor,
                                                                 numRps, serieRps, tipoRps,
                                                                 certFileNameOrThumbPrint, senhaCert, usuario, senha);
        }
        catch (Exception ex)
        {
          Log.Error(ex);
          var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          return retNfse.SerializeToXml();
        }
      }
    }

    /// <summary>
    /// Cancellation with both credential sets. The Debug line logs senha but not senhaCert; both
    /// are still passed to the implementation.
    /// </summary>
    public static string CancelarNfseFiorilli(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe,
      string codCancelamento,
      string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseFiorilli"))
      {
        try
        {
          Log.Debug(string.Format(
            @"Entrando no método Main.CancelarNfseFiorilli() " + Environment.NewLine +
            @"---> CodIbge:[{0}] " + Environment.NewLine +
            @"---> CNPJ:[{1}] " + Environment.NewLine +
            @"---> InscricaoEmissor:[{2}]  " + Environment.NewLine +
            @"---> numNFSe:[{3}] " + Environment.NewLine +
            @"---> codCancelamento:[{4}] " + Environment.NewLine +
            @"---> certFileNameOrThumbPrint:[{5}] " + Environment.NewLine +
            @"---> Senha criptografada:[{6}].",
            codIbgeMunicipio, cnpj, inscricaoEmissor, numNFSe, codCancelamento, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty)));
            Ambiente = ambiente;
            WsHelper.SetAmbiente();

          return Implementacao.GetImplementacao(codIbgeMunicipio).CancelarNfseFiorilli(codIbgeMunicipio, cnpj, inscricaoEmissor, numNFSe,
                                              codCancelamento,
                                              certFileNameOrThumbPrint, senhaCert, usuario, senha);
        }
        catch (Exception ex)
        {
          Log.Error(ex);
          var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          return retNfse.SerializeToXml();
        }
      }
    }
    #endregion

        #region Métodos Valterel
        /// <summary>
        /// XML submission with certificate and service-login credentials behind the licence gate.
        /// The environment is set both before logging and inside the try.
        /// </summary>
        public static string RecepcionarNfseValterel(string ambiente, string codIbgeMunicipio, string conteudoLoteXml,
            string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarNfseValterel"))
            {
                Ambiente = ambiente;
                WsHelper.SetAmbiente();
                Log.Debug(string.Format(
                    @"Entrando no método Main.RecepcionarNfseValterel(): " + Environment.NewLine +
                    @"---> CodIbge:[{0}] " + Environment.NewLine +
                    @"---> certFileNameOrThumbPrintOrCNPJ:[{1}] " + Environment.NewLine +
                    @"---> SenhaCert criptografada:[{2}]" + Environment.NewLine +
                    "---> conteudoLoteXml:\n{3}" + Environment.NewLine +
                    @"---> usuario:[{4}]" + Environment.NewLine +
                    @"---> senha:[{5}]" + Environment.NewLine,
                    codIbgeMunicipio, certFileNameOrThumbPrint, ABXmlUtils.AXml(senhaCert ?? string.Empty), conteudoLoteXml, usuario, ABXmlUtils.AXml(senha ?? string.Empty)));

                RetNfseEasy retNfse;

                try
                {
                    Ambiente = ambiente;
                    WsHelper.SetAmbiente();
                    if (Ambiente.Trim().ToUpper().StartsWith("H") || ProcessarLicencaEasy.ValidarLicenciamento(conteudoLoteXml, codIbgeMunicipio, out retNfse))
                    {
                        return Implementacao.GetImplementacao(codIbgeMunicipio).RecepcionarNfseValterel(codIbgeMunicipio, conteudoLoteXml, certFileNameOrThumbPrint, senhaCert, usuario, senha);
                    }

                    return retNfse.SerializeToXml();

                }
                catch (Exception ex)
                {
                    retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
                    var retorno = retNfse.SerializeToXml();
                    Log.Error(retorno);
                    return retorno;
                }
            }
        }
        /// <summary>
        /// Text counterpart of the method above, with the environment set only inside the try. The
        /// licence check uses the text batch.
        /// </summary>
        public static string RecepcionarNfseTxtValterel(string ambiente, string codIbgeMunicipio, string conteudoLoteTxt,
          string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarNfseTxtValterel"))
            {
                Log.Debug(string.Format(
                  @"Entrando no método Main.RecepcionarNfseTxtValterel() " + Environment.NewLine +
                  @"---> CodIbge:[{0}] " + Environment.NewLine +
                  @"---> certFileNameOrThumbPrintOrCNPJ:[{1}] " + Environment.NewLine +
                  @"---> SenhaCert criptografada:[{2}] " + Environment.NewLine +
                  "---> conteudoLoteTxt:\n{3}" + Environment.NewLine +
                  @"---> usuario:[{4}]" + Environment.NewLine +
                  @"---> senha:[{5}]" + Environment.NewLine,
                  codIbgeMunicipio, certFileNameOrThumbPrint, ABXmlUtils.AXml(senhaCert ?? string.Empty), conteudoLoteTxt, usuario, ABXmlUtils.AXml(senha ?? string.Empty)));

                RetNfseEasy retNfse;

                try
                {
                    Ambiente = ambiente;
                    WsHelper.SetAmbiente();

                    if (Ambiente.Trim().ToUpper().StartsWith("H") || ProcessarLicencaEasy.ValidarLicenciamento(conteudoLoteTxt, codIbgeMunicipio, out retNfse))
                    {
                        return Implementacao.GetImplementacao(codIbgeMunicipio).RecepcionarNfseTxtValterel(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senhaCert, usuario, senha);
                    }

                    return retNfse.SerializeToXml();
                }
                catch (Exception ex)
                {
                    retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
                    var retorno = retNfse.SerializeToXml();
                    Log.Error(retorno);
                    return retorno;
                }
            }
        }
        /// <summary>
        /// Query by protocol with both credential sets, no licence check, errors logged with stack
        /// trace and returned as -1999.
        /// </summary>
        public static string ConsultarNfseValterel(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string protocolo,
          string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfseValterel"))
            {
                try
                {
                    Log.Debug(string.Format(
                      @"Entrando no método Main.ConsultarNfseValterel() " + Environment.NewLine +
                      @"---> CodIbge:[{0}] " + Environment.NewLine +
                      @"---> CNPJ:[{1}] " + Environment.NewLine +
                      @"---> InscricaoEmissor:[{2}]  " + Environment.NewLine +
                      @"---> protocolo:[{3}] " + Environment.NewLine +
                      @"---> certFileNameOrThumbPrint:[{4}] " + Environment.NewLine +
                      @"---> SenhaCert criptografada:[{5}]." + Environment.NewLine +
                      @"---> usuario:[{6}]" + Environment.NewLine +
                      @"---> senha:[{7}]" + Environment.NewLine,
                      codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, ABXmlUtils.AXml(senhaCert ?? string.Empty), usuario, ABXmlUtils.AXml(senha ?? string.Empty)));
                    Ambiente = ambiente;
                    WsHelper.SetAmbiente();

                    return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarNfseValterel(codIbgeMunicipio, cnpj, inscricaoEmissor, protocolo, certFileNameOrThumbPrint, senhaCert, usuario, senha);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
                    return retNfse.SerializeToXml();
                }
            }
        }
        /// <summary>
        /// Cancellation with both credential sets. As in the other cancellation with service login,
        /// the Debug line shows senha only.
        /// </summary>
        public static string CancelarNfseValterel(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numNFSe, string codCancelamento, string certFileNameOrThumbPrint, string senhaCert, string usuario, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseValterel"))
            {
                try
                {
                    Log.Debug(string.Format(
                      @"Entrando no método Main.CancelarNfseValterel() " + Environment.NewLine +
                      @"---> CodIbge:[{0}] " + Environment.NewLine +
                      @"---> CNPJ:[{1}] " + Environment.NewLine +
                      @"---> InscricaoEmissor:[{2}]  " + Environment.NewLine +
                      @"---> numNFSe:[{3}] " + Environment.NewLine +
                      @"---> codCancelamento:[{4}] " + Environment.NewLine +
                      @"---> certFileNameOrThumbPrint:[{5}] " + Environment.NewLine +
                      @"---> Senha criptografada:[{6}].",
                      codIbgeMunicipio, cnpj, inscricaoEmissor, numNFSe, codCancelamento, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha ?? string.Empty)));
                    Ambiente = ambiente;
                    WsHelper.SetAmbiente();

                    return Implementacao.GetImplementacao(codIbgeMunicipio).CancelarNfseValterel(codIbgeMunicipio, cnpj, inscricaoEmissor, numNFSe,
                                                        codCancelamento,
                                                        certFileNameOrThumbPrint, senhaCert, usuario, senha);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
                    return retNfse.SerializeToXml();
                }
            }
        }
        #endregion

    /// <summary>
    /// Text submission that adds a CPF and a user password to the certificate credentials. Its NDC
    /// label and Debug header read RecepcionarLoteRpsTxtLondrina, so search logs under that name.
    /// </summary>
    public static string GerarNotaTxtLondrina(string ambiente, string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha,
      string cpf, string senhaUsuario)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("RecepcionarLoteRpsTxtLondrina"))
      {
        Log.Debug(string.Format(
          @"Entrando no método Main.RecepcionarLoteRpsTxtLondrina() " + Environment.NewLine +
          @"---> CodIbge:[{0}] " + Environment.NewLine +
          @"---> certFileNameOrThumbPrintOrCNPJ:[{1}] " + Environment.NewLine +
          @"---> Senha criptografada:[{2}] " + Environment.NewLine +
          "---> conteudoLoteTxt:\n{3}" + Environment.NewLine +
          @"---> cpf:[{4}]" + Environment.NewLine +
          @"---> senhaUsuario:[{5}]" + Environment.NewLine,
          codIbgeMunicipio, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty), conteudoLoteTxt, cpf, ABXmlUtils.AXml(senhaUsuario??string.Empty)));

        RetNfseEasy retNfse;
        try
        {
          Ambiente = ambiente;
          WsHelper.SetAmbiente();

          if(Ambiente.Trim().ToUpper().StartsWith("H") || ProcessarLicencaEasy.ValidarLicenciamento(conteudoLoteTxt, codIbgeMunicipio, out retNfse))
          {
            return Implementacao.GetImplementacao(codIbgeMunicipio).GerarNotaTxtLondrina(codIbgeMunicipio, conteudoLoteTxt, certFileNameOrThumbPrint, senha,
                                                            cpf, senhaUsuario);
          }

          return retNfse.SerializeToXml();


        }
        catch (Exception ex)
        {
          retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          var retorno = retNfse.SerializeToXml();
          Log.Error(retorno);
          return retorno;
        }
      }
    }

    /// <summary>
    /// Adds free-text information to an issued NFS-e identified by registration, number and
    /// verification code. It is one of the few operations that does not go through
    /// Implementacao.GetImplementacao.
    /// </summary>
    public static string IncluirOutrasInformacoesNaNfseSaatri(string ambiente, string codIbgeMunicipio, string inscricao, string numNfse, string codVerificacao,
      string outrasObs, string certFileNameOrThumbPrint, string senha)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("IncluirOutrasInformacoesNaNfseSaatri"))
      {
      try
      {
        Log.Debug(string.Format(
          @"Entrando no método Main.IncluirOutrasInformacoesNaNfseSaatri() " + Environment.NewLine +
          @"---> ambiente:[{0}] " + Environment.NewLine +
          @"---> codIbge:[{1}] " + Environment.NewLine +
          @"---> inscricao:[{2}] " + Environment.NewLine +
          @"---> numNfse:[{3}] " + Environment.NewLine +
          @"---> codVerificacao:[{4}] " + Environment.NewLine +
          @"---> outrasObs:[{5}]  " + Environment.NewLine +
          @"---> certFileNameOrThumbPrint:[{6}] " + Environment.NewLine +
          @"---> senha criptografada:[{7}].",
          ambiente, codIbgeMunicipio, inscricao, numNfse, codVerificacao, outrasObs, certFileNameOrThumbPrint, ABXmlUtils.AXml(senha??string.Empty)));
        Ambiente = ambiente;
        WsHelper.SetAmbiente();

        // Calls a fixed static implementation directly, passing ambiente as well. Any
        // codIbgeMunicipio therefore reaches the same code, which receives the code as an
        // argument.
        return SaatriV21.SaatriV21.IncluirOutrasInformacoesNaNfse(ambiente, codIbgeMunicipio, inscricao, numNfse, codVerificacao,outrasObs,
                                 certFileNameOrThumbPrint, senha);
      }
      catch (Exception ex)
      {
        Log.Error(ex);
        var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
        return retNfse.SerializeToXml();
      }
      }
    }

    /// <summary>
    /// Cancellation by batch number and RPS sequence using only user and password, with no
    /// certificate.
    /// </summary>
    public static string CancelarNfseAssessorPublico(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoMunicipal, string numeroLote,
      string sequenciaIdRps, string usuario, string senha)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseAssessorPublico"))
      {
        try
        {
          Log.Debug(string.Format(
            @"Entrando no método Main.CancelarNfseAssessorPublico() " + Environment.NewLine +
            @"---> CodIbge:[{0}] " + Environment.NewLine +
            @"---> CNPJ:[{1}] " + Environment.NewLine +
            @"---> InscricaoEmissor:[{2}]  " + Environment.NewLine +
            @"---> NumeroLote:[{3}] " + Environment.NewLine +
            @"---> IdRps:[{4}] " + Environment.NewLine +
            @"---> Usuario:[{5}] " + Environment.NewLine +
            @"---> Senha:[{6}] " + Environment.NewLine,
            codIbgeMunicipio, cnpj, inscricaoMunicipal, numeroLote, sequenciaIdRps, usuario, ABXmlUtils.AXml(senha??string.Empty) ));
            Ambiente = ambiente;
            WsHelper.SetAmbiente();

          // Unlike most delegations, ambiente is also passed to the implementation, besides being
          // stored in Ambiente.
          return Implementacao.GetImplementacao(codIbgeMunicipio).CancelarNfseAssessorPublico(ambiente,
            codIbgeMunicipio, cnpj, inscricaoMunicipal, numeroLote, sequenciaIdRps, usuario, senha);
        }
        catch (Exception ex)
        {
          Log.Error(ex);
          var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          return retNfse.SerializeToXml();
        }
      }
    }

    /// <summary>
    /// Batch query by batch number with a certificate password and a separate web-service password,
    /// both logged through ABXmlUtils.AXml.
    /// </summary>
    public static string ConsultarLoteRpsEloTech(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numeroLote,
      string certFileNameOrThumbPrint, string senhaCert, string senhaWs)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteRpsEloTech"))
      {
        try
        {
          Log.Debug(string.Format(
            @"Entrando no método Main.ConsultarLoteRpsEloTech() " + Environment.NewLine +
            @"---> CodIbge:[{0}] " + Environment.NewLine +
            @"---> CNPJ:[{1}] " + Environment.NewLine +
            @"---> InscricaoEmissor:[{2}]  " + Environment.NewLine +
            @"---> NumeroLote:[{3}] " + Environment.NewLine +
            @"---> certFileNameOrThumbPrint:[{4}] " + Environment.NewLine +
            @"---> SenhaCert criptografada:[{5}]." + Environment.NewLine +
            @"---> senhaWs:[{6}]" + Environment.NewLine,
            codIbgeMunicipio, cnpj, inscricaoEmissor, numeroLote, certFileNameOrThumbPrint, ABXmlUtils.AXml(senhaCert??string.Empty), ABXmlUtils.AXml(senhaWs??string.Empty)));
            Ambiente = ambiente;
            WsHelper.SetAmbiente();

          return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarLoteRpsEloTech(codIbgeMunicipio, cnpj, inscricaoEmissor, numeroLote, certFileNameOrThumbPrint,
                                                          senhaCert, senhaWs);
        }
        catch (Exception ex)
        {
          Log.Error(ex);
          var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          return retNfse.SerializeToXml();
        }
      }
    }

    /// <summary>
    /// Lookup by RPS number, series and type with the certificate password and the web-service
    /// password.
    /// </summary>
    public static string ConsultarNfsePorRpsEloTech(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numRps, string serieRps,
      string tipoRps, string certFileNameOrThumbPrint, string senhaCert, string senhaWs)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("ConsultarNfsePorRpsEloTech"))
      {
        try
        {
          Log.Debug(string.Format(
            @"Entrando no método Main.ConsultarNfsePorRpsEloTech() " + Environment.NewLine +
            @"---> CodIbge:[{0}] " + Environment.NewLine +
            @"---> CNPJ:[{1}] " + Environment.NewLine +
            @"---> InscricaoEmissor:[{2}]  " + Environment.NewLine +
            @"---> NumeroRps:[{3}] " + Environment.NewLine +
            @"---> SerieRps:[{4}] " + Environment.NewLine +
            @"---> TipoRps:[{5}] " + Environment.NewLine +
            @"---> certFileNameOrThumbPrint:[{6}] " + Environment.NewLine +
            @"---> SenhaCert criptografada:[{7}]." + Environment.NewLine +
            @"---> senhaWs:[{8}]" + Environment.NewLine,
            codIbgeMunicipio, cnpj, inscricaoEmissor, numRps, serieRps, tipoRps, certFileNameOrThumbPrint, ABXmlUtils.AXml(senhaCert??string.Empty), ABXmlUtils.AXml(senhaWs??string.Empty)));
            Ambiente = ambiente;
            WsHelper.SetAmbiente();

          return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarNfsePorRpsEloTech(codIbgeMunicipio, cnpj, inscricaoEmissor, numRps, serieRps, tipoRps,
                                                          certFileNameOrThumbPrint, senhaCert, senhaWs);
        }
        catch (Exception ex)
        {
          Log.Error(ex);
          var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          return retNfse.SerializeToXml();
        }
      }
    }

    /// <summary>
    /// Cancellation that needs an access key besides number and code, with both passwords passed
    /// through.
    /// </summary>
    public static string CancelarNfseEloTech(string ambiente, string codIbgeMunicipio, string cnpj, string inscricaoEmissor, string numeroNfse, string chaveAcesso,
      string codCancelamento, string certFileNameOrThumbPrint, string senhaCert, string senhaWs)
    {
      using (log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseEloTech"))
      {
        try
        {
          Log.Debug(string.Format(
            @"Entrando no método Main.CancelarNfseEloTech() " + Environment.NewLine +
            @"---> CodIbge:[{0}] " + Environment.NewLine +
            @"---> CNPJ:[{1}] " + Environment.NewLine +
            @"---> InscricaoEmissor:[{2}]  " + Environment.NewLine +
            @"---> NumeroNfse:[{3}] " + Environment.NewLine +
            @"---> ChaveAcesso:[{4}] " + Environment.NewLine +
            @"---> CodCancelamento:[{5}] " + Environment.NewLine +
            @"---> certFileNameOrThumbPrint:[{6}] " + Environment.NewLine +
            @"---> SenhaCert criptografada:[{7}]." + Environment.NewLine +
            @"---> senhaWs:[{8}]" + Environment.NewLine,
            codIbgeMunicipio, cnpj, inscricaoEmissor, numeroNfse, chaveAcesso, codCancelamento, certFileNameOrThumbPrint, ABXmlUtils.AXml(senhaCert??string.Empty), ABXmlUtils.AXml(senhaWs??string.Empty)));
            Ambiente = ambiente;
            WsHelper.SetAmbiente();

          return Implementacao.GetImplementacao(codIbgeMunicipio).CancelarNfseEloTech(codIbgeMunicipio, cnpj, inscricaoEmissor, numeroNfse, chaveAcesso, codCancelamento,
                                                        certFileNameOrThumbPrint, senhaCert, senhaWs);
        }
        catch (Exception ex)
        {
          Log.Error(ex);
          var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
          return retNfse.SerializeToXml();
        }
      }
    }


    /// <summary>
    /// Batch query using taxpayer and user codes instead of a certificate. Every argument, protocol
    /// included, is logged as given.
    /// </summary>
    public static string ConsultarLoteNotaImperial(string ambiente, string codIbgeMunicipio, string cnpj, string codigoContribuinte, 
      string codigoUsuario, string protocolo)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("ConsultarLoteNotaImperial"))
      {
      try
      {
        Log.Debug(string.Format(
          @"Entrando no método Main.ConsultarLoteNotaImperial() " + Environment.NewLine +
          @"---> CodIbge:[{0}] " + Environment.NewLine +
          @"---> CNPJ:[{1}] " + Environment.NewLine +
          @"---> CodigoContribuinte:[{2}] " + Environment.NewLine +
          @"---> CodigoUsuario:[{3}] " + Environment.NewLine +
          @"---> Protocolo:[{4}]." + Environment.NewLine,
          codIbgeMunicipio, cnpj, codigoContribuinte, codigoUsuario, protocolo));
        Ambiente = ambiente;
        WsHelper.SetAmbiente();

        return Implementacao.GetImplementacao(codIbgeMunicipio).ConsultarLoteNotaImperial(codIbgeMunicipio, cnpj, codigoContribuinte, codigoUsuario, protocolo);
      }
      catch (Exception ex)
      {
        Log.Error(ex);
        var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
        return retNfse.SerializeToXml();
      }
      }
    }

    /// <summary>
    /// Cancellation that identifies the note by series and number, and the RPS by series and
    /// number. The value, reason and guide flag are passed as strings; the implementation
    /// interprets podeCancelarGuia.
    /// </summary>
    public static string CancelarNfseNotaImperial(string ambiente, string codIbgeMunicipio, string cnpj, string codigoContribuinte, string codigoUsuario,
      string serieNota, string numeroNota, string serieRps, string numeroRps, string valorNota, string motivoCancelamento, string podeCancelarGuia)
    {
      using(log4net.ThreadContext.Stacks["NDC"].Push("CancelarNfseNotaImperial"))
      {
      try
      {
        Log.Debug(string.Format(
          @"Entrando no método Main.CancelarNfseNotaImperial() " + Environment.NewLine +
          @"---> CodIbge:[{0}] " + Environment.NewLine +
          @"---> CNPJ:[{1}] " + Environment.NewLine +
          @"---> CodigoContribuinte:[{2}] " + Environment.NewLine +
          @"---> CodigoUsuario:[{3}] " + Environment.NewLine +
          @"---> SerieNota:[{4}]." + Environment.NewLine +
          @"---> NumeroNota:[{5}]." + Environment.NewLine +
          @"---> SerieRps:[{6}]." + Environment.NewLine +
          @"---> NumeroRps:[{7}]." + Environment.NewLine +
          @"---> ValorNota:[{8}]." + Environment.NewLine +
          @"---> MotivoCancelamento:[{9}]." + Environment.NewLine +
          @"---> PodeCancelarGuia:[{10}]." + Environment.NewLine,
          codIbgeMunicipio, cnpj, codigoContribuinte, codigoUsuario, serieNota, numeroNota, serieRps, numeroRps, valorNota, motivoCancelamento, podeCancelarGuia));
        Ambiente = ambiente;
        WsHelper.SetAmbiente();

        return Implementacao.GetImplementacao(codIbgeMunicipio).CancelarNfseNotaImperial(codIbgeMunicipio, cnpj, codigoContribuinte, codigoUsuario,
                                                        serieNota, numeroNota, serieRps, numeroRps, valorNota, motivoCancelamento, podeCancelarGuia);
      }
      catch (Exception ex)
      {
        Log.Error(ex);
        var retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", ex.Message);
        return retNfse.SerializeToXml();
      }
      }
    }

        #region Genérico para conversão para Pdf

        /// <summary>
        /// Este método deve ser recepcionar apenas um RPS. Nele é feito o chamado para o ImpressaoRps() que irá gerar o PDF.
        /// </summary>
        /// <param name="codIbgeMunicipio">Código ibge de 7 dígitos do Município. (Exemplo: Brasília: 5300108)</param>
        /// <param name="conteudoLoteTxt">Este parâmetro recebe o conteúdo do arquivo TXT do RPS.</param>
        /// <param name="caminhoPdf">Caminho  onde será criado o arquivo PDF. Parâmetro deve terminar com uma barra invertida. (C:\PDFs\)</param>
        /// <param name="logoBase64">Logo Base64</param>
        /// <returns>Retorna em formato XML o resultado da geração do PDF ou string.Empty caso ocorra uma exceção</returns>
        private static string Rps2Pdf(string codIbgeMunicipio, string conteudoLoteTxt, string caminhoPdf, string logoBase64)
        {
            // The NDC label is ConverterRps2Pdf, the public name callers use, not the name of this
            // private method.
            using (log4net.ThreadContext.Stacks["NDC"].Push("ConverterRps2Pdf"))
            {
                try
                {
                    // conteudoLoteTxt is logged twice in full, in this line and the next Debug
                    // line.
                    Log.Debug(string.Format(
                      @"Entrando no método Main.ConverterRps2Pdf() " + Environment.NewLine +
                      @"---> CodIbge:[{0}] " + Environment.NewLine +
                      @"---> Texto:[{1}]" + Environment.NewLine +
                      @"---> CaminhoPdf:[{2}]",
                      codIbgeMunicipio, conteudoLoteTxt, caminhoPdf));

                    Log.Debug(string.Format(@"Entrando no método genérico ConverterRps2Pdf(). codIbgeMunicípio:[{0}], conteudoLoteTxt:[{1}]", codIbgeMunicipio, conteudoLoteTxt));

                    Log.Debug("Entrando no método Main.GerarPDFs().");
                    Log.Debug("Instanciando objeto ImpressaoRps para geração dos PDF's.");

                    // Filled by the renderer's out parameter or by the default case. The null test
                    // below covers a renderer that left it null.
                    RetNfseEasy retNfse;

                    // A "GN" prefix selects the generic renderer regardless of the configured
                    // version. StartsWith on a null text throws, which the catch turns into an
                    // empty result.
                    if (conteudoLoteTxt.StartsWith("GN"))
                    {
                        Log.Debug("Rps2Pdf - Genérico.");
                        var ipGenerico = new ImpressaoRpsGenerico();
                        ipGenerico.GerarPdf(codIbgeMunicipio, conteudoLoteTxt, caminhoPdf, logoBase64, out retNfse);
                    }
                    else
                    {
                        Log.Debug("Rps2Pdf - Modelo antigo.");
                        // The older layouts pick a renderer from the configured Versao. "1", "2",
                        // "3", "5", "6" and "7" share the default renderer. GetVersao's "-1" on
                        // lookup failure falls to the default case.
                        switch (GetVersao(codIbgeMunicipio))
                        {
                            case "1":
                            case "2":
                            case "3":
                            case "5":
                            case "6":
                            case "7":
                                var ipDefault = new ImpressaoRpsDefault();
                                Log.Debug("Iniciando criação do arquivo.");
                                ipDefault.GerarPdf(codIbgeMunicipio, conteudoLoteTxt, caminhoPdf, logoBase64, out retNfse);
                                break;
                            // Version "4" alone uses the ImpressaoRpsDsf renderer.
                            case "4":
                                var ipDsf = new ImpressaoRpsDsf();
                                ipDsf.GerarPdf(codIbgeMunicipio, conteudoLoteTxt, caminhoPdf, logoBase64, out retNfse);
                                break;

                            // Any other version, including "-1" or an empty value, returns -1050
                            // with the IBGE code in the detail, and no PDF is attempted.
                            default:
                                retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1050|Municipio não localizado. Verifique o Código IBGE ou o nome do município no arquivo Municpio.config. Consulte o LOG para maiores detalhes. Acione o suporte da Mivilia e envie o LOG.|",
                                          string.Format(
                                            @"Codigo Municipio Informado:[{0}]",
                                            codIbgeMunicipio));
                                break;
                        }
                    }
                    // A renderer that returns with retNfse still null yields -1999 with a fixed
                    // detail text instead of a null dereference.
                    if (retNfse == null) retNfse = new RetNfseEasy(@"MensagemNfseEasy|-1999|Erro não catalogado, veja mais detalhes na sequência (se retorno XML, na tag 'Erro').|", "Erro de hardware");
                    Log.Debug(retNfse.SerializeToXml());
                    // Serializes again for the return value; the Debug line above logged the same
                    // XML.
                    return retNfse.SerializeToXml();
                }
                catch (Exception ex)
                {
                    // Only ex.Message is logged, without the stack trace. The method returns
                    // string.Empty rather than XML, so callers of ConverterRps2Pdf must treat an
                    // empty result as failure.
                    Log.Fatal(string.Format(@"Erro (Rps2Pdf) - Mensagem: {0}", ex.Message));
                    return string.Empty;
                }
            }
        }
        #endregion
    }
}
