/*
 * Reads single values from a JSON text by searching for the quoted key, without building a
 * document tree. Field returns a string value with escapes resolved, Int reads a number written
 * bare or in quotes, and Short cuts text for log lines. Both readers use the first occurrence of
 * the quoted key and return null or 0 instead of throwing.
 */
using System;
using System.Globalization;
using System.Text;

namespace RalroTra
{
    /// <summary>
    /// Разбор JSON без внешних библиотек — нужны только плоские поля метаданных.
    /// </summary>
    internal static class Json
    {
        /// <summary>Значение строкового поля «name». null — поля нет.</summary>
        public static string Field(string json, string name)
        {
            try
            {
                if (string.IsNullOrEmpty(json)) return null;
                // The key is searched with its quotes, so "brand" does not match inside
                // "subbrand".
                string key = "\"" + name + "\"";
                int p = json.IndexOf(key, StringComparison.Ordinal);
                if (p < 0) return null;
                int colon = json.IndexOf(':', p + key.Length);
                if (colon < 0) return null;
                // The value is a string only when a quote follows the colon; null, a number or a
                // boolean gives null.
                int q = colon + 1;
                while (q < json.Length && char.IsWhiteSpace(json[q])) q++;
                if (q >= json.Length || json[q] != '"') return null;
                // Строка до закрывающей кавычки, с уважением к экранированию.
                StringBuilder sb = new StringBuilder();
                // Reads until an unescaped quote; without a closing quote, everything to the end
                // of the text is returned.
                for (int i = q + 1; i < json.Length; i++)
                {
                    char c = json[i];
                    if (c == '\\')
                    {
                        i++;
                        if (i >= json.Length) break;
                        char e = json[i];
                        switch (e)
                        {
                            case 'n': sb.Append('\n'); break;
                            case 'r': sb.Append('\r'); break;
                            case 't': sb.Append('\t'); break;
                            case 'b': sb.Append('\b'); break;
                            case 'f': sb.Append('\f'); break;
                            case 'u':
                                int code;
                                if (i + 4 < json.Length && int.TryParse(json.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                {
                                    sb.Append((char)code);
                                    i += 4;
                                }
                                break;
                            // Any other escape, such as \" or \\, adds the escaped character
                            // itself.
                            default: sb.Append(e); break;
                        }
                        continue;
                    }
                    if (c == '"') break;
                    sb.Append(c);
                }
                return sb.ToString();
            }
            catch { return null; }
        }

        /// <summary>Целое или число в string/number. 0 — поля нет/не разобралось.</summary>
        public static int Int(string json, string name)
        {
            try
            {
                if (string.IsNullOrEmpty(json)) return 0;
                string key = "\"" + name + "\"";
                int p = json.IndexOf(key, StringComparison.Ordinal);
                if (p < 0) return 0;
                int colon = json.IndexOf(':', p + key.Length);
                if (colon < 0) return 0;
                int i = colon + 1;
                while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
                if (i < json.Length && json[i] == '"') i++;
                int start = i;
                while (i < json.Length && (char.IsDigit(json[i]) || json[i] == '-' || json[i] == '.' || json[i] == 'e' || json[i] == 'E' || json[i] == '+')) i++;
                string num = json.Substring(start, i - start);
                int n;
                if (int.TryParse(num, out n)) return n;
                double d;
                // A fractional value is truncated toward zero, so "12.7" gives 12 and "-3.9" gives
                // -3.
                if (double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return (int)d;
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>Обрезать для лога, не раздувая его тысячами символов.</summary>
        public static string Short(string json, int limit = 160)
        {
            if (string.IsNullOrEmpty(json)) return "";
            string s = json.Replace("\r", " ").Replace("\n", " ");
            // Line breaks become spaces so the value stays on one log line; with the default
            // limit, a 200-character text becomes its first 160 characters plus "…".
            return s.Length <= limit ? s : s.Substring(0, limit) + "…";
        }
    }
}
