/*
 * Builds configured SOAP and WCF client objects that point at a per-municipality web service, and
 * writes a one-page PDF from a filled template. WsHelper's static constructor reads the proxy
 * settings and the environment name once. Each factory method then picks the production or
 * homologation URL from the municipality settings by the first letter of the environment,
 * optionally narrows it to one named service, and applies the proxy. When no URL is found, the
 * factory methods return null instead of a client. ImpressaoRpsBase opens a template in a
 * PdfStamper backed by a MemoryStream, and later copies the first page of that stream to a file.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.Web.Services.Protocols;
using SharedUtils;

namespace RenriDex.FrameWork
{
    /// <summary>
    /// Every member is static and the state is shared by all callers. The factory methods read
    /// _ambiente directly and do not refresh it from Main.Ambiente. When Main.Ambiente changes,
    /// call SetAmbiente or GetAmbiente before the next factory call, or the old environment picks
    /// the URL.
    /// </summary>
    internal class WsHelper : ProjetoBase
    {
        /// <summary>
        /// An empty value means no proxy. The factory methods compare it with "" exactly before
        /// applying a proxy.
        /// </summary>
        private static readonly string ProxyAddress;
        private static readonly string ProxyUser;
        private static readonly string ProxyPasswd;
        private static readonly string ProxyDomain;
        private static readonly string X509KeyStorageFlags;
        /// <summary>
        /// Only the first character after Trim and ToUpper matters. "P" selects production and "H"
        /// selects homologation. For example, " homologacao" becomes "HOMOLOGACAO" and selects
        /// homologation. Any other value throws in GetWebService and in most GetService overloads,
        /// but GetUrl(string) returns an empty string instead.
        /// </summary>
        private static string _ambiente;

        /// <summary>
        /// Runs once, before the first use of WsHelper. If it throws, the runtime wraps the error
        /// in a TypeInitializationException, and every later access to the class in the same
        /// AppDomain fails the same way.
        /// </summary>
        static WsHelper()
        {
            // The fields get defaults first, because static readonly fields can only be assigned
            // inside this constructor.
            ProxyAddress  = string.Empty;
            ProxyUser     = string.Empty;
            ProxyPasswd   = string.Empty;
            ProxyDomain   = string.Empty;
            X509KeyStorageFlags = string.Empty;
            _ambiente            = string.Empty;

            // Pushing onto the log4net NDC tags every log line written inside the block. Disposing
            // the returned object at the end of the using pops the tag again.
            using (log4net.NDC.Push("LoadMainSettingsFromConfigFile"))
            {
                try
                {
                    ProxyAddress = Main.DllAppSettings.WebSettings.ProxyEndereco;
                    ProxyUser = Main.DllAppSettings.WebSettings.ProxyUsuario;
                    ProxyPasswd = Main.DllAppSettings.WebSettings.ProxySenha;
                    ProxyDomain = Main.DllAppSettings.WebSettings.ProxyDominio;
                    X509KeyStorageFlags = Main.DllAppSettings.AppSettings.X509KeyStorageFlags;
                    _ambiente = Main.Ambiente;
                }
                catch (Exception ex)
                {
                    // The message is logged at debug level and then rethrown with the original
                    // stack, so a configuration problem still makes the type initializer fail.
                    Log.Debug(ex.Message);
                    throw;
                }
            }
        }

        private static NetworkCredential GetCredentials()
        {
            // The three-argument NetworkCredential is used only when a domain is configured. With
            // an empty domain, only the user and password are passed.
            return string.IsNullOrEmpty(ProxyDomain) ? new NetworkCredential(ProxyUser, ProxyPasswd) : new NetworkCredential(ProxyUser, ProxyPasswd, ProxyDomain);
        }

        /// <summary>
        /// Gives this single SOAP instance its own WebProxy. The second constructor argument is
        /// true, so local addresses bypass the proxy. Credentials are attached only when a proxy
        /// user is configured; otherwise the proxy is anonymous. The same instance is returned so
        /// that callers can chain the call.
        /// </summary>
        private static TWsType GetProxy<TWsType>(TWsType ws) where TWsType : SoapHttpClientProtocol, new()
        {
            ws.Proxy = new WebProxy(ProxyAddress, true);

            if (!string.IsNullOrEmpty(ProxyUser))
            {
                ws.Proxy.Credentials = GetCredentials();
            }
            return ws;
        }

        /// <summary>
        /// Brings the cached environment back in line with Main.Ambiente and returns it. After this
        /// call the factory methods use the current environment.
        /// </summary>
        internal static string GetAmbiente()
        {
            if (!_ambiente.Equals(Main.Ambiente))
            {
                _ambiente = Main.Ambiente;
            }
            return _ambiente;
        }

        internal static void SetAmbiente()
        {
            // Copies Main.Ambiente without comparing, which has the same effect on later factory
            // calls as GetAmbiente.
            _ambiente = Main.Ambiente;
        }

        /// <summary>
        /// Creates the SOAP client through its parameterless constructor, which the new()
        /// constraint guarantees. It then sets Url from the municipality settings and applies the
        /// proxy. The instance is created before the environment check, so an invalid environment
        /// throws after construction.
        /// </summary>
        internal static TWsType GetWebService<TWsType> (string codIbgeMunicipio) where TWsType : SoapHttpClientProtocol, new()
        {
            using (log4net.NDC.Push("GetWebService"))
            {
                Log.Debug($"Carregando informações do Utils.WebService. ProxyAddr[{ProxyAddress}] UserProxy[{ProxyUser}] SenhaProxy[***] DomainProxy[{ProxyDomain}].");

                var ws = (TWsType)Activator.CreateInstance(typeof(TWsType));

                Log.Debug($@"Parâmetros: Ambiente: {_ambiente}
                                                      CodIbgeMunicipio: {codIbgeMunicipio}");

                string urlWebService;
                // The production key is checked first. A value such as "Producao" matches "P" and
                // never reaches the "H" test.
                if (_ambiente.Trim().ToUpper().StartsWith("P"))
                {
                    urlWebService = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.WsSaatriWsdlProducao);
                }
                else if (_ambiente.Trim().ToUpper().StartsWith("H"))
                {
                    urlWebService = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.WsSaatriWsdlHomologacao);
                }
                else
                {
                    throw new Exception("Parâmetro Ambiente informado incorretamente 'Ambiente' deve ser [Homologacao] ou [Producao]");
                }

                // A null, empty or whitespace-only value counts as missing. The caller gets null
                // instead of a client and must handle it.
                if (string.IsNullOrWhiteSpace(urlWebService))
                {
                    Log.Info("url do serviço não encontrada no Municipio.config, neste caso, não faz chamada ao Web Service e retorna o XML assinado");
                    return null;
                }

                Log.Debug($"URL do Web Service: {urlWebService}");

                ws.Url = urlWebService;

                // Unlike the WCF overloads, the proxy here is set on this one instance only and
                // does not change the process-wide default.
                if (ProxyAddress != "")
                {
                    return GetProxy(ws);
                }
                return ws;
            }
        }

        /// <summary>
        /// The configured value here is a list of "{Name}=url" entries. GetUrl(service, url) picks
        /// the entry whose braces contain serviceName. If no entry matches, the result is empty,
        /// the method logs at Fatal level and returns null.
        /// </summary>
        internal static TWsType GetWebService<TWsType>(string codIbgeMunicipio, string serviceName) where TWsType : SoapHttpClientProtocol, new()
        {
            using (log4net.NDC.Push("GetWebService"))
            {
                Log.Debug($"Carregando informações do Utils.WebService. ProxyAddr[{ProxyAddress}] UserProxy[{ProxyUser}] SenhaProxy[***] DomainProxy[{ProxyDomain}].");
                var ws = (TWsType) Activator.CreateInstance(typeof(TWsType));

                string urlWebService;

                if (_ambiente.Trim().ToUpper().StartsWith("P"))
                {
                    urlWebService = GetUrl(serviceName, MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.WsSaatriWsdlProducao));
                }
                else if (_ambiente.Trim().ToUpper().StartsWith("H"))
                {
                    urlWebService = GetUrl(serviceName, MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.WsSaatriWsdlHomologacao));
                }
                else
                {
                    throw new Exception("Parâmetro Ambiente informado incorretamente 'Ambiente' deve ser [Homologacao] ou [Producao]");
                }

                if (string.IsNullOrWhiteSpace(urlWebService))
                {
                    Log.Fatal("URL do serviço não encontrada no Municipio.config, neste caso, não faz chamada ao Web Service e retorna o XML assinado");
                    return null;
                }

                Log.Debug($"URL do Web Service: {urlWebService}");

                ws.Url = urlWebService;

                if (ProxyAddress != "")
                {
                    return GetProxy(ws);
                }
                return ws;
            }
        }

        /// <summary>
        /// Sets the endpoint and user-name credentials on the client passed in and returns that
        /// same object; new() is not used to build one. The proxy is applied by replacing
        /// WebRequest.DefaultWebProxy, which affects the whole process.
        /// </summary>
        internal static TClient GetService<TClient, TChannel>(TClient wcfClient, string codIbgeMunicipio, string userName, string password) where TClient : ClientBase<TChannel>, new() where TChannel : class
        {
            using (log4net.NDC.Push("GetWebService"))
            {
                Log.Debug($"Carregando informações do Utils.WebService. Proxy[{ProxyAddress}] UserProxy[{ProxyUser}] SenhaProxy[***] DomainProxy[{ProxyDomain}].");

                // The default proxy is replaced only when an address is configured. When none is
                // configured, a default proxy set by an earlier call stays in place.
                // GetCredentials is always attached here, even with an empty proxy user.
                if (ProxyAddress != "")
                {
                    var proxy = new WebProxy(ProxyAddress) {Credentials = GetCredentials()};
                    WebRequest.DefaultWebProxy = proxy;
                }
                string urlWebService;
                if (_ambiente.Trim().ToUpper().StartsWith("P"))
                {
                    urlWebService = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.WsSaatriWsdlProducao);
                }
                else if (_ambiente.Trim().ToUpper().StartsWith("H"))
                {
                    urlWebService = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.WsSaatriWsdlHomologacao);
                }
                else
                {
                    throw new Exception("Parâmetro Ambiente informado incorretamente 'Ambiente' deve ser [Homologacao] ou [Producao]");
                }

                // This check comes before the credential step, so a missing URL returns null even
                // when ClientCredentials is null.
                if (string.IsNullOrWhiteSpace(urlWebService))
                {
                    Log.Info("URL do serviço não encontrada no Municipio.config, neste caso, não faz chamada ao Web Service e retorna o XML assinado");
                    return null;
                }

                Log.Debug($"URL do Web Service: {urlWebService}");


                // If ClientCredentials is null, the method throws rather than returning a client
                // without credentials.
                if (wcfClient.ClientCredentials != null)
                {
                    wcfClient.ClientCredentials.UserName.UserName = userName;
                    wcfClient.ClientCredentials.UserName.Password = password;
                }
                else
                {
                    throw new Exception("Não foi possível obter as credenciais para uso do Web Service. Saindo do método <SaatriV21>ConsultarLoteRpsV2()");
                }

                // EndpointAddress parses the string as a URI, so a configured value that is not an
                // absolute URI throws here.
                var endpoint = new EndpointAddress(urlWebService);
                wcfClient.Endpoint.Address = endpoint;

                return wcfClient;
            }
        }

        /// <summary>
        /// Same flow as the user-name overload, but it sets a client certificate. The endpoint is
        /// set before the credentials. If ClientCredentials is null, the certificate is skipped
        /// without an error.
        /// </summary>
        internal static TClient GetService<TClient, TChannel>(TClient wcfClient, string codIbgeMunicipio, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado) where TClient : ClientBase<TChannel>, new() where TChannel : class
        {
            using (log4net.NDC.Push("GetWebService"))
            {
                Log.Debug($"Carregando informações do Utils.WebService. Proxy[{ProxyAddress}] UserProxy[{ProxyUser}] SenhaProxy[***] DomainProxy[{ProxyDomain}].");

                if (ProxyAddress != "")
                {
                    var proxy = new WebProxy(ProxyAddress) { Credentials = GetCredentials() };
                    WebRequest.DefaultWebProxy = proxy;
                }
                string urlWebService;
                if (_ambiente.Trim().ToUpper().StartsWith("P"))
                {
                    urlWebService = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.WsSaatriWsdlProducao);
                }
                else if (_ambiente.Trim().ToUpper().StartsWith("H"))
                {
                    urlWebService = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.WsSaatriWsdlHomologacao);
                }
                else
                {
                    throw new Exception("Parâmetro Ambiente informado incorretamente 'Ambiente' deve ser [Homologacao] ou [Producao]");
                }

                if (string.IsNullOrWhiteSpace(urlWebService))
                {
                    Log.Info("URL do serviço não encontrada no Municipio.config, neste caso, não faz chamada ao Web Service e retorna o XML assinado");
                    return null;
                }

                Log.Debug($"URL do Web Service: {urlWebService}");

                var endpoint = new EndpointAddress(urlWebService);
                wcfClient.Endpoint.Address = endpoint;
                if (wcfClient.ClientCredentials != null)
                {
                    wcfClient.ClientCredentials.ClientCertificate.Certificate = certificado;
                }

                return wcfClient;
            }
        }

        /// <summary>
        /// Picks the named service entry from the configured list, as in the SOAP overload with
        /// serviceName. It sets only the endpoint; no user name or certificate is applied.
        /// </summary>
        internal static TClient GetService<TClient, TChannel>(TClient wcfClient, string serviceName, string codIbgeMunicipio) where TClient : ClientBase<TChannel>, new() where TChannel : class
        {
            using (log4net.NDC.Push("GetService"))
            {
                Log.Debug($"Carregando informações do Utils.WebService. Proxy[{ProxyAddress}] UserProxy[{ProxyUser}] SenhaProxy[***] DomainProxy[{ProxyDomain}].");

                if (ProxyAddress != "")
                {
                    var proxy = new WebProxy(ProxyAddress) { Credentials = GetCredentials() };
                    WebRequest.DefaultWebProxy = proxy;
                }
                string urlWebService;
                if (_ambiente.Trim().ToUpper().StartsWith("P"))
                {
                    urlWebService = GetUrl(serviceName, MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.WsSaatriWsdlProducao));
                }
                else if (_ambiente.Trim().ToUpper().StartsWith("H"))
                {
                    urlWebService = GetUrl(serviceName, MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.WsSaatriWsdlHomologacao));
                }
                else
                {
                    throw new Exception("Parâmetro Ambiente informado incorretamente 'Ambiente' deve ser [Homologacao] ou [Producao]");
                }

                if (string.IsNullOrWhiteSpace(urlWebService))
                {
                    Log.Info("URL do serviço não encontrada no Municipio.config, neste caso, não faz chamada ao Web Service e retorna o XML assinado");
                    return null;
                }

                Log.Debug($"URL do Web Service: {urlWebService}");

                var endpoint = new EndpointAddress(urlWebService);
                wcfClient.Endpoint.Address = endpoint;

                return wcfClient;
            }
        }

        /// <summary>
        /// Combines the named-service lookup with the certificate assignment. A null
        /// ClientCredentials again skips the certificate without an error.
        /// </summary>
        internal static TClient GetService<TClient, TChannel>(TClient wcfClient, string serviceName, string codIbgeMunicipio, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado) where TClient : ClientBase<TChannel>, new() where TChannel : class
        {
            using (log4net.NDC.Push("GetService"))
            {
                Log.Debug($"Carregando informações do Utils.WebService. Proxy[{ProxyAddress}] UserProxy[{ProxyUser}] SenhaProxy[***] DomainProxy[{ProxyDomain}].");

                if (ProxyAddress != "")
                {
                    var proxy = new WebProxy(ProxyAddress) { Credentials = GetCredentials() };
                    WebRequest.DefaultWebProxy = proxy;
                }
                string urlWebService;
                if (_ambiente.Trim().ToUpper().StartsWith("P"))
                {
                    urlWebService = GetUrl(serviceName, MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.WsSaatriWsdlProducao));
                }
                else if (_ambiente.Trim().ToUpper().StartsWith("H"))
                {
                    urlWebService = GetUrl(serviceName, MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.WsSaatriWsdlHomologacao));
                }
                else
                {
                    throw new Exception("Parâmetro Ambiente informado incorretamente 'Ambiente' deve ser [Homologacao] ou [Producao]");
                }

                if (string.IsNullOrWhiteSpace(urlWebService))
                {
                    Log.Info("URL do serviço não encontrada no Municipio.config, neste caso, não faz chamada ao Web Service e retorna o XML assinado");
                    return null;
                }

                Log.Debug($"URL do Web Service: {urlWebService}");

                var endpoint = new EndpointAddress(urlWebService);
                wcfClient.Endpoint.Address = endpoint;
                if (wcfClient.ClientCredentials != null) 
                    wcfClient.ClientCredentials.ClientCertificate.Certificate = certificado;

                return wcfClient;
            }
        }

        /// <summary>
        /// Delegates the URL choice to GetUrl(string), which does not throw for an unknown
        /// environment. An invalid environment therefore returns null here instead of raising an
        /// exception.
        /// </summary>
        internal static TClient GetService<TClient, TChannel>(TClient wcfClient, string codIbgeMunicipio) where TClient : ClientBase<TChannel>, new() where TChannel : class
        {
            using (log4net.NDC.Push("GetService"))
            {
                Log.Debug($"Carregando informações do Utils.WebService. Proxy[{ProxyAddress}] UserProxy[{ProxyUser}] SenhaProxy[***] DomainProxy[{ProxyDomain}].");

                if (ProxyAddress != "")
                {
                    var proxy = new WebProxy(ProxyAddress) { Credentials = GetCredentials() };
                    WebRequest.DefaultWebProxy = proxy;
                }

                var urlWebService = GetUrl(codIbgeMunicipio);

                if (string.IsNullOrWhiteSpace(urlWebService))
                {
                    Log.Info("URL do serviço não encontrada no Municipio.config, neste caso, não faz chamada ao Web Service e retorna o XML assinado");
                    return null;
                }

                var endpoint = new EndpointAddress(urlWebService);
                wcfClient.Endpoint.Address = endpoint;

                return wcfClient;
            }
        }

        internal static string GetUrl(string codIbgeMunicipio)
        {
            // Starts empty, so any environment not starting with "P" or "H" returns an empty
            // string.
            string urlWebService = string.Empty;

            if (_ambiente.Trim().ToUpper().StartsWith("P"))
            {
                urlWebService = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.WsSaatriWsdlProducao);
            }
            else if (_ambiente.Trim().ToUpper().StartsWith("H"))
            {
                urlWebService = MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.WsSaatriWsdlHomologacao);
            }

            Log.Debug($"URL do Web Service: {urlWebService}");

            return urlWebService;
        }

        private static string GetUrl(string service, string url)
        {
            string result = string.Empty;
            //{GerarNfse}=http://webservice.saatri.com.br/2.1/nfse_pb/GerarNfse.php | {AbrirLoteRpsSincrono}=http://webservice.saatri.com/2.1/nfse_pb/AbrirRpsSincrono.php | {ConsultarLoteRps}=http://webservice.saatri.com.br/2.1/nfse_pb/AbrirLoteRps.php | {EnviarLoteRpsSincrono}=http://webservice.saatri.com.br/2.1/nfse_pb/EnviarLoteRpsSincrono.php |
            string pattern = $"{{[^}}]*{service}[^}}]*}}\\s*=\\s*([^|\\s]*)";
            var regex = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var match = regex.Match(url);

            // When nothing matches, the empty string from above is returned. The callers treat
            // that as a missing URL.
            if (match.Success)
            {
                // Group 1 stops at the first whitespace or pipe, so later "| {Other}=..." text on
                // the same line is not included; pipes and carriage returns are also removed here.
                result = match.Groups[1].Value.Replace("|", "").Replace("\r", "");
            }

            return result;
        }
    }

    /// <summary>
    /// A two-step PDF helper. The caller calls GetPdfStamper, fills fields through the stamper and
    /// closes it, then passes the MemoryStream to GravarArquivos to write the file.
    /// </summary>
    public class ImpressaoRpsBase : ProjetoBase
    {
        internal static readonly log4net.ILog log = log4net.LogManager.GetLogger("ImpressaoRpsBase");

        /// <summary>
        /// Reads the template from disk with no owner password and opens a stamper that writes PDF
        /// version 1.5 into a new MemoryStream. The caller owns both outputs.
        /// </summary>
        internal void GetPdfStamper(string _pathToTemplate, out System.IO.MemoryStream _ms,
            out iTextSharp.text.pdf.PdfStamper _stamper)
        {
            // carrega o template que será usado para gerar a nota fiscal
            var _pdfReader = new iTextSharp.text.pdf.PdfReader(
                new iTextSharp.text.pdf.RandomAccessFileOrArray(_pathToTemplate), null);

            // guarda os dados do template em memoria
            _ms = new System.IO.MemoryStream();

            // compia o template e abre para alterar no MemoryStream
            _stamper =
                new iTextSharp.text.pdf.PdfStamper(_pdfReader, _ms, '5');

            // não deixa os dados editaveis no pdf
            _stamper.FormFlattening = true;

            // Free-text annotations are merged into the page content as well, not only form
            // fields.
            _stamper.FreeTextFlattening = true;

            _stamper.Writer.CloseStream = false; // Deve ser por ultimo!

            // Only the reader is closed here. The stamper stays open for the caller, and its final
            // output is written to _ms only when the caller closes it.
            _pdfReader.Close();
        }

        /// <summary>
        /// Writes the first page of the PDF held in _ms to pathToSave/fileNameToSave.
        /// FileMode.Create overwrites an existing file. Returns true with retNfseEasy left null. On
        /// failure it returns false with retNfseEasy holding code -1045 for an access error, or
        /// -1044 for any other error, such as a missing directory.
        /// </summary>
        internal bool GravarArquivos(string pathToSave, string fileNameToSave, System.IO.MemoryStream _ms, out RetNfseEasy retNfseEasy)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("GravarArquivos"))
            {

                retNfseEasy = null;

                // If fileNameToSave is an absolute path, Path.Combine ignores pathToSave and that
                // path is used as given.
                var pdfOutput = System.IO.Path.Combine(pathToSave, fileNameToSave);

                iTextSharp.text.Document doc = null;
                iTextSharp.text.pdf.PdfCopy pdfCpy = null;

                try
                {
                    var fsPdfOutput = new System.IO.FileStream(pdfOutput, System.IO.FileMode.Create,
                        System.IO.FileAccess.Write, System.IO.FileShare.Inheritable);
                    doc = new iTextSharp.text.Document();
                    pdfCpy = new iTextSharp.text.pdf.PdfCopy(doc, fsPdfOutput);

                    doc.Open();

                    // ToArray copies the whole buffer regardless of Position, so the caller does
                    // not need to rewind the stream. Only page 1 is imported; any later pages are
                    // left out of the file.
                    var pdfReader =
                        new iTextSharp.text.pdf.PdfReader(_ms.ToArray());
                    pdfCpy.AddPage(pdfCpy.GetImportedPage(pdfReader, 1));

                    // Closing the document finishes the copy; the file stream is closed here. The
                    // finally block closes the document and the copy again on both the success and
                    // the error path.
                    doc.Close();
                    fsPdfOutput.Close();

                    return true;
                }
                catch (System.UnauthorizedAccessException ex)
                {
                    Log.Debug(ex.Message);
                    retNfseEasy = new RetNfseEasy($@"MensagemNfseEasy|-1045| Falha de acesso para criar ou acessar diretório para gerar PDF.|",ex.Message);
                    return false;
                }
                catch (System.Exception ex)
                {
                    Log.Debug(ex.Message);
                    retNfseEasy = new RetNfseEasy($@"MensagemNfseEasy|-1044| Falha ao criar ou acessar diretório para gerar PDF.|", ex.Message);
                    return false;
                }
                finally
                {
                    // Cleanup errors are logged at debug level and swallowed, so the true or false
                    // already chosen by the try or catch block is still returned.
                    try
                    {
                        if (doc != null) doc.Close();
                        pdfCpy?.Close();
                    }
                    catch (System.Exception ex)
                    {
                        Log.Debug(ex.Message);
                    }
                }

            }
        }
    }
}
