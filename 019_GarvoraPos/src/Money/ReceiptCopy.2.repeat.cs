/*
 * Lays out a non-fiscal receipt copy as a print document and picks which receipt to show. Build
 * turns a receipt's header, item rows, totals, payment and optional claim QR into print lines in a
 * fixed order. Its labels come from a ReceiptCopyLabels set, which DualLabels can build from two
 * languages, and WithSecondNames can rename the items first. PayLabel maps the payment method to a
 * label for Build. PickLast chooses the receipt for the strip, and NewOpId stamps each copy print
 * with a time-based operation id.
 */
using System.Globalization;
using Garvora.Core.Models;
using Garvora.Orders.Bill;

namespace Garvora.Pos.Money;

public static class ReceiptCopy
{
    /// <summary>
    /// Width that Build hands to the print document when the caller passes none.
    /// </summary>
    public const int DefaultWidth = 42;

    /// <summary>
    /// The argument order must follow the ReceiptCopyLabels constructor positionally, so a new
    /// label needs a matching entry in the same place here. The title and not-fiscal note go
    /// through DualBlock, every other label through DualLabel.
    /// </summary>
    public static ReceiptCopyLabels DualLabels(ReceiptCopyLabels p, ReceiptCopyLabels s) => new(
        ReceiptLang.DualBlock(p.CopyTitle, s.CopyTitle),
        ReceiptLang.DualLabel(p.ReceiptNumber, s.ReceiptNumber),
        ReceiptLang.DualLabel(p.Order, s.Order),
        ReceiptLang.DualLabel(p.Date, s.Date),
        ReceiptLang.DualLabel(p.Subtotal, s.Subtotal),
        ReceiptLang.DualLabel(p.ServiceFee, s.ServiceFee),
        ReceiptLang.DualLabel(p.Tip, s.Tip),
        ReceiptLang.DualLabel(p.Discount, s.Discount),
        ReceiptLang.DualLabel(p.Total, s.Total),
        ReceiptLang.DualLabel(p.RefundTotal, s.RefundTotal),
        ReceiptLang.DualLabel(p.Refund, s.Refund),
        ReceiptLang.DualLabel(p.RefundReason, s.RefundReason),
        ReceiptLang.DualLabel(p.Payment, s.Payment),
        ReceiptLang.DualLabel(p.PayCash, s.PayCash),
        ReceiptLang.DualLabel(p.PayCard, s.PayCard),
        ReceiptLang.DualLabel(p.PayOther, s.PayOther),
        ReceiptLang.DualLabel(p.Change, s.Change),
        ReceiptLang.DualBlock(p.NotFiscal, s.NotFiscal));

    /// <summary>
    /// A null second returns the same receipt; otherwise each item's name is rewritten through a
    /// with-copy and all other fields are kept. names is passed on with the null-forgiving operator
    /// whenever second is set.
    /// </summary>
    public static Receipt WithSecondNames(Receipt rc, MenuNames? names, string? second) => second is null
        ? rc
        : rc with { Items = rc.Items.Select(it => it with { Name = ReceiptLang.ItemNameIn(it.Name, it.ItemId, names!, second!) }).ToList() };

    /// <summary>
    /// The method is trimmed and lowercased first, so " Card " maps to PayCard; anything other than
    /// cash or card, e.g. "online", gets PayOther.
    /// </summary>
    public static string PayLabel(string method, ReceiptCopyLabels l) => method.Trim().ToLowerInvariant() switch
    {
        "cash" => l.PayCash,
        "card" => l.PayCard,
        _ => l.PayOther,
    };

    // {0:0} for zero-decimal currencies — {0:0.00} renders 200 RSD as "200.00" (macedonian-locale.md).
    private static string Amount(double n, string currency) => n.ToString(BillMoney.IsZeroDecimal(currency) ? "0" : "0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whole values print without decimals, e.g. 3.0 gives "3"; fractional ones keep up to three
    /// decimals without trailing zeros, e.g. 1.5 gives "1.5". Also used for the discount percent.
    /// </summary>
    private static string QtyText(double q) => q % 1 == 0 ? ((long)q).ToString(CultureInfo.InvariantCulture) : q.ToString("0.###", CultureInfo.InvariantCulture);

    public static PrintDocument Build(Receipt rc, string? locationName, ReceiptCopyLabels l, string currency, string? dateText, int width = DefaultWidth, BillCodeLine? claimQr = null)
    {
        // The receipt's own currency wins when it is non-blank. Totals are formatted by
        // CashSlips.Money, item rows by Amount.
        var cy = string.IsNullOrWhiteSpace(rc.Currency) ? currency : rc.Currency!;
        string M(double u) => CashSlips.Money(u, cy);
        // Only the exact string "refund" counts; it adds the refund marker, switches the total
        // label, and shows a reason instead of change.
        var isRefund = rc.Type == "refund";
        var head = new List<string> { l.CopyTitle };
        if (isRefund) head.Add("↩ " + l.Refund);
        // A number of zero or less prints as a dash.
        head.Add(l.ReceiptNumber + " " + (rc.Number > 0 ? rc.Number.ToString(CultureInfo.InvariantCulture) : "—"));
        if (!string.IsNullOrWhiteSpace(rc.OrderNumber)) head.Add(l.Order + " #" + rc.OrderNumber);
        if (!string.IsNullOrWhiteSpace(dateText)) head.Add(l.Date + ": " + dateText);

        var lines = new List<PrintLine>();
        if (!string.IsNullOrWhiteSpace(locationName)) lines.Add(new PrintLine(Text: locationName, Align: "center", Bold: true, Size: 2));
        // All header parts go into one centered entry, joined by newlines.
        lines.Add(new PrintLine(Text: string.Join("\n", head), Align: "center"));
        lines.Add(new PrintLine(Kind: "rule"));
        foreach (var it in rc.Items)
        {
            var name = string.IsNullOrWhiteSpace(it.Options) ? it.Name : it.Name + " (" + it.Options + ")";
            // The quantity prefix shows for quantities above 1 or any fraction, e.g. 2 gives "2×
            // Tea" and 0.5 gives "0.5× Tea"; exactly 1 shows the bare name.
            var left = it.Qty > 1 || it.Qty % 1 != 0 ? QtyText(it.Qty) + "× " + name : name;
            lines.Add(new PrintLine(Kind: "cols", LeftText: left, Right: Amount(it.LineTotal, cy)));
        }
        lines.Add(new PrintLine(Kind: "rule"));
        lines.Add(new PrintLine(Kind: "cols", LeftText: l.Subtotal, Right: M(rc.Subtotal)));
        // Fee and tip rows appear whenever nonzero, so negative values print too.
        if (rc.ServiceFee != 0) lines.Add(new PrintLine(Kind: "cols", LeftText: l.ServiceFee, Right: M(rc.ServiceFee)));
        if (rc.Tip != 0) lines.Add(new PrintLine(Kind: "cols", LeftText: l.Tip, Right: M(rc.Tip)));
        // Only a positive discount prints. Its own label beats the default, a percent is appended,
        // e.g. 10 gives "Label (−10%)", and the amount gets a leading minus.
        if (rc.Discount is { Amount: > 0 } disc)
        {
            var dl = string.IsNullOrWhiteSpace(disc.Label) ? l.Discount : disc.Label!;
            var dText = disc.Percent is { } pct ? dl + " (−" + QtyText(pct) + "%)" : dl;
            lines.Add(new PrintLine(Kind: "cols", LeftText: dText, Right: "−" + M(disc.Amount)));
        }
        lines.Add(new PrintLine(Kind: "cols", LeftText: isRefund ? l.RefundTotal : l.Total, Right: M(rc.Total), Bold: true));
        lines.Add(new PrintLine(Kind: "cols", LeftText: l.Payment, Right: PayLabel(rc.PayMethod, l)));
        // Change shows only on non-refund cash sales with positive change; this method match
        // ignores case.
        if (!isRefund && string.Equals(rc.PayMethod, "cash", StringComparison.OrdinalIgnoreCase) && rc.Change is > 0)
            lines.Add(new PrintLine(Kind: "cols", LeftText: l.Change, Right: M(rc.Change!.Value)));
        if (isRefund && !string.IsNullOrWhiteSpace(rc.Reason))
            lines.Add(new PrintLine(Kind: "cols", LeftText: l.RefundReason, Right: rc.Reason!));
        lines.Add(new PrintLine(Text: l.NotFiscal, Align: "center"));
        // The QR needs non-empty data; a one-line feed precedes it and its caption follows when
        // non-blank.
        if (claimQr is { Data.Length: > 0 } qr)
        {
            lines.Add(new PrintLine(Kind: "feed", Feed: 1));
            lines.Add(new PrintLine(Kind: "qr", Align: "center", Value: qr.Data, QrSize: 4));
            if (!string.IsNullOrWhiteSpace(qr.Caption)) lines.Add(new PrintLine(Text: qr.Caption, Align: "center"));
        }
        return new PrintDocument(Width: width, Lines: lines, Cut: true);
    }

    /// <summary>Which receipt the receipt strip shows: a just-printed one wins, else the most recent
    /// of the shift (from the printer's remembered id, or any non-refund of the shift — never crosses
    /// shifts). Pure so the rules stay pinned without Blazor.</summary>
    public static Receipt? PickLast(IReadOnlyList<Receipt>? list, Receipt? current, string? rememberedId, string? shiftId)
    {
        // The remembered id is matched by exact id against every receipt in the list.
        if (current != null) return current;
        var all = list ?? Array.Empty<Receipt>();
        if (!string.IsNullOrWhiteSpace(rememberedId))
        {
            var hit = all.FirstOrDefault(r => r.Id == rememberedId);
            if (hit != null) return hit;
        }
        // Without a shift id there is no fallback, so the result is null.
        if (string.IsNullOrWhiteSpace(shiftId)) return null;
        Receipt? best = null; var bestAt = DateTimeOffset.MinValue;
        // Among the shift's non-refunds the latest IssuedAt wins. Times without an offset read as
        // UTC and unparseable ones are skipped. Since the comparison is strict, the earlier
        // receipt in the list stays on a tie.
        foreach (var r in all)
            if (r.Type != "refund" && r.ShiftId == shiftId && DateTimeOffset.TryParse(r.IssuedAt, CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var at) && (best == null || at > bestAt)) { best = r; bestAt = at; }
        return best;
    }

    /// <summary>Op_id for a copy print — `rcopy_` prefix so the admin (print-job → claimable consumer,
    /// confirms `_`-prefixed claims) never double-acts: a second copy is a fresh job. Pure for tests.</summary>
    public static string NewOpId(string receiptId, long? nowMs = null) => $"rcopy_{receiptId}_{nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
}

