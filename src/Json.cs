/*
 * Reads and writes JSON with a recursive-descent reader that passes one string index by ref
 * through its helpers. Value picks objects, arrays, strings, the three literal words or numbers
 * from the next character. Each helper moves i past what it consumed and throws on anything else,
 * and Parse turns every throw into null. Write walks the same object shapes back to text, and Str
 * reads one map entry as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SolriLio {
    /// <summary>
    /// JSON as plain objects: an object is a Dictionary&lt;string, object&gt;, an array object[],
    /// a number double, then string, bool and null.
    /// </summary>
    internal static class Json {
        /// <summary>
        /// \G anchors the match at the start index. Leading zeros are not allowed and a point needs
        /// digits after it. So "01" matches only "0" and then fails on its trailing "1", and "1."
        /// leaves the "." behind.
        /// </summary>
        static readonly Regex num = new Regex(@"\G-?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][+-]?[0-9]+)?");

        /// <summary>
        /// Malformed input, trailing text included, gives null and never throws.
        /// </summary>
        public static object Parse(string s) {
            // A null string throws on its Length inside Value, so null input also gives null.
            try {
                int i = 0;
                var v = Value(s, ref i);
                Ws(s, ref i);
                // For "{\"a\":1} x", i stops at the x, short of Length, so the result is null.
                return i == s.Length ? v : null;
            } catch { return null; }
        }

        /// <summary>
        /// Gives null for anything that is not an object, arrays included.
        /// </summary>
        public static Dictionary<string, object> Obj(object v) { return v as Dictionary<string, object>; }

        // "" for a null map, a missing key or a null value; a number or bool as invariant text
        public static string Str(Dictionary<string, object> m, string k) {
            object v;
            // A number read from 3 is the double 3.0, which this turns into "3".
            return m != null && m.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }

        static void Ws(string s, ref int i) { while (i < s.Length && " \t\r\n".IndexOf(s[i]) >= 0) i++; }

        // consumes c after any white space, or leaves i where it was
        static bool Next(string s, ref int i, char c) {
            Ws(s, ref i);
            if (i >= s.Length || s[i] != c) return false;
            i++;
            return true;
        }

        static bool Word(string s, ref int i, string w) {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        // an index past the end throws, and Parse turns every throw into null
        static object Value(string s, ref int i) {
            Ws(s, ref i);
            if (Next(s, ref i, '{')) {
                var m = new Dictionary<string, object>();
                if (Next(s, ref i, '}')) return m;
                do {
                    Ws(s, ref i);
                    // Text throws unless it finds a double quote, so "{'a':1}" fails here.
                    var k = Text(s, ref i);
                    if (!Next(s, ref i, ':')) throw new FormatException();
                    // A repeated key keeps its last value.
                    m[k] = Value(s, ref i);
                } while (Next(s, ref i, ','));
                if (!Next(s, ref i, '}')) throw new FormatException();
                return m;
            }
            if (Next(s, ref i, '[')) {
                var a = new List<object>();
                // A trailing comma, as in "[1,]", sends ']' to Value, which matches nothing there
                // and throws.
                if (Next(s, ref i, ']')) return a.ToArray();
                do a.Add(Value(s, ref i)); while (Next(s, ref i, ','));
                if (!Next(s, ref i, ']')) throw new FormatException();
                return a.ToArray();
            }
            // At the end of input, s[i] throws, which is how "" becomes null.
            if (s[i] == '"') return Text(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            // CompareOrdinal above only compares what is left, so "tru" fails all three words and
            // ends here, where it throws.
            var n = num.Match(s, i);
            if (!n.Success) throw new FormatException();
            i += n.Length;
            // Every number becomes a double, so 1 reads back as 1.0.
            return double.Parse(n.Value, CultureInfo.InvariantCulture);
        }

        static string Text(string s, ref int i) {
            if (s[i++] != '"') throw new FormatException();
            var sb = new StringBuilder();
            // Reading past the end while looking for the closing quote throws, so "\"open" gives
            // null.
            for (char c; (c = s[i++]) != '"';) {
                if (c != '\\') { sb.Append(c); continue; }
                c = s[i++];
                // The escape letter's position picks the matching character from the second
                // string: n is at 5, which gives a newline.
                int e = "\"\\/bfnrt".IndexOf(c);
                if (e >= 0) sb.Append("\"\\/\b\f\n\r\t"[e]);
                else if (c == 'u') {
                    sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
                    i += 4;
                }
                else throw new FormatException();
            }
            return sb.ToString();
        }

        public static string Write(object v) {
            var sb = new StringBuilder();
            Write(sb, v);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object v) {
            var s = v as string;
            var m = Obj(v);
            var a = v as object[];
            if (v == null) sb.Append("null");
            else if (v is bool) sb.Append((bool)v ? "true" : "false");
            else if (s != null) {
                sb.Append('"');
                foreach (var c in s) {
                    if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                    else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                }
                sb.Append('"');
            }
            else if (m != null) {
                sb.Append('{');
                foreach (var kv in m) {
                    // No written value ends in '{', so a '{' as the last character means the first
                    // entry.
                    if (sb[sb.Length - 1] != '{') sb.Append(',');
                    Write(sb, kv.Key);
                    sb.Append(':');
                    Write(sb, kv.Value);
                }
                sb.Append('}');
            }
            else if (a != null) {
                sb.Append('[');
                for (int k = 0; k < a.Length; k++) {
                    if (k > 0) sb.Append(',');
                    Write(sb, a[k]);
                }
                sb.Append(']');
            }
            // numbers
            else sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
        }
    }
}
