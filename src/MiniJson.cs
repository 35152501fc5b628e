/*
 * Converts object graphs to JSON text and back without an external library. Write recurses through
 * values: strings are escaped, integer types are written as integers, float and double use
 * round-trip format with NaN or infinity written as 0, any IList becomes an array, and anything
 * else becomes an object of its public instance fields. Read first parses the text into a loose
 * tree of dictionaries, object lists, strings, doubles, bools and nulls, then Convert maps that
 * tree onto the target type by field name. Values whose JSON type does not match fall back to
 * defaults, and a missing colon or comma is skipped rather than raising an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace ValheimAnno
{
    // Small JSON codec: public fields serialize by reflection, lists as
    // plain arrays, unknown fields on load are ignored.
    public static class MiniJson
    {
        /// <summary>
        /// Invariant culture so numbers always use '.' whatever the machine's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Write(object o)
        {
            var sb = new StringBuilder();
            WriteValue(sb, o);
            return sb.ToString();
        }

        static void WriteValue(StringBuilder sb, object o)
        {
            if (o == null) { sb.Append("null"); return; }
            Type t = o.GetType();
            if (o is string) { WriteString(sb, (string)o); return; }
            if (o is bool) { sb.Append((bool)o ? "true" : "false"); return; }
            // Integer types are widened to long, so they print without a decimal part.
            if (o is int || o is long || o is short || o is byte)
            { sb.Append(System.Convert.ToInt64(o).ToString(Inv)); return; }
            if (o is float)
            {
                float f = (float)o;
                sb.Append(float.IsNaN(f) || float.IsInfinity(f) ? "0" : f.ToString("R", Inv));
                return;
            }
            if (o is double)
            {
                double d = (double)o;
                sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "0" : d.ToString("R", Inv));
                return;
            }
            // Checked before the object branch, so lists and arrays are written as arrays rather
            // than as their fields.
            if (o is System.Collections.IList)
            {
                sb.Append('[');
                bool first = true;
                foreach (object e in (System.Collections.IList)o)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteValue(sb, e);
                }
                sb.Append(']');
                return;
            }
            sb.Append('{');
            bool f2 = true;
            foreach (FieldInfo fi in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // Fields marked NonSerialized are skipped, and properties are never written.
                if (fi.IsNotSerialized) continue;
                if (!f2) sb.Append(',');
                f2 = false;
                WriteString(sb, fi.Name);
                sb.Append(':');
                WriteValue(sb, fi.GetValue(o));
            }
            sb.Append('}');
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
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ----- parsing ---------------------------------------------------

        public static T Read<T>(string json) where T : new()
        {
            // Parsing starts at index 0, and any text after the first value is ignored.
            int i = 0;
            object v = Parse(json, ref i);
            return (T)Convert(v, typeof(T));
        }

        static object Convert(object v, Type t)
        {
            // A JSON null becomes the type's default, for example 0 for int.
            if (v == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t == typeof(string)) return v as string ?? v.ToString();
            // The parser only produces doubles for numbers, so integers are truncated (2.9 becomes
            // 2), and a non-number gives 0.
            if (t == typeof(int)) return v is double ? (int)(double)v : 0;
            if (t == typeof(long)) return v is double ? (long)(double)v : 0L;
            if (t == typeof(short)) return v is double ? (short)(double)v : (short)0;
            if (t == typeof(byte)) return v is double ? (byte)(double)v : (byte)0;
            if (t == typeof(float)) return v is double ? (float)(double)v : 0f;
            if (t == typeof(double)) return v is double ? (double)v : 0d;
            // Only a JSON true becomes true; anything else is false.
            if (t == typeof(bool)) return v is bool && (bool)v;
            if (typeof(System.Collections.IList).IsAssignableFrom(t) && t.IsGenericType)
            {
                // Handles generic lists only, using the first type argument as the element type. A
                // non-array source yields an empty list.
                Type et = t.GetGenericArguments()[0];
                System.Collections.IList list = (System.Collections.IList)Activator.CreateInstance(t);
                var src = v as List<object>;
                if (src != null)
                    foreach (object e in src) list.Add(Convert(e, et));
                return list;
            }
            // Requires a parameterless constructor. Fields absent from the JSON keep their
            // constructor values, and a field that fails to convert is logged and skipped.
            object o = Activator.CreateInstance(t);
            var map = v as Dictionary<string, object>;
            if (map == null) return o;
            foreach (FieldInfo fi in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object raw;
                if (!map.TryGetValue(fi.Name, out raw)) continue;
                try { fi.SetValue(o, Convert(raw, fi.FieldType)); }
                catch (Exception ex) { Plugin.Quiet(ex, "MiniJson.cs:107"); }
            }
            return o;
        }

        static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static object Parse(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) return null;
            char c = s[i];
            if (c == '{')
            {
                i++;
                var d = new Dictionary<string, object>();
                Skip(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (i < s.Length)
                {
                    Skip(s, ref i);
                    string key = ParseString(s, ref i);
                    Skip(s, ref i);
                    // The colon is optional, so "a" 1 parses the same as "a":1.
                    if (i < s.Length && s[i] == ':') i++;
                    d[key] = Parse(s, ref i);
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; break; }
                }
                return d;
            }
            if (c == '[')
            {
                i++;
                var l = new List<object>();
                Skip(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (i < s.Length)
                {
                    int before = i;
                    l.Add(Parse(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; break; }
                    // Stops when a pass consumes no characters, so an unparsable element ends the
                    // array instead of looping forever.
                    if (i == before) break;
                }
                return l;
            }
            if (c == '"') return ParseString(s, ref i);
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0)
            { i += 4; return true; }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0)
            { i += 5; return false; }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0)
            { i += 4; return null; }
            // number
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            double num;
            double.TryParse(s.Substring(start, i - start), System.Globalization.NumberStyles.Float, Inv, out num);
            return num;
        }

        static string ParseString(string s, ref int i)
        {
            var sb = new StringBuilder();
            // The opening quote is optional, so a bare key is read up to the next quote.
            if (i < s.Length && s[i] == '"') i++;
            while (i < s.Length && s[i] != '"')
            {
                char c = s[i++];
                if (c == '\\' && i < s.Length)
                {
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            if (i + 4 <= s.Length)
                            {
                                sb.Append((char)int.Parse(s.Substring(i, 4), System.Globalization.NumberStyles.HexNumber));
                                i += 4;
                            }
                            break;
                        // Other escapes keep the escaped character itself, so \" gives " and \/
                        // gives /.
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(c);
            }
            // An unterminated string ends at the end of the input.
            if (i < s.Length) i++; // closing quote
            return sb.ToString();
        }
    }
}
