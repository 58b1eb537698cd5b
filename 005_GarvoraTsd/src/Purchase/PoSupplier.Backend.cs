/*
 * Calls the server's po endpoints for one warehouse. Each request starts from a base body that
 * holds the owner id and the warehouse id. SuppliersAsync posts to po/bases and maps the suppliers
 * array. SendAsync posts the draft to po/send and sends its op-id as the Idempotency-Key header,
 * so a replayed frozen draft arrives as the same operation.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Purchase;

/// <summary>The server's result of a PO: filed (+ the mail) or kept as a draft.</summary>
public sealed record PoSendResult(string OrderId, string OrderNo, string Status, bool Emailed, string? Reason);

/// <summary>Backend over the server's po endpoints.</summary>
public sealed class PurchaseApiBackend(TsdApi api, string warehouseId) : IPurchaseBackend
{
    private async Task<JsonObject> BaseAsync()
        => new() { ["userId"] = await api.OwnerIdAsync().ConfigureAwait(false), ["warehouseId"] = warehouseId };

    public async Task<TsdApiResult<IReadOnlyList<PoSupplier>>> SuppliersAsync()
        => await api.PostJsonAsync<IReadOnlyList<PoSupplier>>("po/bases", await BaseAsync().ConfigureAwait(false),
            ParseSuppliers).ConfigureAwait(false);

    public async Task<TsdApiResult<PoSendResult>> SendAsync(PoDraft draft, bool send)
        => await api.PostJsonAsync<PoSendResult>("po/send", SendBody(await BaseAsync().ConfigureAwait(false), draft, send),
            ParseSend, new Dictionary<string, string> { ["Idempotency-Key"] = draft.OpId }).ConfigureAwait(false);

    public static JsonObject SendBody(JsonObject @base, PoDraft draft, bool send)
    {
        // The base is cloned so the caller's object is left unchanged.
        var body = (JsonObject)@base.DeepClone();
        body["opId"] = draft.OpId;
        // A null supplier is sent as an empty string.
        body["supplierId"] = draft.SupplierId ?? "";
        body["lines"] = new JsonArray(draft.Lines.Select(l => (JsonNode)new JsonObject
        {
            ["productId"] = l.ProductId, ["qty"] = l.Qty,
        }).ToArray());
        // A blank note is left out, and any other note is sent trimmed.
        if (!string.IsNullOrWhiteSpace(draft.Note)) body["note"] = draft.Note.Trim();
        body["send"] = send;
        return body;
    }

    /// <summary>
    /// Suppliers without an id are skipped, a missing name falls back to the id, and a missing auto
    /// flag counts as false.
    /// </summary>
    public static IReadOnlyList<PoSupplier> ParseSuppliers(JsonObject o) => (TsdJson.Arr(o, "suppliers") ?? new JsonArray())
        .OfType<JsonObject>()
        .Where(s => TsdJson.Str(s, "id") is not null)
        .Select(s => new PoSupplier(TsdJson.Str(s, "id")!, TsdJson.Str(s, "name") ?? TsdJson.Str(s, "id")!,
            TsdJson.Str(s, "channel"), TsdJson.Bool(s, "auto") ?? false))
        .ToList();

    public static PoSendResult ParseSend(JsonObject o)
    {
        // A response without an order object or an order id throws InvalidOperationException.
        // Otherwise a missing orderNo becomes empty, status becomes "draft" and emailed becomes
        // false.
        var order = o["order"] as JsonObject ?? throw new InvalidOperationException("no order");
        return new PoSendResult(TsdJson.Str(order, "id") ?? throw new InvalidOperationException("no id"),
            TsdJson.Str(order, "orderNo") ?? "", TsdJson.Str(order, "status") ?? "draft",
            TsdJson.Bool(o, "emailed") ?? false, TsdJson.Str(o, "reason"));
    }
}
