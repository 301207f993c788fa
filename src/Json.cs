/*
 * Hand-written JSON helpers. Esc and ArrOfStrings build JSON text from strings, and Field pulls
 * one string value out of a flat JSON body with a regular expression.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace VeltaNix {
    /// <summary>Encodage/lecture JSON minimal (sans dépendance), suffisant pour le pont.</summary>
    internal static class Json {
        public static string Esc(string s) {
            if (s == null) return "null";
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s) {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>Tableau JSON d'un ensemble de chaînes : ["a","b"]</summary>
        public static string ArrOfStrings(IEnumerable<string> items) {
            List<string> parts = new List<string>();
            // Each item goes through Esc, so a null entry appears as null inside the array.
            foreach (string s in items) parts.Add(Esc(s));
            return "[" + string.Join(",", parts.ToArray()) + "]";
        }

        /// <summary>Lit un champ chaîne "nom":"valeur" dans un corps JSON simple.</summary>
        public static string Field(string body, string name) {
            if (string.IsNullOrEmpty(body)) return null;
            // The name is passed through Regex.Escape, so its characters match literally. The
            // capture stops at the first quote, so a value holding an escaped quote is cut short,
            // and escape sequences are returned unconverted. Only the first match counts, and a
            // non-string value gives null.
            Match m = Regex.Match(body, "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}
