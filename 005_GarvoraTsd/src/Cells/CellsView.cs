/*
 * Holds one inventory state (cell layout, zone names, per-product quantities in each cell, and
 * quantities outside any cell) and answers read queries on it. Views are built from three JSON
 * shapes: the local document plus an expected stock map, a server response, or a stock-only object
 * that reuses another view's layout. WithMoves derives a new view after moves, and StockJson
 * writes the stock part in the shape FromStockJson reads back. Most readers treat quantities at or
 * below 1e-9 as absent and round results through CellsMath.Round6.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Cells;

/// <summary>
/// Rappresentazione in memoria dell'inventario. Tre sorgenti:
/// <code>FromSnapshot</code> (ricostruito dal documento locale: cells + stock annotato),
/// <code>FromServer</code> (risposta del server), <code>FromStockJson</code>
/// (solo giacenze, layout preso da una vista esistente). I nomi JSON sono camelCase.
/// <c>AtMs</c> è l'istante della versione in millisecondi.
/// </summary>
public sealed record CellsView
{
    public IReadOnlyDictionary<string, CellInfo> Cells { get;  init; } = new Dictionary<string, CellInfo>();
    public IReadOnlyDictionary<string, string> Zones { get;  init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> Placed { get;  init; } =
        new Dictionary<string, IReadOnlyDictionary<string, double>>();
    public IReadOnlyDictionary<string, double> Unplaced { get;  init; } = new Dictionary<string, double>();

    public bool IsFromServer { get;  init; }
    public long? AtMs { get;  init; }

    public bool IsEmpty => Cells.Count == 0;

    /// <summary>
    /// False both when the code is unknown and when the cell is archived.
    /// </summary>
    public bool Active(string code) => Cells.GetValueOrDefault(code) is { Archived: false } c && c is not null;
    public double InCell(string productId, string code)
    {
        var m = Placed.GetValueOrDefault(productId);
        // Returns 0 when the product or the cell is missing; a negative stored value comes back
        // unchanged.
        return m is null ? 0 : m.GetValueOrDefault(code, 0);
    }
    /// <summary>
    /// Negative leftovers, which WithMoves can produce, are clamped to zero here.
    /// </summary>
    public double UnplacedOf(string productId) => Math.Max(0, Unplaced.GetValueOrDefault(productId, 0));

    /// <summary>
    /// Entries at or below 1e-9, negatives included, are dropped; the largest quantity comes first
    /// and ties follow the route comparer built from this view's cells.
    /// </summary>
    public IReadOnlyList<CellQty> CellsOf(string productId) =>
        (Placed.GetValueOrDefault(productId) ?? new Dictionary<string, double>())
        .Where(e => e.Value > 1e-9)
        .Select(e => new CellQty(e.Key, CellsMath.Round6(e.Value)))
        .OrderByDescending(c => c.Qty).ThenBy(c => c.Code, CellRoute.Comparer(Cells))
        .ToList();

    public IReadOnlyList<ProductQty> ItemsIn(string code)
    {
        var list = new List<ProductQty>();
        // Scans every product, so the cost grows with the number of products rather than the
        // number of cells.
        foreach (var (pid, m) in Placed)
            if (m.TryGetValue(code, out var q) && q > 1e-9)
                list.Add(new ProductQty(pid, CellsMath.Round6(q)));
        return list.OrderByDescending(p => p.Qty).ThenBy(p => p.ProductId, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Each product's value is clamped before summing, e.g. A=3 and B=-1 in the same cell gives 3,
    /// not 2.
    /// </summary>
    public double Occupancy(string code) =>
        CellsMath.Round6(Placed.Values.Sum(m => Math.Max(0, m.GetValueOrDefault(code, 0))));

    /// <summary>
    /// Archived cells are left out, and the rest follow the same route order used by CellsOf.
    /// </summary>
    public IReadOnlyList<CellInfo> Route() =>
        Cells.Values.Where(c => !c.Archived).OrderBy(c => c.Code, CellRoute.Comparer(Cells)).ToList();

    public IReadOnlyList<ProductQty> UnplacedList() =>
        Unplaced.Where(e => e.Value > 1e-9)
            .Select(e => new ProductQty(e.Key, CellsMath.Round6(e.Value)))
            .OrderByDescending(p => p.Qty).ThenBy(p => p.ProductId, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Applica un insieme di spostamenti a questa vista. Non modifica la vista, ne restituisce una nuova.
    /// </summary>
    public CellsView WithMoves(IReadOnlyList<CellMove> moves)
    {
        // An empty list returns this same instance rather than a copy.
        if (moves.Count == 0) return this;
        // Each inner dictionary is copied, so writes below never reach the dictionaries this view
        // exposes.
        var p = Placed.ToDictionary(e => e.Key, e => (Dictionary<string, double>)new Dictionary<string, double>(e.Value));
        var u = new Dictionary<string, double>(Unplaced);
        // Example: moving 2 of P from A1 to an empty To lowers Placed[P][A1] by 2 and raises
        // Unplaced[P] by 2. Results may reach zero or go negative and stay in the maps; readers
        // filter them.
        foreach (var m in moves)
        {
            // Ogni fase nasce da un articolo che era in qualche cella, o in giacenza libera:
            // mancando From, quella sottrazione va alla giacenza libera.
            if (m.From.Length == 0) u[m.ProductId] = CellsMath.Round6(u.GetValueOrDefault(m.ProductId) - m.Qty);
            else Bin(p, m.ProductId)[m.From] = CellsMath.Round6(Bin(p, m.ProductId).GetValueOrDefault(m.From) - m.Qty);
            // Ogni fase arriva in una cella o torna in giacenza libera.
            if (m.To.Length == 0) u[m.ProductId] = CellsMath.Round6(u.GetValueOrDefault(m.ProductId) + m.Qty);
            else Bin(p, m.ProductId)[m.To] = CellsMath.Round6(Bin(p, m.ProductId).GetValueOrDefault(m.To) + m.Qty);
        }
        // Cells, Zones, IsFromServer and AtMs are carried over unchanged by the with-expression.
        return this with { Placed = Freeze(p), Unplaced = u };
    }

    private static Dictionary<string, double> Bin(Dictionary<string, Dictionary<string, double>> p, string pid)
    {
        // Creates the product's inner map on first use and returns the stored instance, so
        // callers' writes land in p.
        if (!p.TryGetValue(pid, out var b)) p[pid] = b = new Dictionary<string, double>();
        return b;
    }
    /// <summary>
    /// Only the outer dictionary is new; the inner maps are the same objects, exposed through the
    /// read-only interface.
    /// </summary>
    private static Dictionary<string, IReadOnlyDictionary<string, double>> Freeze(
        Dictionary<string, Dictionary<string, double>> p) => p.ToDictionary(e => e.Key, e => (IReadOnlyDictionary<string, double>)e.Value);

    /// <summary>Forma JSON delle giacenze: <c>placed</c>, <c>unplaced</c> e <c>atMs</c>.</summary>
    public JsonObject StockJson()
    {
        var placed = new JsonObject();
        foreach (var (pid, m) in Placed)
        {
            var row = new JsonObject();
            foreach (var (code, q) in m)
                if (Math.Abs(q) > 1e-9) row[code] = q;
            // Products with no remaining cell quantity are omitted entirely.
            if (row.Count > 0) placed[pid] = row;
        }
        var unp = new JsonObject();
        foreach (var (pid, q) in Unplaced) if (q > 1e-9) unp[pid] = q;
        // A null AtMs is written as 0; FromStockJson maps non-positive values back to null.
        return new JsonObject { ["placed"] = placed, ["unplaced"] = unp, ["atMs"] = AtMs ?? 0 };
    }

    /// <summary>
    /// Ricostruzione dal documento locale. <paramref name="cellsJson"/> contiene <c>cells</c>,
    /// <c>zones</c> e <c>stock</c> e può mancare; <paramref name="stock"/> è l'atteso <c>productId→qty</c>.
    /// </summary>
    public static CellsView FromSnapshot(string? cellsJson, IReadOnlyDictionary<string, double> stock, long? atMs = null)
    {
        // With no parsed document, everything positive in stock counts as unplaced and there are
        // no cells or zones.
        var doc = TsdJson.ParseObject(cellsJson);
        if (doc is null)
            return new CellsView
            {
                Unplaced = stock.Where(e => e.Value > 1e-9).ToDictionary(e => e.Key, e => e.Value),
                AtMs = atMs,
            };
        var placed = new Dictionary<string, Dictionary<string, double>>();
        // Rows that are not objects, lack productId or code, or have no numeric qty are skipped; a
        // repeated product and code pair keeps the last row.
        foreach (var row in TsdJson.Arr(doc, "stock") ?? [])
        {
            if (row is not JsonObject ro) continue;
            var pid = TsdJson.Str(ro, "productId"); var code = TsdJson.Str(ro, "code");
            if (pid is null || code is null) continue;
            if (TsdJson.Num(ro, "qty") is { } q) Bin(placed, pid)[code] = q;
        }
        return new CellsView
        {
            Cells = Layout(doc),
            Zones = ZonesOf(doc),
            Placed = Freeze(placed),
            Unplaced = UnplacedOf(stock, placed),
            AtMs = atMs,
        };
    }

    /// <summary>
    /// Forma del server: <c>{doc{cells, zones}, products{pid: [{code, qty}]}, unplaced{pid: qty}}</c>.
    /// Senza <c>doc</c> celle e zone restano vuote.
    /// </summary>
    public static CellsView FromServer(JsonObject o, long? atMs = null)
    {
        var doc = TsdJson.Obj(o, "doc");
        var placed = new Dictionary<string, Dictionary<string, double>>();
        // Each product maps to an array of rows; non-array values and rows without a code are
        // skipped, and a missing qty becomes 0.
        foreach (var (pid, v) in TsdJson.Obj(o, "products") ?? new JsonObject())
            foreach (var row in v as JsonArray ?? [])
                if (row is JsonObject r && TsdJson.Str(r, "code") is { } c)
                    Bin(placed, pid)[c] = TsdJson.Num(r, "qty") ?? 0;
        var unp = new Dictionary<string, double>();
        foreach (var (pid, v) in TsdJson.Obj(o, "unplaced") ?? new JsonObject())
            if (TsdJson.AsDouble(v) is { } q) unp[pid] = q;
        return new CellsView
        {
            Cells = doc is null ? new() : Layout(doc),
            Zones = doc is null ? new() : ZonesOf(doc),
            Placed = Freeze(placed),
            Unplaced = unp,
            IsFromServer = true,
            AtMs = atMs,
        };
    }

    /// <summary>
    /// Un JSON di sole giacenze (la forma di <see cref="StockJson"/>); il layout resta quello di
    /// <paramref name="layoutFrom"/>, e l'<c>atMs</c> dello stock sovrascrive (se positivo).
    /// </summary>
    public static CellsView? FromStockJson(JsonObject o, CellsView layoutFrom)
    {
        // Null input yields null instead of a view.
        if (o is null) return null;
        var placed = new Dictionary<string, IReadOnlyDictionary<string, double>>();
        foreach (var (pid, v) in TsdJson.Obj(o, "placed") ?? new JsonObject())
        {
            var m = new Dictionary<string, double>();
            foreach (var (code, q) in v as JsonObject ?? new JsonObject())
                if (TsdJson.AsDouble(q) is { } d1) m[code] = d1;
            // A product is kept even when none of its cell values parsed, leaving an empty map.
            placed[pid] = m;
        }
        var unp = new Dictionary<string, double>();
        foreach (var (pid, v) in TsdJson.Obj(o, "unplaced") ?? new JsonObject())
            if (TsdJson.AsDouble(v) is { } d2) unp[pid] = d2;
        // A fractional atMs is truncated toward zero by the cast.
        long? ms = TsdJson.Num(o, "atMs") is { } m2 ? (long)m2 : null;
        // Layout, zones and IsFromServer all come from layoutFrom, so a server-derived layout
        // keeps IsFromServer true.
        var r = layoutFrom with { Placed = placed, Unplaced = unp };
        return r with { AtMs = ms is > 0 ? ms : null };
    }

    private static Dictionary<string, double> UnplacedOf(
        IReadOnlyDictionary<string, double> stock, Dictionary<string, Dictionary<string, double>> placed)
    {
        var u = new Dictionary<string, double>();
        foreach (var (pid, q) in stock)
        {
            // Example: stock P=10 with A1=4 and B2=3 leaves 3 unplaced; placing 12 gives -2, so P
            // is omitted. Products placed but absent from stock get no entry.
            var n = CellsMath.Round6(q - (placed.TryGetValue(pid, out var m) ? m.Values.Sum() : 0));
            if (n > 1e-9) u[pid] = n;
        }
        return u;
    }

    private static Dictionary<string, CellInfo> Layout(JsonObject o)
    {
        var d = new Dictionary<string, CellInfo>(StringComparer.Ordinal);
        foreach (var v in TsdJson.Arr(o, "cells") ?? [])
            if (CellInfo.Parse(v as JsonObject) is { } c) d[c.Code] = c;
        return d;
    }
    private static Dictionary<string, string> ZonesOf(JsonObject o)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var v in TsdJson.Arr(o, "zones") ?? [])
            if (v is JsonObject z && TsdJson.Str(z, "code") is { } c)
                d[c] = TsdJson.Str(z, "name") ?? c;
        return d;
    }
}
