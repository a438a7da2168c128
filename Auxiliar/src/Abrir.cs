using System.Diagnostics;
using System.Windows.Forms;

namespace Auxiliar
{
    public class Abrir
    {
        /// <summary>
        /// Abre um HTML
        /// Uso Auxiliar.Abrir.HTML("");
        /// </summary>
        /// <param name="pathfilename"></param>
        public static void HTML(string pathfilename)
        {
            // With UseShellExecute the path opens in the default program for its file type; the
            // Process object is never disposed or waited on.
            Process process = new Process();
            // Configure the process using the StartInfo properties.
            process.StartInfo = new ProcessStartInfo(pathfilename)
            {
                UseShellExecute = true
            };
            process.Start();
        }
    }
}
