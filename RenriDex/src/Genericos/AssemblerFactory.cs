/*
 * Chooses the object assembler for a municipality from the class name in its municipal settings.
 * The WebissV10 name maps to its own assembler. Any other value is logged at Fatal level and
 * yields the NotImplemented assembler.
 */
using RenriDex.WebissV10;

namespace RenriDex.Genericos
{
    public abstract class AssemblerFactory : ProjetoBase
    {
        public static IObjectAssembler GetObjectAssembler(string codIbgeMunicipio)
        {
            var sMunicipioClasse = SharedUtils.MunicipioSettings.GetAtributoXmConfig(codIbgeMunicipio,
                                                                                    SharedUtils.MunicipioKeyValues.
                                                                                        ClasseTxt);
            Log.Info("Classe Selecionada:" + sMunicipioClasse);

            // The match is an exact, case-sensitive string compare, so a setting that differs only
            // in case or spacing falls to the default branch.
            switch (sMunicipioClasse)
            {
                
                case "WebissV10":
                    return new WebissV10ObjectAssembler();

                default:

                    Log.Fatal("Buff");
                    return new NotImplementedObjectAssembler();
            }
        }
    }
}
