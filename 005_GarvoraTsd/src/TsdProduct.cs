using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Tsd;

/// <summary>
/// One product row as the terminal sees it: id, bucket, name, unit and barcodes, plus the extras the
/// registers price on and the marking/expiry flags. The raw <see cref="Json"/> is kept verbatim.
/// </summary>
public sealed record TsdProduct(string Id, int Bucket, string Name, string Unit,
    IReadOnlyList<string> Barcodes, string? Plu = null, double? PackSize = null,
    bool Weighted = false, bool ShelfLife = false, bool Marking = false, double? Price = null, string Json = "")
{
    public static TsdProduct? Parse(JsonObject o)
    {
        // A row without an id cannot be keyed and is skipped by returning null.
        string? id = TsdJson.Str(o, "id");
        if (id is null) return null;
        // Missing b defaults to bucket 0, name to the id, unit to "pcs"; Marking is true only when
        // "marking" is an object, not merely present.
        return new TsdProduct(id, TsdJson.Int(o, "b") ?? 0, TsdJson.Str(o, "name") ?? id, TsdJson.Str(o, "unit") ?? "pcs",
            TsdJson.Strings(TsdJson.Arr(o, "barcodes")), TsdJson.Str(o, "plu"), TsdJson.Num(o, "packSize"),
            TsdJson.Bool(o, "weighted") ?? false, TsdJson.Bool(o, "shelfLife") ?? false, o["marking"] is JsonObject,
            TsdJson.Num(o, "price"), o.ToJsonString());
    }

    /// <summary>
    /// The row as a JSON object — the Json retained verbatim when present, else rebuilt from the typed fields.
    /// </summary>
    public JsonObject ToJsonObject() =>
        TsdJson.ParseObject(Json)
        ?? TsdJson.Obj(("id", Id), ("b", Bucket), ("name", Name), ("unit", Unit),
            ("barcodes", new JsonArray(Barcodes.Select(b => (JsonNode)b).ToArray())),
            ("plu", Plu), ("packSize", PackSize),
            ("weighted", Weighted ? (JsonNode)true : null), ("shelfLife", ShelfLife ? (JsonNode)true : null),
            ("price", Price));

    /// <summary>Value equality with barcodes compared by content.</summary>
    public bool Equals(TsdProduct? other) =>
        other is not null && Id == other.Id && Bucket == other.Bucket && Name == other.Name && Unit == other.Unit
        && Barcodes.SequenceEqual(other.Barcodes) && Plu == other.Plu && PackSize == other.PackSize
        && Weighted == other.Weighted && ShelfLife == other.ShelfLife && Marking == other.Marking
        && Price == other.Price && Json == other.Json;

    /// <summary>
    /// Barcodes are left out of the hash, which stays consistent with Equals because equal rows
    /// always share these fields.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Bucket, Name, Unit, Plu, Json);
}
