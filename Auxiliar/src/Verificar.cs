/*
 * Validates user-typed text: CNPJ check digits, dates and numbers in Brazilian format, and whether
 * a configured address answers over HTTP. isCNPJ strips non-digits through Converter.toNumeros and
 * then calls DigitoCNPJ once for each of the two check digits.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Net;
using System.Windows.Forms;

namespace Auxiliar
{
    public class Verificar
    {
        private static readonly CultureInfo Brasil = new CultureInfo("pt-BR");

        /// <summary>
        /// Verifica os dígitos do CNPJ (com ou sem máscara); vazio só é válido com aceitarVazio.
        /// </summary>
        public static bool isCNPJ(string cnpj, bool aceitarVazio)
        {
            string numeros = Converter.toNumeros(cnpj ?? string.Empty);
            if (numeros.Length == 0)
                return aceitarVazio;
            // A string of one repeated digit, such as fourteen zeros, passes the digit arithmetic,
            // so it is rejected here.
            if (numeros.Length != 14 || numeros == new string(numeros[0], 14))
                return false;

            // For 11.222.333/0001-81 the first twelve digits give 8 and all thirteen give 1,
            // matching the last two digits.
            return numeros[12] - '0' == DigitoCNPJ(numeros.Substring(0, 12)) && numeros[13] - '0' == DigitoCNPJ(numeros.Substring(0, 13));
        }

        private static int DigitoCNPJ(string numeros)
        {
            int soma = 0, peso = 2;
            // Weights run 2 to 9 from the rightmost digit and then restart at 2; a remainder of 0
            // or 1 yields digit 0.
            for (int i = numeros.Length - 1; i >= 0; i--)
            {
                soma += (numeros[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            int resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }

        public static bool isDate(string texto)
        {
            DateTime data;
            // Both parsers use pt-BR, so the day comes before the month and "1.234,56" reads as
            // 1234.56; texto must not be null, because Trim runs first.
            return DateTime.TryParse(texto.Trim(), Brasil, DateTimeStyles.None, out data);
        }

        public static bool isNumero(string texto)
        {
            decimal numero;
            return decimal.TryParse(texto.Trim(), NumberStyles.Number, Brasil, out numero);
        }

        /// <summary>
        /// Verifica se a API do fornecedor (appSettings "ApiFornecedor") responde.
        /// </summary>
        public static bool IsInternet(bool mostrarMensagem)
        {
            string endereco = ConfigurationManager.AppSettings["ApiFornecedor"] ?? "http://api.fornecedor.example/";
            try
            {
                HttpWebRequest requisicao = (HttpWebRequest)WebRequest.Create(endereco);
                requisicao.Timeout = 5000;
                using (requisicao.GetResponse())
                    return true;
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // An HTTP error status still means the server answered, so it counts as connected;
                // timeouts and connection failures fall to the next catch.
                ex.Response.Dispose();
                return true;
            }
            catch
            {
                if (mostrarMensagem)
                    MessageBox.Show("Sem conexão com a internet.", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }
    }
}
