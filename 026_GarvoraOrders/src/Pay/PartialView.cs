using System.Text.Json;
using Garvora.Core.Json;
using Garvora.Core.Models;

namespace Garvora.Orders.Pay;

// The staff rendering read model of a logged payment leg (`payments.orderPartials()`). A partial is one tendered portion
// of the bill: it carries value parity (method, amount, tip, the tip that arrived inside the amount, the cashier's shift and
// its item-level settlement refs) and NO fiscal/receipt identity — the receipt belongs to the ORDER's aggregate, never to a
// leg. LENIENT like the badge count — any element missing a shape or a valid id is skipped; anything but an array is the
// empty list (a stale registry must render nothing, never crash). `method` is PassThrough (an operator keys whatever the
// payment gateway does); the optional fields go through `WireModel.UnknownFields`, read via the legacy dialect's vocabulary
// (these keys are NOT typed openapi members).
public sealed record PartialView(
    string Id,
    string Method,
    double AmountMinor,
    double? TipMinor,
    double? TipIncludedMinor,
    string? ShiftId,
    // What it SETTLED (`order.lines[].id` + qty consumed by THIS leg, exactly what was deducted): the ride-along of a
    // partial-ITEMS payment (pay the entrees now, the rest later). Absent/empty for a whole-order leg.
    IReadOnlyList<(string LineId, double Qty)> ItemRefs)
{
    /// <summary>An online leg that registered a receipt of its own at the till.</summary>
    public bool OwnReceipt { get; init; }

    // `partial` is a `WireModel`: its UNKNOWN fields live in `UnknownFields`, not as `UnknownProperties`.
    public static PartialView Of(OrderPartialPayment p)
    {
        // Each settled line is kept in the order it appears on the wire, and duplicates are not
        // merged, so a line that shows up twice is listed twice.
        var refs = new List<(string, double)>();
        // A missing key, or any value that is not a JSON array, leaves the list empty, which is
        // also the shape of a whole-order leg.
        if (p.UnknownFields != null &&
            p.UnknownFields.TryGetValue("itemRefs", out var refsEl) && refsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in refsEl.EnumerateArray())
            {
                // Entries that are not objects or that lack a string lineId are dropped one by
                // one, so a single bad entry never drops the rest.
                if (r.ValueKind != JsonValueKind.Object) continue;
                if (!r.TryGetProperty("lineId", out var id) || id.ValueKind != JsonValueKind.String) continue;
                // A missing or non-numeric qty is still kept, with a qty of 0, as long as the line
                // id is valid. For example {"lineId":"a"} gives ("a", 0).
                var qty = r.TryGetProperty("qty", out var q) && q.ValueKind == JsonValueKind.Number ? q.GetDouble() : 0;
                refs.Add((id.GetString()!, qty));
            }
        }
        // The tip and id come from typed members, while the included tip and the shift come only
        // from unknown fields and are null when absent.
        return new PartialView(
            p.Id, p.Method, p.AmountMinor, p.TipMinor,
            UnknownDouble("tipIncludedMinor"), UnknownString("shiftId"),
            refs);

        // An unknown-fields number, absent/non-number → null (the LENIENT read).
        double? UnknownDouble(string key)
            => p.UnknownFields != null && p.UnknownFields.TryGetValue(key, out var v)
               && v.ValueKind == JsonValueKind.Number
                ? v.GetDouble()
                : null;

        // An unknown-fields string, absent/non-string → null.
        string? UnknownString(string key)
            => p.UnknownFields != null && p.UnknownFields.TryGetValue(key, out var v)
               && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;
    }
}
