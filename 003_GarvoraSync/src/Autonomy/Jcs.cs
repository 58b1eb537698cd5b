/*
 * Serializes the value shapes StrictJson produces into one canonical JSON text, and checks that
 * received bytes already are that text. Those shapes are null, bool, integers, strings,
 * string-keyed dictionaries and sequences. CanonicalString drives the recursive Write, which sorts
 * object keys ordinally and emits no whitespace, while WriteString applies a fixed escape set.
 * ParseCanonical parses strictly first, so ambiguous input fails with ambiguous_json before the
 * byte comparison can fail with noncanonical_json.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Garvora.Sync.Autonomy;

/// <summary>Canonical JSON writer: ordinal-sorted keys, no whitespace,
/// integers only.</summary>
public static class Jcs
{
    /// <summary>
    /// The canonical string is encoded as UTF-8 without a BOM, so these bytes are what
    /// ParseCanonical compares against.
    /// </summary>
    public static byte[] Canonical(object? v) => Encoding.UTF8.GetBytes(CanonicalString(v));

    public static string CanonicalString(object? v)
    {
        var sb = new StringBuilder();
        Write(sb, v);
        return sb.ToString();
    }

    /// <summary>Strict parse that also requires the bytes to be exactly the
    /// canonical form.</summary>
    public static object? ParseCanonical(ReadOnlySpan<byte> b)
    {
        var value = StrictJson.Parse(b);
        if (!Canonical(value).AsSpan().SequenceEqual(b))
            throw AutonomyException.Of(AutonomyCodes.NoncanonicalJson);
        return value;
    }

    private static void Write(StringBuilder sb, object? v)
    {
        switch (v)
        {
            case null:
                sb.Append("null");
                return;
            case bool flag:
                sb.Append(flag ? "true" : "false");
                return;
            // StrictJson yields long for every number; the int case lets callers serialize values
            // they built themselves.
            case long l:
                sb.Append(l.ToString(CultureInfo.InvariantCulture));
                return;
            case int n:
                sb.Append(n.ToString(CultureInfo.InvariantCulture));
                return;
            case string s:
                WriteString(sb, s);
                return;
            // Must come before the IEnumerable case because a dictionary is also enumerable and
            // would otherwise be written as an array of pairs.
            case IDictionary<string, object?> dict:
            {
                var keys = dict.Keys.ToList();
                // Ordinal order compares UTF-16 code units, so "B" sorts before "a" and the order
                // does not depend on culture.
                keys.Sort(string.CompareOrdinal);
                sb.Append('{');
                for (var k = 0; k < keys.Count; k++)
                {
                    if (k > 0) sb.Append(',');
                    WriteString(sb, keys[k]);
                    sb.Append(':');
                    Write(sb, dict[keys[k]]);
                }
                sb.Append('}');
                return;
            }
            // Strings are IEnumerable too; the earlier string case is what keeps them from being
            // written as character arrays.
            case IEnumerable items:
            {
                sb.Append('[');
                var first = true;
                foreach (var item in items)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, item);
                }
                sb.Append(']');
                return;
            }
            default:
                // Doubles, decimals and other types land here and throw ArgumentException, not
                // AutonomyException, so callers catching only the latter will not see it.
                throw new ArgumentException("autonomy v2: value outside the strict profile: " + v.GetType().Name);
        }
    }

    private static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); continue;
                case '\\': sb.Append("\\\\"); continue;
                case '\b': sb.Append("\\b"); continue;
                case '\f': sb.Append("\\f"); continue;
                case '\n': sb.Append("\\n"); continue;
                case '\r': sb.Append("\\r"); continue;
                case '\t': sb.Append("\\t"); continue;
            }
            if (ch < ' ')
                sb.Append("\\u00").Append(((int)ch).ToString("x2", CultureInfo.InvariantCulture));
            else
                sb.Append(ch);
        }
        sb.Append('"');
    }
}
