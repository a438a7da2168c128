/*
 * Builds a readable dump of a service's configuration. ImprimirParametros writes a header to the
 * console, then walks every property of the config object through TypeDescriptor. Each of five
 * known settings groups becomes a labeled block built from its ToString; any other property
 * becomes a single "name = value" line. The whole run sits inside a log4net NDC scope, and the
 * finished text is returned to the caller.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using log4net;
using RenriDex.HandlersXmlFiles;
using SharedUtils;

namespace RenriDex.FrameWork
{
    static class HelperImprimirParametrosSvc
    {
        static readonly ILog Log = LogManager.GetLogger("SvcImportar");

        /// <summary>
        /// Only the header goes to the console; the parameter list appears only in the returned
        /// string, after that same header.
        /// </summary>
        public static string ImprimirParametros(HandlerXmlConfig xmlConfig, string serviceName)
        {
            // Hierarquia de mensagens
            using (log4net.ThreadContext.Stacks["NDC"].Push("ImprimirParametros")) {
                // The leading newline separates the header from earlier output; for serviceName
                // "Svc" the header ends "Serviço[Svc] ***********".
                string msg = string.Format("{0}*********** Imprimindo parametros do Serviço[{1}] ***********",
                    Environment.NewLine, serviceName
                    );
                Console.WriteLine(msg);

                StringBuilder sb = new StringBuilder();
                sb.Append(msg);

                // imprimi os parametros na tela
                sb.Append(Environment.NewLine);
                // The order of the lines follows the order of this descriptor collection, not the
                // order in the XML.
                PropertyDescriptorCollection propsParent = TypeDescriptor.GetProperties(xmlConfig);
                foreach (PropertyDescriptor descriptor in propsParent)
                {
                    string name = descriptor.Name;
                    object value = descriptor.GetValue(xmlConfig);
                    // Matching is exact and case-sensitive. A group property that is null adds
                    // nothing, while an unmatched property whose value is null still prints as
                    // "--> name =  " with an empty value.
                    if (name.Equals("DirectorySettings"))
                    {
                        // The direct cast throws InvalidCastException if a property with this name
                        // holds another type.
                        ClassDirectorySettings dir = (ClassDirectorySettings)value;
                        if (dir != null)
                            sb.Append(string.Format("{0} --> Parametros DirectorySettings{0}{1}",
                                Environment.NewLine, dir)
                                );
                    }
                    else if (name.Equals("WebSettings"))
                    {
                        ClassWebSettings web = (ClassWebSettings)value;
                        if (web != null)
                            sb.Append(string.Format("{0} --> Parametros WebSettings{0}{1}",
                                Environment.NewLine, web)
                                );
                    }
                    else if (name.Equals("AppSettings"))
                    {
                        ClassAppSettings app = (ClassAppSettings)value;
                        if (app != null)
                            sb.Append(string.Format("{0} --> Parametros AppSettings{0}{1}",
                                Environment.NewLine, app)
                                );
                    }
                    else if (name.Equals("SmtpSettings"))
                    {
                        ClassSmtpSettings smtp = (ClassSmtpSettings)value;
                        if (smtp != null)
                            sb.Append(string.Format("{0} --> Parametros SmtpSettings{0}{1}",
                                Environment.NewLine, smtp)
                                );
                    }
                    else if (name.Equals("DbSettings"))
                    {
                        ClassDbSettings dbSvc = (ClassDbSettings)value;
                        if (dbSvc != null)
                            sb.Append(string.Format("{0} --> Parametros DbSettings{0}{1}",
                                Environment.NewLine, dbSvc)
                                );
                    }
                    else
                    {
                        // The newline goes after the value, so "Port" = 25 yields "--> Port = 25 "
                        // and then a line break, while group blocks begin with their own newline.
                        sb.Append(
                            string.Format("--> {0} = {1} {2}",
                                name, value, Environment.NewLine
                                ) // end string.Format
                            ); // end sb.append
                    }
                } // end foreach

                // Leaving the using block pops the NDC entry, even when an exception is thrown.
                return sb.ToString();
            }
        }
    }
}
