/*
 * Reads and writes the program's XML configuration file. HandlerXmlConfig is the serialized root
 * and fills every setting with a default in its constructor. HandlerXmlSerializerConfigXml loads
 * the file at a given path into XmlConfig. If the file does not exist, it writes a default file
 * there first and then uses a fresh default instance. A read failure is logged and rethrown, while
 * a failure to write the default file is only logged.
 */
namespace RenriDex.HandlersXmlFiles
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;
    using SharedUtils;

    [Serializable]
    [XmlRoot(ElementName = "configuration")]
    public class HandlerXmlConfig
    {
        [XmlElement("webSettings")]
        public ClassWebSettings WebSettings { get; set; }

        [XmlElement("appEasySettings")]
        public ClassAppSettingsExtend AppSettings { get; set; }

        /// <summary>
        /// XmlSerializer runs this parameterless constructor before it reads the file's elements.
        /// So any webSettings or appEasySettings element missing from the file keeps the defaults
        /// set here, and the defaults are what SaveXmlSerializerConfigXml writes out.
        /// </summary>
        public HandlerXmlConfig()
        {
            WebSettings = new ClassWebSettings
            {
                ProxyEndereco = "",
                ProxyUsuario = "",
                ProxySenha = "",
                ProxyDominio = ""
            };

            // LicensesDirectory is a relative path, so it resolves against the process working
            // directory, not the config file's folder.
            AppSettings = new ClassAppSettingsExtend
            {
                LicensesDirectory = @".\NFSeEasyLicenses",
                X509KeyStorageFlags = "true",
                ModeloRpsAbrasf = "rps-template.pdf",
                ModeloNfseAbrasf = "nfse-template.pdf",
                ModeloRpsDsf = "rps-template-dsf.pdf",
                ModeloNfseDsf = "nfse-template-dsf.pdf",
                CaminhoWsGerenciamentoLicencas = "http://licencas.example/GerenciamentoLicencasWS/GerenciamentoLicencasService.svc?wsdl"
            };
        }
    }

    /// <summary>
    /// Adds license, certificate-flag, PDF template and license-service settings to the base
    /// ClassAppSettings. All are strings, including X509KeyStorageFlags.
    /// </summary>
    public class ClassAppSettingsExtend : ClassAppSettings
    {
        public string LicensesDirectory { get; set; }
        public string X509KeyStorageFlags { get; set; }
        public string ModeloRpsAbrasf { get; set; }
        public string ModeloNfseAbrasf { get; set; }
        public string ModeloRpsDsf { get; set; }
        public string ModeloNfseDsf { get; set; }
        public string CaminhoWsGerenciamentoLicencas { get; set; }
    }

    public class HandlerXmlSerializerConfigXml
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Null until the constructor finishes; after a successful construction it holds either the
        /// deserialized file or a default instance.
        /// </summary>
        public HandlerXmlConfig XmlConfig;

        public HandlerXmlSerializerConfigXml(string path)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("HandlerXmlSerializerConfigXml()"))
            {
                // Declared outside the try so that finally can close it whether or not
                // deserialization throws.
                XmlTextReader reader = null;
                try
                {
                    Log.Debug($"Entrando no construtor, path: [{path}]");

                    var fileXmlSerializer = path;
                    if (File.Exists(fileXmlSerializer))
                    {
                        // Carrega os dados do arquivo.                        
                        var serializer = new XmlSerializer(typeof(HandlerXmlConfig));
                        reader = new XmlTextReader(fileXmlSerializer);
                        // A null resolver keeps the reader from fetching external DTDs or entities
                        // referenced by the file.
                        reader.XmlResolver = null;

                        XmlConfig = (HandlerXmlConfig)serializer.Deserialize(reader);
                    }
                    else
                    {
                        // The default file is written before XmlConfig is set. A failed save is
                        // swallowed inside SaveXmlSerializerConfigXml, so construction still
                        // completes with defaults.
                        Log.Debug($"Path não encontrado, salvando um arquivo de configuração padrão.");
                        SaveXmlSerializerConfigXml(fileXmlSerializer);
                        XmlConfig = new HandlerXmlConfig();
                    }
                }
                catch (Exception e)
                {
                    var msg = MessageUtils.ExtractMessageAndStackTrace(e);
                    msg = $"Erro encontrado enquanto no metodo MAIN(), Erro:{Environment.NewLine}{msg}";

                    Log.Fatal(msg, e);
                    // Rethrows after logging, so a malformed existing file makes the constructor
                    // fail instead of falling back to defaults.
                    throw;
                }
                finally
                {
                    if (null != reader)
                        reader.Close();
                }
            }
        }


        /// <summary>
        /// Serializes a default HandlerXmlConfig as indented UTF-8 to the path. FileMode.Create
        /// truncates any existing file there. Errors are logged, not thrown.
        /// </summary>
        private static void SaveXmlSerializerConfigXml(string path)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("SaveXmlSerializerConfigXml()"))
            {
                Stream stream = null;
                try
                {
                    var fileXmlSerializer = path;
                    var serializer = new XmlSerializer(typeof(HandlerXmlConfig));
                    var settings = new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8 };
                    stream = new FileStream(fileXmlSerializer, FileMode.Create);
                    // The XmlWriter is disposed inside the try, before finally disposes the
                    // underlying FileStream, so buffered output is written before the stream
                    // closes.
                    using (XmlWriter xmlWriter = XmlWriter.Create(stream, settings))
                    {
                        var xmlSerializerConfigXml = new HandlerXmlConfig();
                        serializer.Serialize(xmlWriter, xmlSerializerConfigXml);
                        xmlWriter.Flush();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("<Exception> Save", ex);
                }
                finally
                {
                    if (stream != null) stream.Dispose();
                }
            }
        }
    }
}
