/*
 * Formats texts for display: indents XML and puts masks on CPF/CNPJ, phone numbers and CEPs. It
 * also strips formatting characters and accents. Each mask works on the digits of the input only
 * and gives back the original text unchanged when the digit count fits no mask.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace SharedUtils
{
    /// <summary>Formatação de XML (para o log) e de CPF/CNPJ, telefone e CEP (para o PDF).</summary>
    public static class FormatarUtils
    {
        /// <summary>XML indentado; um texto que não é XML volta como veio.</summary>
        public static string GetFormatXml(this string xml)
        {
            // Null, empty or blank input is returned as it came.
            if (string.IsNullOrWhiteSpace(xml))
                return xml;
            try
            {
                var doc = new XmlDocument();
                // A leading U+FEFF is removed before parsing.
                doc.LoadXml(xml.TrimStart('\uFEFF'));
                var sb = new StringBuilder();
                // The XML declaration is written only when the input had one; FirstChild exists
                // because the load succeeded.
                var settings = new XmlWriterSettings { Indent = true, IndentChars = "  ", OmitXmlDeclaration = doc.FirstChild.NodeType != XmlNodeType.XmlDeclaration };
                using (var writer = XmlWriter.Create(new StringWriter(sb), settings))
                {
                    doc.Save(writer);
                }
                // A writer over a StringWriter declares encoding="utf-16", so the declaration is
                // changed back to utf-8.
                return TrocarUTF16_UTF8(sb.ToString());
            }
            catch (XmlException)
            {
                return xml;
            }
        }

        /// <summary>Remove do texto os caracteres de formatação indicados (por padrão ".-/").</summary>
        public static string RemoveFormat(this string valor, string caracteres = ".-/")
        {
            if (valor == null)
                return string.Empty;
            // Each listed character is removed, then the ends are trimmed: "123.456.789-00" gives
            // "12345678900".
            return new string(valor.Where(c => caracteres.IndexOf(c) < 0).ToArray()).Trim();
        }

        /// <summary>000.000.000-00 (11 dígitos) ou 00.000.000/0000-00 (14 dígitos); outro texto volta como veio.</summary>
        public static string FormatarCpfCnpj(string valor)
        {
            var digitos = SoDigitos(valor);
            // Only the digit count decides. "123.456.789-00" has 11 digits and becomes
            // 123.456.789-00 again, while a 12-digit input comes back unchanged, not as bare
            // digits.
            if (digitos.Length == 11)
                return Regex.Replace(digitos, @"^(\d{3})(\d{3})(\d{3})(\d{2})$", "$1.$2.$3-$4");
            if (digitos.Length == 14)
                return Regex.Replace(digitos, @"^(\d{2})(\d{3})(\d{3})(\d{4})(\d{2})$", "$1.$2.$3/$4-$5");
            return valor;
        }

        /// <summary>(00) 0000-0000, (00) 00000-0000, 0000-0000 ou 00000-0000; outro texto volta como veio.</summary>
        public static string FormatarTelefone(string valor)
        {
            var digitos = SoDigitos(valor);
            // 11 digits such as 11987654321 give (11) 98765-4321; 8 digits such as 12345678 give
            // 1234-5678.
            switch (digitos.Length)
            {
                case 8:
                    return Regex.Replace(digitos, @"^(\d{4})(\d{4})$", "$1-$2");
                case 9:
                    return Regex.Replace(digitos, @"^(\d{5})(\d{4})$", "$1-$2");
                case 10:
                    return Regex.Replace(digitos, @"^(\d{2})(\d{4})(\d{4})$", "($1) $2-$3");
                case 11:
                    return Regex.Replace(digitos, @"^(\d{2})(\d{5})(\d{4})$", "($1) $2-$3");
                default:
                    return valor;
            }
        }

        /// <summary>00000-000 (8 dígitos); outro texto volta como veio.</summary>
        public static string FormatarCep(string valor)
        {
            var digitos = SoDigitos(valor);
            // 01310100 gives 01310-100.
            return digitos.Length == 8 ? digitos.Substring(0, 5) + "-" + digitos.Substring(5) : valor;
        }

        /// <summary>Troca a declaração encoding="utf-16" por encoding="utf-8".</summary>
        public static string TrocarUTF16_UTF8(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return xml;
            // Only a utf-16 value inside the <?xml declaration is replaced, in any letter case and
            // with either quote style; the rest of the text stays as it is.
            return Regex.Replace(xml, @"(<\?xml[^>]*encoding\s*=\s*[""'])utf-16([""'])", "$1utf-8$2", RegexOptions.IgnoreCase);
        }

        /// <summary>Remove a acentuação do texto ("ação" dá "acao"), sem alterar as marcações XML.</summary>
        public static string RemoverAcentuacaoByEncode(this string texto)
        {
            if (string.IsNullOrEmpty(texto))
                return texto;
            var sb = new StringBuilder(texto.Length);
            // FormD splits each accented letter into its base letter and combining marks. The
            // marks are dropped and FormC recombines what remains, so "ação" gives "acao" while
            // tag characters pass through.
            foreach (var c in texto.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        private static string SoDigitos(string valor)
        {
            return valor == null ? string.Empty : new string(valor.Where(char.IsDigit).ToArray());
        }
    }
}
