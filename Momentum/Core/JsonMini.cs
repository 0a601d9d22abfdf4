using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Momentum.Core
{
    /// <summary>
    /// Small JSON reader/writer for session snapshots, journals and server bodies.
    /// Parse gives Dictionary&lt;string,object&gt; for objects, List&lt;object&gt; for arrays,
    /// double for every number, string, bool or null; dates stay strings.
    /// Serialize writes dictionaries, lists, arrays and objects (public properties,
    /// camelCase names), enums as their names and DateTime as ISO-8601 UTC text.
    /// </summary>
    public static class JsonMini
    {
        public static object Parse(string json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            int i = 0;
            var value = ReadValue(json, ref i);
            SkipSpace(json, ref i);
            if (i != json.Length) throw new FormatException("Unexpected text after JSON value at " + i + ".");
            return value;
        }

        /// <summary>Top-level object with every value as text; null when the text is not a JSON object.</summary>
        public static Dictionary<string, string> ParseFlatObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || !json.TrimStart().StartsWith("{", StringComparison.Ordinal)) return null;
            try
            {
                var map = Parse(json) as Dictionary<string, object>;
                if (map == null) return null;
                var flat = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var pair in map)
                {
                    object v = pair.Value;
                    flat[pair.Key] = v == null ? null
                        : v is string s ? s
                        : v is bool b ? (b ? "true" : "false")
                        : v is double d ? d.ToString("G17", CultureInfo.InvariantCulture)
                        : Serialize(v);
                }
                return flat;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        // ---- writer -----------------------------------------------------------

        private static void Write(StringBuilder sb, object value)
        {
            switch (value)
            {
                case null:
                    sb.Append("null"); return;
                case string s:
                    WriteString(sb, s); return;
                case bool b:
                    sb.Append(b ? "true" : "false"); return;
                case char c:
                    WriteString(sb, c.ToString()); return;
                case Enum e:
                    WriteString(sb, e.ToString()); return;
                case int _: case long _: case short _: case byte _: case sbyte _:
                case uint _: case ulong _: case ushort _:
                    sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return;
                case double d:
                    WriteNumber(sb, d); return;
                case float f:
                    WriteNumber(sb, f); return;
                case decimal m:
                    sb.Append(m.ToString(CultureInfo.InvariantCulture)); return;
                case DateTime dt:
                    WriteString(sb, Utc(dt)); return;
                case DateTimeOffset dto:
                    WriteString(sb, Utc(dto.UtcDateTime)); return;
                case TimeSpan ts:
                    WriteNumber(sb, ts.TotalSeconds); return;
                case Guid g:
                    WriteString(sb, g.ToString()); return;
                case IDictionary map:
                {
                    sb.Append('{');
                    bool first = true;
                    foreach (DictionaryEntry entry in map)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        WriteString(sb, Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                        sb.Append(':');
                        Write(sb, entry.Value);
                    }
                    sb.Append('}');
                    return;
                }
                case IEnumerable list:
                {
                    sb.Append('[');
                    bool first = true;
                    foreach (var item in list)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Write(sb, item);
                    }
                    sb.Append(']');
                    return;
                }
                default:
                {
                    sb.Append('{');
                    bool first = true;
                    foreach (var property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (!property.CanRead || property.GetIndexParameters().Length > 0) continue;
                        if (!first) sb.Append(',');
                        first = false;
                        WriteString(sb, CamelCase(property.Name));
                        sb.Append(':');
                        Write(sb, property.GetValue(value, null));
                    }
                    sb.Append('}');
                    return;
                }
            }
        }

        internal static string Utc(DateTime value)
        {
            var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime()
                    : DateTime.SpecifyKind(value, DateTimeKind.Utc);
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
        }

        private static string CamelCase(string name) =>
            string.IsNullOrEmpty(name) || char.IsLower(name[0]) ? name : char.ToLowerInvariant(name[0]) + name.Substring(1);

        private static void WriteNumber(StringBuilder sb, double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d)) sb.Append("null");
            else sb.Append(d.ToString("G17", CultureInfo.InvariantCulture));
        }

        private static void WriteString(StringBuilder sb, string s)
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
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---- reader -----------------------------------------------------------

        private static void SkipSpace(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
        }

        private static object ReadValue(string s, ref int i)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length) throw new FormatException("Unexpected end of JSON.");
            char c = s[i];
            if (c == '{') return ReadObject(s, ref i);
            if (c == '[') return ReadArray(s, ref i);
            if (c == '"') return ReadString(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            return ReadNumber(s, ref i);
        }

        private static bool Word(string s, ref int i, string word)
        {
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        private static Dictionary<string, object> ReadObject(string s, ref int i)
        {
            var map = new Dictionary<string, object>(StringComparer.Ordinal);
            i++;
            SkipSpace(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return map; }
            while (true)
            {
                SkipSpace(s, ref i);
                if (i >= s.Length || s[i] != '"') throw new FormatException("Expected a property name at " + i + ".");
                var key = ReadString(s, ref i);
                SkipSpace(s, ref i);
                if (i >= s.Length || s[i] != ':') throw new FormatException("Expected ':' at " + i + ".");
                i++;
                map[key] = ReadValue(s, ref i);
                SkipSpace(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == '}') { i++; return map; }
                throw new FormatException("Expected ',' or '}' at " + i + ".");
            }
        }

        private static List<object> ReadArray(string s, ref int i)
        {
            var list = new List<object>();
            i++;
            SkipSpace(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return list; }
            while (true)
            {
                list.Add(ReadValue(s, ref i));
                SkipSpace(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == ']') { i++; return list; }
                throw new FormatException("Expected ',' or ']' at " + i + ".");
            }
        }

        private static string ReadString(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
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
                        if (i + 4 > s.Length) throw new FormatException("Bad \\u escape.");
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default: throw new FormatException("Bad escape at " + i + ".");
                }
            }
            throw new FormatException("Unterminated string.");
        }

        private static double ReadNumber(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (start == i || !double.TryParse(s.Substring(start, i - start), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double d))
                throw new FormatException("Bad JSON value at " + start + ".");
            return d;
        }
    }
}
