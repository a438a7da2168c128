using System;
using System.Globalization;
using System.Text;

namespace SharedUtils
{
    /// <summary>Conversões de datas, números e textos usadas na montagem dos XML.</summary>
    public static class ConvertUtils
    {
        private static readonly string[] FormatosData =
        {
            "yyyy-MM-dd", "dd/MM/yyyy", "yyyyMMdd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy HH:mm:ss"
        };

        /// <summary>Data no formato xs:dateTime sem fuso: yyyy-MM-ddTHH:mm:ss.</summary>
        public static string FormatDate(DateTime data)
        {
            return data.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>Texto numérico ("1", " 2 ") para sbyte; vazio dá 0.</summary>
        public static sbyte GetSbyte(this string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return 0;
            return sbyte.Parse(valor.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>Último dígito do texto como sbyte (ex.: "E002" dá 2); vazio dá 0.</summary>
        public static sbyte GetUltimoSbyte(this string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return 0;
            var texto = valor.Trim();
            return sbyte.Parse(texto.Substring(texto.Length - 1), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public static byte[] StringToUTF8ByteArray(this string texto)
        {
            return Encoding.UTF8.GetBytes(texto ?? string.Empty);
        }

        /// <summary>Data em texto (yyyy-MM-dd, dd/MM/yyyy, yyyyMMdd, com ou sem hora) para DateTime.</summary>
        public static DateTime StringToDate(this string data)
        {
            DateTime resultado;
            var texto = (data ?? string.Empty).Trim();
            if (DateTime.TryParseExact(texto, FormatosData, CultureInfo.InvariantCulture, DateTimeStyles.None, out resultado))
                return resultado;
            return DateTime.Parse(texto, CultureInfo.InvariantCulture);
        }

        /// <summary>Data no formato AAAAMMDD para DateTime.</summary>
        public static DateTime StringAAAAMMDDToDate(string data)
        {
            return DateTime.ParseExact((data ?? string.Empty).Trim(), "yyyyMMdd", CultureInfo.InvariantCulture);
        }
    }
}
