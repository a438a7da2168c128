namespace RenriDex.HandlersXmlFiles
{
    using System;

    /// <summary>
    /// Proxy used for the calls to the web services; an empty ProxyEndereco means no proxy.
    /// </summary>
    [Serializable]
    public class ClassWebSettings
    {
        public string ProxyEndereco { get; set; }
        public string ProxyUsuario { get; set; }
        public string ProxySenha { get; set; }
        public string ProxyDominio { get; set; }

        public override string ToString()
        {
            return ClassAppSettings.ListarPropriedades(this);
        }
    }
}
