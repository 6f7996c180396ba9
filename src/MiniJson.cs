/*
 * Converts between objects and JSON text by reflection over public instance fields. Write recurses
 * through one StringBuilder, and any value that is not null, a string, an int, a long or an IList
 * is written as an object of its fields. Read passes one index by ref through Parse, ParseString,
 * Peek and Expect, so each step resumes where the last one stopped. Numbers are always read as
 * long, and As converts each value to its field or item type before storing it.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace CityBuilderBeta
{
    /// <summary>
    /// The tracker's JSON: the public fields of its classes, strings, whole numbers, lists and null.
    /// Reading passes over unknown keys, keeps a field's default for a missing key and throws a
    /// FormatException on malformed text.
    /// </summary>
    public static class MiniJson
    {
        public static string Write(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object value)
        {
            if (value == null) sb.Append("null");
            else if (value is string s) WriteString(sb, s);
            else if (value is int || value is long) sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (value is IList list)
            {
                sb.Append('[');
                for (int i = 0; i < list.Count; i++) { if (i > 0) sb.Append(','); Write(sb, list[i]); }
                sb.Append(']');
            }
            else
            {
                sb.Append('{');
                var first = true;
                foreach (var f in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, f.Name);
                    sb.Append(':');
                    Write(sb, f.GetValue(value));
                }
                sb.Append('}');
            }
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        public static T Read<T>(string json)
        {
            int i = 0;
            var value = Parse(json, ref i, typeof(T));
            // Trailing text makes the read fail: for "{} x" Peek stops at the x, index 3, and
            // Malformed(3) is thrown.
            if (Peek(json, ref i) != '\0') throw Malformed(i);
            return (T)value;
        }

        /// <summary>
        /// Reads the value at i into type t. With t null the value is read and dropped, as for an
        /// unknown key.
        /// </summary>
        static object Parse(string s, ref int i, Type t)
        {
            var c = Peek(s, ref i);
            if (c == '"') return ParseString(s, ref i);
            if (c == '{')
            {
                // Each key's value is parsed with its field's type, or with null for an unknown
                // key, so nested objects under a skipped key are parsed but never created.
                var obj = t == null ? null : Activator.CreateInstance(t);
                i++;
                if (Peek(s, ref i) == '}') { i++; return obj; }
                while (true)
                {
                    // The empty object was handled above, so a key must follow here; a trailing
                    // comma, as in {"a":1,}, fails because Peek then sees }.
                    if (Peek(s, ref i) != '"') throw Malformed(i);
                    var key = ParseString(s, ref i);
                    var field = t?.GetField(key, BindingFlags.Public | BindingFlags.Instance);
                    Expect(s, ref i, ':');
                    var v = Parse(s, ref i, field?.FieldType);
                    field?.SetValue(obj, As(v, field.FieldType));
                    if (Peek(s, ref i) == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return obj;
                }
            }
            if (c == '[')
            {
                var list = t == null ? null : (IList)Activator.CreateInstance(t);
                // The item type is the first generic argument, e.g. Entry for a List<Entry>, and
                // each item is parsed with it.
                var item = t?.GetGenericArguments()[0];
                i++;
                if (Peek(s, ref i) == ']') { i++; return list; }
                while (true)
                {
                    var v = Parse(s, ref i, item);
                    list?.Add(As(v, item));
                    if (Peek(s, ref i) == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return list;
                }
            }
            foreach (var word in new[] { "null", "true", "false" })
            {
                // The literal is compared with the next word.Length characters, so a shorter
                // remainder near the end of the text never matches; true and false come back as
                // bool.
                if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) continue;
                i += word.Length;
                return word == "null" ? null : (object)(word == "true");
            }
            // A number is an optional minus and then digits only, with no fraction or exponent:
            // "-12" gives -12L, while "-" alone or a letter leaves no digit and throws at start.
            int start = i;
            if (c == '-') i++;
            while (i < s.Length && char.IsDigit(s[i])) i++;
            if (i == start || s[i - 1] == '-') throw Malformed(start);
            return long.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
        }

        static string ParseString(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= s.Length) throw Malformed(i);
                var c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                var k = i < s.Length ? "\"\\/bfnrt".IndexOf(s[i++]) : -1;
                if (k >= 0) sb.Append("\"\\/\b\f\n\r\t"[k]);
                else if (s[i - 1] == 'u' && i + 4 <= s.Length) { sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber)); i += 4; }
                else throw Malformed(i);
            }
        }

        static object As(object v, Type t)
        {
            // Null, or a value already of type t, is kept; otherwise Convert.ChangeType converts
            // it, e.g. a long into an int field, and throws when it can't.
            return v == null || t.IsInstanceOfType(v) ? v : Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Skips white space and returns the character at i, or '\0' at the end.
        /// </summary>
        static char Peek(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            return i < s.Length ? s[i] : '\0';
        }

        static void Expect(string s, ref int i, char c)
        {
            if (Peek(s, ref i) != c) throw Malformed(i);
            i++;
        }

        static FormatException Malformed(int at) { return new FormatException("malformed JSON at " + at); }
    }
}
