/*
 * Lays out a receipt reprint as a list of print lines. DualLabels can merge two label packs, and
 * WithSecondNames can swap item names into a second catalog language. Build then writes, in order,
 * the logo, location name, header, items, totals, payment, footer text and code blocks. When
 * applied print settings are given, Build resolves branding and blocks from them, calls itself
 * once without them and passes the result to PrintDocPaper.Decorate. PickLast picks the receipt
 * the reprint screen opens with, and KindOf and NewOpId give the copy's kind string and operation
 * id.
 */
using System.Globalization;
using System.Text.Json;
using Garvora.Core.Models;
using Garvora.Orders.Bill;

namespace Garvora.Pos.Money;

/// <summary>
/// Reprint-a-receipt paper layout with the dual-language labels, optional branding,
/// total format and code lines.
/// </summary>
public static class ReceiptCopy
{
    /// <summary>
    /// Default for Build's width parameter, which is passed straight into the PrintDocument.
    /// </summary>
    public const int DefaultWidth = 42;

    /// <summary>Join the two language packs line by line. The rounding line is joined
    /// only when BOTH packs carry one; the donation line stays the primary pack's.</summary>
    public static ReceiptCopyLabels DualLabels(ReceiptCopyLabels p, ReceiptCopyLabels s)
    {
        // Every label except the title, not-fiscal notice, rounding and donation is merged with
        // DualLabel; the title and notice use DualBlock instead.
        string D(string a, string b) => ReceiptLang.DualLabel(a, b);
        // If the secondary pack has no rounding text, the primary text is kept as is, and it may
        // be empty; Build skips the rounding line when the label is empty.
        return new ReceiptCopyLabels(
            ReceiptLang.DualBlock(p.CopyTitle, s.CopyTitle),
            D(p.ReceiptNumber, s.ReceiptNumber),
            D(p.Order, s.Order),
            D(p.Date, s.Date),
            D(p.Subtotal, s.Subtotal),
            D(p.ServiceFee, s.ServiceFee),
            D(p.Tip, s.Tip),
            D(p.Discount, s.Discount),
            D(p.Total, s.Total),
            D(p.RefundTotal, s.RefundTotal),
            D(p.Refund, s.Refund),
            D(p.RefundReason, s.RefundReason),
            D(p.Payment, s.Payment),
            D(p.PayCash, s.PayCash),
            D(p.PayCard, s.PayCard),
            D(p.PayOther, s.PayOther),
            D(p.Change, s.Change),
            ReceiptLang.DualBlock(p.NotFiscal, s.NotFiscal))
        {
            Rounding = p.Rounding.Length > 0 && s.Rounding.Length > 0 ? D(p.Rounding, s.Rounding)
                       : p.Rounding,
            Donation = p.Donation,
        };
    }

    /// <summary>The snapshotted line names re-rendered in ANOTHER catalog language.
    /// No second language = names untouched.</summary>
    public static Receipt WithSecondNames(Receipt rc, MenuNames names, string? second) =>
        second is null ? rc : rc with
        {
            Items = rc.Items.Select(it =>
                it with { Name = ReceiptLang.ItemNameIn(it.Name, it.ItemId, names, second) }).ToList(),
        };

    /// <summary>Payment label.</summary>
    public static string PayLabel(string method, ReceiptCopyLabels l) => method.Trim().ToLowerInvariant() switch
    {
        "cash" => l.PayCash,
        "card" => l.PayCard,
        _ => l.PayOther,
    };

    /// <summary>
    /// Item amounts are bare numbers, while totals go through CashSlips.Money; e.g. 7 prints
    /// "7.00", or "7" for a zero-decimal currency.
    /// </summary>
    private static string Amount(double n, string currency)
        => n.ToString(BillMoney.IsZeroDecimal(currency) ? "0" : "0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whole values print without decimals (3.0 → "3"); fractions keep at most three decimals (1.25
    /// → "1.25", 0.3333 → "0.333"). Also used for the discount percent.
    /// </summary>
    private static string QtyText(double q) => q % 1 == 0
        ? ((long)q).ToString(CultureInfo.InvariantCulture)
        : q.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Build the line-coded reprint paper document: paper plus optional
    /// branding (logo image, locationName, header/footer lines) and the customer
    /// claim QR / footer code block. <paramref name="bigTotal"/> = centred, enlarged
    /// bold TOTAL line. With <paramref name="ap"/> set, its branding, total format and
    /// blocks are applied and the result goes through <see cref="PrintDocPaper.Decorate"/>.</summary>
    public static PrintDocument Build(Receipt rc, string locationName, ReceiptCopyLabels l,
        string currency, string dateText, int width = DefaultWidth, BillCodeLine? claimQr = null,
        ReceiptBrandingLines? brand = null, bool bigTotal = false,
        ReceiptFooterCodeLine? footerCode = null, PrintDocApplied? ap = null)
    {
        // The recursive call passes null settings, so this branch runs once; Decorate then gets
        // the order number, receipt number, total and location for its code variables.
        if (ap is not null)
        {
            brand = ap.Brand(brand ?? ReceiptBrandingLines.None);
            bigTotal = ap.BigTotal(bigTotal);
            // When the settings report the footer-code block as off, the footer code is dropped
            // even if the caller passed one.
            if (!ap.Block("footerCode", true)) footerCode = null;
            return PrintDocPaper.Decorate(ReceiptCopy.Build(rc, locationName, l, currency, dateText, width, claimQr, brand,
                bigTotal, footerCode, null), ap, false,
                new PrintCodeVars(rc.OrderNumber, rc.Number.ToString(CultureInfo.InvariantCulture),
                    rc.Total, null, rc.LocationId, locationName));
        }

        // The receipt's own currency wins over the parameter and drives both Amount and money.
        string cy = string.IsNullOrWhiteSpace(rc.Currency) ? currency : rc.Currency;
        string money(double n) => CashSlips.Money(n, cy);
        // A refund switches to refund labels, adds the reason, and suppresses the donation,
        // rounding, change and footer-code lines.
        bool isRefund = rc.Type == "refund";
        brand ??= ReceiptBrandingLines.None;
        var head = new List<string> { l.CopyTitle };
        if (isRefund) head.Add("↩ " + l.Refund);
        head.AddRange(brand.Header);
        // A receipt number of zero or less prints a dash.
        head.Add(l.ReceiptNumber + " " + (rc.Number > 0 ? rc.Number.ToString(CultureInfo.InvariantCulture) : "—"));
        if (!string.IsNullOrWhiteSpace(rc.OrderNumber)) head.Add(l.Order + " #" + rc.OrderNumber);
        if (!string.IsNullOrWhiteSpace(dateText)) head.Add(l.Date + ": " + dateText);

        var lines = new List<PrintLine>();
        if (brand.Logo is { } lg) lines.Add(new PrintLine("image", Align: "center", Image: lg));
        if (!string.IsNullOrWhiteSpace(locationName)) lines.Add(new PrintLine(Text: locationName, Align: "center", Bold: true, Size: 2));
        // The whole header goes out as one centred text line, with its parts joined by newlines.
        lines.Add(new PrintLine(Text: string.Join("\n", head), Align: "center"));
        lines.Add(new PrintLine("rule"));
        foreach (var it in rc.Items)
        {
            string nm = string.IsNullOrWhiteSpace(it.Options) ? it.Name : it.Name + " (" + it.Options + ")";
            // The quantity prefix appears only above 1 or when fractional: qty 2 of "Latte" with
            // options "oat" gives "2× Latte (oat)", while qty 1 gives "Latte (oat)".
            string qt = it.Qty > 1 || it.Qty % 1 != 0 ? QtyText(it.Qty) + "× " + nm : nm;
            lines.Add(new PrintLine("cols", Left: qt, Right: Amount(it.LineTotal, cy)));
        }
        lines.Add(new PrintLine("rule"));
        lines.Add(new PrintLine("cols", Left: l.Subtotal, Right: money(rc.Subtotal)));
        // Service fee and tip lines appear only when nonzero; the discount line appears only when
        // its amount is positive.
        if (rc.ServiceFee != 0) lines.Add(new PrintLine("cols", Left: l.ServiceFee, Right: money(rc.ServiceFee)));
        if (rc.Tip != 0) lines.Add(new PrintLine("cols", Left: l.Tip, Right: money(rc.Tip)));
        if (rc.Discount is { Amount: > 0 } rd)
        {
            string? dt = string.IsNullOrWhiteSpace(rd.Label) ? l.Discount : rd.Label;
            // A custom discount label wins over the pack label; e.g. label "Happy hour" with
            // Percent 10 gives "Happy hour (−10%)", and the amount is printed with a minus sign.
            string dl = rd.Percent is double dp ? dt + " (−" + QtyText(dp) + "%)" : dt;
            lines.Add(new PrintLine("cols", Left: dl, Right: "−" + money(rd.Amount)));
        }
        // The donation label's "{fund}" placeholder is replaced with the fund name, and the line
        // is skipped when the label is empty.
        if (!isRefund && rc.PaperDonation is { Amount: > 0 } dn && l.Donation.Length > 0)
            lines.Add(new PrintLine("cols",
                Left: l.Donation.Replace("{fund}", dn.FundName, StringComparison.Ordinal), Right: money(dn.Amount)));
        // PosCashRounding.Signed formats the rounding so that its sign shows.
        if (!isRefund && rc.PaperRounding != 0 && l.Rounding.Length > 0)
            lines.Add(new PrintLine("cols", Left: l.Rounding,
                Right: PosCashRounding.Signed(rc.PaperRounding, money)));
        {
            // A big total puts the label and amount in one centred, bold, size-2 line instead of
            // two columns.
            string totalLabel = isRefund ? l.RefundTotal : l.Total;
            lines.Add(bigTotal
                ? new PrintLine(Text: totalLabel + " " + money(rc.Total), Align: "center", Bold: true, Size: 2)
                : new PrintLine("cols", Left: totalLabel, Right: money(rc.Total), Bold: true));
        }
        // Methods other than cash and card, in any case or spacing, show the generic other-payment
        // label.
        lines.Add(new PrintLine("cols", Left: l.Payment, Right: PayLabel(rc.PayMethod, l)));
        // Change is shown only for non-refund cash payments with positive change, and it uses the
        // same big or column style as the total.
        if (!isRefund && string.Equals(rc.PayMethod, "cash", StringComparison.OrdinalIgnoreCase)
            && rc.Change is double ch && ch > 0)
            lines.Add(bigTotal
                ? new PrintLine(Text: l.Change + " " + money(rc.Change ?? 0), Align: "center", Bold: true, Size: 2)
                : new PrintLine("cols", Left: l.Change, Right: money(rc.Change ?? 0)));
        if (isRefund && !string.IsNullOrWhiteSpace(rc.Reason))
            lines.Add(new PrintLine("cols", Left: l.RefundReason, Right: rc.Reason!));
        // The not-fiscal notice always comes last, after any branding footer lines, in one centred
        // block.
        lines.Add(new PrintLine(Text: string.Join("\n", brand.Footer.Append(l.NotFiscal)), Align: "center"));
        if (footerCode is { Data: { } footerData } && !string.IsNullOrWhiteSpace(footerData) && !isRefund)
        {
            // The footer code prints only when there is no claim QR data, so a claim QR replaces
            // it. A Kind of "code128" gives a barcode; any other Kind gives a QR code with module
            // 5.
            if (string.IsNullOrWhiteSpace(claimQr?.Data))
            {
                lines.Add(new PrintLine("feed", Count: 1));
                lines.Add(footerCode.Kind == "code128"
                    ? new PrintLine("barcode", Align: "center", Code: footerData)
                    : new PrintLine("qr", Align: "center", Code: footerData, Module: 5));
                if (!string.IsNullOrWhiteSpace(footerCode.Caption))
                    lines.Add(new PrintLine(Text: footerCode.Caption, Align: "center"));
            }
        }
        // The claim QR has no refund check, so it prints on refund copies too, with module 4.
        if (claimQr is { Data: { } qd } && !string.IsNullOrWhiteSpace(qd))
        {
            lines.Add(new PrintLine("feed", Count: 1));
            lines.Add(new PrintLine("qr", Align: "center", Code: qd, Module: 4));
            if (!string.IsNullOrWhiteSpace(claimQr.Caption))
                lines.Add(new PrintLine(Text: claimQr.Caption, Align: "center"));
        }

        return new PrintDocument(width, lines);
    }

    /// <summary>
    /// Pick the receipt to reprint when opening the screen: the current one wins, else
    /// the remembered id, else the latest receipt of the shift (refund records excluded —
    /// a refund can't be "reprinted").
    /// </summary>
    public static Receipt? PickLast(IReadOnlyList<Receipt> list, Receipt? current, string? rememberedId,
        string? shiftId)
    {
        // Order of choice: the current receipt, then the remembered id, then the latest non-refund
        // receipt of the shift.
        if (current is not null) return current;
        var l = list ?? Array.Empty<Receipt>();
        if (!string.IsNullOrWhiteSpace(rememberedId))
        {
            // The remembered-id lookup does not filter by type or shift, so it can return a refund
            // record.
            var hit = l.FirstOrDefault(r => r.Id == rememberedId);
            if (hit is not null) return hit;
        }
        // Without a shift id there is no fallback, and null is returned.
        if (string.IsNullOrWhiteSpace(shiftId)) return null;
        Receipt? best = null;
        var bestAt = DateTimeOffset.MinValue;
        // IssuedAt values without an offset are read as UTC, and unparsable ones are skipped.
        // Because the comparison is strict, the first receipt found wins a tie.
        foreach (var r in l)
            if (r.Type != "refund" && r.ShiftId == shiftId
                && DateTimeOffset.TryParse(r.IssuedAt, CultureInfo.InvariantCulture,
                       DateTimeStyles.AssumeUniversal, out var t)
                && (best is null || t > bestAt)) { best = r; bestAt = t; }
        return best;
    }

    /// <summary>
    /// The kind string follows the receipt type, so refund records are labelled as refund copies.
    /// </summary>
    public static string KindOf(Receipt rc) => rc.Type == "refund" ? "pos.refund-copy" : "pos.receipt-copy";

    /// <summary>
    /// e.g. receipt id "r1" with nowMs 1000 gives "rcopy_r1_1000"; without nowMs the current UTC
    /// Unix milliseconds are used.
    /// </summary>
    public static string NewOpId(string receiptId, long? nowMs = null)
        => $"rcopy_{receiptId}_{nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
}
