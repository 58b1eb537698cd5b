using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Tsd
{
    /// <summary>
    /// The small JSON surface the whole tsd package rests on. Payloads are
    /// free-form bags, so they are read leniently instead of deserialised
    /// into POCOs: every accessor returns null / default for any shape it
    /// cannot make sense of and never throws.
    /// </summary>
    public static class TsdJson
    {
        // Lenient reading: trailing commas and comments are tolerated.
        private static readonly JsonDocumentOptions DocOptions = new()
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
        };

        /// <summary>Parse an object document; null unless the root is an object.</summary>
        public static JsonObject ParseObject(string text)
        {
            // Null text would make Parse throw something other than JsonException, so blank input
            // is turned away first.
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Only malformed JSON is caught; valid text whose root is an array, a scalar or the
            // literal null still gives null through the cast.
            try { return JsonNode.Parse(text, documentOptions: DocOptions) as JsonObject; }
            catch (JsonException) { return null; }
        }

        /// <summary>Parse an array document; null unless the root is an array.</summary>
        public static JsonArray ParseArray(string text)
        {
            // Same guards as ParseObject, with an array root required.
            if (string.IsNullOrWhiteSpace(text)) return null;
            try { return JsonNode.Parse(text, documentOptions: DocOptions) as JsonArray; }
            catch (JsonException) { return null; }
        }

        // ---- owned-value convenience accessors ------------------------------
        // Each returns null / the zero value for any key that is absent, not a
        // value node, or the wrong kind — never throws.

        public static string Str(this JsonObject o, string key)
        {
            // An empty string counts as absent, while whitespace-only text is returned as is. A
            // parsed number yields its literal, so 12.50 gives "12.50", and a bool gives "true" or
            // "false".
            if (o?[key] is not JsonValue v) return null;
            var c = Content(v);
            return c is { Length: > 0 } ? c : null;
        }

        public static bool? Bool(this JsonObject o, string key)
        {
            if (o?[key] is not JsonValue v) return null;
            // Accepts true/false literals and the exact lowercase strings "true" and "false";
            // "True" or 1 give null.
            return AsBool(v);
        }

        public static double? Num(this JsonObject o, string key)
        {
            if (o?[key] is not JsonValue v) return null;
            return AsDouble(v);
        }

        public static int? Int(this JsonObject o, string key)
        {
            if (o?[key] is not JsonValue v) return null;
            // An integer literal only: a decimal literal must not floor in silently.
            var literal = Content(v);
            // Integer style allows a sign and surrounding whitespace; "12.0", "1e3" and values
            // beyond int range give null. A numeric string such as "42" is accepted too, since
            // Content returns the string's text.
            return literal is not null && int.TryParse(literal, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
                ? i : null;
        }

        public static long? Long(this JsonObject o, string key)
        {
            if (o?[key] is not JsonValue v) return null;
            var literal = Content(v);  // same literal-only rule as Int
            // Overflow past long range gives null rather than wrapping.
            return literal is not null && long.TryParse(literal, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)
                ? l : null;
        }

        /// <summary>
        /// Null when the key is absent or holds another kind; the node returned is the live child,
        /// not a copy.
        /// </summary>
        public static JsonObject Obj(this JsonObject o, string key) => o?[key] as JsonObject;
        public static JsonArray Arr(this JsonObject o, string key) => o?[key] as JsonArray;

        /// <summary>Non-blank value elements as text; anything else is silently skipped.</summary>
        public static List<string> Strings(this JsonArray a)
        {
            var r = new List<string>();
            if (a is null) return r;
            foreach (var item in a)
                if (item is JsonValue v)
                {
                    var c = Content(v);
                    // Whitespace-only items are dropped, but kept items are not trimmed; numbers
                    // and bools keep their text, so [" a ", 3, true] gives " a ", "3", "true".
                    if (c is { Length: > 0 } && !string.IsNullOrWhiteSpace(c)) r.Add(c);
                }
            return r;
        }

        // ---- typed content accessors (null = not a value of that kind) ------

        /// <summary>A string's text, a number's literal text, a bool's "true"/"false".</summary>
        public static string Content(JsonValue v) => v.GetValueKind() switch
        {
            JsonValueKind.String => v.GetValue<string>(),
            // A parsed number keeps its exact literal; a number set from
            // code is rendered by its runtime type, floating point in
            // round-trip form.
            JsonValueKind.Number =>
                v.TryGetValue<JsonElement>(out var elem) ? elem.GetRawText() :
                v.TryGetValue<long>(out var l) ? l.ToString(CultureInfo.InvariantCulture) :
                v.TryGetValue<int>(out var i) ? i.ToString(CultureInfo.InvariantCulture) :
                v.TryGetValue<decimal>(out var m) ? m.ToString(CultureInfo.InvariantCulture) :
                v.TryGetValue<float>(out var s) ? s.ToString("R", CultureInfo.InvariantCulture) :
                v.TryGetValue<double>(out var d) ? d.ToString("R", CultureInfo.InvariantCulture) :
                v.ToJsonString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };

        /// <summary>The number's value, also from numeric text; null for non-numeric and non-finite values.</summary>
        public static double? AsDouble(JsonNode n)
        {
            if (n is not JsonValue v) return null;
            // A value already held as a number; the kind check keeps a
            // true literal out.
            if (v.GetValueKind() == JsonValueKind.Number)
            {
                // A number read on this path or the JsonElement one below skips the finiteness
                // check applied to parsed text.
                if (v.TryGetValue<double>(out var a)) return a;
                if (v.TryGetValue<JsonElement>(out var e) && e.TryGetDouble(out var b)) return b;
            }
            // Otherwise the content text is parsed as an invariant-culture float.
            var raw = Content(v);
            // NumberStyles.Float accepts exponents and surrounding whitespace but no thousands
            // separator, so "1,5" gives null; text parsing to NaN or infinity, such as "1e400", is
            // rejected by IsFinite.
            return raw is not null && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) && double.IsFinite(r)
                ? r : null;
        }

        /// <summary>true/false literals or the strings "true"/"false".</summary>
        public static bool? AsBool(JsonNode n) => n is JsonValue v ? (v.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => v.GetValue<string>() switch { "true" => true, "false" => false, _ => null },
            _ => null,
        }) : null;

        /// <summary>Object builder; a null pair value reads back as "key not set at all".</summary>
        public static JsonObject Obj(params (string K, JsonNode V)[] pairs)
        {
            var o = new JsonObject();
            foreach (var (k, v) in pairs)
                if (v is not null) o[k] = v;
            return o;
        }

        /// <summary>
        /// DeepClone gives a parentless copy that can be attached to another object.
        /// </summary>
        public static JsonNode Clone(JsonNode n) => n?.DeepClone();
        /// <summary>
        /// A null node renders as the JSON literal null, so the result is always JSON text.
        /// </summary>
        public static string Text(JsonNode n) => n?.ToJsonString() ?? "null";

        /// <summary>Numeric literal node: whole doubles below 9e15 in magnitude widen to long, the rest ride as double.</summary>
        public static JsonNode Number(double d) =>
            d == Math.Floor(d) && Math.Abs(d) < 9e15
                ? JsonValue.Create((long)d)
                : JsonValue.Create(d);
    }
}
