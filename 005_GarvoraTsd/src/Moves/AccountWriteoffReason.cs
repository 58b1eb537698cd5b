/*
 * Maps JSON from account settings and the incoming-transfers pull into immutable records for
 * custom writeoff reasons, pallet plan lines, incoming transfers and supplier-return receipts.
 * Each Parse drops an entry that lacks a required field instead of throwing, so a returned list
 * holds only well-formed items and may be empty. IncomingTransfer reads its lines through
 * PlanLine.ParseAll and writes them back through PlanLine.ToJson.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Moves;

/// <summary>One custom writeoff reason from account settings (<c>writeoff.customReasons</c>) plus its wire <c>basis</c>.</summary>
public sealed record AccountWriteoffReason(string Id, string Name, string Base)
{
    /// <summary>The account's custom reasons, skipping malformed entries.</summary>
    public static IReadOnlyList<AccountWriteoffReason> Parse(TsdSettings? settings)
    {
        var list = new List<AccountWriteoffReason>();
        // A null settings object, or a node that is not an array, yields an empty list.
        if (settings?.Node("writeoff.customReasons") is not JsonArray arr)
        {
            return list;
        }

        foreach (var node in arr)
        {
            if (node is not JsonObject o)
            {
                continue;
            }

            // All three strings must be present; an entry missing any one is skipped, never partly
            // filled.
            if (TsdJson.Str(o, "id") is { } id && TsdJson.Str(o, "name") is { } name && TsdJson.Str(o, "base") is { } b)
            {
                list.Add(new AccountWriteoffReason(id, name, b));
            }
        }

        return list;
    }
}

/// <summary>A pallet move plan (line) — one product + qty of a confirmed pallet transfer.</summary>
public sealed record PlanLine(string ProductId, double Qty)
{
    public JsonObject ToJson() => new() { ["productId"] = ProductId, ["qty"] = TsdJson.Number(Qty) };

    public static PlanLine? Parse(JsonObject o)
    {
        // Quantity must be positive. A qty of 0 or -2 returns null, so ParseAll drops that line.
        if (TsdJson.Str(o, "productId") is not { } pid || TsdJson.Num(o, "qty") is not { } q || q <= 0)
        {
            return null;
        }

        return new PlanLine(pid, q);
    }

    /// <summary>
    /// Non-array input gives an empty list. Non-object elements and lines that Parse rejects are
    /// filtered out.
    /// </summary>
    public static IReadOnlyList<PlanLine> ParseAll(JsonNode? a) =>
        a is JsonArray arr ? arr.OfType<JsonObject>().Select(Parse).Where(p => p != null).Select(p => p!).ToList() : [];
}

/// <summary>
/// One merged pallet transfer headed to this warehouse (in transit / receiving / just received; SPC-097).
/// Parsed from the <c>pallets.transfers.incoming</c> pull; the wire field order is <c>sessionId/transferId/
/// fromWarehouseId/toWarehouseId/createdAt/postedAt/lines[productId,qty]/received{sessionId,status}</c>.
/// </summary>
public sealed record IncomingTransfer(
    string SessionId,
    string TransferId,
    string FromWarehouseId,
    string ToWarehouseId,
    string? CreatedAt,
    string? PostedAt,
    IReadOnlyList<PlanLine> Lines,
    string? ReceivedSessionId = null,
    string? ReceivedStatus = null)
{
    /// <summary>
    /// A null status means InTransit and "posted" means Received. Any other string, e.g. "draft",
    /// counts as Receiving.
    /// </summary>
    public IncomingState State => ReceivedStatus switch
    {
        null => IncomingState.InTransit,
        "posted" => IncomingState.Received,
        _ => IncomingState.Receiving,
    };

    public double TotalQty => Lines.Sum(l => l.Qty);

    /// <summary>
    /// Equality is overridden because default record equality would compare the Lines list by
    /// reference. SequenceEqual compares each PlanLine by value and in order.
    /// </summary>
    public bool Equals(IncomingTransfer? o) =>
        o != null
        && SessionId == o.SessionId
        && TransferId == o.TransferId
        && FromWarehouseId == o.FromWarehouseId
        && ToWarehouseId == o.ToWarehouseId
        && CreatedAt == o.CreatedAt
        && PostedAt == o.PostedAt
        && Lines.SequenceEqual(o.Lines)
        && ReceivedSessionId == o.ReceivedSessionId
        && ReceivedStatus == o.ReceivedStatus;

    /// <summary>
    /// The hash uses only a subset of the fields that Equals checks, so equal transfers still get
    /// equal hashes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(SessionId, TransferId, ReceivedSessionId, ReceivedStatus);

    /// <summary>
    /// "received" is null whenever ReceivedSessionId is null. A ReceivedStatus without a session id
    /// is therefore not written out.
    /// </summary>
    public JsonObject ToJson() => TsdJson.Obj(
        ("sessionId", SessionId),
        ("transferId", TransferId),
        ("fromWarehouseId", FromWarehouseId),
        ("toWarehouseId", ToWarehouseId),
        ("createdAt", CreatedAt),
        ("postedAt", PostedAt),
        ("lines", new JsonArray([.. Lines.Select(l => (JsonNode)l.ToJson())])),
        ("received", ReceivedSessionId == null ? null : TsdJson.Obj(
            ("sessionId", ReceivedSessionId),
            ("status", ReceivedStatus))));

    public static IncomingTransfer? Parse(JsonObject o)
    {
        // These four ids are required. createdAt, postedAt, lines and received are optional.
        if (TsdJson.Str(o, "sessionId") is not { } sid
            || TsdJson.Str(o, "transferId") is not { } tid
            || TsdJson.Str(o, "fromWarehouseId") is not { } f
            || TsdJson.Str(o, "toWarehouseId") is not { } t)
        {
            return null;
        }

        var rcv = TsdJson.Obj(o, "received");
        return new IncomingTransfer(
            sid,
            tid,
            f,
            t,
            TsdJson.Str(o, "createdAt"),
            TsdJson.Str(o, "postedAt"),
            PlanLine.ParseAll(o["lines"]),
            TsdJson.Str(rcv, "sessionId"),
            TsdJson.Str(rcv, "status"));
    }

    /// <summary>The <c>pallets.transfers.incoming</c> response shape <c>{ transfers: [...] }</c>.</summary>
    public static IReadOnlyList<IncomingTransfer> ParseResponse(JsonObject o) =>
        TsdJson.Arr(o, "transfers") is { } a ? a.OfType<JsonObject>().Select(Parse).Where(p => p != null)
            .Select(p => p!).ToList() : [];
}

/// <summary>A supplier, keyed by its stable external id (`disp.create.suppliers` / pallet `supplier_id`).</summary>
public sealed record SupplierRef(string Id, string Name);

/// <summary>A pallet receipt for a supplier return (storno; SPC-098).</summary>
public sealed record ReturnReceipt(string PurchaseOrderId, string Number, string SupplierId, string ReceivedAt, IReadOnlyList<PlanLine> Lines)
{
    /// <summary>
    /// Overridden so that Lines is compared element by element rather than by list reference.
    /// </summary>
    public bool Equals(ReturnReceipt? o) =>
        o != null
        && PurchaseOrderId == o.PurchaseOrderId
        && Number == o.Number
        && SupplierId == o.SupplierId
        && ReceivedAt == o.ReceivedAt
        && Lines.SequenceEqual(o.Lines);

    /// <summary>
    /// Hashes two of the compared fields, which keeps hashes consistent with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(PurchaseOrderId, SupplierId);
}
