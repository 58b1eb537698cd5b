using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>Replaces old local ids with adoption-resolved values throughout a payload
/// (nested objects and arrays included), returning new JSON; the stored original is
/// never mutated, so the link survives replay.</summary>
public static class IdSubstitution
{
    /// <summary>Applies <paramref name="ids"/> to every string that exactly
    /// equals a replaced id; unrelated content is copied unchanged.</summary>
    public static string Apply(string payloadJson, IReadOnlyDictionary<string, string> ids)
    {
        // With nothing to replace the original text is returned unchanged, without a parse and
        // re-serialise.
        if (ids.Count == 0) return payloadJson;
        // Non-JSON input makes the parse throw; a literal null body makes the null-forgiven node
        // reach Replace as null.
        return JsonText.Write(Replace(JsonNode.Parse(payloadJson)!, ids));
    }

    private static JsonNode? Replace(JsonNode? v, IReadOnlyDictionary<string, string> ids)
    {
        switch (v)
        {
            case JsonObject o:
                var copy = new JsonObject();
                foreach (var kv in o)
                    copy[kv.Key] = Replace(kv.Value?.DeepClone(), ids);
                return copy;
            case JsonArray a:
                var arr = new JsonArray();
                foreach (var n in a)
                    arr.Add(Replace(n?.DeepClone(), ids));
                return arr;
            case JsonValue val when val.GetValueKind() == System.Text.Json.JsonValueKind.String:
                // Matching is exact and case-sensitive; a string that merely contains an old id is
                // left alone.
                return ids.TryGetValue(val.GetValue<string>(), out var r)
                    ? JsonValue.Create(r)
                    : val;
            default:
                return v;
        }
    }
}
