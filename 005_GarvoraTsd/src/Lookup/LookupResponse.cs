/*
 * Turns a lookup JSON reply into a LookupResponse. Parse runs each entry of "matches" through
 * ParseMatch, which builds a ProductCard with its warehouse stock, lots and cells. It also reads
 * an optional global hint through ParseGlobal. ParseGlobalLookup reuses ParseGlobal for the
 * separate global lookup reply. Entries lacking their key fields are skipped rather than failing
 * the parse.
 */
namespace Garvora.Tsd.Lookup;

public sealed record LookupResponse(
    bool Found,
    string? ParsedClass,
    IReadOnlyList<ProductCard> Matches,
    GlobalHint? Global,
    string? GlobalRoute)
{
    public static LookupResponse Parse(System.Text.Json.Nodes.JsonObject o)
    {
        var parsed = TsdJson.Obj(o, "parsed");
        var matches = new List<ProductCard>();
        // A match without a product object or product id yields null and is left out.
        foreach (var n in TsdJson.Arr(o, "matches") ?? new System.Text.Json.Nodes.JsonArray())
            if (ParseMatch(n as System.Text.Json.Nodes.JsonObject) is { } c)
                matches.Add(c);
        // Global is set only when global.found is true, a product object exists and ParseGlobal
        // finds a name.
        var global = TsdJson.Obj(o, "global");
        var gp = TsdJson.Obj(global, "product");
        return new LookupResponse(
            TsdJson.Bool(o, "found") == true && matches.Count > 0,
            TsdJson.Str(parsed, "class"),
            matches,
            TsdJson.Bool(global, "found") == true && gp is { } ? ParseGlobal(gp) : null,
            TsdJson.Str(global, "route"));
    }

    /// <summary>Глобальный hint из его product-блока (карточка или /lookup/global).</summary>
    internal static GlobalHint? ParseGlobal(System.Text.Json.Nodes.JsonObject p)
    {
        var name = TsdJson.Str(p, "name");
        // A product block without a name gives no hint at all.
        return name is null ? null : new GlobalHint(
            name, TsdJson.Str(p, "brand"), TsdJson.Str(p, "category"), TsdJson.Str(p, "unit"),
            TsdJson.Str(p, "imageUrl"));
    }

    private static ProductCard? ParseMatch(System.Text.Json.Nodes.JsonObject? m)
    {
        var p = TsdJson.Obj(m, "product");
        if (p is null || TsdJson.Str(p, "id") is not { } id) return null;
        var stock = new List<WarehouseStock>();
        foreach (var n in TsdJson.Arr(m, "stock") ?? new System.Text.Json.Nodes.JsonArray())
            if (n is System.Text.Json.Nodes.JsonObject s && TsdJson.Str(s, "whId") is { } wh)
            {
                // Missing qty or reserved count as 0; available falls back to their difference,
                // e.g. qty 10, reserved 3 gives 7.
                var qty = TsdJson.Num(s, "qty") ?? 0;
                var res = TsdJson.Num(s, "reserved") ?? 0;
                stock.Add(new WarehouseStock(
                    wh, TsdJson.Str(s, "name"), qty, res, TsdJson.Num(s, "available") ?? qty - res,
                    TsdJson.Bool(s, "current") == true, TsdJson.Num(s, "price"), TsdJson.Str(s, "currency")));
            }
        stock = [.. stock.OrderByDescending(x => x.Current)]; // текущий склад — первым
        // Expiry strings compare ordinally, and a lot without expiry sorts as "9999", after
        // expiries that begin with a lower year.
        var lots = (TsdJson.Arr(m, "lots") ?? new System.Text.Json.Nodes.JsonArray()).OfType<System.Text.Json.Nodes.JsonObject>()
            .Select(ProductCard.LotOf).OrderBy(l => l.Expiry ?? "9999", StringComparer.Ordinal).ToList();
        var cells = new List<CellQty>();
        foreach (var n in TsdJson.Arr(m, "cells") ?? new System.Text.Json.Nodes.JsonArray())
            if (n is System.Text.Json.Nodes.JsonObject c && TsdJson.Str(c, "whId") is { } wh && TsdJson.Str(c, "code") is { } code)
                cells.Add(new CellQty(wh, code, TsdJson.Num(c, "qty")));
        // The current warehouse, else the first stock entry, else null; it supplies the fallback
        // price and the currency.
        var cur = stock.FirstOrDefault(x => x.Current) ?? stock.FirstOrDefault();
        // Name defaults to the id and unit to "pcs"; the marking flag is true whenever "marking"
        // holds an object, whatever it contains.
        return new ProductCard(
            id,
            TsdJson.Str(p, "name") ?? id,
            TsdJson.Str(p, "unit") ?? "pcs",
            TsdJson.Strings(TsdJson.Arr(p, "barcodes")),
            TsdJson.Num(p, "price") ?? cur?.Price,
            cur?.Currency,
            TsdJson.Bool(p, "weighted") == true,
            TsdJson.Bool(p, "shelfLife") == true,
            p["marking"] is System.Text.Json.Nodes.JsonObject,
            TsdJson.Bool(p, "alcohol") == true,
            stock, lots, cells);
    }
    /// <summary>Ответ GET /lookup/global: { found, product?{...} } → глобальный hint (или null).</summary>
    public static GlobalHint? ParseGlobalLookup(System.Text.Json.Nodes.JsonObject o) =>
        TsdJson.Bool(o, "found") == true && TsdJson.Obj(o, "product") is { } p ? ParseGlobal(p) : null;
}
