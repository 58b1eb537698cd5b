using System.Text.Json.Nodes;

namespace Garvora.Tsd.Lookup;

/// <summary>Card's stock in one storage cell.</summary>
public sealed record CellQty(string WhId, string Code, double? Qty);

/// <summary>The card of one product for the search screen.</summary>
public sealed record ProductCard(string Id, string Name, string Unit, IReadOnlyList<string> Barcodes,
    double? Price, string Currency, bool Weighted, bool ShelfLife, bool Marking, bool Alcohol,
    IReadOnlyList<WarehouseStock> Stock, IReadOnlyList<LotInfo> Lots, IReadOnlyList<CellQty> Cells,
    long? OfflineAtMs = null)
{
    /// <summary>Snapshot line → card: available and reserved come in one amount.</summary>
    public static ProductCard FromSnapshot(TsdProduct p, string whId, string whName, string currency,
        double? qty, string lotsJson, long syncedAtMs)
    {
        JsonObject o = TsdJson.ParseObject(p.Json);
        // A missing quantity shows as zero stock, and the same amount fills both total and
        // available because the snapshot keeps no reserve.
        double v = qty ?? 0;
        return new ProductCard(p.Id, p.Name, p.Unit, p.Barcodes, p.Price, currency,
            p.Weighted, p.ShelfLife, p.Marking, TsdJson.Bool(o, "alcohol") ?? false,
            [new WarehouseStock(whId, whName, v, 0, v, true, p.Price, currency)],
            [.. ParseLots(lotsJson).Where(x => x.Id == p.Id).Select(x => x.Lot)], [], syncedAtMs);
    }

    /// <summary>
    /// Entries that are not objects or lack "productId" are skipped; the caller filters the rest by
    /// product.
    /// </summary>
    internal static List<(string Id, LotInfo Lot)> ParseLots(string? text)
    {
        var r = new List<(string, LotInfo)>();
        // Unparseable or missing text counts as an empty array, so a bad snapshot gives no lots
        // instead of throwing.
        JsonArray? a = TsdJson.ParseArray(text) ?? [];
        foreach (JsonNode? e in a)
            if (e is JsonObject o && TsdJson.Str(o, "productId") is { } id) r.Add((id, LotOf(o)));
        return r;
    }

    /// <summary>
    /// An explicit "expiryDate" wins; only when it is absent is the date taken from the first ten
    /// characters of "expiresAt".
    /// </summary>
    internal static LotInfo LotOf(JsonObject o) => new(TsdJson.Str(o, "whId"), TsdJson.Str(o, "lotCode"),
        TsdJson.Str(o, "expiryDate") ?? Take(TsdJson.Str(o, "expiresAt"), 10), TsdJson.Num(o, "qty"), TsdJson.Str(o, "unit"));

    /// <summary>
    /// Cuts to at most n characters; shorter strings and null pass through unchanged, so
    /// "2025-03-01T00:00:00Z" with n = 10 keeps only the leading date.
    /// </summary>
    static string? Take(string? s, int n) => s is null ? null : s.Length > n ? s[..n] : s;
}

/// <summary>Normalized public classifier card, used only as a prefill for a new product.</summary>
public sealed record GlobalHint(string Name, string? Brand = null, string? Category = null,
    string? Unit = null, string? ImageUrl = null)
{
    /// <summary>Title that does not stutter the brand.</summary>
    public string Title => string.IsNullOrWhiteSpace(Brand) || Name.Contains(Brand, StringComparison.OrdinalIgnoreCase)
        ? Name : $"{Brand} {Name}";
}
