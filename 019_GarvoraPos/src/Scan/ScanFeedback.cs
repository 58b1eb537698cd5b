namespace Garvora.Pos.Scan;

/// <summary>Итог скана, который показывают звук+визуал (не меняет состояния).</summary>
public sealed record ScanFeedback(string Text, ScanTone Tone, bool Added)
{
    // Код, не найденный в каталоге.
    public string? NotFoundCode { get; init; }

    /// <summary>
    /// Every ScanOutcome subtype needs an arm here. An unknown one throws
    /// ArgumentOutOfRangeException. nameOf is called only for outcomes that carry a product.
    /// </summary>
    public static ScanFeedback Of(ScanOutcome outcome, PosText text, Func<ScanProduct, string> nameOf)
    {
        // Placeholders are replaced by exact ordinal match; only the literal "{name}" and "{code}"
        // are substituted.
        string Named(string key, string en, ScanProduct p) =>
            text[key, en].Replace("{name}", nameOf(p), StringComparison.Ordinal);
        string Coded(string key, string en, string code) =>
            text[key, en].Replace("{code}", code, StringComparison.Ordinal);
        // Every error arm gets the error tone and Added = false.
        static ScanFeedback Err(string s) => new(s, ScanTone.Error, false);

        // AddEgaisLine counts as added with the ok tone, although its text asks for the stamp.
        // EgaisMarkScanned is always an error here.
        return outcome switch
        {
            ScanOutcome.Ignored => Err(text["PosScanTicketClosed", "The ticket is closed — the scan was ignored"]),
            ScanOutcome.AddOrMergeLine add =>
                new(Named("PosScanAdded", "{name} added", add.Product), ScanTone.Ok, true),
            ScanOutcome.AddMarkedLine marked =>
                new(Named("PosScanAddedMarked", "{name} added (marked unit)", marked.Product), ScanTone.Ok, true),
            ScanOutcome.AddWeighedLine weighed =>
                new(
                    Named("PosScanAddedWeighed", "{name} added ({qty})", weighed.Product)
                        .Replace("{qty}", Orders.Logic.QtyFormat.FormatLineQty(weighed.QuantityKg, true), StringComparison.Ordinal),
                    ScanTone.Ok,
                    true),
            ScanOutcome.AddEgaisLine egais =>
                new(Named("PosEgaisScanMark", "{name} — scan the excise stamp (PDF417)", egais.Product), ScanTone.Ok, true),
            ScanOutcome.EgaisMarkScanned =>
                Err(text["PosEgaisMarkNoTarget", "Add the bottle to the ticket first, then scan its excise stamp"]),
            ScanOutcome.MarkingRequired marking =>
                Err(Named("PosScanMarkingRequired", "{name} — scan the marking (DataMatrix) code", marking.Product)),
            ScanOutcome.Refused refused => Err(refused.Reason switch
            {
                RefuseReason.AlcoholCurfew => Named("PosScanAlcoholCurfew", "{name} — alcohol cannot be sold at this hour", refused.Product),
                RefuseReason.EgaisFixationRu => Named(
                    "PosTakingEgaisSaleRefused",
                    "{name}: alcohol that must be recorded in EGAIS can't be sold on the Android till — ring it up on the web POS.",
                    refused.Product),
                RefuseReason.MarkingRu => Named(
                    "PosTakingMarkingSaleRefused",
                    "{name}: goods with a mandatory Chestny ZNAK marking code can't be sold on the Android till — its receipt doesn't carry the code. Ring it up on the web POS.",
                    refused.Product),
                RefuseReason.MarkingWeighedRu => Named(
                    "PosMarkingWeighedRefused",
                    "{name}: weighed goods with a Chestny ZNAK code can't be sold on this till yet — the code with the weight isn't read",
                    refused.Product),
                RefuseReason.EgaisWrongMarkKind => Named(
                    "PosEgaisWrongKind",
                    "{name}: this is a Chestny ZNAK code — the excise stamp (PDF417) is required",
                    refused.Product),
                _ => Named("PosScanUnavailable", "{name} — not for sale right now", refused.Product),
            }),
            ScanOutcome.InvalidBarcode invalid => Err(invalid.Reason == InvalidReason.ZeroWeight
                ? Coded("PosScanZeroWeight", "Zero weight on the label — re-weigh the item", invalid.Code)
                : Coded("PosScanUndecodable", "Damaged weight barcode: {code}", invalid.Code)),
            ScanOutcome.NotFound notFound => Err(Coded("PosScanNotFound", "Unknown barcode: {code}", notFound.Code))
                with { NotFoundCode = notFound.Code },
            _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "неизвестный исход скана"),
        };
    }
}
