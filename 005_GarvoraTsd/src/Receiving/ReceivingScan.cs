/*
 * Turns one classified scan during receiving into a ReceivingDecision that tells the screen what
 * to do. DecideAsync first checks for a closed session and for SSCC boxes, which it expands
 * through the optional marking extension. It resolves every other code against the snapshot store
 * and passes product matches to DecideProductAsync. That method builds a line draft from a marking
 * code, from a quantity carried in the code, or from the typed or pack quantity. WithBatch then
 * attaches a batch and chooses between Add and AskBatch, while NetHasCode guards marking codes
 * against duplicates in the current assembly.
 */
using System.Globalization;
using Garvora.Scan.Classify;

namespace Garvora.Tsd.Receiving;

/// <summary>Что стоит на экране сборки; входит во всех сканированиях одного приёма.</summary>
public sealed record ReceivingScanInput(
    IReadOnlyDictionary<string, double>? Plan = null,
    IReadOnlyDictionary<string, double>? Fact = null,
    bool Blind = false,
    IReadOnlyList<TsdLocalLine>? Lines = null,
    IReadOnlyDictionary<string, BatchInput>? Batches = null,
    PurchaseOrderBasis? Po = null,
    double TypedQty = 1.0,
    bool PacksMode = false,
    string? SessionId = null,
    bool Closed = false,
    IReadOnlyList<PurchaseOrderBasis>? Extras = null)
{
    /// <summary>
    /// Null Lines becomes an empty list, so the duplicate checks can iterate without a null test.
    /// </summary>
    public IReadOnlyList<TsdLocalLine> LineList => Lines ?? [];
}

public static class ReceivingScan
{
    /// <summary>Сколько взять с карточки вручную: только при разрешённом вводе и только положительное конечное число.</summary>
    public static double TypedQty(string text, bool allowManual) =>
        allowManual
        && double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var q)
        && q > 0 && double.IsFinite(q)
            ? q
            : 1.0;

    public static async Task<ReceivingDecision> DecideAsync(
        ScanClass scan, ISnapshotStore store, string scope, ReceivingScanInput input, IReceivingMarkingExtension? ext)
    {
        // Checked before any lookup, so a closed session never reaches the extension or the store.
        if (input.Closed) return new ReceivingDecision.Closed();

        if (scan.Kind == ScanKind.Sscc)
        {
            // With no extension, a box cannot be expanded here and is deferred instead of
            // rejected.
            if (ext == null) return new ReceivingDecision.BoxLater();
            var box = await ext.ExpandBoxAsync(scan).ConfigureAwait(false);
            if (box == null) return new ReceivingDecision.BoxNotExpanded();
            // An empty box is rejected, and an Ok event is replaced with Blocked so a rejection
            // never shows as success.
            if (box.Codes.Count == 0)
                return new ReceivingDecision.BoxRejected(box.Sscc, box.Message,
                    box.Event == TsdScanEventClass.Ok ? TsdScanEventClass.Blocked : box.Event);
            // One code already counted in the assembly rejects the whole box.
            foreach (var c in box.Codes)
                if (NetHasCode(input.LineList, c)) return new ReceivingDecision.DuplicateMarking();
            if (store.Product(scope, box.ProductId) is not { } bp)
                return new ReceivingDecision.BoxUnknownProduct(box.Sscc);
            var n = box.Message is { } m ? new ReceivingNotice(m, box.Event) : null;
            // The quantity is the number of codes, and scan is passed as null, so the batch can
            // come only from the cached Batches.
            return WithBatch(new ReceivingLineDraft(bp, box.Codes.Count, null, box.Codes, null, box.Sscc,
                false, n, null, null), null, input);
        }

        var r = CodeResolver.Resolve(store, scope, scan);
        switch (r)
        {
            case CodeMatch.Product p:
                return await DecideProductAsync(p.Item, p.Qty, p.MarkingCode, p.ScanClass, input, ext)
                    .ConfigureAwait(false);
            case CodeMatch.Unknown u:
                return new ReceivingDecision.UnknownCode(u.Code, input.TypedQty, true);
            case CodeMatch.Ambiguous a:
                return new ReceivingDecision.Ambiguous(a.Products, a.ScanClass);
            // Only a session label for a different session opens it; the current session's label
            // falls through to NotProductCode.
            case CodeMatch.Label l when l.ScanClass.Kind == ScanKind.SessionAuto
                                     && l.ScanClass.SessionId is { } sid && sid != input.SessionId:
                return new ReceivingDecision.OpenSession(sid);
            case CodeMatch.Label:
                return new ReceivingDecision.NotProductCode();
        }
        // Reached for any match kind not handled above.
        return new ReceivingDecision.Invalid();
    }

    public static async Task<ReceivingDecision> DecideProductAsync(
        TsdProduct p, double? qtyFromCode, string? marking, ScanClass scan,
        ReceivingScanInput input, IReceivingMarkingExtension? ext)
    {
        string? km = marking;
        ReceivingNotice? notice = null;
        bool incomplete = false;
        if (marking != null)
        {
            // The raw code is checked before the extension is asked, which saves a call for an
            // obvious repeat.
            if (ReceivingScan.NetHasCode(input.LineList, marking)) return new ReceivingDecision.DuplicateMarking();
            var v = ext == null ? null : await ext.VerdictAsync(p, scan, marking).ConfigureAwait(false);
            if (v != null)
            {
                if (v.Block) return new ReceivingDecision.MarkingRejected(v.Message, v.Event);
                // The verdict may return a different code; that code is checked for duplicates
                // again and then used on the line.
                if (v.Code is { } c && c != marking)
                {
                    if (ReceivingScan.NetHasCode(input.LineList, c))
                        return new ReceivingDecision.DuplicateMarking();
                    km = c;
                }
                // An empty message adds no notice; the incomplete flag is set only when no verdict
                // came back.
                if (v.Message.Length > 0) notice = new ReceivingNotice(v.Message, v.Event);
            }
            else if (scan.Incomplete == true) incomplete = true;
        }

        ReceivingLineDraft draft;
        // A marking code always gives quantity 1; otherwise a quantity from the code wins over the
        // typed one.
        if (km != null)
            draft = new ReceivingLineDraft(p, 1.0, null, [km], null, null, false, notice, null, null);
        else if (qtyFromCode is { } q)
            draft = new ReceivingLineDraft(p, q, null, null, null, null, false, null, null, null);
        else
        {
            var (qty, packs) = ReceivingQty.LineQty(input.TypedQty, input.PacksMode,
                ReceivingQty.PackOf(p, input.Po, input.Extras));
            draft = new ReceivingLineDraft(p, qty, packs, null, null, null, true, null, null, null);
        }
        // This overwrites the notice, which is still null here, because incomplete is only set
        // without a verdict.
        if (incomplete) draft = draft with { Notice = new ReceivingNotice("", TsdScanEventClass.MarkingIncomplete) };
        return WithBatch(draft, scan, input);
    }

    /// <summary>Партию берёт сам скан; иначе — закешированная. Без неё продукт не добавить.</summary>
    private static ReceivingDecision WithBatch(ReceivingLineDraft d, ScanClass? scan, ReceivingScanInput input)
    {
        // A batch read from the scan takes priority over the cached batch for the product.
        var b = BatchRules.FromScan(scan)
             ?? input.Batches?.GetValueOrDefault(d.Product.Id);
        var draft = d with { Batch = b };
        return BatchRules.Complete(draft.Product, b)
            ? new ReceivingDecision.Add(draft)
            : new ReceivingDecision.AskBatch(draft, b);
    }

    /// <summary>Есть ли такой код в сборке; отменённая строка не считается.</summary>
    public static bool NetHasCode(IEnumerable<TsdLocalLine> lines, string code)
    {
        // Adds count +1 and reversals −1; for example, one add plus one negative-delta undo nets
        // to 0, so the code counts as absent again.
        var n = 0;
        foreach (var l in lines)
            if (l.State != "rejected" && l.Codes.Contains(code))
                n += l.QtyDelta > 0 ? 1 : -1;
        return n > 0;
    }
}
