/*
 * Converts a menu between a JSON object and an immutable record. From reads the known keys and
 * keeps the whole source object as Raw. ToJson starts from Raw, passed through Wire.CloneObj, so
 * keys the record does not model stay in the output, then writes each known field over it.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Data;


namespace Garvora.Business.Menu;

public sealed record CustomMenu
{
    public required string Id { get; init; }
    public string Name { get; init; } = "";
    public IReadOnlyDictionary<string, string>? NameTranslations { get; init; }
    public string? NameLanguage { get; init; }
    public IReadOnlyList<string> ItemIds { get; init; } = [];
    public int? SortOrder { get; init; }
    public bool? IncludeInMarket { get; init; }
    public JsonObject? Raw { get; init; }

    /// <summary>
    /// Returns null when Wire.Str yields no "id"; a missing name becomes an empty string.
    /// </summary>
    public static CustomMenu? From(JsonObject o)
    {
        var id = Wire.Str(o, "id");
        if (id is null) return null;
        return new CustomMenu
        {
            Id = id,
            Name = Wire.Str(o, "name") ?? "",
            NameTranslations = Wire.StrMapN(o, "nameTranslations"),
            NameLanguage = Wire.Str(o, "nameLanguage"),
            ItemIds = Wire.StrList(o, "itemIds"),
            SortOrder = Wire.Int(o, "sortOrder"),
            IncludeInMarket = Wire.BoolN(o, "includeInMarket"),
            Raw = o,
        };
    }

    public JsonObject ToJson()
    {
        var o = Raw is null ? new JsonObject() : Wire.CloneObj(Raw);
        o["id"] = Id;
        o["name"] = Name;
        // A null optional field removes its key rather than writing JSON null, so a null SortOrder
        // drops any "sortOrder" Raw carried.
        if (NameTranslations is not null) o["nameTranslations"] = Wire.MapJson(NameTranslations);
        else o.Remove("nameTranslations");
        if (NameLanguage is not null) o["nameLanguage"] = NameLanguage;
        else o.Remove("nameLanguage");
        // itemIds is written on every call, even when the list is empty.
        o["itemIds"] = Wire.StrArr(ItemIds);
        if (SortOrder is int so) o["sortOrder"] = so;
        else o.Remove("sortOrder");
        if (IncludeInMarket is bool im) o["includeInMarket"] = im;
        else o.Remove("includeInMarket");
        return o;
    }
}
