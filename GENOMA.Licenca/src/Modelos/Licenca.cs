/*
 * License data that round-trips through JSON. DadosEncriptados gives it as Base64 of UTF-8 JSON,
 * the form Config.Licenca decodes, and JsonIgnore keeps that property out of its own JSON.
 */
namespace Modelos
{
    using Newtonsoft.Json;
    using System;
    using System.Text;

    public class Licenca
    {
        public DateTime LastRead { get; set; }

        public double DiasRestante { get; set; }

        public string UUIDs { get; set; }

        public bool Inativo { get; set; }

        /// <summary>
        /// A licença como é guardada no banco (configuracoes.licenca).
        /// </summary>
        [JsonIgnore]
        public string DadosEncriptados
        {
            get { return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this))); }
        }
    }
}
