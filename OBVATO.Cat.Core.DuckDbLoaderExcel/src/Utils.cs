/*
 * String helpers for building SQL and table or column names: quoting identifiers and literals by
 * doubling the quote character, and turning free text into lowercase ASCII names with underscores.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace OBVATO.Cat.Core.DuckDbLoaderExcel
{
    public static class Utils
    {
        /// <summary>
        /// Null becomes an empty quoted name; a"b becomes "a""b".
        /// </summary>
        public static string QuoteIdentifier(this string name) => "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
        public static string QuoteLiteral(this string text) => "'" + (text ?? string.Empty).Replace("'", "''") + "'";

        /// <summary>
        /// Strips accents by decomposing and dropping combining marks, then lowercases and
        /// collapses each run of other characters to one underscore, trimming underscores at the
        /// ends. "Preço Unitário (R$)" gives preco_unitario_r, and a name made only of symbols
        /// gives an empty string.
        /// </summary>
        public static string NormalizeName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            string normalizedString = value.Normalize(NormalizationForm.FormD);
            StringBuilder stringBuilder = new StringBuilder();

            for (int i = 0; i < normalizedString.Length; i++)
            {
                char c = normalizedString[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    stringBuilder.Append(c);
                }
            }

            return Regex.Replace(stringBuilder.ToString().Normalize(NormalizationForm.FormC).ToLower(), "[^a-z0-9]+", "_").Trim('_');
        }
    }
}
