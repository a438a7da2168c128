/*
 * Chooses the XML signer for a municipality by reading its configured class name and switching on
 * it. WebissV10 gets its own signer. Any other value is logged at Fatal level and gets the
 * NotImplemented signer.
 */
using RenriDex.WebissV10;

namespace RenriDex.Genericos
{
    public abstract class SignerFactory : ProjetoBase
    {
        public static IXmlSigner GetXmlSigner(string codIbgeMunicipio)
        {
            var sMunicipioClasse = SharedUtils.MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio,
                                                                                    SharedUtils.MunicipioKeyValues.ClasseTxt);
            Log.Info("Classe Selecionada:" + sMunicipioClasse);

            switch (sMunicipioClasse)
            {
                case "WebissV10":
                    return new WebissV10XmlSigner();

                default:

                    Log.Fatal("Buff");
                    return new NotImplementedXmlSigner();
            }
        }
    }
}
