using System;
using System.Text.Json.Nodes;

namespace Garvora.Tsd;

/// <summary>A warehouse the operator can work in (or a display-only partner one).</summary>
public sealed record TsdWarehouse(string Id, string LocationId, string? Name = null, string? Country = null, string? Currency = null, bool Primary = false)
{
    /// <summary>Russian, where the core's Russian-labelling rules apply.</summary>
    public bool IsRu => string.Equals(Country, "RU", StringComparison.OrdinalIgnoreCase);

    public JsonObject ToJson() => TsdJson.Obj(
        ("id", Id), ("locationId", LocationId), ("name", Name), ("country", Country), ("currency", Currency), ("primary", Primary));

    public static TsdWarehouse? Parse(JsonObject o)
    {
        string? id = TsdJson.Str(o, "id");
        // A row without "id" yields null; a missing locationId falls back to the id, and country
        // and currency are upper-cased so "ru" still satisfies IsRu.
        return id is null ? null : new TsdWarehouse(id, TsdJson.Str(o, "locationId") ?? id, TsdJson.Str(o, "name"),
            TsdJson.Str(o, "country")?.ToUpperInvariant(), TsdJson.Str(o, "currency")?.ToUpperInvariant(), TsdJson.Bool(o, "primary") ?? false);
    }
}
