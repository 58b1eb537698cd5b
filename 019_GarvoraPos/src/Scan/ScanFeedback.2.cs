using Garvora.Orders.Logic;

namespace Garvora.Pos.Scan;

/// <summary>The operator-facing message for a scan <paramref name="outcome"/>, in a shape a toast
/// can show and a test can read. <paramref name="nameOf"/> is the caller's name policy.
/// <c>Ignored</c> carries no message of its own beyond the locked-ticket notice.</summary>
public sealed record ScanFeedback(string Text, ScanTone Tone, bool Added)
{
    /// <summary>The barcode of a <c>NotFound</c> outcome, else null — so a host can offer a
    /// catalogue find-or-create against the unknown barcode it just displayed.
    /// Carried per event, never read back out of
    /// <c>ScanService.Last</c>, whose TTL can expire between the scan and the operator's tap.</summary>
    public string? NotFoundCode { get; init; }

    public static ScanFeedback Of(ScanOutcome outcome, PosText text, Func<ScanProduct, string> nameOf)
    {
        string Named(string key, string en, ScanProduct p) =>
            text[key, en].Replace("{name}", nameOf(p), StringComparison.Ordinal);

        string Coded(string key, string en, string code) =>
            text[key, en].Replace("{code}", code, StringComparison.Ordinal);

        ScanFeedback Err(string s) => new(s, ScanTone.Error, Added: false);

        return outcome switch
        {
            ScanOutcome.Ignored => Err(text["PosScanTicketClosed", "The ticket is closed — the scan was ignored"]),
            ScanOutcome.AddOrMergeLine m => new(Named("PosScanAdded", "{name} added", m.Product), ScanTone.Ok, Added: true),
            ScanOutcome.AddMarkedLine m => new(Named("PosScanAddedMarked", "{name} added (marked unit)", m.Product), ScanTone.Ok, Added: true),
            ScanOutcome.AddWeighedLine w => new(Named("PosScanAddedWeighed", "{name} added ({qty})", w.Product)
                .Replace("{qty}", QtyFormat.FormatLineQty(w.QuantityKg, trimTrailingZeros: true), StringComparison.Ordinal), ScanTone.Ok, Added: true),
            ScanOutcome.AddEgaisLine e => new(Named("PosEgaisScanMark", "{name} — scan the excise stamp (PDF417)", e.Product), ScanTone.Ok, Added: true),
            ScanOutcome.EgaisMarkScanned => Err(text["PosEgaisMarkNoTarget", "Add the bottle to the ticket first, then scan its excise stamp"]),
            ScanOutcome.MarkingRequired m => Err(Named("PosScanMarkingRequired", "{name} — scan the marking (DataMatrix) code", m.Product)),
            ScanOutcome.Refused r => Err(r.Reason switch
            {
                RefuseReason.AlcoholCurfew => Named("PosScanAlcoholCurfew", "{name} — alcohol cannot be sold at this hour", r.Product),
                RefuseReason.EgaisFixationRu => Named("PosTakingEgaisSaleRefused", "{name}: alcohol that must be recorded in EGAIS can't be sold on the Android till — ring it up on the web POS.", r.Product),
                RefuseReason.MarkingRu => Named("PosTakingMarkingSaleRefused", "{name}: goods with a mandatory Chestny ZNAK marking code can't be sold on the Android till — its receipt doesn't carry the code. Ring it up on the web POS.", r.Product),
                _ => Named("PosScanUnavailable", "{name} — not for sale right now", r.Product)
            }),
            ScanOutcome.InvalidBarcode i => Err(i.Reason == InvalidReason.ZeroWeight
                ? Coded("PosScanZeroWeight", "Zero weight on the label — re-weigh the item", i.Code)
                : Coded("PosScanUndecodable", "Damaged weight barcode: {code}", i.Code)),
            ScanOutcome.NotFound n => Err(Coded("PosScanNotFound", "Unknown barcode: {code}", n.Code)) with { NotFoundCode = n.Code },
            _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "неизвестный исход скана")
        };
    }
}
