using System.Text.Json.Nodes;
using Garvora.Pos.Money.Advance;

namespace Garvora.Pos.Money.Layaway;

/// <summary>Idempotent marking of consumed advances.</summary>
public static class PosLayawayRefunds
{
    /// <summary>Marks matched advances as refunded, keeping the order of <paramref name="raw"/>.</summary>
    public static JsonArray MarkRefunded(JsonArray raw,
        IEnumerable<(PosAdvanceEntry Advance, string RefundedBy)> done)
    {
        // Works on a deep copy, so the caller's array is never modified.
        var o = (JsonArray)raw.DeepClone();
        var todo = done.ToList();
        foreach (JsonObject x in o.OfType<JsonObject>())
        {
            // Entries that already carry a refund id are skipped, so repeat calls never overwrite
            // an earlier marker.
            if (x["refundedBy"] is JsonValue rb
                && rb.TryGetValue<string>(out string? r) && !string.IsNullOrWhiteSpace(r))
                continue;
            // Each done pair marks at most one entry, so two identical advances need two pairs.
            int idx = todo.FindIndex(p => Same(x, p.Advance));
            if (idx >= 0)
            {
                x["refundedBy"] = todo[idx].RefundedBy;
                todo.RemoveAt(idx);
            }
        }
        return o;
    }

    private static bool Same(JsonObject o, PosAdvanceEntry a)
    {
        string? Field(string k)
        {
            string? v = o[k] is JsonValue j && j.TryGetValue<string>(out string? s) ? s : null;
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }
        // When both sides have an operation id, it alone decides, even on a mismatch. Receipt id
        // is compared only when one of them lacks an operation id.
        if (Field("opId") is { } op && a.OpId is { } aop) return op == aop;
        if (Field("receiptId") is { } rid && a.ReceiptId is { } arid) return rid == arid;
        // Entries without an operation or receipt id match by payment time and amount.
        return Field("paidAt") == a.PaidAt && o["amount"] is JsonValue av
               && av.TryGetValue<double>(out double d) && Math.Abs(d - a.Amount) < 0.005;
    }
}

/// <summary>Layaway stock hold wire chain.</summary>
/// <remarks>The server/table field keys are not to be renamed.</remarks>
public static class LayawayHoldWire
{
    public const string Route = "/admin/inventory/layaway-hold";

    /// <summary>
    /// Outcome of the response. reserved -> held; tracked but not reserved -> short;
    /// neither -> untracked. Null response → network/4xx → failed.
    /// </summary>
    public static string Outcome(JsonObject? res)
    {
        if (res == null) return LayawayHold.Failed;
        // Reserved wins over tracked; missing or non-boolean flags count as false.
        return res["reserved"] is JsonValue r && r.TryGetValue<bool>(out bool rb) && rb
               ? LayawayHold.Held
               : res["tracked"] is JsonValue t && t.TryGetValue<bool>(out bool tb) && tb
                   ? LayawayHold.Short : LayawayHold.Untracked;
    }

    public static JsonObject HoldBody(string ownerId, string locationId, string orderId,
        IReadOnlyList<LayawayHoldItem> items, string until) => new()
    {
        ["userId"] = ownerId,
        ["locationId"] = locationId,
        ["orderId"] = orderId,
        ["action"] = "hold",
        ["items"] = new JsonArray(items.Select(i => (JsonNode)i.Json()).ToArray()),
        ["until"] = until,
    };

    public static JsonObject FinishBody(string ownerId, string locationId, string orderId,
        string action) => new()
    {
        ["userId"] = ownerId,
        ["locationId"] = locationId,
        ["orderId"] = orderId,
        ["action"] = action,
    };
}
