/*
 * Chooses the web service client for a municipality from the same class-name setting that the
 * other factories read. WebissV10 maps to its client. Any other value, including one that differs
 * only in case, is logged at Fatal level and gets the NotImplemented client.
 */
using RenriDex.WebissV10;

namespace RenriDex.Genericos
{
    public abstract class WsFactory : ProjetoBase
    {
        public static IWebServiceClient GetWsClient(string codIbgeMunicipio)
        {
            var sMunicipioClasse = SharedUtils.MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio,
                                                                                    SharedUtils.MunicipioKeyValues.
                                                                                        ClasseTxt);
            Log.Info("Classe Selecionada:" + sMunicipioClasse);

            switch (sMunicipioClasse)
            {
                case "WebissV10":
                    return new WebissV10WebServiceClient();

                default:

                    Log.Fatal("Buff");
                    return new NotImplementedWebServiceClient();
            }
        }
    }
}
