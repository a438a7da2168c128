namespace RenriDex.HandlersXmlFiles
{
    using System;
    using System.Linq;

    /// <summary>
    /// Base of the appEasySettings section of UserRenriDex.config.
    /// </summary>
    [Serializable]
    public class ClassAppSettings
    {
        public override string ToString()
        {
            return ListarPropriedades(this);
        }

        /// <summary>
        /// One " --> Nome = valor" line per public property, as HelperImprimirParametrosSvc prints them.
        /// </summary>
        internal static string ListarPropriedades(object secao)
        {
            return string.Concat(secao.GetType().GetProperties()
                .Select(p => string.Format(" --> {0} = {1}{2}", p.Name, p.GetValue(secao, null), Environment.NewLine)));
        }
    }

    public class ClassDirectorySettings
    {
    }

    public class ClassSmtpSettings
    {
    }

    public class ClassDbSettings
    {
    }
}
