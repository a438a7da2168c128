/*
 * Reads the Http100Continue setting of a municipality into a static flag.
 */
namespace RenriDex.FrameWork
{
    using System;
    using System.Diagnostics;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;

    using log4net;

    using SharedUtils;

	internal class SslWebRequestHelper
	{
        internal static readonly ILog Log = LogManager.GetLogger("SslWebRequestHelper");

        /// <summary>
        /// The field is static, so all instances share it and each constructor call overwrites it.
        /// </summary>
        internal static Boolean SetExpect100Continue = false;
        
		public SslWebRequestHelper(string codIbgeMunicipio)
		{
            using (log4net.ThreadContext.Stacks["NDC"].Push("SslWebRequestHelper"))
            {
                Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                // TryParse leaves the flag false when the setting is missing or is not a boolean.
                Boolean.TryParse(MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, MunicipioKeyValues.Http100Continue), out SetExpect100Continue);
            }
		}
	}
}
