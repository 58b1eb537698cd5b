/*
 * Holds the records for stock moves: the suppliers and receipts a return can be based on, one
 * counted row per article, and a summary of how a count differs from plan. ReturnBases round-trips
 * through JSON with ToJson and Parse. Parse drops malformed entries instead of failing.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Moves;

public sealed record ReturnBases(
    IReadOnlyList<SupplierRef> Suppliers,
    IReadOnlyList<ReturnReceipt> Receipts)
{
    /// <summary>
    /// Parse returns this shared instance for a null object.
    /// </summary>
    public static ReturnBases Empty { get; } = new(Array.Empty<SupplierRef>(), Array.Empty<ReturnReceipt>());

    /// <summary>
    /// Matches the supplier id exactly and returns a new list, which is empty when nothing matches.
    /// </summary>
    public IReadOnlyList<ReturnReceipt> ReceiptsOf(string supplierId) =>
        Receipts.Where(r => r.SupplierId == supplierId).ToList();

    /// <summary>
    /// Compares both lists element by element in order, so the same receipts in another order are
    /// not equal.
    /// </summary>
    public bool Equals(ReturnBases? o) =>
        o is not null && Suppliers.SequenceEqual(o.Suppliers) && Receipts.SequenceEqual(o.Receipts);

    /// <summary>
    /// Hashes only the two counts, which is consistent with Equals because equal lists have equal
    /// counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Suppliers.Count, Receipts.Count);

    public JsonObject ToJson() => new()
    {
        ["suppliers"] = new JsonArray(Suppliers
            .Select(s => (JsonNode)new JsonObject { ["id"] = s.Id, ["name"] = s.Name })
            .ToArray()),
        ["receipts"] = new JsonArray(Receipts
            .Select(r => (JsonNode)TsdJson.Obj(
                ("purchaseOrderId", r.PurchaseOrderId),
                ("number", r.Number),
                ("supplierId", r.SupplierId),
                ("receivedAt", r.ReceivedAt),
                ("lines", new JsonArray(r.Lines.Select(l => (JsonNode)l.ToJson()).ToArray()))))
            .ToArray()),
    };

    public static ReturnBases Parse(JsonObject? o)
    {
        if (o is null) return Empty;

        var suppliers = new List<SupplierRef>();
        foreach (var e in TsdJson.Arr(o, "suppliers") ?? new JsonArray())
        {
            var id = TsdJson.Str(e as JsonObject, "id");
            // Suppliers without an id are dropped, and a missing name falls back to the id.
            if (id != null)
                suppliers.Add(new SupplierRef(id, TsdJson.Str(e as JsonObject, "name") ?? id));
        }

        var receipts = new List<ReturnReceipt>();
        foreach (var p in TsdJson.Arr(o, "receipts") ?? new JsonArray())
        {
            // Skips non-objects and receipts missing purchaseOrderId or supplierId, while number
            // and receivedAt may stay null.
            if (p is not JsonObject g) continue;
            var purchaseOrderId = TsdJson.Str(g, "purchaseOrderId");
            if (purchaseOrderId is null) continue;
            var supplierId = TsdJson.Str(g, "supplierId");
            if (supplierId is null) continue;
            receipts.Add(new ReturnReceipt(purchaseOrderId, TsdJson.Str(g, "number"), supplierId,
                TsdJson.Str(g, "receivedAt"), PlanLine.ParseAll(g["lines"])));
        }

        return new ReturnBases(suppliers, receipts);
    }
}

public sealed record MoveRow(string Key, string ProductId, string UnknownCode, string Name,
    string Unit, double Qty, double? PlanQty, int Pending, int Rejected, string RejectCode, long LastAtMs)
{
    /// <summary>
    /// For example, Qty 8 against PlanQty 10 gives -2, and a row with no plan gives null.
    /// </summary>
    public double? Diff => PlanQty is { } p ? Qty - p : null;
}

public sealed record Discrepancy(
    IReadOnlyList<(string Name, double Qty)> Short,
    IReadOnlyList<(string Name, double Qty)> Surplus,
    IReadOnlyList<(string Code, double Qty)> Extra,
    int Matched)
{
    /// <summary>
    /// Matched is ignored here, so only the three difference lists decide cleanliness.
    /// </summary>
    public bool Clean => Short.Count == 0 && Surplus.Count == 0 && Extra.Count == 0;
}

/// Un lot connu du poste pour un article. Il n'est pas imposé : l'opérateur choisit. Sert à
/// valider un démarrage de remballage (lot + date, dictés d'abord), ou à montrer le stock tracé en
/// réception. Les absents n'interdisent rien.
public sealed record LotHint(string LotId, string ProductId, string? LotCode, string? Expiry,
    double? Qty, string? Unit, string? Urgency);
