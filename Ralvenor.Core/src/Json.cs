/*
 * Converts between JSON text and plain .NET values. Parse runs a recursive-descent Reader over the
 * text and builds Dictionary<string, object>, List<object>, double, bool, string and null. Write
 * and Pretty turn such values back into text through the one recursive WriteValue, which differ
 * only in whether an indent is given. Get, Str, Num, Bool and Arr read a tree by key path and
 * answer null or false, never an exception, when a step is missing or of the wrong kind. A Reader
 * holds the text and one cursor, Pos: each parse method starts on its value's first character and
 * leaves Pos just after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Ralvenor.Core
{
    /// <summary>
    /// The small JSON reader and writer every part shares. Objects are Dictionary&lt;string, object&gt;,
    /// arrays List&lt;object&gt;, numbers double; bool, string and null as they are.
    /// </summary>
    public static class Json
    {
        /// <summary>An object from key, value, key, value…; a later key replaces an earlier one.</summary>
        public static Dictionary<string, object> Obj(params object[] keyValues)
        {
            var d = new Dictionary<string, object>();
            // Pairs are read two at a time, so with an odd count the last key is dropped; Obj("a",
            // 1, "a", 2) gives {"a": 2}. A key that is not a string throws InvalidCastException,
            // and a null key makes the dictionary indexer throw ArgumentNullException.
            for (int i = 0; i + 1 < keyValues.Length; i += 2) d[(string)keyValues[i]] = keyValues[i + 1];
            return d;
        }

        /// <summary>Walks nested objects by key; null as soon as a step is missing or not an object.</summary>
        public static object Get(object v, params string[] path)
        {
            // With an empty path the loop never runs and v itself comes back. Each step replaces v
            // through the out argument, and a step into a list, string or number stops with null.
            foreach (var key in path)
            {
                var d = v as IDictionary<string, object>;
                if (d == null || key == null || !d.TryGetValue(key, out v)) return null;
            }
            return v;
        }

        public static string Str(object v, params string[] path) { return Get(v, path) as string; }

        /// <summary>A number of any numeric type as a double; null for anything else.</summary>
        public static double? Num(object v, params string[] path)
        {
            var x = Get(v, path);
            // Parse only ever produces double; the other numeric types occur only in trees built
            // by hand, as with Obj("n", 3).
            if (x is double d) return d;
            if (x is int || x is long || x is float || x is decimal || x is short || x is uint || x is ulong || x is byte)
                return Convert.ToDouble(x, CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>True only for a real true.</summary>
        public static bool Bool(object v, params string[] path) { return Get(v, path) is bool b && b; }

        /// <summary>The list at the path (with no path: v itself), or null when it is not a list.</summary>
        public static List<object> Arr(object v, params string[] path)
        {
            var x = Get(v, path);
            // A List<object> comes back as the same instance, so changing it changes the tree;
            // other enumerables are copied into a new list.
            if (x is List<object> l) return l;
            // Strings and dictionaries are enumerable but are no arrays, so they give null, as
            // does null itself.
            if (x is string || x is IDictionary || !(x is IEnumerable e)) return null;
            var list = new List<object>();
            foreach (var item in e) list.Add(item);
            return list;
        }

        public static object Parse(string text)
        {
            var r = new Reader(text ?? "");
            r.Space();
            var v = r.Value(0);
            r.Space();
            // Without this check "1 2" would parse as 1; only whitespace may follow the value.
            if (r.Pos < r.Text.Length) throw r.Fail("unexpected text after the value");
            return v;
        }

        public static bool TryParse(string text, out object value)
        {
            // Only FormatException becomes false; every error the Reader raises comes through Fail
            // as one.
            try { value = Parse(text); return true; }
            catch (FormatException) { value = null; return false; }
        }

        public static string Write(object v)
        {
            var sb = new StringBuilder();
            WriteValue(sb, v, null, 0);
            return sb.ToString();
        }

        /// <summary>The same JSON, indented two spaces a level, for files a person may open.</summary>
        public static string Pretty(object v)
        {
            var sb = new StringBuilder();
            WriteValue(sb, v, "  ", 0);
            return sb.ToString();
        }

        static void WriteValue(StringBuilder sb, object v, string indent, int depth)
        {
            if (v == null) { sb.Append("null"); return; }
            if (v is string s) { WriteString(sb, s); return; }
            if (v is bool b) { sb.Append(b ? "true" : "false"); return; }
            if (v is char c) { WriteString(sb, c.ToString()); return; }
            if (v is Enum) { WriteString(sb, v.ToString()); return; }
            if (v is IConvertible && !(v is DateTime))
            {
                // The round-trip "R" format gives the digits Parse needs for the same double: 3 is
                // written 3, 0.1 as 0.1, 1e21 as 1E+21, which JSON accepts.
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // JSON has no NaN or infinity.
                sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            // Tested before IEnumerable because dictionaries enumerate too; the Dictionary<string,
            // object> of Parse and Obj implements the non-generic IDictionary.
            if (v is IDictionary dict)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // In Pretty each member starts a new line one level deeper; in Write Break
                    // adds nothing and the separator has no space.
                    Break(sb, indent, depth + 1);
                    WriteString(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                    sb.Append(indent == null ? ":" : ": ");
                    WriteValue(sb, e.Value, indent, depth + 1);
                }
                // The closing brace goes back to this level's indent only after a member, so an
                // empty object stays {} and an empty list [].
                if (!first) Break(sb, indent, depth);
                sb.Append('}');
                return;
            }
            if (v is IEnumerable list)
            {
                sb.Append('[');
                bool first = true;
                foreach (var item in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Break(sb, indent, depth + 1);
                    WriteValue(sb, item, indent, depth + 1);
                }
                if (!first) Break(sb, indent, depth);
                sb.Append(']');
                return;
            }
            WriteString(sb, Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        static void Break(StringBuilder sb, string indent, int depth)
        {
            if (indent == null) return;
            sb.Append('\n');
            for (int i = 0; i < depth; i++) sb.Append(indent);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        // Other control characters, and the two line separators JavaScript reads as
                        // line breaks, go as \u escapes.
                        if (c < ' ' || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        sealed class Reader
        {
            public readonly string Text;
            public int Pos;
            public Reader(string text) { Text = text; }

            public FormatException Fail(string what)
            {
                return new FormatException(what + " at character " + Pos);
            }

            /// <summary>
            /// Only JSON's four whitespace characters are skipped; a non-breaking space or a
            /// comment is an error.
            /// </summary>
            public void Space()
            {
                while (Pos < Text.Length && (Text[Pos] == ' ' || Text[Pos] == '\t' || Text[Pos] == '\n' || Text[Pos] == '\r')) Pos++;
            }

            /// <summary>
            /// depth counts the arrays and objects around the value, as Object and Array pass depth
            /// + 1 for their members, so a value inside more than 512 of them is refused.
            /// </summary>
            public object Value(int depth)
            {
                // Deep nesting is refused before it can exhaust the stack.
                if (depth > 512) throw Fail("nested too deeply");
                if (Pos >= Text.Length) throw Fail("unexpected end");
                char c = Text[Pos];
                if (c == '{') return Object(depth);
                if (c == '[') return Array(depth);
                if (c == '"') return String();
                if (c == '-' || (c >= '0' && c <= '9')) return Number();
                // Word matches the letters alone, so "truex" passes here and fails in the caller,
                // which finds x where ',' or the end should be.
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                throw Fail("unexpected '" + c + "'");
            }

            bool Word(string w)
            {
                if (string.CompareOrdinal(Text, Pos, w, 0, w.Length) != 0) return false;
                Pos += w.Length;
                return true;
            }

            Dictionary<string, object> Object(int depth)
            {
                var d = new Dictionary<string, object>();
                Pos++;
                Space();
                // The empty object is taken here, so the loop may demand a key after every comma:
                // {"a":1,} fails with "expected a key".
                if (Pos < Text.Length && Text[Pos] == '}') { Pos++; return d; }
                while (true)
                {
                    Space();
                    if (Pos >= Text.Length || Text[Pos] != '"') throw Fail("expected a key");
                    var key = String();
                    Space();
                    if (Pos >= Text.Length || Text[Pos] != ':') throw Fail("expected ':'");
                    Pos++;
                    Space();
                    // A repeated key keeps its last value: {"a":1,"a":2} gives 2.
                    d[key] = Value(depth + 1);
                    Space();
                    if (Pos < Text.Length && Text[Pos] == ',') { Pos++; continue; }
                    if (Pos < Text.Length && Text[Pos] == '}') { Pos++; return d; }
                    throw Fail("expected ',' or '}'");
                }
            }

            List<object> Array(int depth)
            {
                var l = new List<object>();
                Pos++;
                Space();
                // A trailing comma, as in [1,], reaches Value with ']' and fails there.
                if (Pos < Text.Length && Text[Pos] == ']') { Pos++; return l; }
                while (true)
                {
                    Space();
                    l.Add(Value(depth + 1));
                    Space();
                    if (Pos < Text.Length && Text[Pos] == ',') { Pos++; continue; }
                    if (Pos < Text.Length && Text[Pos] == ']') { Pos++; return l; }
                    throw Fail("expected ',' or ']'");
                }
            }

            string String()
            {
                var sb = new StringBuilder();
                Pos++;
                while (true)
                {
                    if (Pos >= Text.Length) throw Fail("unterminated string");
                    char c = Text[Pos++];
                    if (c == '"') return sb.ToString();
                    // Raw control characters, line breaks among them, are refused; they must come
                    // escaped.
                    if (c < ' ') throw Fail("control character in a string");
                    if (c != '\\') { sb.Append(c); continue; }
                    if (Pos >= Text.Length) throw Fail("unterminated string");
                    char e = Text[Pos++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            if (Pos + 4 > Text.Length || !int.TryParse(Text.Substring(Pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                throw Fail("bad \\u escape");
                            sb.Append((char)code);
                            Pos += 4;
                            break;
                        default: throw Fail("bad escape \\" + e);
                    }
                }
            }

            double Number()
            {
                int start = Pos;
                if (Text[Pos] == '-') Pos++;
                // A lone '-' is refused. After a leading 0 the scan stops, so "01" reads as 0 and
                // the leftover 1 fails in the caller.
                if (Pos >= Text.Length || !char.IsDigit(Text[Pos])) throw Fail("bad number");
                // A leading zero stands alone: 0, 0.5, never 01.
                if (Text[Pos] == '0') Pos++;
                else while (Pos < Text.Length && Text[Pos] >= '0' && Text[Pos] <= '9') Pos++;
                if (Pos < Text.Length && Text[Pos] == '.')
                {
                    Pos++;
                    // A fraction needs a digit: "1." fails, "1.50" reads as 1.5.
                    if (Pos >= Text.Length || !(Text[Pos] >= '0' && Text[Pos] <= '9')) throw Fail("bad number");
                    while (Pos < Text.Length && Text[Pos] >= '0' && Text[Pos] <= '9') Pos++;
                }
                if (Pos < Text.Length && (Text[Pos] == 'e' || Text[Pos] == 'E'))
                {
                    Pos++;
                    if (Pos < Text.Length && (Text[Pos] == '+' || Text[Pos] == '-')) Pos++;
                    // An exponent needs a digit after its optional sign: "1e+" fails, "2E-3" reads
                    // as 0.002.
                    if (Pos >= Text.Length || !(Text[Pos] >= '0' && Text[Pos] <= '9')) throw Fail("bad number");
                    while (Pos < Text.Length && Text[Pos] >= '0' && Text[Pos] <= '9') Pos++;
                }
                // The invariant culture makes '.' the decimal point whatever the machine's
                // settings.
                return double.Parse(Text.Substring(start, Pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
        }
    }
}
