/*
 * Sends a lot to the Goiânia NFS-e SOAP service by building an NFSeSoap client and calling
 * GerarNfse with the lot text. The constructor reads the municipality's expect100 setting into a
 * static flag shared by every instance, so the most recently built instance's value is the one
 * seen. Log scopes are pushed on the NDC stack and popped when each using block ends.
 */
using RenriDex.FrameWork;

namespace RenriDex.GoianiaGOV20
{
    internal class GoianiaGOV20 : Implementacao
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy of this field.
        /// </summary>
        [System.ThreadStatic]
        internal static RetNfseEasy retNfseEasy = null;
        internal static bool SetExpect100Continue = false;

        #region Construtor

        public GoianiaGOV20(string codIbgeMunicipio)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("GoianiaGOV20")) {

                // The thread keeps the en-US culture after the constructor returns, which affects
                // later number and date formatting on it.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                ProjetoBase.Log.Debug(string.Format("Entrando no contrutor da classe, codIbgeMunicípio:[{0}].", codIbgeMunicipio));

                bool parsed = bool.TryParse(SharedUtils.MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio, SharedUtils.MunicipioKeyValues.expect100), out SetExpect100Continue);

                // TryParse already leaves the flag false on failure; this branch adds the error
                // log.
                if (!parsed) {
                    SetExpect100Continue = false;
                    ProjetoBase.Log.Error(" Erro no TryParse do atributo expect100 do arquivo Municipio.config. Parâmetro [SetExpect100Continue] definido como falso");
                }
            }
        }

        #endregion Construtor

        #region Métodos
        internal override string EnviarLoteGenerico(string codIbgeMunicipio, string conteudoLoteTxt, string certFileNameOrThumbPrint, string senha)
        {
            using (log4net.ThreadContext.Stacks["NDC"].Push("EnviarLoteGenerico")) {

                ProjetoBase.Log.Debug(string.Format("Entrando no método GoianiaGOV20.EnviarLoteGenerico(). codIbgeMunicípio:[{0}] ", codIbgeMunicipio));

                RenriDex.srGoianiaGOV20.NFSeSoapClient ws = GetWs();

                // The client is passed to WsHelper.GetService with the municipality code before
                // GerarNfse runs; until then it only has a default BasicHttpBinding and a fixed
                // address.
                RenriDex.FrameWork.WsHelper.GetService<RenriDex.srGoianiaGOV20.NFSeSoapClient, RenriDex.srGoianiaGOV20.NFSeSoap>(ws, codIbgeMunicipio);
                return ws.GerarNfse(conteudoLoteTxt);
            }

        }

        private static RenriDex.srGoianiaGOV20.NFSeSoapClient GetWs()
        {
            var binding = new System.ServiceModel.BasicHttpBinding();
            binding.Name = "NFSeSoap";

            return new RenriDex.srGoianiaGOV20.NFSeSoapClient(binding, new System.ServiceModel.EndpointAddress("http://tempuri.org"));
        }
        #endregion Métodos

    }
}
