/*
 * Decodes a snapshot or snapshot-page body into a record of catalog buckets, products, stock rows
 * and warehouse data. Parse requires a rev string. It then walks the catalog and stock objects and
 * skips entries that do not fit. Lots, cells, settings and operations are re-serialised to JSON
 * text so callers receive them unparsed.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd;

/// A decoded /snapshot[/page] body.
public sealed record TsdSnapshotPage(
    string Rev,
    bool Full = false,
    bool More = false,
    string? GeneratedAt = null,
    TsdWarehouse? Warehouse = null,
    IReadOnlyList<int>? Buckets = null,
    IReadOnlyList<TsdProduct>? Products = null,
    bool StockFull = false,
    IReadOnlyList<TsdStockRow>? Stock = null,
    // The lots and cells members, re-emitted verbatim as JSON; null when absent.
    string? LotsJson = null,
    string? CellsJson = null,
    string SettingsJson = "{}",
    string OperationsJson = "{}")
{
    /// <summary>
    /// These accessors return an empty list in place of a null member.
    /// </summary>
    public IReadOnlyList<int> BucketList => Buckets ?? [];
    public IReadOnlyList<TsdProduct> ProductList => Products ?? [];
    public IReadOnlyList<TsdStockRow> StockList => Stock ?? [];

    /// Null when the rev is missing.
    public static TsdSnapshotPage? Parse(JsonObject o)
    {
        // Rev is kept as a string here, unlike the numeric Rev on session summaries.
        var rev = TsdJson.Str(o, "rev");
        if (rev is null)
        {
            return null;
        }
        var catalog = TsdJson.Obj(o, "catalog");
        var stock = TsdJson.Obj(o, "stock");

        var buckets = new List<int>();
        foreach (var item in TsdJson.Arr(catalog, "buckets") ?? [])
        {
            var d = TsdJson.AsDouble(item);
            // Only whole numbers become buckets: 3.0 becomes 3, while 2.5 or a non-numeric item is
            // dropped.
            if (d is { } v && v == Math.Floor(v))
            {
                buckets.Add((int)v);
            }
        }

        var products = new List<TsdProduct>();
        foreach (var item in TsdJson.Arr(catalog, "products") ?? [])
        {
            // Items that are not objects, or for which TsdProduct.Parse yields null, are left out.
            if (item is JsonObject p && TsdProduct.Parse(p) is { } tp)
            {
                products.Add(tp);
            }
        }

        var rows = new List<TsdStockRow>();
        foreach (var item in TsdJson.Arr(stock, "rows") ?? [])
        {
            // Stock rows need a string id. A missing qty becomes 0.
            if (item is JsonObject r && TsdJson.Str(r, "id") is { } id)
            {
                rows.Add(new TsdStockRow(id, TsdJson.Num(r, "qty") ?? 0, TsdJson.Str(r, "at")));
            }
        }

        // Full, More and StockFull are true only for a literal JSON true. Lots and cells keep any
        // JSON kind, while settings and operations must be objects or fall back to "{}".
        return new TsdSnapshotPage(
            Rev: rev,
            Full: TsdJson.Bool(o, "full") == true,
            More: TsdJson.Bool(o, "more") == true,
            GeneratedAt: TsdJson.Str(o, "generatedAt"),
            Warehouse: TsdWarehouse.Parse(TsdJson.Obj(o, "warehouse")),
            Buckets: buckets,
            Products: products,
            StockFull: TsdJson.Bool(stock, "full") == true,
            Stock: rows,
            LotsJson: o["lots"]?.ToJsonString(),
            CellsJson: o["cells"]?.ToJsonString(),
            SettingsJson: TsdJson.Obj(o, "settings")?.ToJsonString() ?? "{}",
            OperationsJson: TsdJson.Obj(o, "operations")?.ToJsonString() ?? "{}");
    }
}
