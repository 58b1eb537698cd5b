/*
 * Writes JSON text by hand for canonical output. OrderedJsonObject keeps keys in the order they
 * are added, Quote escapes strings, and Write walks a JsonNode tree with object keys sorted
 * ordinally and numbers normalized, so equal payloads give equal text. Parse, IsObject,
 * ParseObject and Str read JSON back, returning null instead of throwing on bad text, and
 * Base64Url converts bytes to and from the unpadded URL-safe alphabet.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>
/// Keys are appended in call order with no duplicate check, so putting one key twice emits it
/// twice; PutRaw inserts its value unchecked, so callers must pass valid JSON text.
/// </summary>
internal sealed class OrderedJsonObject
{
    private readonly List<string> _parts = new();
    public void Put(string key, string value) => _parts.Add(JsonText.Quote(key) + ":" + JsonText.Quote(value));
    public void PutRaw(string key, string raw) => _parts.Add(JsonText.Quote(key) + ":" + raw);
    public string Text => "{" + string.Join(",", _parts) + "}";
}

public static class JsonText
{
    // minimal escaping
    public static string Quote(string s)
    {
        var sb = new StringBuilder(s.Length + 2).Append('"');
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(ch);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    /// <summary>Canonical representation of the payload: keys ordered by Unicode code point, recursively.
    /// This text must be deterministic.</summary>
    public static string Write(JsonNode? node)
    {
        var sb = new StringBuilder();
        WriteTo(sb, node);
        return sb.ToString();
    }

    private static void WriteTo(StringBuilder sb, JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                sb.Append('{');
                bool first = true;
                // Ordinal comparison sorts by UTF-16 code unit, so "Z" precedes "a" regardless of
                // culture.
                foreach (var kv in obj.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(Quote(kv.Key)).Append(':');
                    WriteTo(sb, kv.Value);
                }
                sb.Append('}');
                break;
            case JsonArray arr:
                sb.Append('[');
                for (int i = 0; i < arr.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    WriteTo(sb, arr[i]);
                }
                sb.Append(']');
                break;
            case JsonValue v:
                WriteValue(sb, v);
                break;
            // A null child, such as a JSON null inside an object, reaches this case and prints
            // null.
            default:
                sb.Append("null");
                break;
        }
    }

    private static void WriteValue(StringBuilder sb, JsonValue v)
    {
        switch (v.GetValueKind())
        {
            case JsonValueKind.String: sb.Append(Quote(v.GetValue<string>())); break;
            case JsonValueKind.True: sb.Append("true"); break;
            case JsonValueKind.False: sb.Append("false"); break;
            case JsonValueKind.Null: sb.Append("null"); break;
            case JsonValueKind.Number:
                sb.Append(FormatNumber(v));
                break;
            default: sb.Append(v.ToJsonString()); break;
        }
    }

    // JSON numbers without fractional part as integers; others with round-trip invariant formatting
    private static string FormatNumber(JsonValue v)
    {
        // Values parsed from text are backed by JsonElement. A literal like 1.0 fails TryGetInt64,
        // goes through GetDouble and FormatDouble, and prints as 1, so 1 and 1.0 serialize alike.
        if (v.TryGetValue<JsonElement>(out var el))
        {
            if (el.TryGetInt64(out var l)) return l.ToString(CultureInfo.InvariantCulture);
            return FormatDouble(el.GetDouble());
        }
        if (v.TryGetValue<long>(out var i)) return i.ToString(CultureInfo.InvariantCulture);
        if (v.TryGetValue<int>(out var i2)) return i2.ToString(CultureInfo.InvariantCulture);
        if (v.TryGetValue<short>(out var s2)) return s2.ToString(CultureInfo.InvariantCulture);
        if (v.TryGetValue<byte>(out var b2)) return b2.ToString(CultureInfo.InvariantCulture);
        if (v.TryGetValue<uint>(out var u2)) return u2.ToString(CultureInfo.InvariantCulture);
        if (v.TryGetValue<ulong>(out var u3)) return u3.ToString(CultureInfo.InvariantCulture);
        if (v.TryGetValue<double>(out var d)) return FormatDouble(d);
        if (v.TryGetValue<float>(out var f)) return FormatDouble(f);
        if (v.TryGetValue<decimal>(out var m)) return FormatDouble((double)m);
        return v.ToJsonString();
    }

    private static string FormatDouble(double d)
    {
        if (!double.IsFinite(d)) return "null";
        // Whole values under 1e15 in magnitude print as integers, so 3.0 becomes "3"; other values
        // use round-trip "R" formatting, so 2.5 stays "2.5".
        if (d == Math.Round(d) && Math.Abs(d) < 1e15) return ((long)d).ToString(CultureInfo.InvariantCulture);
        return d.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>Parse a JSON string; null when it is invalid (not a document).</summary>
    public static JsonNode? Parse(string? text, out bool ok)
    {
        // ok separates a valid JSON null document, which returns null with ok true, from invalid
        // text, which returns null with ok false.
        ok = false;
        if (text == null) return null;
        try
        {
            var node = JsonNode.Parse(text);
            ok = true;
            return node;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Requires both a successful parse and an object root; arrays, scalars and null give false.
    /// </summary>
    public static bool IsObject(string? text) => Parse(text, out var ok) is JsonObject && ok;

    public static JsonObject? ParseObject(string? text) => Parse(text, out _) as JsonObject;

    /// <summary>
    /// Returns null for a null object, a missing key or a value that is not a string.
    /// </summary>
    public static string? Str(this JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
}

/// <summary>Encoder/decoder base64url without padding (header x-garvora-command).</summary>
public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> data)
        => Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    public static byte[] Decode(string text)
    {
        var normalized = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding that Encode strips: a remainder of 2 needs "==" and a remainder of
        // 3 needs "=", so a 6-character input gets "==". A remainder of 1 gets no padding and is
        // passed to Convert.FromBase64String as it is.
        var padding = (normalized.Length % 4) switch
        {
            2 => "==",
            3 => "=",
            _ => "",
        };
        return Convert.FromBase64String(normalized + padding);
    }
}
