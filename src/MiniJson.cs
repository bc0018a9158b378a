/*
 * Reads JSON text by recursive descent and writes single JSON strings back out. Parse sets a
 * shared index to zero and passes it by ref to Value. Value reads one value, recursing for each
 * object member and array element, and calls Text for strings and keys. Every reader moves the
 * same index forward. Errors surface as exceptions from index reads or parsing, and Parse catches
 * them. The accessor helpers pull typed fields out of a parsed object and fall back to null, "" or
 * false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PassiveTree
{
    /// <summary>
    /// A small JSON reader. Objects build a Dictionary keyed with
    /// StringComparer.Ordinal, so a repeated key just takes the last value. It
    /// returns null on anything malformed and never throws.
    ///
    /// Objects are Dictionary&lt;string, object&gt;, arrays are List&lt;object&gt;,
    /// strings are <see cref="string"/>, numbers are <see cref="double"/>, booleans
    /// <see cref="bool"/>, and JSON null is plain C# null.
    /// </summary>
    internal static class MiniJson
    {
        public static object Parse(string text)
        {
            // Null or empty text gives null, the same result as the JSON literal null.
            if (string.IsNullOrEmpty(text)) return null;
            try
            {
                int i = 0;
                // Only the first value is read and the text after it is not examined, so "1 2"
                // yields 1.0.
                return Value(text, ref i);
            }
            catch { return null; }
        }

        public static Dictionary<string, object> Obj(object v) => v as Dictionary<string, object>;

        /// <summary>The sub-object under key, or null when absent or not an object.</summary>
        public static Dictionary<string, object> Obj(Dictionary<string, object> o, string key)
            => o != null && o.TryGetValue(key, out var v) ? v as Dictionary<string, object> : null;

        public static List<object> List(Dictionary<string, object> o, string key)
            => o != null && o.TryGetValue(key, out var v) ? v as List<object> : null;

        /// <summary>
        /// A missing key, a null value or a non-string value all give "", never null.
        /// </summary>
        public static string Str(Dictionary<string, object> o, string key)
            => o != null && o.TryGetValue(key, out var v) && v is string s ? s : "";

        /// <summary>
        /// True only when the key holds the boolean true; a string "true" or a number gives false.
        /// </summary>
        public static bool Bool(Dictionary<string, object> o, string key)
            => o != null && o.TryGetValue(key, out var v) && v is bool b && b;

        public static bool Has(Dictionary<string, object> o, string key) => o != null && o.ContainsKey(key);

        /// <summary>Format JSON string values for hand-written output.</summary>
        public static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            // A null string is written as the empty JSON string "".
            string text = s ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                var c = text[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        // ---- The reader ---------------------------------------------------

        private static void Skip(string t, ref int i)
        {
            while (i < t.Length && char.IsWhiteSpace(t[i])) i++;
        }

        private static object Value(string t, ref int i)
        {
            Skip(t, ref i);
            if (i >= t.Length) throw new FormatException();
            char c = t[i];
            if (c == '{')
            {
                var o = new Dictionary<string, object>(StringComparer.Ordinal);
                i++; Skip(t, ref i);
                // Reading t[i] past the end of truncated text throws IndexOutOfRangeException,
                // which Parse turns into null like any other malformed input.
                if (t[i] == '}') { i++; return o; }
                while (true)
                {
                    Skip(t, ref i);
                    // Keys must be quoted strings; Text throws on anything else.
                    string key = Text(t, ref i);
                    Skip(t, ref i);
                    if (t[i] != ':') throw new FormatException();
                    i++;
                    o[key] = Value(t, ref i);
                    Skip(t, ref i);
                    // A comma continues the member list; any other character ends it and must then
                    // be the closing brace.
                    if (t[i] == ',') { i++; continue; }
                    break;
                }
                if (t[i] != '}') throw new FormatException();
                i++;
                return o;
            }
            if (c == '[')
            {
                var a = new List<object>();
                i++; Skip(t, ref i);
                if (t[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(Value(t, ref i));
                    Skip(t, ref i);
                    if (t[i] == ',') { i++; continue; }
                    break;
                }
                if (t[i] != ']') throw new FormatException();
                i++;
                return a;
            }
            if (c == '"') return Text(t, ref i);
            // Literals match by prefix alone, so the characters after them are left for the caller
            // to check.
            if (t.Length - i >= 4 && String.CompareOrdinal(t, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (t.Length - i >= 5 && String.CompareOrdinal(t, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (t.Length - i >= 4 && String.CompareOrdinal(t, i, "null", 0, 4) == 0) { i += 4; return null; }
            int start = i;
            while (i < t.Length && "+-0123456789.eE".IndexOf(t[i]) >= 0) i++;
            if (start == i) throw new FormatException();
            return double.Parse(t.Substring(start, i - start), CultureInfo.InvariantCulture);
        }

        // A quoted string, escapes resolved, any other escaped character kept as is
        private static string Text(string t, ref int i)
        {
            if (t[i] != '"') throw new FormatException();
            i++;
            var sb = new StringBuilder();
            // An unterminated string runs off the end of the text and throws, so Parse returns
            // null.
            while (t[i] != '"')
            {
                char c = t[i++];
                if (c == '\\')
                {
                    char e = t[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n');
                            break;
                        case 't': sb.Append('\t');
                            break;
                        case 'r': sb.Append('\r');
                            break;
                        case 'b': sb.Append('\b');
                            break;
                        case 'f': sb.Append('\f');
                            break;
                        case 'u':
                            // Exactly four hex digits become one UTF-16 char; a surrogate pair
                            // arrives as two escapes, each appended separately.
                            sb.Append((char)int.Parse(t.Substring(i, 4), NumberStyles.HexNumber));
                            i += 4;
                            break;
                        // Escaped quote, backslash, slash and any unknown escape letter are kept
                        // as the bare character.
                        default: sb.Append(e);
                            break;
                    }
                }
                else sb.Append(c);
            }
            i++;
            return sb.ToString();
        }
    }
}
