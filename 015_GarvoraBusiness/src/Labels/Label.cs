/*
 * Represents one label as a record and converts it to and from its JSON object form. From reads
 * the known fields and also keeps the whole incoming object in Raw. ToJson starts from that
 * object, so keys it does not know about are written back unchanged.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Labels;

/// Dish marking label (allergen / promotion / dietary), shared across the user's dishes.
public sealed record Label
{
    public required string Id { get; init; }
    public string Name { get; init; } = "";
    public IReadOnlyDictionary<string, string>? NameTranslations { get; init; }
    public string? Image { get; init; }
    public string? Category { get; init; }
    public string? Description { get; init; }
    public IReadOnlyDictionary<string, string>? DescriptionTranslations { get; init; }
    /// Unknown keys round-trip losslessly.
    public JsonObject? Raw { get; init; }

    /// <summary>
    /// Returns null when there is no id, so callers can filter out invalid entries. A missing name
    /// becomes "".
    /// </summary>
    public static Label? From(JsonObject? o)
    {
        var id = Wire.Str(o, "id");
        return id is null ? null : new Label
        {
            Id = id,
            Name = Wire.Str(o, "name") ?? "",
            NameTranslations = Wire.StrMapN(o, "nameTranslations"),
            Image = Wire.Str(o, "image"),
            Category = Wire.Str(o, "category"),
            Description = Wire.Str(o, "description"),
            DescriptionTranslations = Wire.StrMapN(o, "descriptionTranslations"),
            Raw = o
        };
    }

    public JsonObject ToJson()
    {
        // Builds on the stored source object when one exists. Every known key is then either
        // overwritten or removed, so a field cleared to null also disappears from the output.
        var o = Raw is not null ? Wire.CloneObj(Raw) : [];
        o["id"] = Id;
        if (Name != "") o["name"] = Name; else o.Remove("name"); // optional on wire, omit when empty
        Set(o, "nameTranslations", NameTranslations);
        Set(o, "image", Image);
        Set(o, "category", Category);
        Set(o, "description", Description);
        Set(o, "descriptionTranslations", DescriptionTranslations);
        return o;
    }

    private static void Set(JsonObject o, string k, string? v)
    { if (v is null) o.Remove(k); else o[k] = v; }
    private static void Set(JsonObject o, string k, IReadOnlyDictionary<string, string>? v)
    { if (v is null) o.Remove(k); else o[k] = Wire.MapJson(v); }

    /// <summary>
    /// Tries the requested language first, then "en", then Name, skipping any translation that is
    /// empty. Example: for lang "de" on a seed label with no "de" entry, the "en" text is returned;
    /// a custom label with no translations returns Name.
    /// </summary>
    public string LocalizedName(string lang) =>
        NameTranslations?.GetValueOrDefault(lang) is { Length: > 0 } n ? n :
        NameTranslations?.GetValueOrDefault("en") is { Length: > 0 } en ? en : Name;
}
