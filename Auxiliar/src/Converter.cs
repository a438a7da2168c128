using System.Linq;

namespace Auxiliar
{
    public class Converter
    {
        /// <summary>
        /// Limpa o texto digitado para uso dentro de um filtro "like '...'" do DataView.RowFilter:
        /// remove os curingas e colchetes e dobra o apóstrofo.
        /// </summary>
        public static string toLimpoFiltrarGrid(string texto)
        {
            return new string(texto.Where(c => "%*[]".IndexOf(c) < 0).ToArray()).Replace("'", "''");
        }

        /// <summary>
        /// Converte um número no formato brasileiro ("1.234,56") para o formato americano ("1234.56").
        /// </summary>
        public static string formatAmericaNumber(string numero)
        {
            return numero.Trim().Replace(".", string.Empty).Replace(",", ".");
        }

        /// <summary>
        /// Retorna somente os dígitos do texto.
        /// </summary>
        public static string toNumeros(string texto)
        {
            return new string(texto.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Retorna somente as letras e os dígitos do texto.
        /// </summary>
        public static string toSoLetrasNumeros(string texto)
        {
            return new string(texto.Where(char.IsLetterOrDigit).ToArray());
        }
    }
}
