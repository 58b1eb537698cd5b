using System.Text.Json.Nodes;

namespace Garvora.Core.Models;

/// <summary>
/// Shared logic for the "menu-items kept outside the profile" storage split. An externalized
/// profile keeps its <c>menu-items</c> dictionary in a sibling blob (<see cref="DictKey"/>) and is
/// marked by a top-level <see cref="Marker"/>:true.
/// </summary>
public static class MenuItemsExternal
{
    /// <summary>Top-level key in userprofile.json that marks the externalized state.</summary>
    public const string Marker = "menuItemsExternal";
    /// <summary>The dictionary field name, same in the profile and in the sibling dict blob.</summary>
    public const string DictField = "menu-items";

    public static string ProfileKey(string owner) => $"users/{owner}/userprofile.json";
    public static string DictKey(string owner) => $"users/{owner}/menu-items-dict.json";

    /// <summary>True when the profile's externalized flag is boolean true.</summary>
    public static bool IsExternal(JsonObject? profile) =>
        profile?[Marker] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True;

    /// <summary>String-based convenience: parses the profile and delegates to <see cref="IsExternal(JsonObject?)"/>.</summary>
    public static bool IsExternal(string? profileRaw) => IsExternal(ParseObject(profileRaw));

    /// <summary>
    /// Parses a JSON string as an object, tolerating <c>null</c>/blank input and unparseable text
    /// (returns <c>null</c> instead of throwing).
    /// </summary>
    public static JsonObject? ParseObject(string? raw)
    {
        // JsonNode.Parse throws on blank text, so that case is handled first.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Valid JSON that is not an object, a literal null included, also yields null.
        try { return JsonNode.Parse(raw) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Returns the entries of the profile's own <see cref="DictField"/> dictionary, overlaid with the
    /// <paramref name="externalDoc"/> dictionary when the profile is marked external (external wins
    /// per-key). <c>null</c> when neither side holds a dictionary.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, JsonNode?>>? Entries(JsonObject? profile, JsonObject? externalDoc)
    {
        var placeholder = profile?[DictField] as JsonObject;
        // The external document is read only when the marker is true. Otherwise its dictionary is
        // ignored.
        var dict = IsExternal(profile) ? externalDoc?[DictField] as JsonObject : null;
        // An empty object on either side yields an empty list, not null.
        if (placeholder is null && dict is null) return null;
        var merged = new List<KeyValuePair<string, JsonNode?>>();
        // Ordinal comparison keeps keys that differ only in case as separate entries.
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        void Overlay(JsonObject? o)
        {
            if (o is null) return;
            foreach (var (key, val) in o)
            {
                // A replaced key keeps its first position. For example, inline {a, b} and external
                // {b, c} give a, then b with the external value, then c.
                if (index.TryGetValue(key, out var i)) merged[i] = new KeyValuePair<string, JsonNode?>(key, val);
                else { index[key] = merged.Count; merged.Add(new KeyValuePair<string, JsonNode?>(key, val)); }
            }
        }
        // The external dictionary is applied second, so its value wins for each key.
        Overlay(placeholder);
        Overlay(dict);
        return merged;
    }

    /// <summary>String-based convenience: parses both blobs and delegates to <see cref="Entries(JsonObject?, JsonObject?)"/>.</summary>
    public static IReadOnlyList<KeyValuePair<string, JsonNode?>>? Entries(string? profileRaw, string? externalRaw) =>
        Entries(ParseObject(profileRaw), IsExternal(ParseObject(profileRaw)) ? ParseObject(externalRaw) : null);
}
