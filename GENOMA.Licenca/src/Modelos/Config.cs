/*
 * Gives the stored license as an object and queries the database on each read. It decodes in the
 * reverse order of Licenca.DadosEncriptados: Base64, then UTF-8, then JSON.
 */
namespace Modelos
{
    using GENOMA.DAL;
    using Newtonsoft.Json;
    using System;
    using System.Text;

    public static class Config
    {
        /// <summary>
        /// A licença gravada por DALConfiguracoes.AlterarLicenca; null quando não há nenhuma.
        /// </summary>
        public static Licenca Licenca
        {
            get
            {
                string dados = new DALConfiguracoes().ConsultarLicenca();
                if (string.IsNullOrEmpty(dados))
                    return null;
                return JsonConvert.DeserializeObject<Licenca>(Encoding.UTF8.GetString(Convert.FromBase64String(dados)));
            }
        }
    }
}
