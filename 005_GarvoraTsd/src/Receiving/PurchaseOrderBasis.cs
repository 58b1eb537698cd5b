using System.Text.Json.Nodes;

namespace Garvora.Tsd.Receiving;

/// <summary>Une ligne d'achat (reste = ce qu'il faudrait livrer).</summary>
public sealed record PoLine(
    string ProductId,
    string Name,
    double Ordered,
    double Received,
    double Left,
    double? PackBaseQty = null,
    string? PackLabel = null);

/// <summary>Une commande fournisseur, telle qu'exposée par le web
/// (<c>buildPurchaseOrderBasis</c>). Son périmètre est celui du fournisseur au sens
/// web (un magasin ne reçoit pas les commandes d'un autre).</summary>
public sealed record PurchaseOrderBasis(
    string Id,
    string? SupplierId,
    string SupplierName,
    string Status,
    string? CreatedAt,
    string? ExpectedAt,
    bool Overdue,
    IReadOnlyList<PoLine> Lines,
    int LinesTotal,
    int LinesLeft)
{
    /// <summary>Quantités encore à recevoir, par produit (plan de l'OP).
    /// Lignes sans reste exclues — exactement le web.</summary>
    public IReadOnlyDictionary<string, double> PlanByProduct()
    {
        var m = new OrderedQty();
        foreach (var l in Lines)
        {
            // Quantities left on several lines for the same product are added together, so lines
            // with 3 and 2 left give a plan of 5; lines with nothing left, or less than nothing,
            // add nothing.
            if (l.Left > 0) m[l.ProductId] = m.Get(l.ProductId) + l.Left;
        }
        return m;
    }

    /// <summary>Conditionnement d'achat d'un produit sur cette commande, ou null.</summary>
    public double? PackOf(string productId) =>
        Lines.FirstOrDefault(l => l.ProductId == productId)?.PackBaseQty;

    /// <summary>Autres commandes envoyées du même fournisseur (mixité multi-OP).</summary>
    public IReadOnlyList<PurchaseOrderBasis> SiblingsIn(IEnumerable<PurchaseOrderBasis> all) =>
        SupplierId is null
            ? new List<PurchaseOrderBasis>()
            : all.Where(o => o.Id != Id && o.SupplierId == SupplierId).ToList();

    /// <summary>
    /// Returns null when the order cannot be identified; missing numbers default to zero.
    /// </summary>
    public static PurchaseOrderBasis? Parse(JsonObject o)
    {
        var id = TsdJson.Str(o, "id");
        // An order without an id is dropped entirely, and the caller only adds orders that were
        // parsed.
        if (id is null) return null;
        var lines = new List<PoLine>();
        foreach (var raw in TsdJson.Arr(o, "lines") ?? new JsonArray())
        {
            if (raw is not JsonObject l) continue;
            var pid = TsdJson.Str(l, "productId");
            // A line without a productId is skipped, because the plan and pack lookups are keyed
            // by product.
            if (pid is null) continue;
            lines.Add(new PoLine(
                pid,
                TsdJson.Str(l, "name")!,
                TsdJson.Num(l, "ordered") ?? 0.0,
                TsdJson.Num(l, "received") ?? 0.0,
                TsdJson.Num(l, "left") ?? 0.0,
                TsdJson.Num(l, "packBaseQty") is { } pk && pk > 0 ? pk : null,
                TsdJson.Str(l, "packLabel")));
        }
        // Fallback counts cover only the lines kept above, so a line without a productId counts
        // toward neither total; a missing status is read as "sent".
        return new PurchaseOrderBasis(
            id,
            TsdJson.Str(o, "supplierId"),
            TsdJson.Str(o, "supplierName")!,
            TsdJson.Str(o, "status") ?? "sent",
            TsdJson.Str(o, "createdAt"),
            TsdJson.Str(o, "expectedAt"),
            TsdJson.Bool(o, "overdue") ?? false,
            lines,
            TsdJson.Int(o, "linesTotal") ?? lines.Count,
            TsdJson.Int(o, "linesLeft") ?? lines.Count(l => l.Left > 0));
    }
}

/// <summary>Assises de la réception scannée. <paramref name="InvoicePhotoAvailable"/>
/// distingue « facture interprétée vide » de « indisponible » — l'UI affiche la cause.</summary>
public sealed record ReceivingBases(
    IReadOnlyList<PurchaseOrderBasis> PurchaseOrders,
    bool InvoicePhotoAvailable,
    string? InvoicePhotoReason)
{
    public static ReceivingBases Parse(JsonObject o)
    {
        var photo = TsdJson.Obj(o, "invoicePhoto");
        var orders = new List<PurchaseOrderBasis>();
        foreach (var raw in TsdJson.Arr(o, "purchaseOrders") ?? new JsonArray())
        {
            if (PurchaseOrderBasis.Parse((raw as JsonObject)!) is { } po) orders.Add(po);
        }
        // A missing invoicePhoto object or flag reads as unavailable, and the reason is kept so
        // the UI can show why.
        return new ReceivingBases(
            orders,
            TsdJson.Bool(photo, "available") ?? false,
            TsdJson.Str(photo, "reason"));
    }
}

/// <summary>Candidat de rapprochement facture (Réception scannée, périmètre F) :
/// source nomenclature (score 1) ou lexical (score 0–0,9). Extraction pure côté patron,
/// confirmée humainement.</summary>
public sealed record InvoiceCandidate(string ProductId, double Score, double? Qty);
