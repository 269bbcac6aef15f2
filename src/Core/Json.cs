/*
 * Converts between JSON text and plain .NET values by hand. Parse walks the text with one shared
 * position: ReadValue looks at the first non-space character and hands off to the object, array,
 * string, literal or number reader, and each reader moves the position past what it consumed. Any
 * mismatch throws FormatException naming the position. Write recurses through values by runtime
 * type and indents two spaces per level when asked. The reading helpers and DeepEquals work on the
 * parsed dictionaries and lists and never throw, returning defaults for missing or mistyped
 * values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PCHealthCheck.Core
{
    /// <summary>
    /// A small JSON reader and writer for the tool's own records. Objects are read as
    /// Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt;, integers as long and other
    /// numbers as double.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// The whole text must be one value with only whitespace after it, so "1 2" throws at
        /// position 2.
        /// </summary>
        public static object Parse(string text)
        {
            if (text == null) throw new FormatException("No JSON text.");
            int pos = 0;
            object value = ReadValue(text, ref pos);
            SkipSpace(text, ref pos);
            if (pos != text.Length) throw new FormatException("Unexpected text after the JSON value at position " + pos + ".");
            return value;
        }

        /// <summary>
        /// TryParse(null) returns false, since Parse reports missing text as a FormatException.
        /// </summary>
        public static bool TryParse(string text, out object value)
        {
            try { value = Parse(text); return true; }
            catch (FormatException) { value = null; return false; }
        }

        /// <summary>
        /// Only the four JSON whitespace characters are skipped; any other space character stops
        /// the skip and then fails as unexpected text.
        /// </summary>
        static void SkipSpace(string s, ref int pos)
        {
            while (pos < s.Length && (s[pos] == ' ' || s[pos] == '\t' || s[pos] == '\r' || s[pos] == '\n')) pos++;
        }

        static object ReadValue(string s, ref int pos)
        {
            SkipSpace(s, ref pos);
            if (pos >= s.Length) throw new FormatException("The JSON text ended early.");
            char c = s[pos];
            if (c == '{')
            {
                var obj = new Dictionary<string, object>();
                pos++;
                SkipSpace(s, ref pos);
                // An empty object is handled before the loop, which otherwise demands a quoted
                // name, so "{}" parses but "{,}" throws.
                if (pos < s.Length && s[pos] == '}') { pos++; return obj; }
                while (true)
                {
                    SkipSpace(s, ref pos);
                    if (pos >= s.Length || s[pos] != '"') throw new FormatException("A property name was expected at position " + pos + ".");
                    string key = ReadString(s, ref pos);
                    SkipSpace(s, ref pos);
                    Expect(s, ref pos, ':');
                    // A repeated key keeps its last value, since the indexer overwrites.
                    obj[key] = ReadValue(s, ref pos);
                    SkipSpace(s, ref pos);
                    // After a comma the loop requires another name, so a trailing comma as in
                    // {"a":1,} throws.
                    if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                    Expect(s, ref pos, '}');
                    return obj;
                }
            }
            if (c == '[')
            {
                var list = new List<object>();
                pos++;
                SkipSpace(s, ref pos);
                if (pos < s.Length && s[pos] == ']') { pos++; return list; }
                while (true)
                {
                    list.Add(ReadValue(s, ref pos));
                    SkipSpace(s, ref pos);
                    // A trailing comma as in [1,] makes the next ReadValue reach ReadNumber with
                    // an empty run, which throws.
                    if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                    Expect(s, ref pos, ']');
                    return list;
                }
            }
            if (c == '"') return ReadString(s, ref pos);
            // Literals are matched exactly and case-sensitively; anything that is not an object,
            // array, string or literal falls through to ReadNumber.
            if (Word(s, ref pos, "true")) return true;
            if (Word(s, ref pos, "false")) return false;
            if (Word(s, ref pos, "null")) return null;
            return ReadNumber(s, ref pos);
        }

        static void Expect(string s, ref int pos, char c)
        {
            if (pos >= s.Length || s[pos] != c) throw new FormatException("'" + c + "' was expected at position " + pos + ".");
            pos++;
        }

        static bool Word(string s, ref int pos, string word)
        {
            // Matches only when the full word appears at pos; the position moves only on a match.
            if (string.CompareOrdinal(s, pos, word, 0, word.Length) != 0) return false;
            pos += word.Length;
            return true;
        }

        static string ReadString(string s, ref int pos)
        {
            var sb = new StringBuilder();
            pos++;
            while (true)
            {
                if (pos >= s.Length) throw new FormatException("A string is not closed.");
                char c = s[pos++];
                if (c == '"') return sb.ToString();
                // Raw control characters below 0x20 must arrive escaped, so a literal newline
                // inside a string throws.
                if (c < 0x20) throw new FormatException("A control character appears inside a string at position " + (pos - 1) + ".");
                if (c != '\\') { sb.Append(c); continue; }
                if (pos >= s.Length) throw new FormatException("A string is not closed.");
                char e = s[pos++];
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
                        if (pos + 4 > s.Length || !int.TryParse(s.Substring(pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            throw new FormatException("A \\u escape is not valid at position " + pos + ".");
                        sb.Append((char)code);
                        pos += 4;
                        break;
                    default: throw new FormatException("Unknown escape \\" + e + " at position " + (pos - 1) + ".");
                }
            }
        }

        static object ReadNumber(string s, ref int pos)
        {
            int start = pos;
            // An optional leading minus is taken, then any run of digits, dots, exponent letters
            // and signs; checking that the run is valid is left to the parsers below.
            if (pos < s.Length && s[pos] == '-') pos++;
            while (pos < s.Length && (char.IsDigit(s[pos]) || s[pos] == '.' || s[pos] == 'e' || s[pos] == 'E' || s[pos] == '+' || s[pos] == '-')) pos++;
            string n = s.Substring(start, pos - start);
            long l;
            // Whole numbers become long first; a value such as 3.5 or 1e3 fails that parse and is
            // tried as a double, giving 3.5 or 1000.0.
            if (long.TryParse(n, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            double d;
            // Requiring a digit last rejects runs such as "1." or "2e". An empty run, as for an
            // unknown word like "nul", also ends in the exception below.
            if (n.Length > 0 && char.IsDigit(n[n.Length - 1]) && double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            throw new FormatException("A value was expected at position " + start + ".");
        }

        /// <summary>
        /// Only the quote, the backslash and control characters are escaped, so a value written here
        /// reads exactly as it does in a hand-written package.json.
        /// </summary>
        public static string Write(object value, bool indented)
        {
            var sb = new StringBuilder();
            WriteValue(sb, value, indented, 0);
            return sb.ToString();
        }

        /// <summary>
        /// The type tests run in this order for a reason: strings come before IEnumerable so they
        /// are not written as arrays of characters, and dictionaries come before lists since a
        /// dictionary is also enumerable. A value of any other type is written as its
        /// invariant-culture string.
        /// </summary>
        static void WriteValue(StringBuilder sb, object value, bool indented, int depth)
        {
            if (value == null) { sb.Append("null"); return; }
            string text = value as string;
            if (text != null) { WriteString(sb, text); return; }
            if (value is bool) { sb.Append((bool)value ? "true" : "false"); return; }
            if (value is double || value is float)
            {
                // "R" keeps enough digits to read the same double back, and the invariant culture
                // keeps the decimal separator a dot.
                sb.Append(Convert.ToDouble(value).ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            if (value is int || value is long || value is short || value is uint || value is ulong || value is byte)
            {
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }
            var dict = value as IDictionary;
            if (dict != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry entry in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    NewLine(sb, indented, depth + 1);
                    // Keys are written in the dictionary's enumeration order and converted to
                    // text, so non-string keys still produce quoted names.
                    WriteString(sb, Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                    sb.Append(indented ? ": " : ":");
                    WriteValue(sb, entry.Value, indented, depth + 1);
                }
                // The closing brace goes on its own line only when an entry was written, so an
                // empty dictionary stays {} even when indented.
                if (!first) NewLine(sb, indented, depth);
                sb.Append('}');
                return;
            }
            var list = value as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    NewLine(sb, indented, depth + 1);
                    WriteValue(sb, item, indented, depth + 1);
                }
                if (!first) NewLine(sb, indented, depth);
                sb.Append(']');
                return;
            }
            WriteString(sb, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        static void NewLine(StringBuilder sb, bool indented, int depth)
        {
            if (!indented) return;
            sb.Append('\n').Append(' ', depth * 2);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                // Quote, backslash, newline, carriage return and tab get short escapes; other
                // control characters get four lowercase hex digits, which ReadString accepts back.
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        // ----- reading parsed values; a missing key or a value of another type gives the default -----

        public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }

        /// <summary>
        /// Returns null for a non-object, a null key or a missing key, so a stored null and an
        /// absent key look the same.
        /// </summary>
        public static object Get(object o, string key)
        {
            var d = Obj(o);
            object v;
            return d != null && key != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static string Str(object o, string key, string fallback = null)
        {
            return Get(o, key) as string ?? fallback;
        }

        /// <summary>
        /// A double is truncated toward zero, so 2.9 gives 2 and -2.9 gives -2.
        /// </summary>
        public static long Long(object o, string key, long fallback = 0)
        {
            object v = Get(o, key);
            if (v is long) return (long)v;
            if (v is double) return (long)(double)v;
            return fallback;
        }

        public static bool Bool(object o, string key, bool fallback = false)
        {
            object v = Get(o, key);
            return v is bool ? (bool)v : fallback;
        }

        public static List<object> List(object o, string key)
        {
            // A missing list comes back as a new empty list, so callers can enumerate the result
            // directly; additions to that list are stored nowhere.
            return Get(o, key) as List<object> ?? new List<object>();
        }

        /// <summary>Structural equality of two parsed documents; key order does not matter.</summary>
        public static bool DeepEquals(object a, object b)
        {
            var da = Obj(a);
            var db = Obj(b);
            // Two objects match only with the same key count and, key by key, recursively equal
            // values; an object never matches a list or a scalar.
            if (da != null || db != null)
            {
                if (da == null || db == null || da.Count != db.Count) return false;
                foreach (var kv in da)
                {
                    object other;
                    if (!db.TryGetValue(kv.Key, out other) || !DeepEquals(kv.Value, other)) return false;
                }
                return true;
            }
            var la = a as List<object>;
            var lb = b as List<object>;
            if (la != null || lb != null)
            {
                if (la == null || lb == null || la.Count != lb.Count) return false;
                for (int i = 0; i < la.Count; i++) if (!DeepEquals(la[i], lb[i])) return false;
                return true;
            }
            // Scalars use object.Equals, which also compares types, so the long 1 and the double
            // 1.0 are not equal.
            return Equals(a, b);
        }
    }
}
