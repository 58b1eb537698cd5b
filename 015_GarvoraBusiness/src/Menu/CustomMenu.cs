using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Garvora.Business.Menu;

/// A menu the owner curates: a NAME plus the set of menu items it collects, referenced by id.
public sealed record CustomMenu
{
    public required string Id { get; init; }
    public string Name { get; init; } = "";
    public IReadOnlyDictionary<string, string>? NameTranslations { get; init; }
    public string? NameLanguage { get; init; }
    public IReadOnlyList<string> ItemIds { get; init; } = Array.Empty<string>();
    public int? SortOrder { get; init; }
    public bool? IncludeInMarket { get; init; }

    /// The verbatim object as read off the wire, so a later save round-trips the fields this record
    /// does not model. Null on a record built in code rather than read off the wire.
    public JsonObject? Raw { get; init; }

    /// One menu off the wire object, or null when it has no id. A missing field degrades to its
    /// default and the rest still reads.
    public static CustomMenu? From(JsonObject o)
    {
        var id = Data.Wire.Str(o, "id");
        if (id is null) return null;
        return new CustomMenu
        {
            Id = id,
            Name = Data.Wire.Str(o, "name") ?? "",
            NameTranslations = Data.Wire.StrMapN(o, "nameTranslations"),
            NameLanguage = Data.Wire.Str(o, "nameLanguage"),
            ItemIds = Data.Wire.StrList(o, "itemIds"),
            SortOrder = Data.Wire.Int(o, "sortOrder"),
            IncludeInMarket = Data.Wire.BoolN(o, "includeInMarket"),
            Raw = o,
        };
    }

    /// The object to save back: the stored one with this record's fields laid over it. Clone first
    /// (never mutate Raw) and drop absent optionals rather than writing nulls.
    public JsonObject ToJson()
    {
        // Because the clone keeps every stored key, each optional below needs the explicit Remove
        // branch too; without it a field set to null in code would keep its old stored value.
        var o = Raw is null ? new JsonObject() : Data.Wire.CloneObj(Raw);
        // Id and name are always laid over the stored object, so a stored value for either is
        // always replaced.
        o["id"] = Id;
        o["name"] = Name;
        if (NameTranslations is not null) o["nameTranslations"] = Data.Wire.MapJson(NameTranslations);
        else o.Remove("nameTranslations");
        if (NameLanguage is not null) o["nameLanguage"] = NameLanguage;
        else o.Remove("nameLanguage");
        // Always written, even when empty, so an emptied list overwrites the stored ids instead of
        // leaving them in place.
        o["itemIds"] = Data.Wire.StrArr(ItemIds);
        if (SortOrder is { } sortOrder) o["sortOrder"] = sortOrder;
        else o.Remove("sortOrder");
        if (IncludeInMarket is { } includeInMarket) o["includeInMarket"] = includeInMarket;
        else o.Remove("includeInMarket");
        return o;
    }
}
