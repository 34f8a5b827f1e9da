/*
 * Parses JSON text in one forward pass. Parse builds a Reader over the string, and the recursive
 * Value, Obj, Arr, Text and Number calls share its cursor i, each consuming exactly its own token
 * and leaving i just past it. Peek skips whitespace before every token, and Parse finally checks
 * that only whitespace follows the top value. The lists flag changes only how arrays are returned.
 * Get, Str and Num read typed fields from a parsed object without throwing on a missing key or a
 * wrong type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PelraLio
{
    /// <summary>
    /// Small JSON reader shared by both launchers. Objects come back as Dictionary&lt;string, object&gt;,
    /// arrays as object[], numbers as double, true/false as bool and null as null. Malformed text
    /// throws a FormatException; every caller catches it.
    /// </summary>
    internal static class Json {
        /// <summary>
        /// Arrays come back as object[] on this path.
        /// </summary>
        public static object Parse(string s) { return Parse(s, false); }

        // lists = true gives arrays as List<object> (MiniJson, the layout files).
        internal static object Parse(string s, bool lists) {
            var r = new Reader(s, lists);
            object v = r.Value();
            // Trailing whitespace is allowed, but anything else after the first value, as in "{}
            // x", fails the length check below.
            r.Space();
            if (r.i != s.Length) throw new FormatException("json: text after the value at " + r.i);
            return v;
        }

        /// <summary>
        /// A null dictionary, a missing key and a key holding JSON null all give null, so callers
        /// cannot tell them apart.
        /// </summary>
        public static object Get(Dictionary<string, object> d, string k) { object o; return d != null && d.TryGetValue(k, out o) ? o : null; }
        /// <summary>
        /// A number, bool or container under the key also gives null, because the as cast fails.
        /// </summary>
        public static string Str(Dictionary<string, object> d, string k) { return Get(d, k) as string; }
        // A missing or non-numeric value is NaN, which compares false against everything.
        public static double Num(Dictionary<string, object> d, string k) { object o = Get(d, k); return o is double ? (double)o : double.NaN; }

        /// <summary>
        /// Holds the text and one cursor i that every method advances past what it consumed, so
        /// each call reads on from where the previous one stopped.
        /// </summary>
        sealed class Reader {
            readonly string s; readonly bool lists; public int i;
            public Reader(string s, bool lists) { this.s = s; this.lists = lists; }

            FormatException Bad(string what) { return new FormatException("json: " + what + " at " + i); }
            public void Space() { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
            /// <summary>
            /// Truncated input such as "[1," reaches end of text here and becomes a FormatException
            /// instead of an index error.
            /// </summary>
            char Peek() { Space(); if (i >= s.Length) throw Bad("unexpected end"); return s[i]; }
            /// <summary>
            /// The bounds test comes first, so a cut-off "tru" at the end of the text fails as a
            /// bad literal rather than reading past the string.
            /// </summary>
            void Word(string w, int n) { if (i + n > s.Length || string.CompareOrdinal(s, i, w, 0, n) != 0) throw Bad("bad literal"); i += n; }

            public object Value() {
                char c = Peek();
                switch (c) {
                    case '{': return Obj();
                    case '[': return Arr();
                    case '"': return Text();
                    // The first letter picks the literal, and Word then checks the whole word from
                    // that position.
                    case 't': Word("true", 4); return true;
                    case 'f': Word("false", 5); return false;
                    case 'n': Word("null", 4); return null;
                }
                // Only '-' or a digit can start a number, so "+1" and ".5" fail here as unexpected
                // characters.
                if (c == '-' || (c >= '0' && c <= '9')) return Number();
                throw Bad("unexpected '" + c + "'");
            }

            Dictionary<string, object> Obj() {
                var d = new Dictionary<string, object>();
                i++;
                // An empty "{}" returns at once; otherwise each pass expects a quoted key, a
                // colon, a value, then ',' or '}'.
                if (Peek() == '}') { i++; return d; }
                for (;;) {
                    if (Peek() != '"') throw Bad("key expected");
                    string k = Text();
                    if (Peek() != ':') throw Bad("':' expected");
                    i++;
                    // A repeated key overwrites, so {"a":1,"a":2} keeps 2.
                    d[k] = Value();
                    // The separator is consumed before it is checked, so a reported error position
                    // points one character past it.
                    char c = Peek(); i++;
                    if (c == '}') return d;
                    if (c != ',') throw Bad("',' or '}' expected");
                }
            }

            object Arr() {
                var l = new List<object>();
                i++;
                // A trailing comma as in "[1,]" fails in Value, because ']' cannot start a value.
                if (Peek() == ']') { i++; }
                else for (;;) {
                    l.Add(Value());
                    char c = Peek(); i++;
                    if (c == ']') break;
                    if (c != ',') throw Bad("',' or ']' expected");
                }
                return lists ? (object)l : l.ToArray();
            }

            string Text() {
                var b = new StringBuilder();
                i++;
                for (;;) {
                    if (i >= s.Length) throw Bad("unterminated string");
                    char c = s[i++];
                    if (c == '"') return b.ToString();
                    // Characters other than the backslash are copied unchanged, control characters
                    // included.
                    if (c != '\\') { b.Append(c); continue; }
                    if (i >= s.Length) throw Bad("unterminated string");
                    c = s[i++];
                    switch (c) {
                        case '"': case '\\': case '/': b.Append(c); break;
                        case 'b': b.Append('\b'); break;
                        case 'f': b.Append('\f'); break;
                        case 'n': b.Append('\n'); break;
                        case 'r': b.Append('\r'); break;
                        case 't': b.Append('\t'); break;
                        case 'u':
                            int u;
                            if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out u)) throw Bad("bad \\u escape");
                            b.Append((char)u); i += 4; break;
                        default: throw Bad("bad escape");
                    }
                }
            }

            double Number() {
                int st = i;
                // The scan takes the longest run of number characters and lets double.TryParse
                // judge it: "1e5" gives 100000, while "1-2" or "--1" is taken whole and fails as a
                // bad number.
                if (s[i] == '-') i++;
                while (i < s.Length && ("0123456789+-.eE".IndexOf(s[i]) >= 0)) i++;
                double v;
                // Invariant culture keeps '.' as the decimal point whatever the machine's locale.
                if (!double.TryParse(s.Substring(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) throw Bad("bad number");
                return v;
            }
        }
    }
}

namespace QuavoRia
{
    /// <summary>
    /// The layout files' reader: the same parser as Json, with arrays as List&lt;object&gt;.
    /// </summary>
    internal static class MiniJson {
        /// <summary>
        /// Same grammar and errors as Json.Parse; only arrays differ.
        /// </summary>
        public static object Parse(string json) { return PelraLio.Json.Parse(json, true); }
    }
}
