namespace GENOMA.Licenca.Properties
{
    using System.Drawing;

    internal static class Resources
    {
        /// <summary>
        /// Imagem do botão de boleto (barCode16.png, embutida).
        /// </summary>
        internal static Bitmap barCode16
        {
            get { return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("GENOMA.Licenca.Properties.barCode16.png")); }
        }
    }
}
